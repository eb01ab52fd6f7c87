// SKELETON: to be filled (issue 3)
using System.Runtime.InteropServices;
namespace Zenralia.Stream.Host;
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void EventCallback(int type, int a, int b);
public struct ZenraliaConfig
{
    public string Address; public string AppVersion; public string? GfeVersion; public string RtspSessionUrl;
    public int ServerCodecModeSupport, Width, Height, Fps, BitrateKbps, SupportedVideoFormats, AudioConfiguration;
    public byte[] AesKey; public byte[] AesIv; public IntPtr ParentHwnd;
}
internal static class Native
{
    public static int zenralia_stream_start(ref ZenraliaConfig cfg, EventCallback cb) => throw new NotImplementedException();
    public static void zenralia_stream_stop() => throw new NotImplementedException();
    public static void zenralia_input_attach(IntPtr window) => throw new NotImplementedException();
    public static void zenralia_input_detach() => throw new NotImplementedException();
    public static void zenralia_input_set_menu(int open) => throw new NotImplementedException();
}
