namespace Quavimex.Tunnel;

using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using Quavimex.Client;

/// <summary>
/// O Tailscale EMBUTIDO: tailscaled.exe (daemon) + tailscale.exe (CLI) vão ao lado do
/// app. O motor sobe a partir do próprio diretório, com state próprio, sem instalar
/// serviço de SO; copia a pasta portable pro PC e roda.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TailscaleEngine
{
    private readonly string _daemon, _cli, _stateDir;

    public TailscaleEngine()
    {
        var baseDir = AppContext.BaseDirectory;
        _daemon = Path.Combine(baseDir, "tailscaled.exe");
        _cli = Path.Combine(baseDir, "tailscale.exe");
        _stateDir = Path.Combine(baseDir, "ts-state");
    }

    public bool Available => File.Exists(_daemon) && File.Exists(_cli);

    /// <summary>
    /// Sobe o motor e junta esta máquina no control plane indicado, enrollando com a
    /// authKey e o nome da máquina como hostname. Devolve o IP 100.x.
    /// </summary>
    public async Task<string> UpAsync(
        string loginServer, string authKey, string controlHost, string controlIp, bool probeMtu = true,
        CancellationToken ct = default)
    {
        // Both executables must sit in the app's base directory; nothing is looked up on PATH.
        if (!Available) throw new FileNotFoundException("tailscaled.exe/tailscale.exe não estão ao lado do exe (rode o build).");
        // The hosts entry is written before the daemon starts, so the control host name resolves
        // even when the network's DNS cannot resolve it.
        EnsureHosts(controlHost, controlIp);
        EnsureDaemon(controlIp, probeMtu);

        // O backend demora a subir: até 20 tentativas.
        var up = "";
        for (var tentativa = 0; tentativa < 20; tentativa++)
        {
            // The 2 s wait comes before every attempt, so the first "up" call happens at least 2 s
            // after the daemon is started; all 20 attempts take up to about 40 s plus each CLI
            // run.
            await Task.Delay(2000, ct);
            up = await Cli(ct,
                "up", "--login-server=" + loginServer, "--authkey=" + authKey,
                "--hostname=" + Environment.MachineName, "--accept-dns=false",
                "--unattended", "--timeout=60s");
            // Empty output counts as success. Output that matches none of the "backend not ready"
            // messages also ends the loop, and the result is then judged only by the IP poll
            // below.
            if (up.Length == 0 || up.Contains("Success", StringComparison.OrdinalIgnoreCase)) break;
            if (up.Contains("failed to connect", StringComparison.OrdinalIgnoreCase)
                || up.Contains("no backend", StringComparison.OrdinalIgnoreCase)
                || up.Contains("Service Unavailable", StringComparison.OrdinalIgnoreCase)
                || up.Contains("is the Tailscale service running", StringComparison.OrdinalIgnoreCase))
            {
                Log.Info($"tailscale: backend ainda subindo (tentativa {tentativa + 1})...");
                continue;
            }
            break;
        }
        Log.Info("tailscale up: " + (up.Length == 0 ? "ok" : up));

        // After "up", the IP is polled for about 30 s; only an address starting with "100." counts
        // as Running.
        for (var tentativa = 0; tentativa < 30; tentativa++)
        {
            var ip = (await Cli(ct, "ip", "-4")).Split('\n').FirstOrDefault()?.Trim() ?? "";
            if (ip.StartsWith("100."))
            {
                Log.Info("tailscale: nesta máquina, IP " + ip);
                return ip;
            }
            await Task.Delay(1000, ct);
        }
        throw new InvalidOperationException("Tailscale não chegou a Running (sem IP 100.x).");
    }

    public async Task DownAsync(CancellationToken ct = default)
    {
        if (!Available) return;
        try { await Cli(ct, "down"); }
        catch (Exception e) { Log.Warn("tailscale down: " + e.Message); }
    }

    public Task<string> PingAsync(string peerIp, CancellationToken ct = default)
        => Cli(ct, "ping", "--c", "3", peerIp);

    /// <summary>
    /// Garante que o host de controle resolve sem depender do DNS da rede: grava
    /// `ip host` no arquivo hosts do Windows, de forma idempotente. Precisa de admin;
    /// sem permissão só registra um aviso.
    /// </summary>
    private static void EnsureHosts(string host, string ip)
    {
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(ip)) return;
        try
        {
            var hostsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
            var existentes = File.Exists(hostsFile) ? File.ReadAllLines(hostsFile) : [];
            // Only a line that already maps this IP to this very name skips the append.
            if (existentes.Any(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) is [var a, .. var nomes]
                && a == ip && nomes.Contains(host, StringComparer.OrdinalIgnoreCase))) return;
            File.AppendAllText(hostsFile, Environment.NewLine + ip + " " + host + Environment.NewLine);
            Log.Info("tailscale: hosts += " + ip + " " + host);
        }
        catch (Exception e)
        {
            Log.Warn("tailscale: não consegui escrever o hosts (" + e.Message + "); a resolução do control pode falhar");
        }
    }

    private void EnsureDaemon(string controlIp, bool probeMtu)
    {
        // Any running tailscaled, whether or not this app started it, is reused as it is, along
        // with its own state directory.
        if (Process.GetProcessesByName("tailscaled").Length > 0) return;
        Directory.CreateDirectory(_stateDir);
        Process.Start(new ProcessStartInfo(_daemon)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "--statedir=" + _stateDir },
        });
        // controlIp and probeMtu are not passed to the daemon, and DetectTunMtu is never called
        // here, so the tunnel runs at the daemon's default MTU.
        Log.Info($"tailscaled embutido iniciado (MTU padrão 1280)");
    }

    /// <summary>
    /// Maior payload que passa com DF = 1 no caminho até o control, convertido em MTU
    /// do túnel (entre 1000 e 1280). Cada tamanho tem 2 tentativas com timeout de 400 ms;
    /// sem resposta nenhuma, usa o piso 1000.
    /// </summary>
    private static int DetectTunMtu(string controlIp)
    {
        if (string.IsNullOrWhiteSpace(controlIp) || !IPAddress.TryParse(controlIp, out var destino)) return 1000;
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            { DontFragment = true, ReceiveTimeout = 400 };
            // Port 3479 is used as the echo target on the control host; the measurement needs a
            // reply from that host.
            var endpoint = new IPEndPoint(destino, 3479);
            var lixo = new byte[1500];
            var buffer = new byte[2048];
            // Sizes are tried from largest to smallest, and the first one that gets any reply
            // wins.
            foreach (var payload in (ReadOnlySpan<int>)[1360, 1300, 1240, 1180, 1120, 1060])
            {
                for (var tentativa = 0; tentativa < 2; tentativa++)
                {
                    try
                    {
                        // datagrama de payload - 28 bytes (cabeçalhos IP + UDP) com DF ligado;
                        // se grande demais para o caminho, o envio ou a resposta falham.
                        socket.SendTo(lixo, 0, payload - 28, SocketFlags.None, endpoint);
                        EndPoint remoto = new IPEndPoint(IPAddress.Any, 0);
                        socket.ReceiveFrom(buffer, ref remoto);
                        // Subtracting 80 leaves room for tunnel overhead. For example, 1360 gives
                        // 1280 and 1060 gives 1000, so the clamp only matters outside this list.
                        var tun = Math.Clamp(payload - 80, 1000, 1280);
                        Log.Info($"path MTU medido: {payload} (fio) -> tun {tun}");
                        return tun;
                    }
                    catch { /* sem resposta nesta: tenta de novo ou desce */ }
                }
            }
            Log.Warn("sondagem de MTU: nada passou; usando piso 1000");
            return 1000;
        }
        catch (Exception e)
        {
            Log.Warn("sondagem de MTU falhou (" + e.Message + "); usando piso 1000");
            return 1000;
        }
    }

    private async Task<string> Cli(CancellationToken ct, params string[] args)
    {
        var psi = new ProcessStartInfo(_cli)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("não consegui iniciar tailscale.exe");
        // Both streams are read at the same time as the process runs, because a full stderr pipe
        // could otherwise block the child process and the wait would never finish.
        var outTask = p.StandardOutput.ReadToEndAsync(ct);
        var errTask = p.StandardError.ReadToEndAsync(ct);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { p.Kill(true); throw; }
        var output = await outTask;
        var err = await errTask;
        // stdout and stderr are joined, so callers look for error phrases in one string whichever
        // stream carries them.
        return (output + err).Trim();
    }
}
