/*
 * Serves host offers from a JSON file in place of the backend API. Every ListHostsAsync and
 * RequestSessionAsync call rereads and deserializes the file through Load, so edits take effect
 * without a restart. RequestSessionAsync matches the host id case-insensitively, warns but goes on
 * when the app is missing from a non-empty catalog, and makes up a local session id. Release only
 * logs, and keep-alive does nothing. WriteExample creates the file at DefaultPath, which the
 * constructor uses when no path is given.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quavimex.Client.Broker;

/// <summary>
/// Fallback broker for bring-up: reads the host list from a JSON file and no-ops
/// session management. Useful while the broker API is still being stood up —
/// the client and GFE path don't need to change.
/// </summary>
public sealed class LocalFileBroker : IBrokerClient
{
    /// <summary>Default location of the host list file.</summary>
    public static readonly string DefaultPath = Path.Combine(Log.Dir, "hosts.json");

    private readonly string _path;

    public LocalFileBroker(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    public Task<IReadOnlyList<HostOffer>> ListHostsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<HostOffer>>(Load());

    public Task<SessionGrant> RequestSessionAsync(string hostId, string app, CancellationToken ct = default)
    {
        HostOffer host = Load().FirstOrDefault(h => string.Equals(h.HostId, hostId, StringComparison.OrdinalIgnoreCase))
                         ?? throw new InvalidOperationException($"host '{hostId}' não está em {_path}");
        if (host.Games.Count > 0 && !host.Games.Any(g => string.Equals(g.App, app, StringComparison.OrdinalIgnoreCase)))
            Log.Warn($"'{app}' não está no catálogo de {host.DisplayName}; tentando mesmo assim");
        // The id is "local-" (6 chars) plus 32 hex digits from the N format; slicing to 16 keeps
        // the prefix and the first 10 hex digits.
        return Task.FromResult(new SessionGrant
        {
            SessionId = $"local-{Guid.NewGuid():N}"[..16],
            Host = host,
            App = app,
        });
    }

    public Task ReleaseSessionAsync(string sessionId, string reason, CancellationToken ct = default)
    {
        Log.Info($"sessão {sessionId} liberada ({reason})");
        return Task.CompletedTask;
    }

    public Task KeepAliveAsync(string sessionId, CancellationToken ct = default) => Task.CompletedTask;

    private List<HostOffer> Load()
    {
        if (!File.Exists(_path))
            throw new FileNotFoundException(
                $"{_path} não existe. Rode 'quavimex-launcher init' para criar um exemplo.", _path);
        List<HostOffer>? hosts = JsonSerializer.Deserialize<List<HostOffer>>(
            File.ReadAllText(_path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A JSON null and an empty array both throw here, so callers never receive an empty host
        // list.
        return hosts is { Count: > 0 } ? hosts : throw new InvalidOperationException($"{_path} não tem nenhum host");
    }

    /// <summary>Writes a starter file so a fresh checkout has something to point at.</summary>
    public static string WriteExample()
    {
        // Creating the directory first keeps the write from failing on a fresh install.
        Directory.CreateDirectory(Log.Dir);
        var example = new List<HostOffer>
        {
            new()
            {
                HostId = "bancada-01",
                DisplayName = "PC de teste da bancada",
                Address = "192.168.0.50",
                Region = "lan",
                Games = [new GameInfo { App = "Desktop", DisplayName = "Área de trabalho" },
                         new GameInfo { App = "Steam", DisplayName = "Steam Big Picture" }],
            },
        };
        // Properties are written with their C# names; Load reads them back case-insensitively, so
        // the file round-trips.
        string json = JsonSerializer.Serialize(example, new JsonSerializerOptions { WriteIndented = true });
        // The file always goes to DefaultPath and overwrites any existing file, whatever path an
        // instance was given.
        File.WriteAllText(DefaultPath, json);
        return DefaultPath;
    }
}
