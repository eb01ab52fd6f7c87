namespace Quavimex.Tunnel;

using global::Tunnel.Driver.Adapter;
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;

public sealed record TunnelStats(ulong RxBytes, ulong TxBytes, System.DateTime LastHandshake)
{
    /// <summary>Houve handshake com o peer nos últimos 3 min? WireGuard renegocia a cada ~2 min.</summary>
    public bool IsHandshaking => LastHandshake > System.DateTime.UnixEpoch
        && System.DateTime.UtcNow - LastHandshake.ToUniversalTime() < System.TimeSpan.FromMinutes(3);
}

/// <summary>
/// Sobe o túnel WireGuard em cima do WireGuardNT (wireguard.dll + wintun.dll,
/// ao lado do app).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TunnelManager : IDisposable
{
    private readonly string _name;
    private readonly string _confPath;
    private bool _up;

    public TunnelManager(string name = "quavimex")
    {
        _name = name;
        var conf = Path.Combine(Path.GetTempPath(), "Quavimex", "tunnel");
        Directory.CreateDirectory(conf);
        _confPath = Path.Combine(conf, name + ".conf");
    }

    public bool IsUp => _up;

    /// <summary>Sobe o túnel. Substitui túnel anterior se já estiver de pé.</summary>
    public void Up(WireGuardConfig config)
    {
        Down();
        File.WriteAllText(_confPath, config.ToConfString());
        // The config is written to a file under the temp directory first, because the tunnel
        // service is keyed by that path; Down and GetStats use the same path.
        global::Tunnel.Service.Add(_confPath, true);
        _up = true;
    }

    /// <summary>Contadores do túnel; null se está off ou a leitura falhou.</summary>
    public TunnelStats GetStats()
    {
        if (!_up) return null;
        try
        {
            var iface = global::Tunnel.Service.GetAdapter(_confPath).GetConfiguration();
            ulong rx = 0, tx = 0;
            var lastHs = System.DateTime.UnixEpoch;
            foreach (var p in iface.Peers)
            {
                rx += p.RxBytes; tx += p.TxBytes;
                // The most recent handshake of any peer is reported, along with traffic summed
                // over all peers.
                if (p.LastHandshake > lastHs) lastHs = p.LastHandshake;
            }
            return new TunnelStats(rx, tx, lastHs);
        }
        catch { return null; } // túnel pode ter caído entre a leitura do flag e a chamada
    }

    /// <summary>
    /// Espera o peer do host fechar um handshake recente.
    /// Retorna o stats se fechou dentro do timeout, null se não.
    /// </summary>
    public async Task<TunnelStats> WaitForHandshakeAsync(System.TimeSpan timeout,
        System.Threading.CancellationToken ct = default)
    {
        var deadline = System.DateTime.UtcNow + timeout;
        // Polls every 250 ms. Cancellation ends the wait with null instead of throwing, so the
        // caller cannot tell it apart from a timeout.
        while (System.DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // IsHandshaking = handshake do peer nos últimos 3 min; LastHandshake
            // sozinho poderia ser um handshake antigo.
            if (GetStats() is { IsHandshaking: true } stats) return stats;
            try { await Task.Delay(250, ct); } catch (System.OperationCanceledException) { break; }
        }
        return null;
    }

    /// <summary>Derruba o túnel. Inócuo se já estiver off.</summary>
    public void Down()
    {
        try
        {
            // Removal errors are swallowed, and the flag and config file are cleared anyway, so
            // Down can be called more than once.
            global::Tunnel.Service.Remove(_confPath, true);
        }
        catch { /* se nunca subiu, nada pra derrubar */ }
        finally
        {
            _up = false;
            TryDeleteConf();
        }
    }

    private void TryDeleteConf()
    {
        try { if (File.Exists(_confPath)) File.Delete(_confPath); } catch { }
    }

    public void Dispose() => Down();
}
