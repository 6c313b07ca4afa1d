namespace SydeVex.Core.Transport
{
    using System;
    using SydeVex.Core.Contracts;

    /// <summary>
    /// Аргументы <see cref="IPresenceTransport.SnapshotReceived"/>: один свежий снимок целиком,
    /// не дельта.
    /// </summary>
    public sealed class SnapshotEventArgs : EventArgs
    {
        /// <summary>
        /// The snapshot is not checked for null here. The polling transport raises this event only
        /// with a non-null snapshot.
        /// </summary>
        public SnapshotEventArgs(StateSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public StateSnapshot Snapshot { get; }
    }
}
