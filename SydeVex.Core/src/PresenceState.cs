namespace SydeVex.Core
{
    /// <summary>Состояние присутствия, которое ведёт <see cref="PresenceController"/>.</summary>
    public enum PresenceState
    {
        NotConfigured,
        Connecting,
        Online,
        Offline,
        Rejected,
        InvalidIdentity
    }
}
