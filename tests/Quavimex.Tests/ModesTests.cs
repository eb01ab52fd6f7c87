using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Quavimex.Tests;

// The panel's non-UI modes, run as a member runs them: the panel executable with its own HOME,
// Moonlight's stand-in on PATH, Tailscale's stand-ins beside the executable. One class, so the
// Tailscale runs (one daemon, one state) never overlap.
// Shares the Tailscale stand-in (its state beside the tests) with JogarTests, so never alongside it.
[Collection("GameStreamPorts")]
public class ModesTests : IDisposable
{
    private static readonly string Moonlight = MoonlightDir();
    private readonly List<string> _homes = [];

    public void Dispose() => _homes.ForEach(h => Directory.Delete(h, true));

    private static string MoonlightDir([CallerFilePath] string f = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f)!, "..", "..", "stubs", "moonlight"));

    private (int Code, string Out, string Home) Panel(bool moonlightOnPath, string? peerPort, params string[] args)
    {
        var home = Directory.CreateTempSubdirectory("quavimex-modes-").FullName;
        _homes.Add(home);
        // LocalApplicationData (Log.Dir) only resolves when this folder exists.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "quavimex-panel"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment.Remove("XDG_CONFIG_HOME");
        if (moonlightOnPath) psi.Environment["PATH"] = Moonlight + Path.PathSeparator + psi.Environment["PATH"];
        if (peerPort != null) psi.Environment["TS_STUB_PEER_PORT"] = peerPort;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(90_000), "o painel não terminou");
        return (p.ExitCode, output + err.Result, home);
    }

    [Fact]
    public void Smoke_WritesExampleHosts_PrintsDryRunStream_ReleasesSession()
    {
        var (code, output, home) = Panel(true, null, "--smoke");
        Assert.True(code == 0, output);
        Assert.Contains("moonlight: Moonlight.exe stand-in", output);
        Assert.True(File.Exists(Path.Combine(home, ".local", "share", "Quavimex", "hosts.json")), output);
        // The first host's first game, with Moonlight's path first and host and app last.
        Assert.Contains(Path.Combine(Moonlight, "Moonlight.exe") + " stream --resolution", output);
        Assert.Contains(" Desktop" + Environment.NewLine, output);
        Assert.Contains("liberada (encerrado normalmente)", output);
    }

    [Fact]
    public void Smoke_UnknownHostOrNoMoonlight_Exit1WithMessage()
    {
        var (code, output, _) = Panel(true, null, "--smoke", "nenhum", "Desktop");
        Assert.Equal(1, code);
        Assert.Contains("host 'nenhum' não está em", output);

        (code, output, _) = Panel(false, null, "--smoke");
        Assert.Equal(1, code);
        Assert.Contains("moonlight-qt não encontrado", output);
    }

    [Fact]
    public void TailscaleTest_UpPrintsAddress_PingsPeer_ThenDown()
    {
        var peer = new TcpListener(IPAddress.Loopback, 0);
        peer.Start();
        try
        {
            var port = ((IPEndPoint)peer.LocalEndpoint).Port.ToString();
            var (code, output, _) = Panel(false, port, "--tailscale-test", "http://127.0.0.1:9", "chave", "127.0.0.1");
            Assert.True(code == 0, output);
            Assert.Matches(@"IP Tailscale desta máquina: 100\.\d+\.\d+\.\d+", output);
            Assert.Contains("pong from 127.0.0.1", output);
        }
        finally { peer.Stop(); }

        // 'down' ran: the node has no address any more.
        using var ip = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "tailscale.exe"), "ip -4")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        ip.WaitForExit();
        Assert.NotEqual(0, ip.ExitCode);
    }

    // Takes about 35 s: TailscaleEngine polls for an address for 30 s after a refused 'up'.
    [Fact]
    public void TailscaleTest_EmptyAuthKey_Exit1WithMessage()
    {
        var (code, output, _) = Panel(false, null, "--tailscale-test", "http://127.0.0.1:9", "");
        Assert.Equal(1, code);
        Assert.Contains("auth key refused", output);
        Assert.Contains("Tailscale não chegou a Running", output);
    }
}
