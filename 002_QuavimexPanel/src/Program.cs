/*
 * Lets a command-line mode (tunnel service, smoke test, Tailscale test) run and end the process
 * before any window opens; otherwise it logs unhandled exceptions and starts the Avalonia desktop
 * app.
 */
using Avalonia;
using Quavimex.Client;

namespace Quavimex.Panel;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Checked first because when service mode handles the args, no UI must start.
        if (Quavimex.Tunnel.TunnelServiceHost.TryRunServiceMode(args)) return;

        var smoke = SmokeTest.TryRun(args);
        // A non-null result from a test mode becomes the process exit code.
        if (smoke is { } code) { Environment.Exit(code); return; }
        var tsTest = TailscaleTest.TryRun(args);
        if (tsTest is { } tsCode) { Environment.Exit(tsCode); return; }

        // Registered only on the UI path, after the test modes have had their chance to exit.
        AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
            Log.Error($"exceção não tratada: {e.ExceptionObject}");

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Configuração do Avalonia centralizada (uso direto por Avalonia.Designer).
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
