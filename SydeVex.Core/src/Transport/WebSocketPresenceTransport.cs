/*
 * Receives presence state snapshots over a WebSocket and turns every way the connection can end
 * into a Failed event. RunAsync sets the bearer header and optional device headers, connects, then
 * loops reading whole messages. Each message is parsed as a StateSnapshot and passed on through
 * SnapshotReceived. When the connect fails, an HTTP probe through IEndpointProbe decides the
 * failure kind. A server close or a broken link after connecting is always Unreachable, and
 * cancellation ends the run without raising anything.
 */
namespace SydeVex.Core.Transport
{
    using System;
    using System.IO;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using SydeVex.Core.Contracts;
    using SydeVex.Core.Diagnostics;

    /// <summary>
    /// Присутствие по WebSocket: сервер сам присылает снимок состояния, по одному на сообщение.
    ///
    /// Если соединение не открылось, проба обычным HTTP решает, какой сбой сообщить: отказ,
    /// отклонённое устройство, блокировка WebSocket сетью (тогда <see cref="PresenceService"/>
    /// переходит на опрос) или недоступность сервера.
    /// </summary>
    public sealed class WebSocketPresenceTransport : IPresenceTransport, IDisposable
    {
        private readonly ServerEndpoint _endpoint;
        private readonly IEndpointProbe _probe;
        private readonly ILogSink _log;
        private readonly ClientIdentity _identity;
        /// <summary>
        /// Created anew by each RunAsync call and null before the first one, which is why Dispose
        /// uses a null-conditional call.
        /// </summary>
        private ClientWebSocket _socket;

        public WebSocketPresenceTransport(ServerEndpoint endpoint, IEndpointProbe probe, ILogSink log = null,
            ClientIdentity identity = null)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _probe = probe ?? throw new ArgumentNullException(nameof(probe));
            // A missing sink falls back to NullLogSink.Instance, so _log is never null and the
            // Write calls below need no check.
            _log = log ?? NullLogSink.Instance;
            // May stay null; then no device headers are sent and the probe also receives null.
            _identity = identity;
        }

        public string Name => "WebSocket";

        public event EventHandler<SnapshotEventArgs> SnapshotReceived;

        public event EventHandler<TransportFailedEventArgs> Failed;

        /// <summary>Работает до отмены или до сбоя, о котором сообщено через <see cref="Failed"/>.</summary>
        public async Task RunAsync(string token, CancellationToken ct)
        {
            // Checked before any socket exists, so a blank token throws to the caller instead of
            // raising Failed.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("Токен не задан.", nameof(token));
            }

            _socket = new ClientWebSocket();
            // Headers must be set before ConnectAsync because they travel with the upgrade
            // request.
            _socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            if (_identity != null)
            {
                _socket.Options.SetRequestHeader(ClientIdentity.DeviceHeader, _identity.DeviceId);
                _socket.Options.SetRequestHeader(ClientIdentity.MachineHeader, _identity.MachineName);
            }

            try
            {
                await _socket.ConnectAsync(_endpoint.SocketUri, ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Cancellation during connect returns quietly: no probe runs and no Failed event
                // is raised.
                return;
            }
            catch (Exception ex)
            {
                _log.Write(LogLevel.Warn, "WebSocket: не подключился — " + ex.GetType().Name + ": " + ex.Message);
                // Only a failed connect is probed; a failure after the socket opened goes straight
                // to Unreachable below.
                await ReportConnectFailureAsync(token, ct).ConfigureAwait(false);
                return;
            }

            _log.Write(LogLevel.Info, "WebSocket: подключён к " + _endpoint.SocketUri);
            // One chunk buffer is reused for every receive, and ReceiveMessageAsync assembles
            // longer messages from several chunks.
            var buffer = new byte[8192];
            try
            {
                string message;
                // A null result means the server sent a close frame, which ends the loop.
                while ((message = await ReceiveMessageAsync(buffer, ct).ConfigureAwait(false)) != null)
                {
                    HandleMessage(message);
                }

                _log.Write(LogLevel.Warn, "WebSocket: сервер закрыл соединение");
                // An orderly close by the server still counts as a failure for the caller and is
                // reported as Unreachable.
                Raise(TransportFailureKind.Unreachable, "сервер закрыл соединение");
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Отмена завершает транспорт тихо.
            }
            catch (Exception ex)
            {
                _log.Write(LogLevel.Warn, "WebSocket: связь прервана — " + ex.GetType().Name + ": " + ex.Message);
                // This also catches exceptions thrown by SnapshotReceived handlers, because
                // HandleMessage runs inside this try block.
                Raise(TransportFailureKind.Unreachable, "связь прервана");
            }
        }

