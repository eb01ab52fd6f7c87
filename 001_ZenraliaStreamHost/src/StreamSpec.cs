/*
 * Immutable stream settings read from JSON with case-insensitive property names; fields absent
 * from the file keep their initializer defaults, and the key and IV stay hex text until AesKey or
 * AesIv is read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenralia.Stream.Host;

/// <summary>
/// Spec do stream lido do config JSON. Campos de chave/IV em hex.
/// Defaults: 1920x1080@60, 20 Mbps.
/// </summary>
public sealed record StreamSpec
{
    public string Address { get; init; } = "127.0.0.1";
    public string AppVersion { get; init; } = "";
    public string? GfeVersion { get; init; }
    public string RtspSessionUrl { get; init; } = "";
    public int ServerCodecModeSupport { get; init; }
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    /// <summary>posicao da janela na tela virtual (em px)</summary>
    public int ScreenX { get; init; }
    public int ScreenY { get; init; }
    public int Fps { get; init; } = 60;
    public int BitrateKbps { get; init; } = 20000;
    public int SupportedVideoFormats { get; init; } = 0x1;
    public int AudioConfiguration { get; init; }

    public string AesKeyHex { get; init; } = "";
    public string AesIvHex { get; init; } = "";

    /// <summary>
    /// Kept out of JSON, so only the hex strings are read from the file; each read decodes anew,
    /// and text that is not valid hex throws FormatException only then, when StreamView builds its
    /// native config, not during Load.
    /// </summary>
    [JsonIgnore]
    public byte[] AesKey => Convert.FromHexString(AesKeyHex);
    [JsonIgnore]
    public byte[] AesIv => Convert.FromHexString(AesIvHex);

    public static StreamSpec Load(string path)
    {
        var json = File.ReadAllText(path);
        // A JSON literal null deserializes to a null record and is turned into an exception; this
        // error, like file or parse errors, reaches Program, which exits with code 2.
        return JsonSerializer.Deserialize<StreamSpec>(json,
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidOperationException($"config de stream vazio: {path}");
    }
}
