namespace Quavimex.Client.Streaming;

/// <summary>
/// Controla o moonlight-qt como processo externo.
///
/// Localiza o Moonlight.exe: caminhos de instalação padrão → PATH; falha com mensagem
/// clara se não achou. Cada comando (stream, list, pair) roda o executável com
/// stdout/stderr redirecionados e devolve exit code + saídas.
/// </summary>
public sealed class MoonlightRunner : IStreamHost
{
    private readonly string _exe;

    public string ExecutablePath => _exe;

    public MoonlightRunner(string? explicitPath = null)
    {
        // An explicit path is taken as given and is not checked for existence; only a failed
        // search throws here.
        _exe = explicitPath ?? Locate()
            ?? throw new FileNotFoundException(
                "moonlight-qt não encontrado. Instale de https://github.com/moonlight-stream/moonlight-qt/releases " +
                "ou aponte o caminho com --moonlight <caminho>.");
    }

    /// <summary>Procura o Moonlight.exe nos caminhos de instalação padrão e depois no PATH.</summary>
    public static string? Locate()
    {
        // Caminhos de instalação conhecidos, montados a partir das variáveis de ambiente.
        string? env(string name) => Environment.GetEnvironmentVariable(name);
        // An unset variable yields a relative path, which File.Exists resolves against the current
        // directory.
        var candidates = new[]
        {
            System.IO.Path.Combine(env("ProgramFiles")        ?? string.Empty, "Moonlight Game Streaming", "Moonlight.exe"),
            System.IO.Path.Combine(env("ProgramFiles(x86)")    ?? string.Empty, "Moonlight Game Streaming", "Moonlight.exe"),
            System.IO.Path.Combine(env("LOCALAPPDATA")        ?? string.Empty, "Programs",                "Moonlight Game Streaming", "Moonlight.exe"),
        };
        // The fixed install folders win over PATH, in the order listed.
        return candidates.FirstOrDefault(System.IO.File.Exists) ?? FindOnPath("Moonlight.exe");
    }

    /// <summary>
    /// Monta os argumentos de
    /// <c>moonlight stream &lt;host&gt; &lt;app&gt; --resolution --fps --bitrate --quit-after</c>
    /// a partir de <c>grant.Stream</c>, que vem do broker.
    /// </summary>
    public static List<string> BuildStreamArgs(Broker.SessionGrant grant)
    {
        var s = grant.Stream;

        // The named options come first and the host address and app name are the last two
        // positional arguments, in that order.
        var args = new List<string>(16)
        {
            "stream",
            // Formato WxH.
            "--resolution", $"{s.Width}x{s.Height}",
            "--fps",        s.Fps.ToString(),
            // kbps.
            "--bitrate",    s.BitrateKbps.ToString(),
            // "fullscreen" | "windowed".
            "--display-mode", s.DisplayMode,
            // "h264" | "hevc" | "av1".
            "--video-codec", s.VideoCodec,
            // Em fullscreen, segura Win/Alt+Tab.
            "--capture-system-keys", s.CaptureSystemKeys ? "fullscreen" : "never",
            "--quit-after",
            grant.Host.Address,
            grant.App,
        };
        return args;
    }

    /// <summary>Executa <c>moonlight stream</c> e aguarda o processo encerrar.</summary>
    public async Task<ProcessResult> StreamAsync(Broker.SessionGrant grant, CancellationToken ct = default)
    {
        var args = BuildStreamArgs(grant);
        Log.Info($"streamando {grant.App} @ {grant.Host.Address} ({grant.Stream.Width}x{grant.Stream.Height}@{grant.Stream.Fps})");
        return await RunAsync(args, ct);
    }

    /// <summary>
    /// <c>moonlight list &lt;host&gt;</c> — lista os apps do host.
    /// </summary>
    public async Task<ProcessResult> ListAppsAsync(string address, CancellationToken ct = default)
        => await RunAsync(new[] { "list", address }, ct);

    /// <summary>
    /// <c>moonlight pair &lt;host&gt; --pin &lt;pin&gt;</c> — PIN automático, sem digitar nada no Moonlight.
    /// </summary>
    public async Task<ProcessResult> PairAsync(string address, string pin, CancellationToken ct = default)
    {
        Log.Info($"pareando com {address} (PIN automático)");
        return await RunAsync(new[] { "pair", address, "--pin", pin }, ct);
    }

    /// <summary>Smoke test: <c>moonlight --version</c>.</summary>
    public async Task<ProcessResult> VersionAsync(CancellationToken ct = default)
        => await RunAsync(new[] { "--version" }, ct);

