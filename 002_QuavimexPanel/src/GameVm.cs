using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Quavimex.Client;
using Quavimex.Client.Broker;

namespace Quavimex.Panel;

/// <summary>Um card do catálogo: um jogo e as máquinas que o oferecem.</summary>
public sealed class GameVm : INotifyPropertyChanged
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    // Immutable brushes need no UI thread, so the catalog can be built anywhere.
    private static readonly IBrush[] Placeholders = new[] { "#5B3DF5", "#C2410C", "#0F766E", "#9D174D", "#1D4ED8", "#4D7C0F" }
        .Select(c => (IBrush)new ImmutableSolidColorBrush(Color.Parse(c))).ToArray();
    private static readonly IBrush Unmeasured = new ImmutableSolidColorBrush(Color.Parse("#8C95A6"));
    private static readonly IBrush Answering = new ImmutableSolidColorBrush(Color.Parse("#3DDC84"));
    private static readonly IBrush Silent = new ImmutableSolidColorBrush(Color.Parse("#F0B429"));

    public event PropertyChangedEventHandler? PropertyChanged;

    public required string App { get; init; }
    public required string Title { get; init; }
    public List<HostVm> Hosts { get; } = new();

    public string Initials => string.Concat(Title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Where(w => char.IsLetterOrDigit(w[0])).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    // A stable sum rather than GetHashCode, which changes between runs.
    public IBrush Placeholder => Placeholders[App.ToLowerInvariant().Sum(c => c) % Placeholders.Length];

    public Bitmap? Cover { get; private set; }
    public bool HasCover => Cover is not null;

    /// <summary>Onde jogar: a menor latência conhecida (a medida, ou a estimativa do broker
    /// antes da medição); sem latência nenhuma, ainda assim uma máquina.</summary>
    public HostVm? Best => Hosts.OrderBy(h => h.LatencyMs ?? int.MaxValue).FirstOrDefault();

    public string Availability
    {
        get
        {
            var maquinas = Hosts.Count == 1 ? "1 máquina" : $"{Hosts.Count} máquinas";
            if (!Hosts.Any(h => h.Measured)) return maquinas;
            return Best?.LatencyMs is { } ms ? $"{maquinas} · {ms} ms" : $"{maquinas} · sem resposta";
        }
    }

    public IBrush AvailabilityBrush =>
        !Hosts.Any(h => h.Measured) ? Unmeasured : Best?.LatencyMs is not null ? Answering : Silent;

    /// <summary>Um card por jogo (App, sem diferenciar maiúsculas) com todas as máquinas que o listam.</summary>
    public static List<GameVm> Catalog(IReadOnlyList<HostOffer> hosts)
    {
        var jogos = new Dictionary<string, GameVm>(StringComparer.OrdinalIgnoreCase);
        var capas = new Dictionary<GameVm, string>();
        foreach (var host in hosts)
            foreach (var jogo in host.Games)
            {
                if (!jogos.TryGetValue(jogo.App, out var vm))
                    jogos[jogo.App] = vm = new GameVm { App = jogo.App, Title = jogo.Title };
                if (!vm.Hosts.Any(h => h.HostId == host.HostId)) vm.Hosts.Add(new HostVm(host));
                // The first host that names a cover gives it.
                if (!string.IsNullOrWhiteSpace(jogo.CoverUrl)) capas.TryAdd(vm, jogo.CoverUrl);
            }
        foreach (var (vm, url) in capas) _ = vm.CarregarCapaAsync(url);
        return jogos.Values.OrderBy(g => g.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private async Task CarregarCapaAsync(string url)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(url);
            // Catalog runs on the UI thread, so this continuation and the notifications do too.
            Cover = new Bitmap(new MemoryStream(bytes));
            Changed(nameof(Cover), nameof(HasCover));
        }
        catch (Exception e) { Log.Warn($"capa de {App}: {e.Message}"); }
    }

    public void LatencyUpdated() => Changed(nameof(Best), nameof(Availability), nameof(AvailabilityBrush));

    private void Changed(params string[] nomes)
    {
        foreach (var n in nomes) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public sealed class HostVm(HostOffer offer)
    {
        public string HostId => offer.HostId;
        public string HostName => offer.DisplayName;
        public bool Measured { get; private set; }
        public int? LatencyMs { get; private set; } = offer.EstimatedLatencyMs;

        /// <summary>Fica com o caminho mais rápido que respondeu; nenhum respondeu → latência
        /// desconhecida. Só a latência importa aqui: o endereço da sessão vem do túnel.</summary>
        public void ChoosePath(Dictionary<string, int?> medidas)
        {
            Measured = true;
            LatencyMs = offer.Paths.Select(p => medidas.GetValueOrDefault(p)).Where(ms => ms is not null).Min();
        }
    }
}
