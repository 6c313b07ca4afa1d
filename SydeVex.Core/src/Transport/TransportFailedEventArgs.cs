namespace SydeVex.Core.Transport
{
    using System;

    /// <summary>
    /// Аргументы <see cref="IPresenceTransport.Failed"/>: <see cref="Kind"/> — вид сбоя,
    /// <see cref="Reason"/> — короткое объяснение для лога. Решение о переподключении
    /// принимается снаружи транспорта.
    /// </summary>
    public sealed class TransportFailedEventArgs : EventArgs
    {
        /// <summary>
        /// The reason is free text meant for the log. Callers should branch on the kind.
        /// </summary>
        public TransportFailedEventArgs(TransportFailureKind kind, string reason)
        {
            Kind = kind;
            Reason = reason;
        }

        public TransportFailureKind Kind { get; }

        public string Reason { get; }
    }
}
