using System.Diagnostics;

namespace Quavimex.Tests;

// zenralia-stream run as the panel runs it: the helper with a config file, its events on stdout.
// The runs with a window need an X display (xvfb-run in CI); the engine is the C stand-in beside it.
// Never alongside JogarTests: it kills every zenralia-stream, and the menu tests press keys on the
// display that its helper's engine would see too.
[Collection("GameStreamPorts")]
public class ZenraliaStreamTests
{
    private static Process Helper(string json, int stubSeconds = 0)
    {
        var cfg = Path.Combine(Directory.CreateTempSubdirectory("zenralia-").FullName, "config.json");
        File.WriteAllText(cfg, json);
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "zenralia-stream"), cfg)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (stubSeconds > 0) psi.Environment["ZENRALIA_STUB_SECONDS"] = stubSeconds.ToString();
        return Process.Start(psi)!;
    }

    private static string Config(string rtsp, int fps)
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "precisa de um display X (xvfb-run)");
        return $$"""
            {"address":"127.0.0.1","appVersion":"7.1.431.-1","gfeVersion":"3.23.0.74","rtspSessionUrl":"{{rtsp}}",
             "serverCodecModeSupport":1,"width":640,"height":360,"screenX":0,"screenY":0,"fps":{{fps}},
             "bitrateKbps":10000,"supportedVideoFormats":1,"audioConfiguration":0,
             "aesKeyHex":"00112233445566778899AABBCCDDEEFF","aesIvHex":"0102030405060708090A0B0C0D0E0F10"}
            """;
    }

    private static string Xdotool(params string[] args)
    {
        using var x = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        var output = x.StandardOutput.ReadToEnd();
        x.WaitForExit();
        return output.Trim();
    }

    // Ctrl+Alt+Home held as a member holds it; the engine polls the keyboard for it.
    private static void Menu() => Xdotool("keydown", "ctrl+alt+Home", "sleep", "0.2", "keyup", "ctrl+alt+Home");

    private static string MenuVisivel()
    {
        for (var i = 0; i < 40; i++, Thread.Sleep(250))
        {
            if (Xdotool("search", "--onlyvisible", "--name", "^zenralia-menu$") is { Length: > 0 } id) return id;
        }
        throw new Xunit.Sdk.XunitException("o menu não apareceu");
    }

    // A helper streaming, its engine connected and its stdout drained, ready for the menu.
    private static Process Transmitindo()
    {
        var p = Helper(Config("rtsp://127.0.0.1:48010", 30), stubSeconds: 120);
        var conectado = new TaskCompletionSource();
        p.OutputDataReceived += (_, e) => { if (e.Data?.Contains("CONNECTED") == true) conectado.TrySetResult(); };
        p.BeginOutputReadLine();
        Assert.True(conectado.Task.Wait(30_000), "o engine não conectou");
        return p;
    }

    // Sair in the open menu ends the helper: the menu, a window of its own, goes with the stream window.
    [Fact]
    public void MenuSair_EncerraOHelper()
    {
        using var p = Transmitindo();
        try
        {
            Menu();
            MenuVisivel();
            Thread.Sleep(500);
            // Tab three times reaches Sair, the menu's third button.
            Xdotool("key", "Tab", "Tab", "Tab", "Return");
            Assert.True(p.WaitForExit(15_000), "o menu manteve o helper aberto");
        }
        finally
        {
            if (!p.HasExited) p.Kill(true);
        }
    }

    // The menu closed from outside (Alt+F4 on Windows) opens again with the next Ctrl+Alt+Home.
    [Fact]
    public void MenuFechadoPorFora_AbreDeNovo()
    {
        using var p = Transmitindo();
        try
        {
            Menu();
            Xdotool("windowclose", MenuVisivel());
            Thread.Sleep(500);
            Menu();
            MenuVisivel();
            Assert.False(p.HasExited);
        }
        finally
        {
            if (!p.HasExited) p.Kill(true);
        }
    }

    [Fact]
    public void ConfigQueNaoLe_SaiComCodigo2SemJanela()
    {
        using var p = Helper("{ \"width\": ");
        var err = p.StandardError.ReadToEnd();
        Assert.True(p.WaitForExit(30_000));
        Assert.Equal(2, p.ExitCode);
        Assert.Contains("config inválido (", err);
    }

    // Keys as EmbeddedStreamHost writes them (camelCase, aesKeyHex/aesIvHex). A good config reaches
    // the engine through the marshalled struct and its events come back; one the engine refuses
    // ends in STAGEFAILED and the start's nonzero code as TERMINATED.
    [Theory]
    [InlineData("rtsp://127.0.0.1:48010", 30, new[] { "ZENRALIA-EVENT CONNECTED", "decode unit #0", "ZENRALIA-EVENT TERMINATED 0", "zenralia_stream_start = 0" })]
    [InlineData("rtsp://127.0.0.1:48010", 0, new[] { "ZENRALIA-EVENT STAGEFAILED", "zenralia_stream_start = 22", "ZENRALIA-EVENT TERMINATED 22" })]
    public async Task ConfigDoPainel_ChegaAoEngineEOsEventosSaem(string rtsp, int fps, string[] expected)
    {
        using var p = Helper(Config(rtsp, fps), stubSeconds: 1);
        var lines = new List<string>();
        try
        {
            // The window stays open after the stream ends: reading stops once the start's result
            // and a TERMINATED line (before or after it) are in.
            var read = Task.Run(() =>
            {
                while (p.StandardOutput.ReadLine() is { } l)
                {
                    lines.Add(l);
                    if (lines.Exists(x => x.Contains("zenralia_stream_start =")) && lines.Exists(x => x.Contains("TERMINATED"))) break;
                }
            });
            Assert.True(await Task.WhenAny(read, Task.Delay(60_000)) == read, "sem resultado do engine:\n" + string.Join('\n', lines));
        }
        finally
        {
            p.Kill(true);
            p.WaitForExit();
        }
        var output = string.Join('\n', lines);
        foreach (var e in expected) Assert.Contains(e, output);
    }
}
