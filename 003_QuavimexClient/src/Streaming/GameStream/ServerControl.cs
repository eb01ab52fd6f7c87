using System.Net.Sockets;

namespace Quavimex.Client.Streaming.GameStream;

/// <summary>Negotiated, resolution-aware parameters for one stream.</summary>
public sealed record StreamOptions
{
    /// <summary>
    /// Defaults describe a 1080p60 H.264 stereo stream at 20000 kbps when the caller overrides
    /// nothing.
    /// </summary>
    public int Width { get; init; } = 1920;
    public int Height { get; init; } = 1080;
    public int Fps { get; init; } = 60;
    public int BitrateKbps { get; init; } = 20000;
    public VideoCodec Codec { get; init; } = VideoCodec.H264;
    public bool Hdr { get; init; }
    public AudioChannels Audio { get; init; } = AudioChannels.Stereo;

    // VIDEO_FORMAT_* bit values from moonlight-common-c.
    private const int H264 = 0x0001;
    private const int H265 = 0x0100;
    private const int H265Main10 = 0x0200;
    private const int Av1Main8 = 0x1000;
    private const int Av1Main10 = 0x2000;

    /// <summary><c>supportedVideoFormats</c>: everything the selected codec can emit.</summary>
    public int SupportedVideoFormats =>
        Codec switch
        {
            VideoCodec.H264 => H264,
            VideoCodec.Hevc => H265 | (Hdr ? H265Main10 : 0),
            VideoCodec.Av1 => Av1Main8 | (Hdr ? Av1Main10 : 0),
            _ => H264 | H265 | Av1Main8 | (Hdr ? (H265Main10 | Av1Main10) : 0),
        };

    // ML_AUDIO_CONFIG_* from moonlight-common-c.
    private static int Make(int count, int mask) => (mask << 16) | (count << 8) | 0xCA;

    /// <summary><c>audioConfiguration</c> as Moonlight counts it (5.1/7.1 report six/eight channels).</summary>
    public int AudioConfiguration =>
        Audio switch
        {
            AudioChannels.Surround51 => Make(6, 0x3F),
            AudioChannels.Surround71 => Make(8, 0x63F),
            _ => Make(2, 0b11),
        };

    /// <summary>
    /// Unlike Make, no 0xCA marker byte: stereo gives (0b11 &lt;&lt; 16) | 2 = 0x30002, and 5.1
    /// gives 0x3F0006.
    /// </summary>
    private static int Surround(int count, int mask) => (mask << 16) | count;

    /// <summary>Speaker layout: channel mask in the high half, channel count in the low half.</summary>
    public int SurroundAudioInfo =>
        Audio switch
        {
            AudioChannels.Surround51 => Surround(6, 0x3F),
            AudioChannels.Surround71 => Surround(8, 0x63F),
            _ => Surround(2, 0b11),
        };

    /// <summary>Short label for the GUI offers panel, e.g. "1920x1080x60".</summary>
    public string Mode => $"{Width}x{Height}x{Fps}";
}

/// <summary>
/// A negotiated session: the GFE endpoints that matter plus the AES key/IV used to
/// protect the control channel and (on GFE 3+) the input stream.
/// </summary>
public sealed record StreamSession
{
    /// <summary>
    /// AesKey and AesIv are required because the control channel cannot be protected without both.
    /// </summary>
    public required string Address { get; init; }
    public required string AppVersion { get; init; }
    public string? GfeVersion { get; init; }
    public required string RtspSessionUrl { get; init; }
    public int ServerCodecModeSupport { get; init; }
    public required byte[] AesKey { get; init; }
    public required byte[] AesIv { get; init; }
}
