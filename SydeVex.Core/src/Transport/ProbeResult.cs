namespace SydeVex.Core.Transport
{
    /// <summary>Что ответил сервер на пробу <see cref="IEndpointProbe"/>.</summary>
    public enum ProbeResult
    {
        Ok,
        Unreachable,
        Rejected,
        InvalidIdentity
    }
}
