/*
 * Runs the presence connection loop. Each round builds a transport through the factory, runs it to
 * the end, and turns the last failure it reported into a call on the controller. Snapshots pass
 * straight to PresenceController. The loop calls TokenProvided once, ReconnectStarted before every
 * later round, and one of ConnectionRejected, ClientIdentityRejected or ConnectionLost for a
 * failed round. Rejected and InvalidIdentity stop the loop for good, UpgradeBlocked in Auto mode
 * switches to polling at once, and any other failure waits the controller's retry delay and tries
 * again.
 */
namespace SydeVex.Core.Transport
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using SydeVex.Core.Contracts;
    using SydeVex.Core.Diagnostics;

    /// <summary>
    /// Соединяет транспорт с контроллером присутствия и крутит цикл подключения.
    ///
    /// Транспорт только сообщает, что произошло; решение «перейти на опрос» или
    /// «переподключиться позже» принимается здесь.
    /// </summary>
    public sealed class PresenceService
    {
        /// <summary>
        /// Called once per round with the chosen kind. Each returned transport is disposed after
        /// its run, so the factory has to hand out a fresh instance every time.
        /// </summary>
        private readonly Func<TransportKind, IPresenceTransport> _transportFactory;
        private readonly PresenceController _controller;
        private readonly ILogSink _log;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private TransportMode _mode;
        // Выставляется в режиме Auto, когда сеть блокирует WebSocket: дальше работаем опросом.
        private bool _upgradeBlocked;

        public PresenceService(Func<TransportKind, IPresenceTransport> transportFactory,
            PresenceController controller, TransportMode mode = TransportMode.Auto, ILogSink log = null,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
            _controller = controller ?? throw new ArgumentNullException(nameof(controller));
            _mode = mode;
            _log = log ?? NullLogSink.Instance;
            // Defaults to Task.Delay. A replacement that ignores ct makes the wait run its full
            // length before the loop notices cancellation.
            _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        }

        /// <summary>Какой транспорт запущен сейчас.</summary>
        public TransportKind CurrentTransport { get; private set; }

        /// <summary>Контроллер присутствия, которому передаются снимки и сбои.</summary>
        public PresenceController Controller => _controller;

        /// <summary>
        /// Подключение: транспорт упал — цикл уходит в backoff и пробует снова.
        /// Выключается отменой, отказом в доступе или отклонённой идентичностью (400):
        /// повтор в этих случаях шлёт то же самое и ничего не чинит.
        /// </summary>
        public async Task RunAsync(string token, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new ArgumentException("Токен не задан.", nameof(token));
            }

            _controller.TokenProvided();

            bool firstAttempt = true;
            while (!ct.IsCancellationRequested)
            {
                // The first round counts as the initial connect. Every later round is reported as
                // a reconnect, including the immediate switch after UpgradeBlocked.
                if (!firstAttempt)
                {
                    _controller.ReconnectStarted();
                }

                firstAttempt = false;
                CurrentTransport = ChooseTransport();

                // If a transport ends by throwing OperationCanceledException while ct is
                // cancelled, the exception is rethrown. RunAsync can therefore end either normally
                // at the check below or with that exception.
                TransportOutcome outcome =
                    await RunTransportAsync(CurrentTransport, token, ct).ConfigureAwait(false);

                // After cancellation the outcome is ignored, so shutting down never reports a loss
                // to the controller.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                switch (outcome.Kind)
                {
                    case TransportFailureKind.Rejected:
                        _controller.ConnectionRejected(outcome.Reason);
                        _log.Write(LogLevel.Warn,
                            "Остановлен: " + outcome.Reason + ". Переподключений не будет.");
                        return;

                    case TransportFailureKind.InvalidIdentity:
                        _controller.ClientIdentityRejected(outcome.Reason);
                        _log.Write(LogLevel.Warn,
                            "Остановлен: " + outcome.Reason + ". Требуется восстановить клиент; переподключений не будет.");
                        return;

                    // Example in Auto mode: the WebSocket transport reports UpgradeBlocked, the
                    // flag is set, continue skips the delay, and the next round starts polling
                    // right away.
                    case TransportFailureKind.UpgradeBlocked:
                        // Сервер отвечает: опрос — обычный HTTP и блокировку WebSocket обходит.
                        if (_mode == TransportMode.Auto)
                        {
                            _upgradeBlocked = true;
                            _log.Write(LogLevel.Info,
                                "Сервер доступен, но WebSocket блокируется сетью. Переключаюсь на опрос — "
                                + "всё работает, отклик чуть медленнее.");
                            continue;
                        }

                        _log.Write(LogLevel.Warn,
                            "WebSocket блокируется сетью, но режим не позволяет перейти на опрос.");
                        // In a mode that does not allow polling, the blocked upgrade is handled
                        // like an ordinary loss and retried after the delay.
                        _controller.ConnectionLost(outcome.Reason);
                        break;

                    // Unreachable and every other kind end up here, including the preset outcome
                    // of a transport that ended without raising Failed.
                    default:
                        _controller.ConnectionLost(outcome.Reason);
                        break;
                }

                TimeSpan delay = _controller.NextRetryDelay();
                try
                {
                    await _delay(delay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        private TransportKind ChooseTransport()
        {
            switch (_mode)
            {
                case TransportMode.WebSocketOnly:
                    return TransportKind.WebSocket;
                case TransportMode.PollingOnly:
                    return TransportKind.Polling;
                default:
                    // Auto starts with WebSocket and switches to polling once _upgradeBlocked is
                    // set. Nothing in this class clears the flag, so Auto keeps polling for the
                    // rest of this service's life.
                    return _upgradeBlocked ? TransportKind.Polling : TransportKind.WebSocket;
            }
        }

        /// <summary>
        /// Один транспорт от запуска до завершения. Снимки передаются контроллеру,
        /// последний сообщённый сбой становится итогом.
        /// </summary>
        private async Task<TransportOutcome> RunTransportAsync(TransportKind kind, string token,
            CancellationToken ct)
        {
            IPresenceTransport transport = _transportFactory(kind);
            // Preset outcome, kept when the transport returns without raising Failed and without
            // throwing.
            TransportOutcome outcome = new TransportOutcome(TransportFailureKind.Unreachable,
                "транспорт завершился без причины");

            // Snapshots reach the controller synchronously, on whichever thread raised the event.
            EventHandler<SnapshotEventArgs> onSnapshot = (sender, e) => { _controller.SnapshotReceived(e.Snapshot); };
            // The handler overwrites the captured local, so when Failed fires more than once the
            // last report wins.
            EventHandler<TransportFailedEventArgs> onFailed = (sender, e) => { outcome = new TransportOutcome(e.Kind, e.Reason); };
            transport.SnapshotReceived += onSnapshot;
            transport.Failed += onFailed;

            try
            {
                _log.Write(LogLevel.Debug, "Запускаю транспорт «" + transport.Name + "»");
                await transport.RunAsync(token, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Write(LogLevel.Error,
                    "Транспорт «" + transport.Name + "» упал — " + ex.GetType().Name + ": " + ex.Message);
                // A thrown exception replaces any outcome that an earlier Failed event had set.
                outcome = new TransportOutcome(TransportFailureKind.Unreachable, ex.Message);
            }
            finally
            {
                // Отписка обязательна: обработчики не должны пережить этот запуск.
                transport.SnapshotReceived -= onSnapshot;
                transport.Failed -= onFailed;
                // Dispose runs on every path, including the cancellation rethrow, and only after
                // the handlers have been removed.
                transport.Dispose();
            }

            return outcome;
        }

        /// <summary>Итог одного транспорта: вид + причина для лога.</summary>
        private readonly struct TransportOutcome
        {
            public TransportOutcome(TransportFailureKind kind, string reason)
            {
                Kind = kind;
                Reason = reason;
            }

            public TransportFailureKind Kind { get; }

            public string Reason { get; }
        }
    }
}
