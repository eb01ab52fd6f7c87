using Microsoft.AspNetCore.Builder;
using Quavimex.Client.Broker;
using Quavimex.Stubs.Broker;

namespace Quavimex.Tests;

/// <summary>HttpBroker against the broker stand-in, whose access tokens last one second.</summary>
public sealed class BrokerTests : IAsyncLifetime
{
    private const string Url = "http://127.0.0.1:5191", Email = "membro@quavimex.test", Senha = "senha123";
    private readonly string _dados = Path.GetTempFileName();
    private WebApplication? _broker;

    public async Task InitializeAsync()
    {
        // The data file holds only one host, which is why the tests expect ListHostsAsync to
        // return a single entry.
        File.WriteAllText(_dados, $$"""
            { "users": [ { "email": "{{Email}}", "password": "{{Senha}}" } ],
              "hosts": [ { "hostId": "pc-1", "displayName": "PC 1", "address": "127.0.0.1", "pairingPin": "1234",
                           "games": [ { "app": "celeste" } ] } ] }
            """);
        // --token-seconds 1 makes access tokens expire after one second, so the 1300 ms wait in
        // the renewal test is enough to outlast one.
        _broker = await BrokerServer.StartAsync(["--data", _dados, "--port", "5191", "--token-seconds", "1"]);
    }

    public async Task DisposeAsync()
    {
        if (_broker is not null) await _broker.DisposeAsync();
        File.Delete(_dados);
    }

    [Fact]
    public async Task Login_errado_traz_a_mensagem_do_broker_e_cadastro_ja_entra()
    {
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => HttpBroker.LoginAsync(Url, Email, "errada"));
        Assert.Contains("E-mail ou senha incorretos", e.Message);

        // Signup returns a logged-in client right away: with no separate login, it already lists
        // the one host.
        using var nova = await HttpBroker.SignupAsync(Url, "nova@quavimex.test", "abc", "Nova");
        Assert.Single(await nova.ListHostsAsync());
    }

    [Fact]
    public async Task Token_expirado_renova_uma_vez_e_refresh_morto_diz_sessao_expirada()
    {
        using var antigo = await HttpBroker.LoginAsync(Url, Email, Senha);
        // Restoring spends the old refresh token: the first session can no longer renew.
        using var atual = (await HttpBroker.RestoreAsync(Url, antigo.RefreshToken!))!;
        // salvoAntigo starts at "?" rather than null, so the later Assert.Null proves the callback
        // really ran with null. salvoAtual starts at null, so NotNull proves a new token was
        // reported.
        string? salvoAntigo = "?", salvoAtual = null;
        antigo.OnRefreshTokenChanged = t => salvoAntigo = t;
        atual.OnRefreshTokenChanged = t => salvoAtual = t;
        var tokenAntes = atual.RefreshToken;
        await Task.Delay(1300);

        Assert.Single(await atual.ListHostsAsync());
        Assert.NotNull(salvoAtual);
        Assert.NotEqual(tokenAntes, salvoAtual);

        // antigo's refresh token was spent by RestoreAsync, so its renewal fails. It then reports
        // "sessão expirada" and passes null to its callback.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => antigo.ListHostsAsync());
        Assert.Contains("sessão expirada", e.Message);
        Assert.Null(salvoAntigo);
    }

    [Fact]
    public async Task Maquina_em_sessao_fica_indisponivel_ate_ser_liberada()
    {
        using var broker = await HttpBroker.LoginAsync(Url, Email, Senha);
        var sessao = await broker.RequestSessionAsync("pc-1", "celeste");
        // While the first session holds pc-1, a second request for the same host is refused.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => broker.RequestSessionAsync("pc-1", "celeste"));
        Assert.StartsWith("máquina indisponível", e.Message);

        await broker.ReleaseSessionAsync(sessao.SessionId, "fim do teste");
        // Once released, the host can be taken again, and the new session gets a different id.
        Assert.NotEqual(sessao.SessionId, (await broker.RequestSessionAsync("pc-1", "celeste")).SessionId);
    }

    [Fact]
    public async Task Preferencias_de_stream_salvas_voltam_e_valem_na_proxima_sessao()
    {
        using var broker = await HttpBroker.LoginAsync(Url, Email, Senha);
        await broker.SaveStreamPreferencesAsync(new StreamPreferences { Fps = 30, Codec = "hevc" });

        // A second, independent login sees the saved Fps, so the preferences are kept by the
        // broker per user rather than in the client object.
        using var outra = await HttpBroker.LoginAsync(Url, Email, Senha);
        Assert.Equal(30, (await outra.GetStreamPreferencesAsync()).Fps);
        var sessao = await outra.RequestSessionAsync("pc-1", "celeste");
        Assert.Equal(30, sessao.Stream.Fps);
        await outra.ReleaseSessionAsync(sessao.SessionId, "fim do teste");
    }
}
