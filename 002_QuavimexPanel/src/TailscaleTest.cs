/*
 * Runs a command-line Tailscale check when its switch is present. It brings up a TailscaleEngine,
 * prints this machine's address, pings a peer if one was given, and then brings the engine down on
 * every path. A null result from TryRun means the switch is absent; any other value is the exit
 * code.
 */
using Quavimex.Tunnel;

namespace Quavimex.Panel;

/// <summary>
/// `--tailscale-test &lt;loginServer&gt; &lt;authKey&gt; [peerIp]`: sobe o Tailscale embutido, mostra
/// o IP desta máquina, pinga o par quando dado e derruba.
/// </summary>
internal static class TailscaleTest
{
    public static int? TryRun(string[] args)
    {
        var i = Array.IndexOf(args, "--tailscale-test");
        if (i < 0) return null;
        // Two values must follow the switch; for example, with the switch at index 0, args.Length
        // must be at least 3.
        if (args.Length < i + 3)
        {
            Console.Error.WriteLine("uso: --tailscale-test <loginServer> <authKey> [peerIp]");
            return 1;
        }
        return RunAsync(args[i + 1], args[i + 2], args.Length > i + 3 ? args[i + 3] : null).GetAwaiter().GetResult();
    }

    private static async Task<int> RunAsync(string loginServer, string authKey, string? peer)
    {
        var engine = new TailscaleEngine();
        try
        {
            Console.WriteLine("IP Tailscale desta máquina: " + await engine.UpAsync(loginServer, authKey, "", ""));
            if (peer != null) Console.WriteLine($"ping {peer}:\n" + await engine.PingAsync(peer));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("teste do Tailscale falhou: " + ex.Message);
            return 1;
        }
        finally { await engine.DownAsync(); }
    }
}
