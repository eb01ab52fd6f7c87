namespace Quavimex.Tunnel;

using System.IO;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Quavimex.Client;
using Quavimex.Client.Broker;
using Quavimex.Client.Tunnel;

/// <summary>
/// Faz o cliente alcançar o host seguindo o caminho mais barato — e, se o melhor
/// não fechar, CAI pro próximo. Ordem: rede local direta → túnel negociado com o
/// host (endpoint P2P primeiro, relay por último). O failover corre inteiro antes
/// da sessão começar.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ConnectivityLadder
{
    private readonly TunnelManager _tunnel;

    private static readonly TimeSpan DirectTimeout = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(4);
    private const int SunshinePort = 47989;

    public ConnectivityLadder(TunnelManager tunnel) => _tunnel = tunnel;

    /// <summary>Devolve o endereço pelo qual abrir a sessão (já roteado) ou lança.</summary>
    public async Task<ConnectivityResult> ResolveAsync(
        SessionGrant grant, CancellationToken ct = default)
    {
        // 1. Caminhos diretos na rede local — vários: o host pode ter um endereço por rede.
        var paths = grant.Host.Paths;
        // Every address in Paths is probed in parallel with an 800 ms cap each, so this step costs
        // at most about 800 ms however many addresses the host lists.
        var best = await MelhorDiretoAsync(paths, ct);
        if (best is not null)
        {
            Log.Info($"caminho: direto {best.Value.Address} ({best.Value.Ms} ms)");
            return new ConnectivityResult(PathKind.Direct, best.Value.Address, best.Value.Ms);
        }

        // 2. Túnel negociado — P2P direto primeiro (sem latência de relay), o relay
        // só se o P2P não fechar.
        var tunnel = grant.Tunnel;
        // A grant without complete tunnel material still yields a Direct result at the host's own
        // address, with no latency, so the caller gets an address to try instead of an exception.
        if (tunnel is null || !tunnel.IsComplete)
        {
            Log.Warn("sem rede local e sem material de túnel no grant; nada a negociar");
            return new ConnectivityResult(PathKind.Direct, grant.Host.Address);
        }

        if (tunnel.P2PEndpoint is { } p2p)
        {
            // P2P goes first because it skips the relay hop; a null result means the tunnel came
            // up but no handshake arrived, and it has already been taken down.
            var result = await TryTunnelAsync(tunnel, p2p, "P2P", ct);
            if (result is not null) return result;
            Log.Info("P2P não fechou; failover para relay");
        }
        if (tunnel.Endpoint is { } relay)
        {
            var result = await TryTunnelAsync(tunnel, relay, "relay", ct);
            // TryTunnelAsync always labels its result P2P, so the relay path must overwrite Kind
            // here.
            if (result is not null) return result with { Kind = PathKind.Relay };
        }
        // Reached when no LAN address answered and every tunnel endpoint present failed to
        // handshake, including when the grant carries neither endpoint.
        throw new InvalidOperationException("Nenhum caminho até o host respondeu — nem rede local, nem P2P, nem relay.");
    }

    private static async Task<(string Address, int Ms)?> MelhorDiretoAsync(
        System.Collections.Generic.IReadOnlyList<string> paths, CancellationToken ct)
    {
        // Probes that fail return null and are dropped; ties in latency keep the order of Paths,
        // because OrderBy is stable.
        var tarefas = paths.Select(async p => (Path: p, Ms: await ProbeAsync(p, ct))).ToArray();
        var resultados = await Task.WhenAll(tarefas);
        return resultados
            .Where(r => r.Ms is not null)
            .OrderBy(r => r.Ms)
            .Select(r => ((string, int)?)(r.Path, r.Ms!.Value))
            .FirstOrDefault();
    }

    /// <summary>
    /// Monta o túnel apontando `Endpoint` pro caminho escolhido.
    /// Null = subiu mas não fechou handshake em até 4 s — o ladder cai pro próximo.
    /// </summary>
    private async Task<ConnectivityResult?> TryTunnelAsync(
        TunnelInfo t, string endpoint, string rotulo, CancellationToken ct)
    {
        var hostInterno = t.HostTunnelAddress.Split('/')[0];
        var config = new WireGuardConfig
        {
            PrivateKey = t.PrivateKey,
            Address = t.Address,
            Peers =
            [
                new WireGuardPeer
                {
                    // Keepalive is 15 s instead of the peer default of 25, which keeps the
                    // client's NAT mapping fresh while the handshake is still pending.
                    PublicKey = t.PeerPublicKey,
                    Endpoint = endpoint,
                    PresharedKey = t.PresharedKey,
                    AllowedIPs = [hostInterno + "/32"],
                    PersistentKeepalive = 15, // mantém o NAT do cliente aberto
                },
            ],
        };

        Log.Info($"tentando {rotulo} via {endpoint}...");
        // Up first takes down any earlier tunnel, so each endpoint attempt starts from a freshly
        // written config.
        _tunnel.Up(config);
        try
        {
            var ok = await _tunnel.WaitForHandshakeAsync(HandshakeTimeout, ct) is not null;
            if (!ok)
            {
                // A cancelled wait also ends in null: the ladder stops here instead of trying the next.
                ct.ThrowIfCancellationRequested();
                Log.Warn($"{rotulo}: sem handshake em {HandshakeTimeout.TotalSeconds}s");
                _tunnel.Down(); // desce pro próximo tentar um endpoint limpo
                return null;
            }
            // The probe latency may be null; the tunnel still counts as closed because the handshake
            // already succeeded.
            var ms = await ProbeAsync(hostInterno, ct);
            Log.Info($"{rotulo} fechou; host {hostInterno} a {ms?.ToString() ?? "?"} ms");
            return new ConnectivityResult(PathKind.P2P, hostInterno, ms);
        }
        catch
        {
            // Cancelled or failed with the tunnel up: nothing resolved, so nothing stays up.
            _tunnel.Down();
            throw;
        }
    }

    private static async Task<int?> ProbeAsync(string address, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(DirectTimeout);
            var sw = Environment.TickCount64;
            // The probe only measures a TCP connect to the host's stream port; the connection is
            // closed right away and no data is sent.
            await client.ConnectAsync(address, SunshinePort, timeout.Token);
            return (int)(Environment.TickCount64 - sw);
        }
        // A failed or timed-out probe is null; the caller's cancellation goes up.
        catch when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
