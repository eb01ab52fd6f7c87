namespace Quavimex.Tunnel;

using System.Runtime.Versioning;
using Quavimex.Client;
using Quavimex.Client.Broker;
using Quavimex.Client.Tunnel;

/// <summary>
/// ITunnel real: o grant do broker aterrissa na ladder (direto na LAN → P2P →
/// relay), cujo resultado é o endereço pelo qual o frontend abre a sessão. O
/// failover da ladder acontece dentro de UpAsync, antes do stream começar.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WireGuardTunnel : ITunnel
{
    private readonly TunnelManager _manager = new();
    private readonly ConnectivityLadder _ladder;

    public WireGuardTunnel() => _ladder = new ConnectivityLadder(_manager);

    public string Name => "wireguard";

    /// <summary>Resultado da última subida.</summary>
    public ConnectivityResult? LastResult { get; private set; }

    public async Task<string> UpAsync(SessionGrant grant, CancellationToken ct = default)
    {
        // All failover, and any tunnel setup, happens here; an exception means no path worked and
        // no session should be opened.
        var result = await _ladder.ResolveAsync(grant, ct);
        LastResult = result;
        Log.Info("caminho escolhido: " + result.Describe() + " → " + result.StreamAddress);
        return result.StreamAddress;
    }

    public Task DownAsync(CancellationToken ct = default)
    {
        // Only the WireGuard tunnel is taken down; a Direct result never brought one up, so this
        // is harmless in that case.
        _manager.Down();
        return Task.CompletedTask;
    }

    /// <summary>Contadores do túnel; null se está off.</summary>
    public TunnelStats GetStats() => _manager.GetStats();

    public void Dispose() => _manager.Dispose();
}
