using Quavimex.Client.Broker;

namespace Quavimex.Client.Tunnel;

/// <summary>
/// Client side of a private transport underlay.
/// </summary>
public interface ITunnel
{
    string Name { get; }
    /// <summary>
    /// Returns a string describing the raised tunnel, from the grant's TunnelInfo.
    /// </summary>
    Task<string> UpAsync(SessionGrant grant, CancellationToken ct = default);
    /// <summary>
    /// Lowers the tunnel raised by UpAsync.
    /// </summary>
    Task DownAsync(CancellationToken ct = default);
}
