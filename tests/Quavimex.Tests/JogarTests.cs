/*
 * Runs a whole play session against a broker started from a JSON data file and a game stream host
 * started in this process, once through the embedded helper and once through the Moonlight runner.
 * InitializeAsync writes the data, starts both servers and sets environment variables.
 * DisposeAsync cancels the host's token, awaits the host, disposes the broker and deletes the
 * temporary folder. Each case logs in and plays pc-1's celeste. It then checks the exit code, the
 * pairing, the Connected event and that the host can be requested again.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Quavimex.Client;
using Quavimex.Client.Broker;
using Quavimex.Client.Streaming;
using Quavimex.Stubs.Broker;
using Quavimex.Tunnel;

namespace Quavimex.Tests;

/// <summary>Jogar as the panel joins it: broker, Tailscale, pairing, launch, stream, release (needs X and openssl).</summary>
[Collection("GameStreamPorts")]
public sealed class JogarTests : IAsyncLifetime
{
    /// <summary>
    /// Must name the same port passed to the broker at start and written as tsLoginServer in
    /// broker.json, so changing one alone breaks the login.
    /// </summary>
    private const string Url = "http://127.0.0.1:5192";
    private readonly CancellationTokenSource _stop = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("quavimex-jogar").FullName;
    private WebApplication? _broker;
    /// <summary>
    /// Starts completed so DisposeAsync can await it even when InitializeAsync failed before the
    /// host was started.
    /// </summary>
    private Task _host = Task.CompletedTask;

    /// <summary>
    /// CallerFilePath fills f with this source file's path at compile time, so the executable is
    /// found two folders up from the test project's sources rather than from the build output.
    /// </summary>
    private static string Moonlight([CallerFilePath] string f = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f)!, "..", "..", "stubs", "moonlight", "Moonlight.exe"));

    public async Task InitializeAsync()
    {
        var dados = Path.Combine(_dir, "broker.json");
        // The PIN 1234 matches the host's --pin, and the game is stored as celeste while the host
        // offers Celeste.
        File.WriteAllText(dados, """
            { "users": [ { "email": "m@q.test", "password": "s" } ],
              "hosts": [ { "hostId": "pc-1", "displayName": "PC 1", "address": "127.0.0.1", "pairingPin": "1234",
                           "tunnel": { "tsLoginServer": "http://127.0.0.1:5192", "tsAuthKey": "k", "hostTailscaleIp": "127.0.0.1" },
                           "games": [ { "app": "celeste" } ] } ] }
            """);
        _broker = await BrokerServer.StartAsync(["--data", dados, "--port", "5192"]);
        _host = GameStreamHost.HostServer.RunAsync(["--pin", "1234", "--apps", "Celeste", "--bind", "127.0.0.1"], _stop.Token);
        Environment.SetEnvironmentVariable("ZENRALIA_STUB_SECONDS", "2");
        Environment.SetEnvironmentVariable("MOONLIGHT_STUB_SECONDS", "1");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        await _host;
        if (_broker is not null) await _broker.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    [Theory]
    [InlineData(true, 137)]
    [InlineData(false, 0)]
#pragma warning disable CA1416 // 004 is marked Windows-only; its stand-ins run here
    public async Task Jogar_pareia_abre_o_stream_e_libera_a_maquina(bool embutido, int codigoEsperado)
    {
        using var broker = await HttpBroker.LoginAsync(Url, "m@q.test", "s");
        IStreamHost stream = embutido
            ? new EmbeddedStreamHost(Path.Combine(AppContext.BaseDirectory, "zenralia-stream"),
                EmbeddedStreamHost.LocateOpenssl(), Path.Combine(_dir, "cert.pem"), Path.Combine(_dir, "key.pem"))
            : new MoonlightRunner(Moonlight());
        var conectado = false;
        // The helper's window stays until the member leaves it; here it ends as Ctrl+Alt+End ends it.
        stream.Connected += (_, _) =>
        {
            conectado = true;
            // Kills every process of that name on the machine, not just this test's, which is why
            // these tests share a collection.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("zenralia-stream")) p.Kill(true);
        };
        using var tunnel = new TailscaleTunnel();

        var codigo = await new SessionFlow(broker, stream, tunnel).PlayAsync("pc-1", "celeste", dryRun: false);

        Assert.Equal(codigoEsperado, codigo);
        Assert.True(await stream.IsPairedAsync("127.0.0.1"));
        // Only the helper reports the connection; Moonlight's command line says nothing of it.
        Assert.Equal(embutido, conectado);
        // Released: the host can be taken again.
        var grant = await broker.RequestSessionAsync("pc-1", "celeste");
        await broker.ReleaseSessionAsync(grant.SessionId, "teste");
    }
#pragma warning restore CA1416
}
