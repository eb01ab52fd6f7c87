using Quavimex.Client;
using Quavimex.Client.Broker;
using Quavimex.Client.Streaming;
using Quavimex.Client.Tunnel;

namespace Quavimex.Panel;

/// <summary>
/// `--smoke [hostId app]`: checagem de bring-up sem UI — a versão do Moonlight e uma sessão em
/// dry run (LocalFileBroker + DirectTunnel) que mostra a linha de comando do stream.
/// </summary>
internal static class SmokeTest
{
    public static int? TryRun(string[] args)
    {
        var i = Array.IndexOf(args, "--smoke");
        if (i < 0) return null;
        try
        {
            return RunAsync(args.Length > i + 2 ? (args[i + 1], args[i + 2]) : null).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("smoke test falhou: " + ex.Message);
            return 1;
        }
    }

    private static async Task<int> RunAsync((string HostId, string App)? alvo)
    {
        var moonlight = new MoonlightRunner(PanelSettings.Load().MoonlightPath);
        var versao = await moonlight.VersionAsync();
        if (!versao.Ok) throw new InvalidOperationException($"moonlight --version saiu com {versao.ExitCode}: {versao.StdErr}");
        Console.WriteLine("moonlight: " + versao.StdOut);

        // LocalFileBroker pede um hosts.json; sem ele, grava o exemplo.
        if (!File.Exists(LocalFileBroker.DefaultPath))
            Console.WriteLine("hosts.json de exemplo criado em " + LocalFileBroker.WriteExample());
        var broker = new LocalFileBroker();
        if (alvo is null)
        {
            var host = (await broker.ListHostsAsync())[0];
            var jogo = host.Games.FirstOrDefault() ?? throw new InvalidOperationException($"host '{host.HostId}' sem jogos");
            alvo = (host.HostId, jogo.App);
        }
        // Em dry run o SessionFlow imprime a linha do stream e libera a sessão.
        var codigo = await new SessionFlow(broker, moonlight, new DirectTunnel())
            .PlayAsync(alvo.Value.HostId, alvo.Value.App, dryRun: true);
        Console.WriteLine("smoke test ok");
        return codigo;
    }
}