        /// <summary>Одно сообщение целиком; null — сервер закрыл соединение.</summary>
        private async Task<string> ReceiveMessageAsync(byte[] buffer, CancellationToken ct)
        {
            // A fresh stream for each message keeps the chunks of one message from mixing with the
            // next.
            using (var message = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    // A receive may return only part of a message, and EndOfMessage marks the last
                    // chunk. For example, a 20000-byte message could arrive as 8192 + 8192 + 3616
                    // bytes and is joined before decoding.
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame in the middle of a message discards whatever bytes were
                        // collected so far.
                        return null;
                    }

                    // Only result.Count bytes are valid; the rest of the buffer may still hold an
                    // earlier chunk.
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // The bytes are decoded as UTF-8 whether the frame was text or binary.
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        private void HandleMessage(string message)
        {
            StateSnapshot snapshot;
            try
            {
                // The JSON literal null deserializes to null, which the check below handles.
                snapshot = JsonConvert.DeserializeObject<StateSnapshot>(message);
            }
            catch (JsonException ex)
            {
                // Битое сообщение — повод в лог, соединение работает дальше.
                _log.Write(LogLevel.Warn, "WebSocket: не разобрал сообщение — " + ex.Message);
                return;
            }

            if (snapshot == null)
            {
                _log.Write(LogLevel.Warn, "WebSocket: пустой снимок состояния");
                return;
            }

            _log.Write(LogLevel.Debug, "WebSocket: снимок — пользователь '" + snapshot.User + "', серверов "
                + snapshot.Servers.Count);
            // Handlers run synchronously on the receive loop, so the next message is not read
            // until they return.
            SnapshotReceived?.Invoke(this, new SnapshotEventArgs(snapshot));
        }

        private async Task ReportConnectFailureAsync(string token, CancellationToken ct)
        {
            // The probe uses the same token and identity as the socket, so its answer reflects the
            // same credentials.
            ProbeResult probe = await _probe.ProbeAsync(token, _identity, ct).ConfigureAwait(false);
            // If the run was cancelled while probing, nothing is raised.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            switch (probe)
            {
                case ProbeResult.Rejected:
                    Raise(TransportFailureKind.Rejected, "токен отклонён");
                    break;
                case ProbeResult.InvalidIdentity:
                    Raise(TransportFailureKind.InvalidIdentity, "идентичность устройства отклонена сервером");
                    break;
                case ProbeResult.Ok:
                    // Сервер отвечает по HTTP, а WebSocket не прошёл — его блокирует сеть.
                    Raise(TransportFailureKind.UpgradeBlocked, "WebSocket блокируется сетью");
                    break;
                // Any probe result not listed above maps to Unreachable.
                default:
                    Raise(TransportFailureKind.Unreachable, "сервер недоступен");
                    break;
            }
        }

        private void Raise(TransportFailureKind kind, string reason)
        {
            // Raised synchronously on the caller's thread; with no subscriber the failure is
            // dropped.
            Failed?.Invoke(this, new TransportFailedEventArgs(kind, reason));
        }

        /// <summary>Освобождает сокет, которым владеет транспорт.</summary>
        public void Dispose()
        {
            _socket?.Dispose();
        }
    }
}
