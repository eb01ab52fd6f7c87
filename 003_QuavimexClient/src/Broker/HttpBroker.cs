using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Quavimex.Client.Broker;

/// <summary>
/// HTTP client for the Quavimex API: login (<c>/api/v1/auth/authenticate</c>) and the
/// rental endpoints on top of it.
/// The access token (JWT) expires — when a request comes back 401 the client renews it
/// once using the refresh token and retries, so a day-long session doesn't depend on
/// the token's lifetime.
/// Isolated from the streaming engine: this is the only place that talks to the backend.
/// </summary>
public sealed class HttpBroker : IBrokerClient, IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private string _accessToken;
    private string? _refreshToken;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>The long-lived token; persist it to skip the login dialog next launch.</summary>
    public string? RefreshToken => _refreshToken;

    /// <summary>
    /// Called whenever the refresh token changes — on renewal, and with <c>null</c> if
    /// renewal fails and the session is dead. Lets the client persist a fresh token
    /// instead of quietly restoring an already-expired one.
    /// </summary>
    public Action<string?>? OnRefreshTokenChanged { get; set; }

    private HttpBroker(string baseUrl, AuthResponse auth)
    {
        // TrimEnd keeps the joined base free of a double slash. The trailing slash after v1 lets
        // relative paths such as "rental/hosts" resolve under the API root.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/api/v1/") };
        _accessToken = auth.AccessToken;
        _refreshToken = auth.RefreshToken;
    }

    /// <summary>Logs in with e-mail and password and returns an authenticated session.</summary>
    public static async Task<HttpBroker> LoginAsync(string baseUrl, string email, string password, CancellationToken ct = default)
    {
        AuthResponse auth = await PostAuthAsync(baseUrl, "auth/authenticate", new { email, password },
            "login", ct);
        Log.Info($"autenticado como {auth.Name ?? email} ({auth.Role})");
        return new HttpBroker(baseUrl, auth);
    }

    /// <summary>
    /// Creates an account from the app. The returned session is already authenticated,
    /// so no separate login is needed afterwards.
    /// </summary>
    public static async Task<HttpBroker> SignupAsync(string baseUrl, string email, string password, string? name,
        CancellationToken ct = default)
    {
        AuthResponse auth = await PostAuthAsync(baseUrl, "auth/signup", new { email, password, name },
            "cadastro", ct);
        Log.Info($"conta criada para {email}");
        return new HttpBroker(baseUrl, auth);
    }

    /// <summary>
    /// Restores a session from a saved refresh token without asking the user to log in
    /// — the whole point of persisting it. Returns <c>null</c> when the token has expired
    /// or been revoked, so the caller falls back to the login dialog.
    /// </summary>
    public static async Task<HttpBroker?> RestoreAsync(string baseUrl, string refreshToken, CancellationToken ct = default)
    {
        // A short-lived client is enough here because the session's own client only comes into
        // being once a token pair exists.
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/api/v1/") };
        using HttpResponseMessage response = await http.PostAsJsonAsync("auth/refresh-token",
            new { refreshToken }, ct);
        if (!response.IsSuccessStatusCode)
        {
            // 401 here is normal — the token simply ran out — so it gets its own path
            // rather than being reported as a failure.
            Log.Info($"sessão salva inválida ({(int)response.StatusCode}); pedindo login");
            return null;
        }

        AuthResponse? auth = await response.Content.ReadFromJsonAsync<AuthResponse>(Json, ct);
        // An empty access token counts as a failed restore, so the caller shows the login dialog
        // instead of getting a session that would hit 401 straight away.
        if (auth == null || string.IsNullOrEmpty(auth.AccessToken)) return null;
        Log.Info($"sessão restaurada como {auth.Name ?? "?"} ({auth.Role})");
        return new HttpBroker(baseUrl, auth);
    }

    public async Task<IReadOnlyList<HostOffer>> ListHostsAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "rental/hosts"), ct);
        await EnsureOkAsync(response, "listar máquinas", ct);
        // A JSON null body becomes an empty list, so callers never get null.
        return await response.Content.ReadFromJsonAsync<List<HostOffer>>(Json, ct) ?? [];
    }

    public async Task<SessionGrant> RequestSessionAsync(string hostId, string app, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "rental/session")
            {
                Content = JsonContent.Create(new { hostId, app }),
            }, ct);
        await EnsureOkAsync(response, "alocar máquina", ct);
        return await response.Content.ReadFromJsonAsync<SessionGrant>(Json, ct)
               ?? throw new InvalidOperationException("broker devolveu grant vazio");
    }

    public async Task ReleaseSessionAsync(string sessionId, string reason, CancellationToken ct = default)
    {
        // Both the session id and the reason are escaped so slashes, spaces or & cannot change the
        // path or the query.
        string url = "rental/session/" + Uri.EscapeDataString(sessionId) + "/release?reason=" + Uri.EscapeDataString(reason);
        using HttpResponseMessage response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, url), ct);
        await EnsureOkAsync(response, "liberar sessão", ct);
    }

    public async Task KeepAliveAsync(string sessionId, CancellationToken ct = default)
    {
        string url = "rental/session/" + Uri.EscapeDataString(sessionId) + "/keepalive";
        using HttpResponseMessage response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, url), ct);
        await EnsureOkAsync(response, "manter sessão viva", ct);
    }

    public async Task<StreamPreferences> GetStreamPreferencesAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, "rental/me/stream-preferences"), ct);
        await EnsureOkAsync(response, "ler preferências de stream", ct);
        // An empty body becomes default preferences rather than null.
        return await response.Content.ReadFromJsonAsync<StreamPreferences>(Json, ct) ?? new StreamPreferences();
    }

    public async Task<StreamPreferences> SaveStreamPreferencesAsync(StreamPreferences prefs, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await SendAsync(
            () => new HttpRequestMessage(HttpMethod.Put, "rental/me/stream-preferences")
                { Content = JsonContent.Create(prefs) }, ct);
        await EnsureOkAsync(response, "salvar preferências de stream", ct);
        // If the server echoes nothing back, the preferences that were sent are returned as what
        // was saved.
        return await response.Content.ReadFromJsonAsync<StreamPreferences>(Json, ct) ?? prefs;
    }

    /// <summary>
    /// Sends an authenticated request and, if the access token has expired (401),
    /// renews it once and retries.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> factory, CancellationToken ct)
    {
        HttpResponseMessage response = await _http.SendAsync(Authorize(factory()), ct);
        // With no refresh token there is nothing to renew, so the 401 is handed back and the
        // caller's EnsureOkAsync reports it.
        if (response.StatusCode != HttpStatusCode.Unauthorized || _refreshToken == null)
            return response;

        // The first response is disposed before the retry so its connection is not held while the
        // token is renewed.
        response.Dispose();
        Log.Info("token expirado; renovando");
        if (!await TryRefreshAsync(ct))
            throw new InvalidOperationException("sessão expirada — faça login de novo");
        // The factory builds a fresh request because an HttpRequestMessage cannot be sent twice;
        // Authorize picks up the renewed access token. A second 401 is returned as is, with no
        // further retry.
        return await _http.SendAsync(Authorize(factory()), ct);
    }

    private HttpRequestMessage Authorize(HttpRequestMessage request)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        return request;
    }

    /// <summary>Exchanges the refresh token for a new pair. False → the session is gone.</summary>
    private async Task<bool> TryRefreshAsync(CancellationToken ct)
    {
        // Parallel downloads/API calls can hit 401 at once; only one should burn the
        // refresh token (the server may rotate it, invalidating it for everyone else).
        await _refreshGate.WaitAsync(ct);
        // Release sits in finally so a cancelled or throwing refresh never leaves the gate held
        // and blocks every later 401.
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync("auth/refresh-token",
                new { refreshToken = _refreshToken }, ct);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warn($"renovação falhou ({(int)response.StatusCode}); é preciso logar de novo");
                // Clearing the token makes later 401s return directly instead of retrying a
                // refresh that already failed, and the null callback stops a dead token from being
                // persisted.
                _refreshToken = null;
                OnRefreshTokenChanged?.Invoke(null);
                return false;
            }
            AuthResponse? auth = await response.Content.ReadFromJsonAsync<AuthResponse>(Json, ct);
            // An empty body keeps the old tokens and skips the callback, but the caller still sees
            // a failed renewal.
            if (auth == null) return false;
            _accessToken = auth.AccessToken;
            // The server may hand back a rotated refresh token, so it replaces the old one and is
            // passed on for persisting.
            _refreshToken = auth.RefreshToken;
            OnRefreshTokenChanged?.Invoke(_refreshToken);
            return true;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private static async Task<AuthResponse> PostAuthAsync(string baseUrl, string path, object body, string what,
        CancellationToken ct)
    {
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/api/v1/") };
        using HttpResponseMessage response = await http.PostAsJsonAsync(path, body, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The server's body is put in the exception so signup and login errors show the
            // backend's reason.
            string detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"{what} falhou ({(int)response.StatusCode}): {detail.Trim()}");
        }
        return await response.Content.ReadFromJsonAsync<AuthResponse>(Json, ct)
               ?? throw new InvalidOperationException($"resposta de {what} vazia");
    }

    private static async Task EnsureOkAsync(HttpResponseMessage response, string what, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        string detail = (await response.Content.ReadAsStringAsync(ct)).Trim();
        // 409 Conflict gets its own message because it means the machine was taken, not that the
        // request failed.
        throw response.StatusCode == HttpStatusCode.Conflict
            ? new InvalidOperationException($"máquina indisponível: {detail}")
            : new InvalidOperationException($"falha ao {what} ({(int)response.StatusCode}): {detail}");
    }

    public void Dispose()
    {
        _http.Dispose();
        _refreshGate.Dispose();
    }

    // Token pair plus the user's name and role, read case-insensitively.
    private sealed class AuthResponse
    {
        public string AccessToken { get; set; } = string.Empty;
        public string? RefreshToken { get; set; }
        public string? Name { get; set; }
        public string? Role { get; set; }
    }
}
