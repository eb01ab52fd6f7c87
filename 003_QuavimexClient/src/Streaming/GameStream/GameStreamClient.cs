/*
 * Talks to a GameStream host's HTTPS control API by starting openssl s_client for each request, so
 * the client certificate and key files are presented in the TLS handshake. GetViaOpensslAsync
 * writes a raw HTTP/1.0 GET and reads the whole reply. It strips the headers and parses the body
 * as XML, and CheckStatus then requires status_code 200. The public methods build on it: a pairing
 * check that reads PairStatus, a lookup from app title to ID in applist, and a launch. The launch
 * reads serverinfo, sends a fresh random AES key and key ID, and packs the host versions, RTSP
 * session URL and key material into a StreamSession.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Quavimex.Client.Streaming.GameStream;

/// <summary>
/// API de controle HTTPS do host GameStream (porta 47984). O certificado do cliente é apresentado
/// pelo <c>openssl s_client</c>, que fala HTTP/1.0 por cima do TLS.
/// </summary>
public static class GameStreamClient
{
    internal const int HttpPort = 47989;
    internal const int HttpsPort = 47984;
    // Hosts know a client by its certificate; uniqueid is the protocol's fixed value.
    private const string UniqueId = "0123456789ABCDEF";

    /// <summary>
    /// Each query gets a fresh uuid, and extra is appended after an ampersand; for example,
    /// Query("applist") gives "/applist?uniqueid=0123456789ABCDEF&amp;uuid=" followed by 32 hex
    /// digits.
    /// </summary>
    internal static string Query(string path, string? extra = null)
        => $"/{path}?uniqueid={UniqueId}&uuid={Guid.NewGuid():N}" + (extra is null ? "" : "&" + extra);

    /// <summary>
    /// Cancellation is left out of the catch below, so it reaches the caller instead of reading as
    /// "not paired".
    /// </summary>
    public static async Task<bool> IsPairedViaOpensslAsync(string address, string certPath, string keyPath, string openssl, CancellationToken ct)
    {
        try
        {
            var info = await GetViaOpensslAsync(address, Query("serverinfo"), certPath, keyPath, openssl, ct);
            // Any PairStatus other than exactly "1" counts as not paired, including a missing
            // element.
            return (string?)info.Element("PairStatus") == "1";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A refused certificate ends the TLS handshake or answers an error status: not paired.
            Log.Warn($"serverinfo de {address}: {ex.Message}");
            return false;
        }
    }

    public static async Task<int> ResolveAppIdViaOpensslAsync(string address, string app, string certPath, string keyPath, string openssl, CancellationToken ct)
    {
        var list = await GetViaOpensslAsync(address, Query("applist"), certPath, keyPath, openssl, ct);
        // Titles are compared trimmed and case-insensitively; when several apps share a title, the
        // first match wins.
        var found = list.Elements("App")
            .FirstOrDefault(a => string.Equals(((string?)a.Element("AppTitle"))?.Trim(), app.Trim(), StringComparison.OrdinalIgnoreCase));
        return found is null
            ? throw new InvalidOperationException($"o host {address} não tem o app '{app}'")
            : (int)found.Element("ID")!;
    }

    public static async Task<StreamSession> LaunchViaOpensslAsync(string address, int appId, StreamOptions options, string certPath, string keyPath, string openssl, CancellationToken ct)
    {
        var info = await GetViaOpensslAsync(address, Query("serverinfo"), certPath, keyPath, openssl, ct);

        // The host derives the input IV from rikeyid: its big-endian bytes, then zeros.
        var key = RandomNumberGenerator.GetBytes(16);
        // keyId is in the range 0 to int.MaxValue - 1; for example, keyId 258 gives IV bytes 00 00
        // 01 02 followed by twelve zeros.
        var keyId = RandomNumberGenerator.GetInt32(int.MaxValue);
        var iv = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(iv, keyId);

        // The key goes as uppercase hex and keyId as a decimal number; mode and surround info are
        // taken from options as they are.
        var launch = await GetViaOpensslAsync(address, Query("launch",
            $"appid={appId}&mode={options.Mode}&additionalStates=1&sops=0" +
            $"&rikey={Convert.ToHexString(key)}&rikeyid={keyId}&localAudioPlayMode=0" +
            $"&surroundAudioInfo={options.SurroundAudioInfo}&remoteControllersBitmap=0&gcmap=0"),
            certPath, keyPath, openssl, ct);

        // A missing appversion becomes "" and a missing ServerCodecModeSupport becomes 0, but a
        // launch reply without sessionUrl0 throws.
        return new StreamSession
        {
            Address = address,
            AppVersion = (string?)info.Element("appversion") ?? "",
            GfeVersion = (string?)info.Element("GfeVersion"),
            ServerCodecModeSupport = (int?)info.Element("ServerCodecModeSupport") ?? 0,
            RtspSessionUrl = (string?)launch.Element("sessionUrl0")
                ?? throw new InvalidOperationException($"o host {address} não devolveu sessionUrl0"),
            AesKey = key,
            AesIv = iv,
        };
    }

    /// <summary>Um GET pelo openssl s_client; devolve a raiz do XML, já conferido o status_code.</summary>
    internal static async Task<XElement> GetViaOpensslAsync(string address, string pathAndQuery, string certPath, string keyPath, string openssl, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(openssl)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Arguments are added one by one through ArgumentList, so paths containing spaces need no
        // manual quoting.
        foreach (var a in new[] { "s_client", "-connect", $"{address}:{HttpsPort}", "-cert", certPath, "-key", keyPath, "-quiet" })
            psi.ArgumentList.Add(a);

        // Disposing the Process frees only its handle; ending openssl is left to the host closing
        // the connection, or to Kill on cancellation.
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("não consegui iniciar " + openssl);
        try
        {
            // stderr is drained from the start, alongside stdout, so openssl can't block on a full
            // stderr pipe; it is awaited only when the body is empty.
            var stderr = p.StandardError.ReadToEndAsync(ct);
            // -quiet keeps reading after stdin closes; HTTP/1.0 makes the host close when done.
            // A failed connect ends openssl early; its stderr then tells why.
            try
            {
                // If openssl has already exited, the write throws IOException; that is swallowed
                // so the output read below reports what happened.
                await p.StandardInput.WriteAsync($"GET {pathAndQuery} HTTP/1.0\r\nHost: {address}\r\n\r\n");
                p.StandardInput.Close();
            }
            catch (IOException) { }
            var answer = await p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);

            // The body is everything after the first blank line; for example, "HTTP/1.0 200
            // OK\r\nContent-Type: text/xml\r\n\r\n<root status_code=\"200\"/>" yields the root
            // element. With no blank line the body is "" and the check below throws, quoting
            // openssl's stderr.
            var body = answer.IndexOf("\r\n\r\n", StringComparison.Ordinal) is var i and >= 0 ? answer[(i + 4)..] : "";
            if (body.Trim().Length == 0)
                throw new InvalidOperationException($"sem resposta HTTPS de {address} ({(await stderr).Trim()})");
            return CheckStatus(XElement.Parse(body));
        }
        catch (OperationCanceledException)
        {
            // On cancellation a still-running openssl is killed together with its child processes,
            // and the cancellation is rethrown.
            if (!p.HasExited) p.Kill(entireProcessTree: true);
            throw;
        }
    }

    internal static XElement CheckStatus(XElement root)
    {
        // Only the exact string "200" passes; a missing attribute gives null and throws with an
        // empty code in the message.
        var code = (string?)root.Attribute("status_code");
        return code == "200"
            ? root
            : throw new InvalidOperationException($"o host respondeu {code}: {(string?)root.Attribute("status_message")}");
    }
}
