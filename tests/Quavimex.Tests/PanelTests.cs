using Quavimex.Client.Broker;
using Quavimex.Panel;

namespace Quavimex.Tests;

public class PanelTests
{
    private static HostOffer Host(string id, int? estimativa, List<string> caminhos, params string[] apps) => new()
    {
        HostId = id, DisplayName = id, Address = caminhos[0], Addresses = caminhos, EstimatedLatencyMs = estimativa,
        Games = apps.Select(a => new GameInfo { App = a }).ToList(),
    };

    [Fact]
    public void Catalogo_junta_o_jogo_das_duas_maquinas_e_Best_segue_a_latencia()
    {
        var celeste = GameVm.Catalog([
            Host("a", 40, ["10.0.0.1", "10.0.1.1"], "celeste", "hades"),
            Host("b", 20, ["10.0.0.2"], "Celeste"),
        ]).Single(g => g.App == "celeste");
        Assert.Equal(["a", "b"], celeste.Hosts.Select(h => h.HostId));
        // Before any probe: the broker's estimate decides, and no latency is shown.
        Assert.Equal("b", celeste.Best?.HostId);
        Assert.Equal("2 máquinas", celeste.Availability);

        var avisos = new List<string?>();
        celeste.PropertyChanged += (_, e) => avisos.Add(e.PropertyName);
        var medidas = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase)
            { ["10.0.0.1"] = null, ["10.0.1.1"] = 7, ["10.0.0.2"] = 30 };
        foreach (var h in celeste.Hosts) h.ChoosePath(medidas);
        celeste.LatencyUpdated();
        // a's second path answers fastest; its silent first path does not count.
        Assert.Equal("a", celeste.Best?.HostId);
        Assert.Equal("2 máquinas · 7 ms", celeste.Availability);
        Assert.Contains(nameof(GameVm.Availability), avisos);

        // No path answers: still a machine to try, and the card says so.
        foreach (var h in celeste.Hosts) h.ChoosePath(new());
        Assert.NotNull(celeste.Best);
        Assert.Equal("2 máquinas · sem resposta", celeste.Availability);
    }
}
