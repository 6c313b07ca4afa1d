namespace SydeVex.Core.Transport
{
    /// <summary>Чем закончился транспорт; по виду <see cref="PresenceService"/> решает, что делать дальше.</summary>
    public enum TransportFailureKind
    {
        Unreachable,
        UpgradeBlocked,
        Rejected,
        InvalidIdentity
    }
}
