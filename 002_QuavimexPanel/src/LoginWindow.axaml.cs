/*
 * Collects an e-mail and password, logs in or signs up through HttpBroker, and on success saves
 * the e-mail and replaces this window with the main window started on that broker. Settings are
 * loaded once, when the window is built, and the saved e-mail fills the field. Both buttons run
 * one shared method, which turns them off for the request and back on whatever the outcome.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Quavimex.Client;
using Quavimex.Client.Broker;

namespace Quavimex.Panel;

/// <summary>Login e cadastro; o sucesso leva direto ao painel.</summary>
public partial class LoginWindow : Window
{
    private readonly PanelSettings _settings = PanelSettings.Load();

    public LoginWindow()
    {
        InitializeComponent();
        EmailBox.Text = _settings.Email;
        // The password box gets focus when a saved e-mail filled the field; otherwise the e-mail
        // box does.
        Opened += (_, _) => (_settings.Email.Length > 0 ? SenhaBox : EmailBox).Focus();
    }

    private async void OnEntrar(object? sender, RoutedEventArgs e) => await EntrarAsync(criarConta: false);

    private async void OnCriarConta(object? sender, RoutedEventArgs e) => await EntrarAsync(criarConta: true);

    private async Task EntrarAsync(bool criarConta)
    {
        var email = (EmailBox.Text ?? string.Empty).Trim();
        var senha = SenhaBox.Text ?? string.Empty;
        // Refused here, so an empty field never costs a request.
        if (email.Length == 0 || senha.Length == 0) { Erro("Preencha o e-mail e a senha."); return; }
        // A blank or whitespace-only name is sent as null.
        var nome = string.IsNullOrWhiteSpace(NomeBox.Text) ? null : NomeBox.Text.Trim();

        // Both buttons are turned off so a second click can't start a parallel request; the
        // finally block turns them back on.
        EntrarButton.IsEnabled = CriarContaButton.IsEnabled = false;
        ErroText.IsVisible = false;
        try
        {
            var broker = criarConta
                ? await HttpBroker.SignupAsync(_settings.BrokerUrl, email, senha, nome)
                : await HttpBroker.LoginAsync(_settings.BrokerUrl, email, senha);
            _settings.Email = email;
            _settings.Save();
            // App.Acompanhar saves the refresh token before the main window starts;
            // SwitchMainWindow shows the new window before closing this one.
            App.SwitchMainWindow(new MainWindow().Start(App.Acompanhar(broker), _settings, email), this);
        }
        catch (HttpRequestException ex)
        {
            // Network failures get a "can't reach the server" prefix; any other exception shows
            // its own message as it is.
            Log.Warn("login: " + ex.Message);
            Erro("Não consegui falar com o servidor. " + ex.Message);
        }
        catch (Exception ex)
        {
            Log.Warn("login: " + ex.Message);
            Erro(ex.Message);
        }
        finally { EntrarButton.IsEnabled = CriarContaButton.IsEnabled = true; }
    }

    private void Erro(string mensagem)
    {
        ErroText.Text = mensagem;
        ErroText.IsVisible = true;
    }
}
