using System.Text.Json;

namespace Quavimex.Panel;

/// <summary>Settings mínimas persistidas (panel.json), sem segredos.</summary>
public sealed class PanelSettings
{
    /// <summary>
    /// Shares the log directory, so Save must create it before writing.
    /// </summary>
    private static readonly string Path = System.IO.Path.Combine(Quavimex.Client.Log.Dir, "panel.json");

    public string BrokerUrl { get; set; } = "https://api.broker.example";
    public string Email { get; set; } = string.Empty;

    public string? MoonlightPath { get; set; }
    public bool Fullscreen { get; set; }
    // Monitor alvo do stream; -1 = monitor principal.
    public int Monitor { get; set; } = -1;

    /// <summary>Carrega panel.json, ou padroes se ausente/corrompido.</summary>
    public static PanelSettings Load()
    {
        try
        {
            // A missing file, a JSON "null" document or a parse failure all fall back to defaults,
            // so callers never receive null.
            if (File.Exists(Path))
                return JsonSerializer.Deserialize<PanelSettings>(File.ReadAllText(Path)) ?? new PanelSettings();
        }
        catch (Exception ex)
        {
            Quavimex.Client.Log.Warn($"panel.json ilegível ({ex.Message}); usando padrões");
        }
        return new PanelSettings();
    }

    /// <summary>Persiste como JSON indentado; falha silenciosa com aviso no log.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Quavimex.Client.Log.Dir);
            // Overwrites panel.json in place; properties absent from an older file keep their
            // initializer defaults on the next Load.
            File.WriteAllText(Path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Quavimex.Client.Log.Warn($"não consegui salvar panel.json: {ex.Message}"); }
    }
}
