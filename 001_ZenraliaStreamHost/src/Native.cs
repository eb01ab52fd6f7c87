using System.Runtime.InteropServices;

namespace Zenralia.Stream.Host;

/// <summary>Eventos do engine: (tipo, a, b); tipos em StreamView.OnEvent.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void EventCallback(int type, int a, int b);

/// <summary>Config do engine, no layout da struct C (strings UTF-8, chave e IV de 16 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ZenraliaConfig
{
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string Address;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string AppVersion;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string? GfeVersion;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string RtspSessionUrl;
    public int ServerCodecModeSupport, Width, Height, Fps, BitrateKbps, SupportedVideoFormats, AudioConfiguration;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] AesKey;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] AesIv;
    public IntPtr ParentHwnd;
}

/// <summary>O engine nativo de streaming (zenralia.dll; libzenralia.so fora do Windows).</summary>
internal static class Native
{
    const string Lib = "zenralia";

    /// <summary>Bloqueia até o fim do stream; 0 = ok.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int zenralia_stream_start(ref ZenraliaConfig cfg, EventCallback cb);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void zenralia_stream_stop();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void zenralia_input_attach(IntPtr window);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void zenralia_input_detach();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void zenralia_input_set_menu(int open);
}
