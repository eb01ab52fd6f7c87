namespace Quavimex.Tunnel;

using System.Diagnostics;
using System.Runtime.Versioning;

/// <summary>
/// Modo de serviço de tunelização embutido.
/// Quando o app é invocado com "/service &lt;confPath&gt; &lt;uiPid&gt;", ele roda o túnel
/// sem interface e o derruba se a UI morrer.
/// </summary>
[SupportedOSPlatform("windows")]
public static class TunnelServiceHost
{
    /// <summary>
    /// Se o processo foi lançado em modo de serviço, roda o túnel e retorna true
    /// para o chamador abortar a inicialização normal da UI.
    /// </summary>
    public static bool TryRunServiceMode(string[] args)
    {
        // Formato: /service <confPath> <uiPid>
        if (args.Length != 3 || args[0] != "/service") return false;

        var confPath = args[1];
        // int.Parse throws on a malformed pid; the argument is expected to come only from this
        // app's own launcher.
        var uiPid = int.Parse(args[2]);

        // Thread para limpar se a UI morrer (kill / crash)
        var watchdog = new System.Threading.Thread(() =>
        {
            try
            {
                var current = Process.GetCurrentProcess();
                var ui = Process.GetProcessById(uiPid);
                // The pid is only trusted if it runs the same executable, so a reused pid from an
                // unrelated process does not hold the tunnel up.
                if (ui.MainModule?.FileName == current.MainModule?.FileName)
                {
                    ui.WaitForExit();
                    // Removes the tunnel when the UI exits. This makes the blocking Run below
                    // return.
                    global::Tunnel.Service.Remove(confPath, false);
                }
            }
            catch { /* UI já morreu ou não achou */ }
        });
        watchdog.Start();

        global::Tunnel.Service.Run(confPath);

        // Interrupt only affects the watchdog while it is blocked in a wait; its wait on the UI
        // process is not a thread sleep, so the thread may keep running until the UI exits.
        watchdog.Interrupt();
        return true;
    }
}
