/*
 * Writes, reads and deletes one encrypted token file under the log directory; Load returns null
 * whenever no usable token exists, so callers fall back to asking for login.
 */
using System.Security.Cryptography;
using System.Text;
using Quavimex.Client;

namespace Quavimex.Panel;

/// Armazena o refresh token de sessao cifrado via DPAPI (escopo do usuario atual).
public static class SessionStore
{
    private static readonly string Path = System.IO.Path.Combine(Log.Dir, "session.dat");

    public static void Save(string refreshToken)
    {
        // A null or empty token deletes the file instead, so a later Load returns null.
        if (string.IsNullOrEmpty(refreshToken)) { Clear(); return; }
        try
        {
            Directory.CreateDirectory(Log.Dir);
            // No extra entropy is passed, so the current Windows user alone is enough to unprotect
            // it.
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(Path, protectedData);
        }
        catch (Exception ex) { Log.Warn("não consegui salvar a sessão: " + ex.Message); }
    }

    public static string? Load()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            var protectedData = File.ReadAllBytes(Path);
            // Fails for a damaged file or one protected by another user, which lands in the catch
            // below.
            var plain = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            Log.Warn("sessão salva ilegível (" + ex.Message + "); pedindo login");
            // Deleting the unreadable file stops the same warning on every later start.
            Clear();
            return null;
        }
    }

    /// <summary>
    /// A missing file is a no-op; delete errors are only logged.
    /// </summary>
    public static void Clear() { try { if (File.Exists(Path)) File.Delete(Path); } catch (Exception ex) { Log.Warn("não consegui limpar a sessão: " + ex.Message); } }
}
