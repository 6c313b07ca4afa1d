/*
 * Lists the two presence transports; the first member is 0, so default(TransportKind) is
 * WebSocket.
 */
namespace SydeVex.Core.Transport
{
    /// <summary>Вид транспорта присутствия.</summary>
    public enum TransportKind
    {
        WebSocket,
        Polling
    }
}