    public async Task<ProcessResult> HelpAsync(CancellationToken ct = default)
        => await RunAsync(new[] { "--help" }, ct);

    private async Task<ProcessResult> RunAsync(IEnumerable<string> args, CancellationToken ct)
    {
        // The console window is not suppressed; UseShellExecute must stay false or ArgumentList
        // and redirection cannot be used.
        var psi = new System.Diagnostics.ProcessStartInfo(_exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            UseShellExecute        = false,      // obrigatório para redirecionar std*
            CreateNoWindow         = false,
        };
        // ArgumentList passes each item as its own argument, so addresses and app names with
        // spaces need no manual quoting.
        foreach (var a in args) psi.ArgumentList.Add(a)  ;
        using var p = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("não consegui iniciar " + _exe);

        // Both pipes are drained before waiting for exit; waiting first could block once the child
        // fills an output buffer.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        // The caller's token ends the wait; the process is then killed with its child processes
        // and the cancellation is rethrown, so no ProcessResult is produced.
        try                                          { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { 
            Log.Warn("cancelado; encerrando o moonlight"); TryKill(p); 
            throw; 
        }
        // The exit code is read before awaiting the output tasks; both are complete once the
        // process has exited and the pipes are closed.
        var exit = p.ExitCode;
        var outText = (await stdout).Trim();
        var errText = (await stderr).Trim();

        return new ProcessResult(exit, outText, errText);
    }

    /// <summary>
    /// Kill failures, such as a process that has already exited, are logged and swallowed so they
    /// do not replace the cancellation exception.
    /// </summary>
    private static void TryKill(System.Diagnostics.Process p)
    { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch (Exception ex) {
            Log.Error("falha encerrando o moonlight: " + ex.Message); } }

    public event EventHandler<StreamConnectedEventArgs>? Connected;

    public event EventHandler<StreamStatusEventArgs>? Status;

    public event EventHandler<StreamTerminatedEventArgs>? Terminated;

    /// <summary>Considera pareado quando <c>moonlight list &lt;host&gt;</c> sai com sucesso.</summary>
    public async Task<bool> IsPairedAsync(string address, CancellationToken ct = default)
        => (await ListAppsAsync(address, ct)).Ok;

    /// <summary>Linha de comando do stream em forma legível, para log e debug.</summary>
    public string DescribeStream(Broker.SessionGrant grant)
        => _exe + " " + string.Join(' ', BuildStreamArgs(grant).Select(QuoteArg));

    /// <summary>
    /// The interface version turns a nonzero exit into Ok=false with the exit code and stderr in
    /// the error text.
    /// </summary>
    async Task<StreamPairResult> IStreamHost.PairAsync(string address, string pin, CancellationToken ct)
    {
        var result = await PairAsync(address, pin, ct);
        return new StreamPairResult(result.Ok, result.Ok ? null : $"retornou {result.ExitCode}: {result.StdErr}");
    }

    async Task<StreamSessionResult> IStreamHost.StreamAsync(Broker.SessionGrant grant, CancellationToken ct)
    {
        var result = await StreamAsync(grant, ct);
        var reason = result.Ok ? "encerrado normalmente" : $"moonlight saiu com {result.ExitCode}";
        // Terminated is raised only after the process has ended, and only when StreamAsync
        // returns; a cancellation skips it.
        Terminated?.Invoke(this, new StreamTerminatedEventArgs(reason, result.ExitCode));
        // Stderr comes before stdout, empty parts are dropped, and Detail is null only when both
        // are empty.
        var detail = string.Join("\n", new[] { result.StdErr, result.StdOut }.Where(s => s.Length > 0));
        return new StreamSessionResult(result.Ok, result.ExitCode, reason)
        {
            Detail = detail.Length == 0 ? null : detail,
        };
    }

    /// <summary>
    /// Used only to build the display string in DescribeStream; launching relies on ArgumentList
    /// instead.
    /// </summary>
    private static string QuoteArg(string arg)
    {
        // Only spaces trigger quoting, so an app name like "Steam Big Picture" shows up as one
        // quoted token.
        if (!arg.Contains(' ')) return arg;
        return "\"" + arg + "\"";
    }

    /// <summary>
    /// Empty PATH entries are skipped and each directory is trimmed; the first existing match in
    /// PATH order wins.
    /// </summary>
    internal static string? FindOnPath(string exe)
        => (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => System.IO.Path.Combine(dir.Trim(), exe))
            .FirstOrDefault(System.IO.File.Exists);
}
