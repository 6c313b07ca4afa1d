namespace SydeVex.Core.Transport
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>Проба сервера обычным HTTP: отвечает ли он и что думает о токене и устройстве.</summary>
    public interface IEndpointProbe
    {
        Task<ProbeResult> ProbeAsync(string token, ClientIdentity identity, CancellationToken ct);
    }
}
