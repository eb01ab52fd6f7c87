// Stand-in for a game PC's GameStream host (its HTTP 47989 / HTTPS 47984 control server):
// /serverinfo, the PIN pairing with real crypto, /applist and /launch, on 127.0.0.1 by default.
// Usage: GameStreamHost --pin 1234 --apps "Desktop,Steam" [--bind 127.0.0.1] [--state <dir>]
using System.Collections.Specialized;
using System.Formats.Asn1;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace GameStreamHost;

public sealed class HostServer
{
    private readonly string _pin;
    private readonly string _bind;
    private readonly string[] _apps;
    private readonly string? _stateDir;
    private readonly X509Certificate2 _cert;
    private readonly List<X509Certificate2> _paired = [];
    private readonly Lock _gate = new();
    private Pending? _pending; // one pairing at a time, like a host with one PIN prompt

    private sealed class Pending
    {
        public required byte[] Key;
        public required X509Certificate2 Client;
        public byte[] ServerSecret = [], ServerChallenge = [], ClientHash = [];
    }

    public static async Task Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        await RunAsync(args, cts.Token);
    }

    /// <summary>Both ports are bound when this returns; the task ends once ct is cancelled.</summary>
    public static Task RunAsync(string[] args, CancellationToken ct)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        // The PIN is fixed from --pin when the process starts and is checked by every pairing,
        // whereas a real GameStream host has the user type, at the host, the PIN the client shows
        // for that one pairing.
        var host = new HostServer(Arg("--pin") ?? throw new ArgumentException("--pin é obrigatório"),
            Arg("--bind") ?? "127.0.0.1", (Arg("--apps") ?? "Desktop").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
            Arg("--state"));
        var http = new TcpListener(IPAddress.Parse(host._bind), 47989);
        var https = new TcpListener(IPAddress.Parse(host._bind), 47984);
        http.Start();
        try { https.Start(); } catch { http.Stop(); throw; }
        Console.WriteLine($"GameStreamHost em {host._bind}:47989/47984, apps: {string.Join(", ", host._apps)}");
        return Task.WhenAll(host.AcceptAsync(http, false, ct), host.AcceptAsync(https, true, ct));
    }

    private HostServer(string pin, string bind, string[] apps, string? stateDir)
    {
        (_pin, _bind, _apps, _stateDir) = (pin, bind, apps, stateDir);
        var certFile = stateDir is null ? null : Path.Combine(stateDir, "cert.pem");
        var keyFile = stateDir is null ? null : Path.Combine(stateDir, "key.pem");
        if (certFile is not null && File.Exists(certFile))
            _cert = X509Certificate2.CreateFromPemFile(certFile, keyFile);
        else
        {
            var rsa = RSA.Create(2048);
            _cert = new CertificateRequest("CN=GameStreamHost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            if (stateDir is not null)
            {
                Directory.CreateDirectory(stateDir);
                File.WriteAllText(certFile!, _cert.ExportCertificatePem());
                File.WriteAllText(keyFile!, rsa.ExportPkcs8PrivateKeyPem());
            }
        }
        var clients = stateDir is null ? null : Path.Combine(stateDir, "clients.pem");
        if (clients is not null && File.Exists(clients))
        {
            var known = new X509Certificate2Collection();
            known.ImportFromPemFile(clients);
            _paired.AddRange(known);
        }
    }

    private async Task AcceptAsync(TcpListener listener, bool tls, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync(ct);
                _ = ServeAsync(tcp, tls, ct);
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); }
    }

    private async Task ServeAsync(TcpClient tcp, bool tls, CancellationToken ct)
    {
        using var _ = tcp;
        try
        {
            Stream stream = tcp.GetStream();
            X509Certificate2? client = null;
            if (tls)
            {
                // Any client certificate is let in; only a paired one gets PairStatus 1 and the apps.
                var ssl = new SslStream(stream, false, (_, _, _, _) => true);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _cert, ClientCertificateRequired = true }, ct);
                client = ssl.RemoteCertificate as X509Certificate2;
                stream = ssl;
            }
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            var line = await reader.ReadLineAsync(ct);
            if (line is null) return; // a bare TCP connect (latency probe)
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync(ct))) { }

            var uri = new Uri("http://host" + line.Split(' ')[1]);
            var path = uri.AbsolutePath.Trim('/');
            var paired = client is not null && IsPaired(client);
            XElement answer;
            try { answer = Handle(path, HttpUtility.ParseQueryString(uri.Query), tls, paired); }
            catch (Exception ex) { answer = Status(400, ex.Message); } // malformed pairing values
            Console.WriteLine($"{(tls ? "https" : "http")} /{path} -> {answer.Attribute("status_code")!.Value}");

            var body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + answer.ToString(SaveOptions.DisableFormatting));
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/xml\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, ct);
            await stream.WriteAsync(body, ct);
            await stream.FlushAsync(ct);
            if (stream is SslStream s) { await s.ShutdownAsync(); s.Dispose(); }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("conexão encerrada: " + ex.Message);
        }
    }

    private XElement Handle(string path, NameValueCollection q, bool tls, bool paired)
    {
        switch (path)
        {
            case "serverinfo":
                // serverinfo answers fixed version strings and state SERVER_FREE even after a
                // launch, where a real host reports itself busy and names the running game.
                return Ok(new XElement("hostname", Environment.MachineName), new XElement("appversion", "7.1.431.-1"),
                    new XElement("GfeVersion", "3.23.0.74"), new XElement("PairStatus", tls && paired ? 1 : 0),
                    new XElement("state", "SERVER_FREE"), new XElement("ServerCodecModeSupport", 259));
            case "pair":
                return Pair(q, tls && paired);
            case "unpair":
                // Unpair here only drops a pairing in progress: certificates already in _paired,
                // and in clients.pem, stay paired, while a real host forgets the client on unpair.
                lock (_gate) _pending = null;
                return Ok();
            case "applist" or "launch" when !(tls && paired):
                return Status(401, "The client is not authorized. Certificate verification failed.");
            case "applist":
                return Ok(_apps.Select((a, i) => new XElement("App", new XElement("AppTitle", a), new XElement("ID", i + 1),
                    new XElement("IsHdrSupported", 0))).ToArray());
            // Launch only checks the arguments and logs. It starts no app, and nothing in this
            // stub listens on the rtsp port it answers. A real host starts the app and the stream
            // there.
            case "launch":
                if (!int.TryParse(q["appid"], out var id) || id < 1 || id > _apps.Length) return Status(404, "app desconhecido");
                if (q["rikey"] is not { Length: 32 } key || !key.All(Uri.IsHexDigit) || !int.TryParse(q["rikeyid"], out _))
                    return Status(400, "rikey/rikeyid inválidos");
                Console.WriteLine($"iniciando {_apps[id - 1]} ({q["mode"]})");
                return Ok(new XElement("sessionUrl0", $"rtsp://{_bind}:48010"), new XElement("gamesession", 1));
            default:
                return Status(404, "Not Found");
        }
    }

    private XElement Pair(NameValueCollection q, bool paired)
    {
        lock (_gate)
        {
            if (q["phrase"] == "pairchallenge") return Ok(Paired(paired));
            if (q["phrase"] == "getservercert")
            {
                var salt = Convert.FromHexString(q["salt"]!);
                _pending = new Pending
                {
                    Key = SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(_pin)])[..16],
                    Client = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(Convert.FromHexString(q["clientcert"]!))),
                };
                return Ok(Paired(true), new XElement("plaincert", Convert.ToHexString(Encoding.UTF8.GetBytes(_cert.ExportCertificatePem()))));
            }
            if (_pending is not { } p) return Ok(Paired(false));
            using var aes = Aes.Create();
            aes.Key = p.Key;
            if (q["clientchallenge"] is { } challenge)
            {
                var plain = aes.DecryptEcb(Convert.FromHexString(challenge), PaddingMode.None);
                p.ServerSecret = RandomNumberGenerator.GetBytes(16);
                p.ServerChallenge = RandomNumberGenerator.GetBytes(16);
                var hash = SHA256.HashData([.. plain, .. Signature(_cert), .. p.ServerSecret]);
                return Ok(Paired(true), new XElement("challengeresponse", Convert.ToHexString(aes.EncryptEcb([.. hash, .. p.ServerChallenge], PaddingMode.None))));
            }
            if (q["serverchallengeresp"] is { } resp)
            {
                p.ClientHash = aes.DecryptEcb(Convert.FromHexString(resp), PaddingMode.None);
                using var rsa = _cert.GetRSAPrivateKey()!;
                var sig = rsa.SignData(p.ServerSecret, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return Ok(Paired(true), new XElement("pairingsecret", Convert.ToHexString([.. p.ServerSecret, .. sig])));
            }
            if (q["clientpairingsecret"] is { } secretHex)
            {
                _pending = null;
                var data = Convert.FromHexString(secretHex);
                var secret = data[..16];
                using var pub = p.Client.GetRSAPublicKey()!;
                // A wrong PIN shows here: the client's hash was decrypted with another key.
                var ok = pub.VerifyData(secret, data[16..], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    && SHA256.HashData([.. p.ServerChallenge, .. Signature(p.Client), .. secret]).SequenceEqual(p.ClientHash);
                if (ok)
                {
                    _paired.Add(p.Client);
                    if (_stateDir is not null) File.AppendAllText(Path.Combine(_stateDir, "clients.pem"), p.Client.ExportCertificatePem() + "\n");
                }
                Console.WriteLine(ok ? $"cliente pareado: {p.Client.Subject}" : "pareamento recusado: PIN errado");
                return Ok(Paired(ok));
            }
            return Status(400, "fase de pareamento desconhecida");
        }
    }

    private bool IsPaired(X509Certificate2 client)
    {
        lock (_gate) return _paired.Any(c => c.Thumbprint == client.Thumbprint);
    }

    private static byte[] Signature(X509Certificate2 cert)
    {
        var seq = new AsnReader(cert.RawData, AsnEncodingRules.DER).ReadSequence();
        seq.ReadEncodedValue();
        seq.ReadEncodedValue();
        return seq.ReadBitString(out _);
    }

    private static XElement Paired(bool ok) => new("paired", ok ? 1 : 0);
    private static XElement Ok(params object[] content) => new("root", new XAttribute("status_code", 200), content);
    private static XElement Status(int code, string message)
        => new("root", new XAttribute("status_code", code), new XAttribute("status_message", message));
}
