namespace SydeVex.Core.Transport
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Один запуск транспорта присутствия: присылает снимки через <see cref="SnapshotReceived"/>,
    /// о сбое сообщает через <see cref="Failed"/> и завершается.
    /// </summary>
    public interface IPresenceTransport : IDisposable
    {
        string Name { get; }

        event EventHandler<SnapshotEventArgs> SnapshotReceived;

        event EventHandler<TransportFailedEventArgs> Failed;

        Task RunAsync(string token, CancellationToken ct);
    }
}
