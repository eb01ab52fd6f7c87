// Stand-in for the rental broker API (the server behind HttpBroker), written from HttpBroker's calls:
// logins and sign-ups, access tokens that expire and refresh tokens that rotate, the host list, one
// session per host kept by keepalives, and stream preferences per member. Users, hosts, games, each
// host's pairing PIN and tunnel fields come from the JSON data file; it listens on 127.0.0.1 only.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Quavimex.Client.Broker;

namespace Quavimex.Stubs.Broker;

public sealed class BrokerServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _dataPath;
    private readonly TimeSpan _tokenLife, _keepaliveTimeout;
    private readonly string? _tokensPath;
    private readonly Lock _gate = new();
    private readonly List<User> _users;
    private readonly Dictionary<string, (string Email, DateTime Expires)> _access = new();
    private readonly Dictionary<string, string> _refresh = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly Dictionary<string, StreamPreferences> _prefs = new(StringComparer.OrdinalIgnoreCase);

    private BrokerServer(string dataPath, TimeSpan tokenLife, TimeSpan keepaliveTimeout, string? tokensPath)
    {
        // Refresh tokens kept in a file outlive a restart, so a saved session can still be restored.
        _tokensPath = tokensPath;
        if (File.Exists(tokensPath)) _refresh = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(tokensPath)) ?? [];
        _dataPath = dataPath;
        _tokenLife = tokenLife;
        _keepaliveTimeout = keepaliveTimeout;
        // Sign-ups stay in memory; the data file is only read.
        _users = JsonNode.Parse(File.ReadAllText(dataPath))?["users"].Deserialize<List<User>>(Json) ?? [];
    }

    /// <summary>Starts listening (args: --data, --port, --token-seconds, --keepalive-seconds, --tokens);
    /// disposing the returned app stops it.</summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var cfg = builder.Configuration;
        var data = cfg["data"] ?? throw new ArgumentException("uso: quavimex-broker --data broker.json [--port 5180]");
        var port = cfg.GetValue("port", 5180);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var broker = new BrokerServer(data, TimeSpan.FromSeconds(cfg.GetValue("token-seconds", 300.0)),
            TimeSpan.FromSeconds(cfg.GetValue("keepalive-seconds", 90.0)), cfg["tokens"]);
        var app = builder.Build();
        broker.Map(app.MapGroup("/api/v1"));
        await app.StartAsync();
        Console.WriteLine($"broker em http://127.0.0.1:{port} (dados: {data})");
        return app;
    }

    private void Map(RouteGroupBuilder api)
    {
        api.MapPost("auth/authenticate", (Credentials c) =>
        {
            lock (_gate)
            {
                var user = Find(c.Email);
                return user is null || user.Password != c.Password
                    ? Results.Text("E-mail ou senha incorretos.", statusCode: 401)
                    : Issue(user);
            }
        });
        api.MapPost("auth/signup", (Credentials c) =>
        {
            if (string.IsNullOrWhiteSpace(c.Email) || string.IsNullOrEmpty(c.Password))
                return Results.Text("Informe e-mail e senha.", statusCode: 400);
            lock (_gate)
            {
                if (Find(c.Email) is not null) return Results.Text("Já existe uma conta com este e-mail.", statusCode: 409);
                var user = new User(c.Email.Trim(), c.Password, c.Name);
                _users.Add(user);
                return Issue(user);
            }
        });
        api.MapPost("auth/refresh-token", (RefreshBody b) =>
        {
            lock (_gate)
            {
                // Rotation: the token is spent here, whatever follows.
                if (b.RefreshToken is null || !_refresh.Remove(b.RefreshToken, out var email) || Find(email) is not { } user)
                    return Results.Text("Sessão expirada; entre de novo.", statusCode: 401);
                return Issue(user);
            }
        });

        api.MapGet("rental/hosts", (HttpContext ctx) =>
        {
            if (Member(ctx) is null) return Unauthorized();
            var hosts = LoadHosts();
            // A host in a session is not on offer until it is free again.
            lock (_gate)
            {
                Prune();
                return Results.Ok(hosts.Where(h => !Busy(h.Offer.HostId)).Select(h => h.Offer).ToList());
            }
        });
        api.MapPost("rental/session", (HttpContext ctx, SessionBody b) =>
        {
            if (Member(ctx) is not { } email) return Unauthorized();
            var host = LoadHosts().FirstOrDefault(h => Same(h.Offer.HostId, b.HostId));
            if (host is null) return Results.Text($"máquina '{b.HostId}' não existe.", statusCode: 404);
            if (host.Offer.Games.Count > 0 && !host.Offer.Games.Any(g => Same(g.App, b.App)))
                return Results.Text($"'{b.App}' não está em {host.Offer.DisplayName}.", statusCode: 404);
            string id;
            StreamPreferences prefs;
            lock (_gate)
            {
                Prune();
                if (Busy(host.Offer.HostId)) return Results.Text($"{host.Offer.DisplayName} já está em uso.", statusCode: 409);
                id = NewToken(9);
                _sessions[id] = new Session(host.Offer.HostId, email) { LastSeen = DateTime.UtcNow };
                prefs = _prefs.GetValueOrDefault(email) ?? new StreamPreferences();
            }
            Console.WriteLine($"sessão {id}: {email} em {host.Offer.HostId} ({b.App})");
            return Results.Ok(new SessionGrant
            {
                SessionId = id, Host = host.Offer, App = b.App ?? "", PairingPin = host.PairingPin,
                Tunnel = host.Tunnel, Stream = Settings(prefs),
            });
        });
        api.MapPost("rental/session/{id}/release", (HttpContext ctx, string id, string? reason) =>
        {
            if (Member(ctx) is not { } email) return Unauthorized();
            lock (_gate)
                if (!_sessions.TryGetValue(id, out var s) || s.Email != email || !_sessions.Remove(id))
                    return Results.Text("sessão não encontrada.", statusCode: 404);
            Console.WriteLine($"sessão {id} liberada ({reason})");
            return Results.Ok();
        });
        api.MapPost("rental/session/{id}/keepalive", (HttpContext ctx, string id) =>
        {
            if (Member(ctx) is not { } email) return Unauthorized();
            lock (_gate)
            {
                Prune();
                if (!_sessions.TryGetValue(id, out var s) || s.Email != email)
                    return Results.Text("sessão expirada ou inexistente.", statusCode: 404);
                s.LastSeen = DateTime.UtcNow;
            }
            return Results.Ok();
        });
        api.MapGet("rental/me/stream-preferences", (HttpContext ctx) =>
        {
            if (Member(ctx) is not { } email) return Unauthorized();
            lock (_gate) return Results.Ok(_prefs.GetValueOrDefault(email) ?? new StreamPreferences());
        });
        api.MapPut("rental/me/stream-preferences", (HttpContext ctx, StreamPreferences p) =>
        {
            if (Member(ctx) is not { } email) return Unauthorized();
            lock (_gate) _prefs[email] = p;
            return Results.Ok(p);
        });
    }

    private static IResult Unauthorized() => Results.Text("Token de acesso ausente ou expirado.", statusCode: 401);

    private IResult Issue(User user)
    {
        string access = NewToken(24), refresh = NewToken(24);
        _access[access] = (user.Email, DateTime.UtcNow + _tokenLife);
        _refresh[refresh] = user.Email;
        if (_tokensPath is not null) File.WriteAllText(_tokensPath, JsonSerializer.Serialize(_refresh));
        return Results.Ok(new { accessToken = access, refreshToken = refresh, name = user.Name ?? user.Email, role = "member" });
    }

    /// <summary>The member behind the request's Bearer token, or null when it is missing or expired.</summary>
    private string? Member(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (_gate)
            return _access.TryGetValue(auth[7..], out var a) && a.Expires > DateTime.UtcNow ? a.Email : null;
    }

    private User? Find(string? email) => _users.FirstOrDefault(u => Same(u.Email, email?.Trim()));

    private bool Busy(string hostId) => _sessions.Values.Any(s => Same(s.HostId, hostId));

    /// <summary>Sessions whose keepalives stopped free their host.</summary>
    private void Prune()
    {
        foreach (var (id, s) in _sessions.ToList())
            if (DateTime.UtcNow - s.LastSeen > _keepaliveTimeout) _sessions.Remove(id);
    }

    /// <summary>Read on every call, so edits to the data file show on the next request.</summary>
    private List<HostData> LoadHosts() =>
        (JsonNode.Parse(File.ReadAllText(_dataPath))?["hosts"]?.AsArray() ?? []).Select(n =>
        {
            var extra = n.Deserialize<HostExtra>(Json)!;
            return new HostData(n.Deserialize<HostOffer>(Json)!, extra.PairingPin, extra.Tunnel);
        }).ToList();

    /// <summary>The member's preferences, clamped to what this broker grants.</summary>
    private static StreamSettings Settings(StreamPreferences p)
    {
        var s = new StreamSettings
        {
            Fps = Math.Clamp(p.Fps, 30, 120),
            BitrateKbps = Math.Clamp(p.BitrateKbps, 1000, 50000),
            VideoCodec = p.Codec.ToLowerInvariant() is "h264" or "hevc" or "av1" ? p.Codec.ToLowerInvariant() : "auto",
        };
        // "auto" leaves the size at 0 so the client uses its own screen.
        var wh = p.Resolution.Split('x');
        if (wh.Length == 2 && int.TryParse(wh[0], out var w) && int.TryParse(wh[1], out var h) && w > 0 && h > 0)
            (s.Width, s.Height) = (w, h);
        return s;
    }

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private sealed record User(string Email, string Password, string? Name);
    private sealed record Credentials(string? Email, string? Password, string? Name);
    private sealed record RefreshBody(string? RefreshToken);
    private sealed record SessionBody(string? HostId, string? App);
    private sealed record HostExtra(string? PairingPin, TunnelInfo? Tunnel);
    private sealed record HostData(HostOffer Offer, string? PairingPin, TunnelInfo? Tunnel);
    private sealed record Session(string HostId, string Email) { public DateTime LastSeen { get; set; } }
}
