using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Quavimex.Client;
using Quavimex.Client.Broker;
using Quavimex.Client.Streaming;
using Quavimex.Tunnel;

namespace Quavimex.Panel;

/// <summary>O painel do associado. O XAML cuida da aparência; só o
/// comportamento fica aqui. Os botões dos jogos levam a classe "card".</summary>
public partial class MainWindow : Window
{
    private IBrokerClient _broker = null!;
    private PanelSettings _settings = null!;
    private List<GameVm> _catalogo = new();
    private bool _emSessao;
    /// <summary>Ignora eventos durante a montagem da lista de monitores.</summary>
    private bool _montandoMonitores;

    public MainWindow()
    {
        InitializeComponent();
        SearchBox.TextChanged += (_, _) => AplicarFiltro();
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.F11) AlternarTelaCheia();
            else if (e.Key == Avalonia.Input.Key.Escape && WindowState == WindowState.FullScreen) AlternarTelaCheia();
        };
    }

    public MainWindow Start(IBrokerClient broker, PanelSettings settings, string email)
    {
        _broker = broker;
        _settings = settings;
        UserText.Text = email;
        if (settings.Fullscreen) WindowState = WindowState.FullScreen;
        PanicWatcher.Start();
        // Monitors and the catalog load only once the window has opened.
        Opened += async (_, _) =>
        {
            PopularMonitores();
            await CarregarAsync();
        };
        return this;
    }

    /// <summary>Lista os monitores detectados e restaura o escolhido da última
    /// vez (Settings.Monitor) ou, na falta dele, o do próprio painel. Sem segundo
    /// monitor, a caixa some — não faz sentido escolher entre um só.</summary>
    private void PopularMonitores()
    {
        try
        {
            var telas = Screens?.All;
            if (telas is null || telas.Count <= 1) { MonitorBox.IsVisible = false; return; }
            // Raised before ItemsSource and SelectedIndex are set so OnMonitorChanged ignores
            // both. The finally clears it on every exit, including the early return and an
            // exception.
            _montandoMonitores = true;
            var itens = new List<string>();
            for (int i = 0; i < telas.Count; i++)
            {
                var b = telas[i].Bounds;
                var pri = telas[i].IsPrimary ? " (principal)" : "";
                itens.Add($"Monitor {i + 1} — {b.Width}x{b.Height}{pri}");
            }
            MonitorBox.ItemsSource = itens;
            int escolhido = _settings.Monitor;
            // A saved index outside the current list (negative, or a monitor that is gone) falls
            // back to the screen holding the panel, or to 0 if no match is found.
            if (escolhido < 0 || escolhido >= telas.Count)
            {
                var atual = Screens.ScreenFromVisual(this);
                escolhido = 0;
                for (int i = 0; i < telas.Count; i++)
                    if (ReferenceEquals(telas[i], atual)) { escolhido = i; break; }
            }
            MonitorBox.SelectedIndex = escolhido;
            MonitorBox.IsVisible = true;
        }
        catch (Exception e) { Log.Warn("monitores: " + e.Message); }
        finally { _montandoMonitores = false; }
    }

    private void OnMonitorChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Without the _montandoMonitores guard, filling the box and restoring its selection would
        // raise SelectionChanged, and the handler would save that restored index back as if the
        // member had picked it. A negative index means nothing is selected, so nothing is saved.
        if (_montandoMonitores || MonitorBox.SelectedIndex < 0) return;
        _settings.Monitor = MonitorBox.SelectedIndex;
        _settings.Save();
    }

    private void OnToggleFullscreen(object? sender, RoutedEventArgs e) => AlternarTelaCheia();

    private void AlternarTelaCheia()
    {
        WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
        // The stored flag follows the actual resulting state and is saved at once, so the next
        // start restores it.
        _settings.Fullscreen = WindowState == WindowState.FullScreen;
        _settings.Save();
    }

    private async void OnRefresh(object? sender, RoutedEventArgs e) => await CarregarAsync();

    private async Task CarregarAsync()
    {
        RefreshButton.IsEnabled = false;
        Status("Carregando catálogo...");
        try
        {
            var hosts = await _broker.ListHostsAsync();
            _catalogo = GameVm.Catalog(hosts);
            AplicarFiltro();
            int maquinas = hosts.Count(h => h.Games.Count > 0);
            Status($"{_catalogo.Count} jogo(s) em {maquinas} máquina(s)");
            MostrarVazio(hosts);
            // Not awaited, so the catalog shows at once. Latencies are applied later to whatever
            // _catalogo holds when they finish.
            _ = MedirLatenciasAsync(hosts); // mede em paralelo; atualiza quando chegar
        }
        catch (Exception e)
        {
            Log.Error("carregar: " + e.Message);
            Status(e.Message, erro: true);
            // On failure the catalog is emptied so the filter and Play act on no stale items.
            _catalogo = new List<GameVm>();
            GamesList.ItemsSource = null;
            EmptyText.Text = "Não consegui falar com o servidor.\n\n" + e.Message;
            EmptyText.IsVisible = true;
        }
        finally { RefreshButton.IsEnabled = true; }
    }

    /// <summary>Mede a latência de cada caminho em paralelo e escolhe sozinha a
    /// melhor rota por jogo. Roda em fundo e não trava a tela.</summary>
    private async Task MedirLatenciasAsync(IReadOnlyList<HostOffer> hosts)
    {
        // Paths shared by several hosts are probed once; case is ignored when comparing them.
        var caminhos = hosts.SelectMany(h => h.Paths).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var medidas = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
        await Task.WhenAll(caminhos.Select(async c =>
        {
            int? ms = await LatencyProbe.MeasureAsync(c);
            // Probes finish concurrently, so writes to the shared dictionary are serialized. A
            // path that does not answer is stored as null.
            lock (medidas) medidas[c] = ms;
        }));
        // The game items are bound to the list, so route choice and LatencyUpdated run on the UI
        // thread.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var g in _catalogo)
            {
                foreach (var op in g.Hosts) op.ChoosePath(medidas);
                g.LatencyUpdated();
            }
            Log.Info($"caminhos sondados: {medidas.Count(m => m.Value is not null)}/{caminhos.Count} responderam");
        });
    }

    private void AplicarFiltro()
    {
        var termo = (SearchBox.Text ?? string.Empty).Trim();
        // An empty or blank search shows the full catalog; matching follows the current culture
        // and ignores case.
        GamesList.ItemsSource = termo.Length == 0
            ? _catalogo
            : _catalogo.Where(g => g.Title.Contains(termo, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    private void MostrarVazio(IReadOnlyList<HostOffer> hosts)
    {
        if (_catalogo.Count > 0) { EmptyText.IsVisible = false; return; }
        EmptyText.Text = hosts.Count == 0
            ? "Nenhuma máquina disponível agora.\n\nPeça a alguém para deixar a máquina disponível e clique em Atualizar."
            : "As máquinas disponíveis ainda não têm jogos cadastrados.";
        EmptyText.IsVisible = true;
    }

    // ---- Jogar: fluxo inteiro com feedback em tela ---------------------------

    private async void OnPlay(object? sender, RoutedEventArgs e)
    {
        // _emSessao stays true for the whole session, blocking a second Play and also Logout.
        if (_emSessao) return;
        if (sender is not Button { Tag: GameVm jogo }) return;
        var melhor = jogo.Best;
        if (melhor is null) { Status($"{jogo.Title} não tem máquina disponível agora.", erro: true); return; }

        IStreamHost host;
        try
        {
            var helper = EmbeddedStreamHost.LocateHelper();
            // ZENRALIA_EMBEDDED=0 forces the Moonlight runner even when the helper is found.
            var semEmbutido = System.Environment.GetEnvironmentVariable("ZENRALIA_EMBEDDED") == "0";
            if (helper != null && !semEmbutido)
            {
                var openssl = EmbeddedStreamHost.LocateOpenssl();
                var pasta = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Quavimex");
                // The certificate and key paths sit in this per-user folder, so the folder is
                // created first. CreateDirectory does nothing if it already exists.
                System.IO.Directory.CreateDirectory(pasta);
                var cert = System.IO.Path.Combine(pasta, "cert.pem");
                var key = System.IO.Path.Combine(pasta, "key.pem");
                host = new EmbeddedStreamHost(helper, openssl, cert, key);
                Log.Info("stream: helper embutido (zenralia-stream.exe), openssl=" + openssl);
            }
            else
                host = new MoonlightRunner(_settings.MoonlightPath);
        }
        catch (Exception ex) { Status(ex.Message, erro: true); return; }

        _emSessao = true;
        var estadoAnterior = WindowState;
        WindowState = WindowState.FullScreen; // o stream ocupa a tela; volta depois
        MostrarOverlay(jogo.Title, "Reservando " + melhor.HostName + "...");
        try
        {
            using var tunnel = new TailscaleTunnel();
            var flow = new SessionFlow(_broker, host, tunnel);
            // Progress messages can arrive off the UI thread, so each one is posted before it
            // touches OverlayText.
            var progresso = new Progress<string>(msg =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() => OverlayText.Text = msg));
            var tela = TelaDoCliente();
            var codigo = await flow.PlayAsync(melhor.HostId, jogo.App, false, null, progresso, tela, ProximoMonitor);
            if (codigo == 0) Status($"{jogo.Title} — sessão encerrada");
            else Status($"{jogo.Title} — o stream terminou com código {codigo}", erro: true);
        }
        catch (Exception ex)
        {
            Log.Error("play " + jogo.App + ": " + ex.Message);
            Status(ex.Message, erro: true);
        }
        finally
        {
            _emSessao = false;
            Overlay.IsVisible = false;
            // If the member keeps fullscreen as the saved preference, the window stays fullscreen.
            // Otherwise it returns to the state from before Play.
            if (!_settings.Fullscreen) WindowState = estadoAnterior;
            Activate();
            // Reloads after the session so availability reflects the machine that was just
            // released. The session's own status line is put back over the catalog's count.
            var (final, cor) = (StatusText.Text, StatusText.Foreground);
            await CarregarAsync();
            (StatusText.Text, StatusText.Foreground) = (final, cor);
        }
    }

    /// <summary>Tela onde a janela do stream deve abrir: a que o associado
    /// escolheu na caixinha do topo (salva em Settings.Monitor); se não houver
    /// escolha salva, a tela atual da janela; como último, a primária. Vai como
    /// (x, y, largura, altura) em pixels físicos.</summary>
    private (int X, int Y, int Largura, int Altura)? TelaDoCliente()
    {
        var telas = Screens?.All;
        Avalonia.Platform.Screen? tela;
        // The saved Monitor is used only while it is a valid index. Otherwise it falls back to the
        // panel's own screen, then the primary.
        if (telas is { Count: > 0 } && _settings.Monitor >= 0 && _settings.Monitor < telas.Count)
            tela = telas[_settings.Monitor];
        else
            tela = Screens.ScreenFromVisual(this) ?? Screens.Primary;
        if (tela is null) return null;
        var b = tela.Bounds;
        // A screen with zero or negative width or height yields null rather than a zero-size
        // rectangle.
        if (b.Width <= 0 || b.Height <= 0) return null;
        return (b.X, b.Y, b.Width, b.Height);
    }

    /// <summary>Próxima tela a partir da posição (x, y) atual da janela do
    /// stream, em ordem fixa: a próxima da lista de telas que o Avalonia monta.
    /// Uma tela só → null.</summary>
    private (int X, int Y, int Largura, int Altura)? ProximoMonitor((int X, int Y) atual)
        => Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
        {
            var telas = Screens?.All;
            if (telas is null || telas.Count <= 1) return ((int, int, int, int)?)null;
            var ponto = new Avalonia.PixelPoint(atual.X, atual.Y);
            var i = 0;
            for (var j = 0; j < telas.Count; j++)
                if (telas[j].Bounds.ContainsExclusive(ponto)) { i = j; break; } // posição fora de qualquer tela cai no 0; a borda direita já é da próxima
            var seguinte = telas[(i + 1) % telas.Count].Bounds;
            return (seguinte.X, seguinte.Y, seguinte.Width, seguinte.Height);
        });

    private void MostrarOverlay(string titulo, string texto)
    {
        OverlayTitle.Text = titulo;
        OverlayText.Text = texto;
        Overlay.IsVisible = true;
    }

    // ---- Sair ----------------------------------------------------------------

    private void OnLogout(object? sender, RoutedEventArgs e)
    {
        if (_emSessao) { Status("Encerre a sessão antes de sair.", erro: true); return; }
        // The stored session is cleared before switching to the login window, so the next start
        // asks to sign in again.
        SessionStore.Clear();
        App.SwitchMainWindow(new LoginWindow(), this);
    }

    private void Status(string mensagem, bool erro = false)
    {
        // Cores do tema vigente: trocar de claro/escuro deixa o erro legível nos dois.
        StatusText.Foreground = (Avalonia.Media.IBrush)this.FindResource(erro ? "Danger" : "TextDim")!;
        StatusText.Text = mensagem;
    }
}
