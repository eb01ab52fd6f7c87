using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using System.IO;
using Avalonia.Media;
using System.Runtime.InteropServices;

namespace Zenralia.Stream.Host;

/// <summary>
/// Janela sem bordas, em tela cheia, dona da <see cref="StreamView"/> e do HUD.
/// O pedido de menu vindo do stream abre/fecha o HUD sobreposto no monitor atual.
/// </summary>
public partial class MainWindow : Window
{
    private StreamView? _view;
    private HudWindow? _hud;

    /// <summary>Indica se o menu (HUD) esta aberto.</summary>
    private bool _hudOpen;

    public MainWindow()
    {
        Title = "zenralia-stream";

        if (App.Spec is { } spec)
        {
            Width = spec.Width;
            Height = spec.Height;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(spec.ScreenX, spec.ScreenY);
            WindowState = WindowState.FullScreen;
            SystemDecorations = SystemDecorations.None;
            Topmost = true;
            CanResize = false;
            ShowInTaskbar = false;
            Cursor = new Cursor(StandardCursorType.None);
            _view = new StreamView(spec);
            // The stream raises this event from its callback, so the toggle is posted to the UI
            // thread instead of run in place.
            _view.MenuToggleRequested += () => Dispatcher.UIThread.Post(ToggleHud);
            Content = _view;
            // The menu is a window of its own and would keep the process alive; it closes after
            // NativeControlHost's deferred (Background) teardown of the stream has run.
            Closed += (_, _) => Dispatcher.UIThread.Post(() => _hud?.Close(), DispatcherPriority.ContextIdle);
            return;
        }

        Width = 560;
        Height = 160;
        Content = new TextBlock
        {
            Text = "zenralia-stream\n\nUso:  zenralia-stream <config.json>",
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    // ---- Toggle do HUD ---------------------------------------------------

    private void ToggleHud()
    {
        _hudOpen = !_hudOpen;
        if (_hudOpen)
        {
            if (_hud is null)
            {
                // The HUD is created on first open; after that it is only hidden and shown again,
                // until something closes it (Alt+F4): a closed window can't be shown again.
                _hud = new HudWindow(TrocarMonitor, () => Close(), CloseHud);
                _hud.Closed += (_, _) => { _hud = null; CloseHud(); };
            }

            _hud.MostrarSobre(MonitorAtual());
        }
        else
        {
            _hud?.Hide();
        }

        // An exception from the native call is swallowed so the menu still opens or closes.
        try
        {
            Native.zenralia_input_set_menu(_hudOpen ? 1 : 0);
        }
        catch
        {
        }
    }

    private void CloseHud()
    {
        // Returning early makes repeated close calls harmless and keeps _hudOpen in step with
        // ToggleHud.
        if (!_hudOpen)
        {
            return;
        }

        _hudOpen = false;
        _hud?.Hide();
        try
        {
            Native.zenralia_input_set_menu(0);
        }
        catch
        {
        }
    }

    private void TrocarMonitor()
    {
        try
        {
            var mons = Screens?.All;
            // With one monitor, or none reported, there is nothing to switch to, so the menu just
            // closes and the stream keeps running.
            if (mons is null || mons.Count <= 1)
            {
                CloseHud();
                return;
            }

            // The parent process reads this line from stdout; flushing sends it before the window
            // closes.
            Console.WriteLine("ZENRALIA-EVENT RECONNECT");
            Console.Out.Flush();
        }
        catch
        {
        }

        // Also reached when the screen query throws, so the window still closes.
        Close();
    }

    private PixelRect MonitorAtual()
    {
        var mons = Screens?.All;
        if (mons is not null)
        {
            foreach (var m in mons)
            {
                // The first monitor whose bounds hold the window's top-left corner wins; after
                // that come the monitor under the window, the primary, and finally the window's
                // own rectangle. Exclusive: Contains also holds the right edge, i.e. the next monitor's left one.
                if (m.Bounds.ContainsExclusive(Position))
                {
                    return m.Bounds;
                }
            }
        }

        var atual = Screens?.ScreenFromVisual(this) ?? Screens?.Primary;
        return atual?.Bounds ?? new PixelRect(Position, new PixelSize((int)Width, (int)Height));
    }

    void OnHostShortcutRequested()
    {
        Dispatcher.UIThread.Post(ToggleHud);
    }
}
