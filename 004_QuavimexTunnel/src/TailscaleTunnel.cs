namespace Quavimex.Tunnel;

using System.Runtime.Versioning;
using Quavimex.Client;
using Quavimex.Client.Broker;
using Quavimex.Client.Tunnel;

/// <summary>
/// ITunnel do Tailscale: o grant entrega o enrolamento num control server próprio,
/// o motor do app (TailscaleEngine) sobe tailscaled+tailscale no próprio diretório
/// e o cliente chega no host pelo IP Tailscale dele — P2P/DERP resolvidos pelo
/// control server.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TailscaleTunnel : ITunnel, IDisposable
{
    public string Name => "tailscale";
    public bool Available => _engine.Available;

    private readonly TailscaleEngine _engine = new();

    public async Task<string> UpAsync(SessionGrant grant, CancellationToken ct = default)
    {
        // A grant without TunnelInfo and one with incomplete Tailscale data fail with separate
        // messages, so the log shows which part the broker left out.
        var t = grant.Tunnel ?? throw new InvalidOperationException("grant sem TunnelInfo — broker não provisionou o Tailscale.");
        if (!t.IsTailscaleComplete)
            throw new InvalidOperationException("grant sem dados do Tailscale (loginServer/authKey/HostTailscaleIp).");
        // The returned 100.x address of this machine is ignored; the session goes to the host's
        // Tailscale IP taken from the grant.
        await _engine.UpAsync(t.TsLoginServer, t.TsAuthKey, t.TsControlHost, t.TsControlIp, ct: ct);
        Log.Info("tailscale: host em " + t.HostTailscaleIp + " (P2P/DERP automático)");
        return t.HostTailscaleIp;
    }

    public Task DownAsync(CancellationToken ct = default) => _engine.DownAsync(ct);

    /// <summary>
    /// Dispose leaves Tailscale running; only DownAsync runs "tailscale down".
    /// </summary>
    public void Dispose() { }
}
