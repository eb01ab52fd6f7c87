/*
 * Two enums list audio channel layouts and video codecs; zero is each default.
 */
namespace Quavimex.Client.Streaming.GameStream;

public enum AudioChannels
{
    Stereo = 0,
    Surround51 = 1,
    Surround71 = 2
}

public enum VideoCodec
{
    Auto = 0,
    H264 = 1,
    Hevc = 2,
    Av1 = 3,
}
