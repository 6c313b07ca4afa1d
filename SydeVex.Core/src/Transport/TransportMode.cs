namespace SydeVex.Core.Transport
{
    /// <summary>Какие транспорты разрешены: Auto начинает с WebSocket и при блокировке переходит на опрос.</summary>
    public enum TransportMode
    {
        Auto,
        WebSocketOnly,
        PollingOnly
    }
}
