/*
 * Checks whether the server accepts a token and client identity by sending HEAD to the endpoint's
 * state URI and mapping the status to a ProbeResult. The call is bounded by a timeout linked to
 * the caller's token. Every exception, cancellation included, becomes Unreachable, so ProbeAsync
 * returns a result instead of throwing.
 */
namespace SydeVex.Core.Transport
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Зонд из HTTP <c>HEAD /api/v1/state</c> с ограничением по времени.
    ///
    /// Вызов заканчивается без исключений: ошибка транспорта — результат пробы, а не падение;
    /// так решение о переходе не превращается в поток try/catch.
    /// </summary>
    public sealed class HttpEndpointProbe : IEndpointProbe
    {
        private readonly HttpClient _http;
        private readonly ServerEndpoint _endpoint;
        private readonly TimeSpan _timeout;

        /// <summary>
        /// http and endpoint are required, and a null timeout means 10 seconds. The HttpClient
        /// comes from the caller and is not disposed here.
        /// </summary>
        public HttpEndpointProbe(HttpClient http, ServerEndpoint endpoint, TimeSpan? timeout = null)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _timeout = timeout ?? TimeSpan.FromSeconds(10);
        }

        /// <summary>HEAD на state: дешевле GET состояния.</summary>
        public async Task<ProbeResult> ProbeAsync(string token, ClientIdentity identity, CancellationToken ct)
        {
            // The linked source fires on whichever comes first: the caller cancelling ct, or
            // _timeout elapsing, for example 10 s after this line.
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeoutCts.CancelAfter(_timeout);
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Head, _endpoint.StateUri))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        // Without an identity the probe sends only the bearer token.
                        if (identity != null)
                        {
                            request.Headers.Add(ClientIdentity.DeviceHeader, identity.DeviceId);
                            request.Headers.Add(ClientIdentity.MachineHeader, identity.MachineName);
                        }

                        // ResponseHeadersRead lets the call complete as soon as the status line
                        // and headers arrive, and only the status code is used.
                        using (HttpResponseMessage response = await _http
                                   .SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                                       timeoutCts.Token).ConfigureAwait(false))
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized
                                || response.StatusCode == HttpStatusCode.Forbidden)
                            {
                                return ProbeResult.Rejected;
                            }

                            if (response.StatusCode == HttpStatusCode.BadRequest)
                            {
                                return ProbeResult.InvalidIdentity;
                            }

                            // Every other status counts as Ok, success or not, including a 500;
                            // only 400, 401 and 403 are told apart.
                            return ProbeResult.Ok;
                        }
                    }
                }
                catch (Exception)
                {
                    // Любой сбой, включая таймаут и отмену, — сервер недоступен.
                    return ProbeResult.Unreachable;
                }
            }
        }
    }
}
