/*
 * Entry point that loads the stream config named on the command line into App.Spec and then starts
 * Avalonia with the classic desktop lifetime.
 */
using Avalonia;

namespace Zenralia.Stream.Host;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The first argument not starting with '-' is taken as the config path; without one, Spec
        // stays null and MainWindow shows usage text.
        var path = args.FirstOrDefault(a => !a.StartsWith('-'));
        if (path is not null)
        {
            try
            {
                App.Spec = StreamSpec.Load(path);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"config inválido ({path}): {e.Message}");
                // Exit code 2 marks an unreadable or invalid config, so the UI never starts.
                Environment.Exit(2);
                return;
            }
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect();
}
