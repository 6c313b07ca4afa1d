/*
 * Polls the server's state URI with GET at a fixed interval, turns each JSON body into a
 * StateSnapshot and raises SnapshotReceived. Conditions that end polling are reported through
 * Failed before it stops. RunAsync drives the loop, and PollOnceAsync performs one request and
 * returns false when polling must end; by then it has raised Failed in every case except caller
 * cancellation. A 401 or 403 maps to Rejected, a 400 to InvalidIdentity, and any other non-success
 * status or exception to Unreachable. An empty or unparsable body is only logged, and the next
 * poll follows.
 */
namespace SydeVex.Core.Transport
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using SydeVex.Core.Contracts;
    using SydeVex.Core.Diagnostics;

    /// <summary>
    /// Полинг <c>GET /api/v1/state</c>: простой резерв на случай, когда прокси ломают WebSocket.
    ///
    /// Битый ответ только пишется в лог; отказ сервера или обрыв сообщается через
    /// <see cref="Failed"/>, и опрос завершается.
    /// </summary>
    public sealed class PollingPresenceTransport : IPresenceTransport, IDisposable
    {
        /// <summary>15 секунд — компромисс между актуальностью и нагрузкой на сервер.</summary>
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(15);

        private readonly ServerEndpoint _endpoint;
        private readonly HttpClient _http;
        private readonly ILogSink _log;
        private readonly ClientIdentity _identity;
        private readonly TimeSpan _interval;

        /// <summary>
        /// endpoint and http are required. log falls back to NullLogSink and interval to
        /// DefaultInterval, and a null identity means no device headers are sent.
        /// </summary>
        public PollingPresenceTransport(ServerEndpoint endpoint, HttpClient http, ILogSink log = null,
            TimeSpan? interval = null, ClientIdentity identity = null)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _identity = identity;
            _log = log ?? NullLogSink.Instance;
            _interval = interval ?? DefaultInterval;
        }

        public string Name => "Опрос";

        public event EventHandler<SnapshotEventArgs> SnapshotReceived;

        public event EventHandler<TransportFailedEventArgs> Failed;

        /// <summary>Работает до отмены или до сбоя, о котором сообщено через <see cref="Failed"/>.</summary>
        public async Task RunAsync(string token, CancellationToken ct)
        {
            // A blank token throws before any request, unlike later failures, which are reported
            // only through Failed.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("Токен не задан.", nameof(token));
            }

            _log.Write(LogLevel.Info, "Опрос: " + _endpoint.StateUri
                + " раз в " + _interval.TotalSeconds.ToString("F0") + " с");

            // Cancellation is checked before each poll. If ct is already cancelled, RunAsync
            // returns without sending a request and without raising Failed.
            while (!ct.IsCancellationRequested)
            {
                // The interval starts counting after each poll finishes, so with 15 s and a 2 s
                // request, polls begin about 17 s apart.
                if (!await PollOnceAsync(token, ct).ConfigureAwait(false))
                {
                    return;
                }

                try
                {
                    await Task.Delay(_interval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // A cancelled wait ends RunAsync normally instead of throwing to the caller.
                    break;
                }
            }
        }

        /// <summary>false — транспорт должен выключиться (отмена или сбой, уже сообщённый).</summary>
        private async Task<bool> PollOnceAsync(string token, CancellationToken ct)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, _endpoint.StateUri))
                {
                    // The headers are set on each request, which leaves the caller's HttpClient
                    // defaults untouched.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (_identity != null)
                    {
                        request.Headers.Add(ClientIdentity.DeviceHeader, _identity.DeviceId);
                        request.Headers.Add(ClientIdentity.MachineHeader, _identity.MachineName);
                    }

                    // Nothing here sets a timeout of its own, so a hanging request is limited by
                    // ct and the HttpClient's own timeout. A client timeout arrives as an
                    // exception while ct is not cancelled, so it lands in the general catch as
                    // Unreachable.
                    using (HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false))
                    {
                        // 401/403 — сервер отказал в доступе: повтор опроса не поможет.
                        if (response.StatusCode == HttpStatusCode.Unauthorized
                            || response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            _log.Write(LogLevel.Warn,
                                "Опрос: сервер отклонил — " + (int)response.StatusCode);
                            Raise(TransportFailureKind.Rejected, "токен отклонён");
                            return false;
                        }

                        // 400 — идентичность клиента отклонена сервером. Повтором не лечится; отдельный
                        // вид, чтобы это не приняли за блокировку пользователя.
                        if (response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            _log.Write(LogLevel.Warn, "Опрос: сервер отклонил идентичность устройства — 400");
                            Raise(TransportFailureKind.InvalidIdentity, "идентичность устройства отклонена сервером");
                            return false;
                        }

                        // Прочие ошибки — обрыв: виноват может быть прокси или сам сервер.
                        if (!response.IsSuccessStatusCode)
                        {
                            _log.Write(LogLevel.Warn,
                                "Опрос: сервер ответил " + (int)response.StatusCode);
                            Raise(TransportFailureKind.Unreachable,
                                "сервер ответил " + (int)response.StatusCode);
                            return false;
                        }

                        // The whole body is read as a string before parsing. A JsonException from
                        // malformed JSON is caught below, and polling continues.
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        StateSnapshot snapshot = JsonConvert.DeserializeObject<StateSnapshot>(body);
                        // An empty body or the JSON literal null deserializes to null, and this
                        // poll then raises no event.
                        if (snapshot == null)
                        {
                            // Пустой ответ — опрашиваем дальше.
                            _log.Write(LogLevel.Warn, "Опрос: пустой снимок состояния");
                            return true;
                        }

                        _log.Write(LogLevel.Debug,
                            "Опрос: снимок — пользователь '" + snapshot.User + "', серверов "
                            + snapshot.Servers.Count + ", адрес " + (snapshot.Access?.Ip ?? "—")
                            + ", подтверждён " + (snapshot.Access?.Confirmed ?? false));

                        // SnapshotReceived runs synchronously inside this poll, so a slow
                        // subscriber delays the next request by the same amount.
                        SnapshotReceived?.Invoke(this, new SnapshotEventArgs(snapshot));
                        return true;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller cancellation stops polling without raising Failed. A cancellation not
                // caused by ct falls through to the general catch.
                return false;
            }
            catch (JsonException ex)
            {
                // Битый ответ — повод в лог, опрос работает дальше.
                _log.Write(LogLevel.Warn, "Опрос: не разобрал ответ — " + ex.Message);
                return true;
            }
            catch (Exception ex)
            {
                // Сеть недоступна или сервер не отвечает.
                _log.Write(LogLevel.Warn, "Опрос: запрос не прошёл — " + ex.GetType().Name + ": " + ex.Message);
                // Only the exception type and message go to the log; the Failed reason stays a
                // fixed phrase.
                Raise(TransportFailureKind.Unreachable, "сервер недоступен");
                return false;
            }
        }

        private void Raise(TransportFailureKind kind, string reason)
        {
            // Subscribers run synchronously before PollOnceAsync returns false, so they see the
            // failure before RunAsync completes.
            Failed?.Invoke(this, new TransportFailedEventArgs(kind, reason));
        }

        /// <summary>
        /// There is nothing to release. The HttpClient comes from the caller and stays usable after
        /// PresenceService disposes this transport.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
