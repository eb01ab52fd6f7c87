/*
 * Connects directly: UpAsync logs and returns the broker's host address unchanged, so SessionFlow
 * keeps the grant as it is, and DownAsync does nothing.
 */
namespace Quavimex.Client.Tunnel;

public sealed class DirectTunnel : ITunnel
{
    public string Name => "direct";

    public Task<string> UpAsync(Broker.SessionGrant grant, CancellationToken ct = default)
    {
        Log.Info($"sem túnel; conexão direta com {grant.Host.Address}");
        return Task.FromResult(grant.Host.Address);
    }

    public Task DownAsync(CancellationToken ct = default) => Task.CompletedTask;
}
