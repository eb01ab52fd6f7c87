/*
 * Polls the keyboard on a background thread and force-kills every process named zenralia-stream
 * while Ctrl, Alt and End are held together.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Quavimex.Panel;

/// <summary>Panico: Ctrl+Alt+End mata o zenralia-stream.exe.</summary>
internal static class PanicWatcher
{
    private const int VK_CONTROL = 0x11, VK_MENU = 0x12, VK_END = 0x23;
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// Set by the first Start call so later calls return without starting another polling thread.
    /// </summary>
    private static bool _on;

    public static void Start()
    {
        if (_on) return; _on = true;
        new Thread(() => {
            while (true) {
                try {
                    // The high bit 0x8000 of GetAsyncKeyState means that key is down at the moment
                    // of the call.
                    bool held = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0
                             && (GetAsyncKeyState(VK_MENU)    & 0x8000) != 0
                             && (GetAsyncKeyState(VK_END)     & 0x8000) != 0;
                    // Kill(true) also ends the process tree; a failure on one process is swallowed
                    // so the others still get killed.
                    if (held) foreach (var p in Process.GetProcessesByName("zenralia-stream")) { try { p.Kill(true); } catch { } }
                } catch { }
                // Polls every 120 ms, so holding the keys longer simply repeats the kill.
                Thread.Sleep(120);
            }
        }) { IsBackground = true, Name = "zenralia-panic" }.Start();
    }
}
