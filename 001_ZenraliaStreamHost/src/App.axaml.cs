/*
 * Avalonia application class whose static Spec is set by Program before startup; once the
 * framework is ready, a desktop lifetime gets a MainWindow, which reads Spec to choose between the
 * stream and a usage text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Zenralia.Stream.Host;

public class App : Application
{
    /// <summary>spec injetado antes do Run (lido da linha de comando no Program)</summary>
    public static StreamSpec? Spec { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window; any other lifetime starts with
        // none.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
