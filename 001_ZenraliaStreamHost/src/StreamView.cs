/*
 * Embeds the native stream in the Avalonia layout. When Avalonia asks for the native control, it
 * creates a child Win32 window sized from the spec, attaches input to it and starts the session on
 * a background thread. Native events return through a callback that writes event lines to stdout
 * and raises MenuToggleRequested. Teardown reverses this: input is detached, the stream stopped,
 * then the child window destroyed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using System.IO;
using System.Runtime.InteropServices;

namespace Zenralia.Stream.Host;

/// <summary>
/// NativeControlHost que cria um HWND filho STATIC e inicia a sessao via
/// <c>Native.zenralia_stream_start</c> numa thread de fundo, passando esse handle.
/// </summary>
public class StreamView : NativeControlHost
{
    private readonly StreamSpec _spec;
    /// <summary>
    /// Child window handle; zero when none exists, and reset after DestroyWindow so a second
    /// teardown skips it.
    /// </summary>
    private IntPtr _container;
    private EventCallback? _cb;
    private Thread? _worker;

    const uint WsChild = 0x4000_0000; // WS_CHILD
    const uint WsVisible = 0x1000_0000; // WS_VISIBLE

    [DllImport("user32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWindowExW(uint exStyle, string className, string? windowName,
        uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32")]
    static extern bool DestroyWindow(IntPtr hwnd);

    public StreamView(StreamSpec spec)
    {
        _spec = spec;
        Cursor = new Cursor(StandardCursorType.None); // sem cursor sobre o stream
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // The size comes from the spec, not from the control's layout bounds; the window is a
        // child of the handle Avalonia passes in.
        _container = CreateWindowExW(0, "Static", "",
            WsChild | WsVisible, 0, 0, _spec.Width, _spec.Height,
            parent.Handle, 0, 0, 0);

        Native.zenralia_input_attach(_container);
        Start();

        return new PlatformHandle(_container, "HWND");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // Each native call is guarded on its own, so a failure in one still lets the stream stop
        // and the window be destroyed.
        try { Native.zenralia_input_detach(); } catch { }
        try { Native.zenralia_stream_stop(); } catch { }
        if (_container != 0)
        {
            DestroyWindow(_container);
            _container = 0;
        }
    }

    private void Start()
    {
        var cfg = new ZenraliaConfig
        {
            Address = _spec.Address,
            AppVersion = _spec.AppVersion,
            GfeVersion = _spec.GfeVersion,
            RtspSessionUrl = _spec.RtspSessionUrl,
            ServerCodecModeSupport = _spec.ServerCodecModeSupport,
            Width = _spec.Width,
            Height = _spec.Height,
            Fps = _spec.Fps,
            BitrateKbps = _spec.BitrateKbps,
            SupportedVideoFormats = _spec.SupportedVideoFormats,
            AudioConfiguration = _spec.AudioConfiguration,
            AesKey = _spec.AesKey,
            AesIv = _spec.AesIv,
            ParentHwnd = _container
        };

        // guardado num campo: o delegate nao pode ser coletado pelo GC
        _cb = OnEvent;

        _worker = new Thread(() =>
        {
            // Blocks on this worker thread until start returns; a nonzero code is also printed as
            // a TERMINATED event line, in the same format OnEvent uses.
            var rc = Native.zenralia_stream_start(ref cfg, _cb!);
            Console.WriteLine($"[zenralia-stream] zenralia_stream_start = {rc} (0 = ok)");
            if (rc != 0)
            {
                Console.WriteLine($"ZENRALIA-EVENT TERMINATED {rc}");
            }
        })
        {
            // A background thread does not keep the process alive after the windows close.
            IsBackground = true,
            Name = "zenralia-stream"
        };
        _worker.Start();
    }

    public event Action? MenuToggleRequested;

    /// <summary>
    /// Subscribers run on whatever thread calls this; MainWindow posts the menu toggle to the UI
    /// dispatcher for that reason.
    /// </summary>
    void OnEvent(int type, int a, int b)
    {
        switch (type)
        {
            case 4: // ZENRALIA_EV_CONNECTED
                Console.WriteLine("ZENRALIA-EVENT CONNECTED");
                break;

            case 5: // ZENRALIA_EV_TERMINATED
                Console.WriteLine($"ZENRALIA-EVENT TERMINATED {a}");
                break;

            case 3: // ZENRALIA_EV_STAGEFAILED
                Console.WriteLine($"ZENRALIA-EVENT STAGEFAILED {a} {b}");
                break;

            case 7: // ZENRALIA_EV_DECODE_OUT
                // Logs only every 300th decode unit: a = 0, 300 or 600 prints, while a = 301 does
                // not.
                if (a % 300 == 0)
                {
                    Console.WriteLine($"[zenralia-stream] decode unit #{a}");
                }
                break;

            case 8:
                MenuToggleRequested?.Invoke();
                break;

            // Type 6 and any type not listed are ignored.
            case 6:
                break;
        }
    }
}
