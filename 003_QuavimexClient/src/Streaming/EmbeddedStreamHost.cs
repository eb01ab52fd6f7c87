/*
 * Serves as the stream host by running a separate helper process. Pairing runs in-process and
 * stores the certificate and key as PEM files. The pairing check, app-id lookup and launch go
 * through GameStreamClient using openssl and those files. StreamAsync launches the app and writes
 * the session parameters, including the AES key and IV, to a temporary JSON file. It then runs the
 * helper on that file and reads its stdout for event lines. The result combines the exit code,
 * stderr output and a reconnect flag.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Quavimex.Client.Broker;
using Quavimex.Client.Streaming.GameStream;

namespace Quavimex.Client.Streaming;

/// <summary>
/// O zenralia-stream.exe é o cliente GameStream compilado à parte, no estilo do
/// Moonlight: spawna o helper e lê a stdout dele.
/// </summary>
public sealed class EmbeddedStreamHost : IStreamHost
{
    private readonly string _helperExe;
    private readonly string _opensslExe;
    private readonly string _certPath;
    private readonly string _keyPath;

    public EmbeddedStreamHost(string helperExe, string opensslExe, string certPath, string keyPath)
    {
        _helperExe = helperExe;
        _opensslExe = opensslExe;
        _certPath = certPath;
        _keyPath = keyPath;
    }

    /// <summary>Procura o helper ao lado do .exe do launcher.</summary>
    public static string? LocateHelper()
    {
        // Only the launcher's own folder is checked; null tells the caller the helper is absent.
        var beside = Path.Combine(AppContext.BaseDirectory, "zenralia-stream.exe");
        return File.Exists(beside) ? beside : null;
    }

    /// <summary>Procura o openssl ao lado do .exe, depois em ZENRALIA_OPENSSL, depois no PATH.</summary>
    public static string LocateOpenssl()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "openssl.exe");
        if (File.Exists(beside)) return beside;

        var env = Environment.GetEnvironmentVariable("ZENRALIA_OPENSSL");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;

        // A bare "openssl" is left for process start to resolve through PATH. Nothing checks that
        // it exists, so a missing openssl only fails when it is run.
        return "openssl";
    }

    public event EventHandler<StreamConnectedEventArgs>? Connected;
    public event EventHandler<StreamTerminatedEventArgs>? Terminated;
    public event EventHandler<StreamStatusEventArgs>? Status;

    public async Task<bool> IsPairedAsync(string address, CancellationToken ct = default)
    {
        // Returns false without running openssl when either file is missing, for example before
        // the first pairing.
        if (!File.Exists(_certPath) || !File.Exists(_keyPath)) return false;
        return await GameStreamClient.IsPairedViaOpensslAsync(address, _certPath, _keyPath, _opensslExe, ct);
    }

    public async Task<StreamPairResult> PairAsync(string address, string pin, CancellationToken ct = default)
    {
        try
        {
            var pairing = new GameStreamPairing();
            var progress = new Progress<string>(m => Log.Info("[pair] " + m));
            // The certificate and key are written only after a successful pairing, so a refused
            // pairing leaves any earlier files untouched. Exceptions become a failed result, which
            // lets SessionFlow carry on to the stream.
            var ok = await pairing.PairAsync(address, pin, "quavimex", progress, ct);
            if (ok)
            {
                await File.WriteAllTextAsync(_certPath, pairing.CertPem, ct);
                await File.WriteAllTextAsync(_keyPath, pairing.KeyPem, ct);
            }
            return new StreamPairResult(ok, ok ? null : "pareamento recusado (PIN ainda não digitado?)");
        }
        catch (Exception ex)
        {
            return new StreamPairResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Used only for the dry run; nothing is launched.
    /// </summary>
    public string DescribeStream(SessionGrant grant)
        => $"{_helperExe} <config.json> — {grant.App} @ {grant.Host.Address} " +
           $"({grant.Stream.Width}x{grant.Stream.Height}@{grant.Stream.Fps}, embutido)";

    public async Task<StreamSessionResult> StreamAsync(SessionGrant grant, CancellationToken ct = default)
    {
        var host = grant.Host.Address;
        var s = grant.Stream;

        var options = new StreamOptions
        {
            Width = s.Width,
            Height = s.Height,
            Fps = s.Fps,
            BitrateKbps = s.BitrateKbps,
            Codec = ParseCodec(s.VideoCodec)
        };

        // The app id is looked up by name on the host before every launch, using the paired
        // certificate and key.
        var appId = await GameStreamClient.ResolveAppIdViaOpensslAsync(host, grant.App, _certPath, _keyPath, _opensslExe, ct);

        var session = await GameStreamClient.LaunchViaOpensslAsync(host, appId, options, _certPath, _keyPath, _opensslExe, ct);

        Log.Info($"launch OK ({grant.App} = appId {appId}): {session.RtspSessionUrl}");

        // Serialized with these member names as the JSON keys the helper reads. ToHexString writes
        // the key and IV as uppercase hex. The size comes from the grant, not from the launch
        // response.
        var config = new
        {
            address = session.Address,
            appVersion = session.AppVersion,
            gfeVersion = session.GfeVersion,
            rtspSessionUrl = session.RtspSessionUrl,
            serverCodecModeSupport = session.ServerCodecModeSupport,
            width = s.Width,
            height = s.Height,
            screenX = s.ScreenX,
            screenY = s.ScreenY,
            fps = s.Fps,
            bitrateKbps = s.BitrateKbps,
            supportedVideoFormats = options.SupportedVideoFormats,
            audioConfiguration = options.AudioConfiguration,
            aesKeyHex = Convert.ToHexString(session.AesKey),
            aesIvHex = Convert.ToHexString(session.AesIv),
        };

        // O helper lê a configuração de um arquivo (argv[1]), não do stdin — um temp minúsculo é mais
        // simples de depurar/repetir à mão do que mexer com a codificação do stdin.
        var configPath = Path.Combine(Path.GetTempPath(), $"zenralia-stream-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(configPath, JsonSerializer.Serialize(config), ct);
        // The temp file is deleted after the helper exits, fails or is cancelled. If writing the
        // file threw, this point is never reached.
        try
        {
            return await RunHelperAsync(host, configPath, ct);
        }
        finally
        {
            try { File.Delete(configPath); } catch { /* melhor esforço */ }
        }
    }

    private async Task<StreamSessionResult> RunHelperAsync(string host, string configPath, CancellationToken ct)
    {
        // Both output streams are redirected: stdout is parsed line by line and stderr is
        // collected for the result's Detail.
        var psi = new ProcessStartInfo(_helperExe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = false,
        };
        psi.ArgumentList.Add(configPath);

        using var p = Process.Start(psi)
            ?? throw new InvalidOperationException("não consegui iniciar " + _helperExe);

        // Set by the output handler and read only after the process has exited.
        var reconnect = false;

        // This runs once per stdout line. Every line is logged, but only lines starting with
        // "ZENRALIA-EVENT " are parsed. For example, "ZENRALIA-EVENT TERMINATED 3" gives event
        // TERMINATED and code 3. Unknown events are ignored.
        p.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of stdout.
            if (e.Data is null) return;
            Log.Info("[helper] " + e.Data);
            if (!e.Data.StartsWith("ZENRALIA-EVENT ", StringComparison.Ordinal)) return;

            var parts = e.Data.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line holding only "ZENRALIA-EVENT" yields no second element, so no case matches.
            switch (parts.ElementAtOrDefault(1))
            {
                case "CONNECTED":
                    Connected?.Invoke(this, new StreamConnectedEventArgs(host));
                    break;
                case "TERMINATED":
                    // A missing or non-numeric code leaves code at 0.
                    int.TryParse(parts.ElementAtOrDefault(2), out var code);
                    Terminated?.Invoke(this, new StreamTerminatedEventArgs($"helper reportou fim ({code})", code));
                    break;
                case "RECONNECT":
                    reconnect = true;
                    break;
            }
        };

        // Stdout is read through events while stderr is read to the end at the same time, so
        // neither pipe fills up and stalls the helper.
        p.BeginOutputReadLine();
        var stderr = p.StandardError.ReadToEndAsync(ct);

        try
        {
            // On cancellation, the helper's whole process tree is killed before rethrowing, and
            // the stderr task is not awaited.
            await p.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            Log.Warn("cancelado; encerrando o helper");
            TryKill(p);
            throw;
        }

        var exit = p.ExitCode;
        // Only exit code 0 counts as success. An exit of 3 gives "helper saiu com 3" and Code 3,
        // which SessionFlow returns.
        var ok = exit == 0;
        var reason = ok ? "encerrado normalmente" : $"helper saiu com {exit}";
        // Fires on every exit, so a run that also printed a TERMINATED line raises Terminated
        // twice.
        Terminated?.Invoke(this, new StreamTerminatedEventArgs(reason, exit));

        // An empty stderr becomes a null Detail, so SessionFlow logs nothing extra.
        var err = (await stderr).Trim();
        return new StreamSessionResult(ok, exit, reason)
        {
            Detail = err.Length > 0 ? err : null,
            Reconnect = reconnect,
        };
    }

    /// <summary>
    /// Case and surrounding spaces are ignored, so " H.265 " maps to Hevc; unrecognized names fall
    /// back to Auto.
    /// </summary>
    private static VideoCodec ParseCodec(string codec) => codec.Trim().ToLowerInvariant() switch
    {
        "h264" or "h.264" => VideoCodec.H264,
        "hevc" or "h265" or "h.265" => VideoCodec.Hevc,
        "av1" => VideoCodec.Av1,
        _ => VideoCodec.Auto,
    };

    private static void TryKill(Process p)
    {
        // Killing a process that has already exited is skipped, and any error while killing is
        // logged rather than thrown.
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
        catch (Exception ex) { Log.Error("falha encerrando o helper: " + ex.Message); }
    }
}

public sealed record StreamConnectedEventArgs(string Address);
