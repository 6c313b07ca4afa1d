using System;
using SydeVex.Core.Contracts;
using SydeVex.Core.Diagnostics;

namespace SydeVex.Core
{
    /// <summary>
    /// State machine of the user's presence in SydeVex.
    /// Central rule: never report an ONLINE the website cannot confirm.
    /// Reports transitions through <see cref="Changed"/>;
    /// <b>writes no messages to the hash</b> — that is the ConnectionClient's job.
    /// </summary>
    public sealed class PresenceController
    {
        private readonly ILogSink _log;
        private readonly IClock _clock;
        private readonly Backoff _backoff;
        private DateTimeOffset? _snapshotReceivedAt;

        /// <summary>Why the state changed last (for information).</summary>
        public string LastReason { get; private set; } = string.Empty;

        public PresenceController(ILogSink log = null, IClock clock = null, Backoff backoff = null)
        {
            _log = log ?? NullLogSink.Instance;
            _clock = clock ?? SystemClock.Instance;
            _backoff = backoff ?? new Backoff();
        }

        /// <summary>Current state (initially NotConfigured).</summary>
        public PresenceState State { get; private set; }

        /// <summary>The last received contract state (null until <see cref="SnapshotReceived"/>).</summary>
        public StateSnapshot Snapshot { get; private set; }

        /// <summary>
        /// True while it still makes sense to reconnect automatically:
        /// the link to the website was lost.
        /// Rejected (bad token) and NotConfigured are not auto-retried.
        /// </summary>
        public bool ShouldReconnect
            => State == PresenceState.Offline;

        /// <summary>Fired on EVERY state change (before any hash writing).</summary>
        public event EventHandler<PresenceChangedEventArgs> Changed;

        /// <summary>The user entered a token → attempting to connect.</summary>
        public void TokenProvided()
            => Transition(PresenceState.Connecting, "токен введён");

        /// <summary>The token was cleared in settings → not configured.</summary>
        public void TokenCleared()
        {
            // Cleared before the transition so the NotConfigured event carries a null snapshot,
            // not the old member list.
            Snapshot = null;
            _snapshotReceivedAt = null;
            // Resetting here means a newly entered token starts its retries from the first attempt
            // again.
            _backoff.Reset();
            Transition(PresenceState.NotConfigured, "токен сброшен");
        }

        /// <summary>A client-initiated retry has started (e.g. after a RhinoCommon restart) → Connecting.</summary>
        public void ReconnectStarted()
            => Transition(PresenceState.Connecting, $"попытка переподключения №{_backoff.Attempt}");

        /// <summary>The website sent us an ONLINE state with the current list (the confirming "ping").</summary>
        public void SnapshotReceived(StateSnapshot snapshot)
        {
            // Throws before anything changes, so a null leaves the state, snapshot and backoff
            // untouched.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));

            // Stored before the transition so the Online event carries this snapshot.
            Snapshot = snapshot;
            _snapshotReceivedAt = _clock.UtcNow;
            _backoff.Reset();
            // force: even if State is already Online (e.g. after a Rhino restart and a new
            // server connection) we must refresh presence and members.
            Transition(PresenceState.Online, "соединение с access.example установлено",
                       force: true);
        }

        /// <summary>The website rejected the token → do not retry.</summary>
        public void ConnectionRejected(string reason)
            => Transition(PresenceState.Rejected, reason ?? "токен отклонён");

        /// <summary>The website rejected the client identity → reinstall the plugin.</summary>
        public void ClientIdentityRejected(string reason)
            => Transition(PresenceState.InvalidIdentity,
                          reason ?? "идентичность устройства отклонена");

        /// <summary>The website link was lost (timeout/failure) → retry in progress.</summary>
        public void ConnectionLost(string reason)
            => Transition(PresenceState.Offline, reason ?? "связь потеряна");

        /// <summary>Calculates the next retry delay and advances the attempt count.</summary>
        public TimeSpan NextRetryDelay()
        {
            // Only this method advances the attempt count. ReconnectStarted reads the count as it
            // stands.
            var delay = _backoff.NextDelay();
            _log.Write(LogLevel.Debug, $"Повтор №{_backoff.Attempt} через {delay.TotalSeconds:F1} с");
            return delay;
        }

        /// <summary>
        /// Every public event method ends here. Without force, a repeated state raises no Changed
        /// event and only logs.
        /// </summary>
        private void Transition(PresenceState next, string reason, bool force = false)
        {
            var previous = State;
            // Set before the equality check, so LastReason holds the latest reason even when the
            // state stays the same.
            LastReason = reason;

            if (previous == next && !force)
            {
                _log.Write(LogLevel.Debug, $"Состояние без изменений: {next} ({reason})");
                return;
            }

            // State is assigned before Changed fires, so handlers that read State see the new
            // value.
            State = next;
            _log.Write(LogLevel.Debug, $"Состояние: {previous} → {next} ({reason})");
            // The event carries Snapshot as it stands now. Callers must therefore set or clear
            // Snapshot before calling Transition.
            Changed?.Invoke(this, new PresenceChangedEventArgs(previous, next, reason, Snapshot));
        }
    }
}
