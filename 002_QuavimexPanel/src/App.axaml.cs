using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Quavimex.Client;
using Quavimex.Client.Broker;

namespace Quavimex.Panel;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
        // The main loop keeps running until the last window closes, so the window can come after
        // the restore's round trip.
        var settings = PanelSettings.Load();
        Window janela = await RestaurarAsync(settings) is { } broker
            ? new MainWindow().Start(broker, settings, settings.Email)
            : new LoginWindow();
        desktop.MainWindow = janela;
        janela.Show();
    }

    /// <summary>A sessão salva, renovada; null manda para o login.</summary>
    private static async Task<HttpBroker?> RestaurarAsync(PanelSettings settings)
    {
        if (SessionStore.Load() is not { } token) return null;
        try
        {
            var broker = await HttpBroker.RestoreAsync(settings.BrokerUrl, token);
            if (broker is null) { SessionStore.Clear(); return null; }
            return Acompanhar(broker);
        }
        catch (Exception e)
        {
            // Broker unreachable: the saved token is kept for the next start.
            Log.Warn("restaurar sessão: " + e.Message);
            return null;
        }
    }

    /// <summary>Salva o refresh token atual e cada um que vier depois (null = sessão morta), já que
    /// o servidor os gira e só o mais novo vale.</summary>
    public static HttpBroker Acompanhar(HttpBroker broker)
    {
        SessionStore.Save(broker.RefreshToken ?? string.Empty);
        broker.OnRefreshTokenChanged = token =>
        {
            if (token is null) SessionStore.Clear();
            else SessionStore.Save(token);
        };
        return broker;
    }

    public static void SwitchMainWindow(Window next, Window current)
    {
        if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = next;
        // Shown before the old one closes, so the app never has zero windows and quits.
        next.Show();
        current.Close();
    }
}
