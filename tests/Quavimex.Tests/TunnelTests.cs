/*
 * Checks how WireGuardTunnel.UpAsync chooses a path from a session grant. A LAN address that
 * accepts a connection on 47989 is returned as is, and no tunnel comes up. Otherwise the tunnel is
 * brought up over the P2P endpoint, then over the relay, and the host's tunnel address is
 * returned. GetStats is null whenever no tunnel is up, including after DownAsync. It is also null
 * after an attempt where no path gives a handshake, which throws InvalidOperationException.
 */
#pragma warning disable CA1416 // WireGuardTunnel is marked Windows-only; the Tunnel stand-in runs it here
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Quavimex.Client.Broker;
using Quavimex.Tunnel;

namespace Quavimex.Tests;

// WireGuardTunnel over the Tunnel stand-in. 127.0.0.5 answers on 47989 when a test listens there,
// 127.0.0.6 never does; the stand-in handshakes with 127.0.0.1 endpoints only, so 127.0.0.9 plays an
// unreachable one.
public class TunnelTests
{
    /// <summary>
    /// 32 random bytes in Base64, the size of a WireGuard key, so each Grant call gets fresh keys.
    /// </summary>
    private static string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static SessionGrant Grant(string? p2p, string relay, params List<string> lan) => new()
    {
        SessionId = "s1",
        App = "Steam",
        Host = new HostOffer { HostId = "pc1", DisplayName = "PC 1", Address = lan[0], Addresses = lan },
        Tunnel = new TunnelInfo
        {
            PrivateKey = Key(), Address = "10.60.0.5/32", PeerPublicKey = Key(),
            P2PEndpoint = p2p, Endpoint = relay, HostTunnelAddress = "127.0.0.2/32",
        },
    };

    [Fact]
    public async Task UpAsync_PicksTheLanAddressThatAnswers_WithoutATunnel()
    {
        var lan = new TcpListener(IPAddress.Parse("127.0.0.5"), 47989);
        lan.Start();
        try
        {
            var wg = new WireGuardTunnel();
            var address = await wg.UpAsync(Grant("127.0.0.1:51820", "127.0.0.1:51821", "127.0.0.6", "127.0.0.5"));

            Assert.Equal("127.0.0.5", address);
            Assert.Equal(PathKind.Direct, wg.LastResult!.Kind);
            Assert.Null(wg.GetStats()); // no tunnel brought up
        }
        finally { lan.Stop(); }
    }

    [Fact]
    public async Task UpAsync_WithoutLan_BringsTheTunnelUpOverP2P_AndDownAsyncTakesItDown()
    {
        var wg = new WireGuardTunnel();
        var address = await wg.UpAsync(Grant("127.0.0.1:51820", "127.0.0.1:51821", "127.0.0.6"));

        Assert.Equal("127.0.0.2", address); // the host's tunnel address, not its LAN one
        Assert.Equal(PathKind.P2P, wg.LastResult!.Kind);
        var stats = wg.GetStats();
        Assert.True(stats is { IsHandshaking: true, TxBytes: > 0 });

        await wg.DownAsync();
        Assert.Null(wg.GetStats());
    }

    [Fact]
    public async Task UpAsync_FailsOverToRelay_WhenP2PGivesNoHandshake_AndThrowsWhenNoPathCloses()
    {
        var wg = new WireGuardTunnel();
        var address = await wg.UpAsync(Grant("127.0.0.9:51820", "127.0.0.1:51821", "127.0.0.6"));
        Assert.Equal("127.0.0.2", address);
        Assert.Equal(PathKind.Relay, wg.LastResult!.Kind);
        Assert.True(wg.GetStats() is { IsHandshaking: true });

        await Assert.ThrowsAsync<InvalidOperationException>(() => wg.UpAsync(Grant(null, "127.0.0.9:51821", "127.0.0.6")));
        Assert.Null(wg.GetStats()); // the failed attempt left no tunnel up
    }
}
