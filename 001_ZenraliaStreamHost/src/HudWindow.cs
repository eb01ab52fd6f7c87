using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Zenralia.Stream.Host;

/// <summary>
/// Janela do menu quavimex exibida sobre a janela do stream (Ctrl+Alt+Home).
/// Sem bordas, on top, em tela cheia no monitor do stream.
/// </summary>
public partial class HudWindow : Window
{
    /// <summary>
    /// Each action runs as given on a click of its button; this window holds no state about the
    /// menu.
    /// </summary>
    public HudWindow(Action trocarMonitor, Action sair, Action voltar)
    {
        Title = "zenralia-menu";
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // cursor de seta normal (o stream esconde o cursor), fundo escuro opaco
        Background = new SolidColorBrush(Color.FromRgb(0x12, 0x12, 0x16));
        Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Arrow);

        var stack = new StackPanel
        {
            Spacing = 12,
            MinWidth = 300,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        stack.Children.Add(new TextBlock
        {
            Text = "Menu quavimex",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });

        stack.Children.Add(Botao("Trocar monitor", trocarMonitor));
        stack.Children.Add(Botao("Voltar ao jogo", voltar));
        // The shortcut in this label is text only; no key is bound in this window.
        stack.Children.Add(Botao("Sair (Ctrl+Alt+End)", sair));

        // Lembrete do atalho
        stack.Children.Add(new TextBlock
        {
            Text = "Ctrl+Alt+Home abre/fecha este menu",
            FontSize = 12,
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        });

        Content = stack;
    }

    /// <summary>Mostra sobre o monitor do stream, tela cheia, no topo.</summary>
    public void MostrarSobre(PixelRect monitor)
    {
        // sai da tela cheia antes de mover para o monitor e volta a ela depois
        WindowState = WindowState.Normal;
        Position = new PixelPoint(monitor.X, monitor.Y);
        Width = monitor.Width;
        Height = monitor.Height;
        WindowState = WindowState.FullScreen;
        // MainWindow reuses the same instance, so Show also runs after an earlier Hide.
        this.Show();
        // Activate brings the menu to the front and gives it keyboard focus over the topmost
        // stream window.
        Activate();
    }

    /// <summary>
    /// Builds a button that stretches to the panel width and runs the action once per click.
    /// </summary>
    internal static Button Botao(string txt, Action act)
    {
        var b = new Button
        {
            Content = txt,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 12),
            FontSize = 16,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(45, 45, 55))
        };
        b.Click += (_, __) => act();
        return b;
    }
}
