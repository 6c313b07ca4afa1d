namespace SydeVex.Core
{
    /// <summary>
    /// Состояние присутствия. Клиент называет три состояния иначе: Connected, InvalidToken и
    /// DeviceStateInvalid — это те же значения, что Online, Rejected и InvalidIdentity.
    /// </summary>
    public enum PresenceState
    {
        NotConfigured,
        Connecting,
        Online,
        Offline,
        Rejected,
        InvalidIdentity,
        Connected = Online,
        InvalidToken = Rejected,
        DeviceStateInvalid = InvalidIdentity
    }
}
