namespace Quavimex.Client.Broker;

/// <summary>
/// Stream settings the broker grants for one session, after clamping the member's
/// <see cref="StreamPreferences"/>. Settable because SessionFlow adjusts size and position to
/// the client's screen.
/// </summary>
public sealed class StreamSettings
{
    /// <summary>0 = the broker gave no size; SessionFlow then uses the client's screen.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; } = 60;
    public int BitrateKbps { get; set; } = 15000;

    /// <summary>"auto", "h264", "hevc" or "av1".</summary>
    public string VideoCodec { get; set; } = "auto";

    /// <summary>"fullscreen" or "windowed".</summary>
    public string DisplayMode { get; set; } = "fullscreen";

    /// <summary>Em fullscreen, segura Win/Alt+Tab no stream.</summary>
    public bool CaptureSystemKeys { get; set; } = true;

    /// <summary>Posição da janela do stream na tela virtual (px).</summary>
    public int ScreenX { get; set; }
    public int ScreenY { get; set; }
}
