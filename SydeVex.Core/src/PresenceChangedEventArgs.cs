namespace SydeVex.Core
{
    using System;
    using SydeVex.Core.Contracts;

    /// <summary>
    /// Аргументы смены состояния присутствия: прежнее и новое состояние,
    /// <see cref="Reason"/> — причина для лога, <see cref="Snapshot"/> — снимок,
    /// по которому решались права (null, если снимка ещё не было).
    /// </summary>
    public sealed class PresenceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The reason and the snapshot are passed through as given. The snapshot may be null.
        /// </summary>
        public PresenceChangedEventArgs(PresenceState previous, PresenceState current, string reason,
            StateSnapshot snapshot)
        {
            Previous = previous;
            Current = current;
            Reason = reason;
            Snapshot = snapshot;
        }

        public PresenceState Previous { get; }

        public PresenceState Current { get; }

        public string Reason { get; }

        public StateSnapshot Snapshot { get; }
    }
}
