using Quavimex.Client.Streaming;
using Quavimex.Client.Streaming.GameStream;

namespace Quavimex.Tests;

/// <summary>Pairing, app lookup and launch against the GameStream host stand-in on 127.0.0.1 (needs openssl).</summary>
[Collection("GameStreamPorts")]
public sealed class GameStreamTests : IAsyncLifetime
{
    private const string Address = "127.0.0.1";
    private readonly CancellationTokenSource _stop = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("quavimex-gs").FullName;
    private readonly string _openssl = EmbeddedStreamHost.LocateOpenssl();
    private Task _host = Task.CompletedTask;

    private string Cert => Path.Combine(_dir, "cert.pem");
    private string Key => Path.Combine(_dir, "key.pem");
    /// <summary>
    /// Each access builds a new EmbeddedStreamHost on the same cert and key paths, so pairing state
    /// carries between calls only through those files.
    /// </summary>
    private EmbeddedStreamHost Client => new("zenralia-stream", _openssl, Cert, Key);

    public Task InitializeAsync()
    {
        // With no --state, the host makes a new certificate and an empty paired list for every
        // test, so each test starts unpaired. RunAsync returns once both ports are bound.
        _host = GameStreamHost.HostServer.RunAsync(["--pin", "1234", "--apps", "Desktop,Steam", "--bind", Address], _stop.Token);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        // Awaiting the host waits until both accept loops end and stop their listeners, so the
        // next test can bind the ports again.
        await _host;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task First_pairing_with_the_right_pin_writes_the_identity_and_is_paired_from_then_on()
    {
        Assert.False(await Client.IsPairedAsync(Address));

        var result = await Client.PairAsync(Address, "1234");

        Assert.True(result.Ok, result.Error);
        Assert.True(File.Exists(Cert) && File.Exists(Key));
        Assert.True(await Client.IsPairedAsync(Address));
    }

    [Fact]
    public async Task Wrong_pin_is_refused_and_the_host_does_not_trust_that_certificate()
    {
        var result = await Client.PairAsync(Address, "9999");
        Assert.False(result.Ok);
        Assert.Contains("pareamento recusado", result.Error);
        // A refused pairing leaves no identity files, so cert.pem and key.pem are written only
        // when pairing succeeds.
        Assert.False(File.Exists(Cert));

        // The identity made for the refused pairing gets the host's error status as an exception.
        var pairing = new GameStreamPairing();
        // PIN 0000 does not match the host's 1234, so this pairing fails. Its generated
        // certificate and key are then installed as the client identity, to show that the host
        // does not trust them.
        Assert.False(await pairing.PairAsync(Address, "0000", "quavimex", new Progress<string>(), default));
        await File.WriteAllTextAsync(Cert, pairing.CertPem);
        await File.WriteAllTextAsync(Key, pairing.KeyPem);
        Assert.False(await Client.IsPairedAsync(Address));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => GameStreamClient.ResolveAppIdViaOpensslAsync(Address, "Steam", Cert, Key, _openssl, default));
        Assert.Contains("401", ex.Message);
    }

    [Fact]
    public async Task An_app_the_host_lacks_fails_naming_it()
    {
        Assert.True((await Client.PairAsync(Address, "1234")).Ok);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => GameStreamClient.ResolveAppIdViaOpensslAsync(Address, "Zelda", Cert, Key, _openssl, default));
        Assert.Contains("Zelda", ex.Message);
    }

    [Fact]
    public async Task Launch_answers_the_session_url_with_a_fresh_key_and_the_iv_of_its_key_id()
    {
        Assert.True((await Client.PairAsync(Address, "1234")).Ok);

        // Lowercase "steam" still resolves to the host's "Steam". The host numbers apps from 1 in
        // --apps order, so Steam gets id 2.
        var appId = await GameStreamClient.ResolveAppIdViaOpensslAsync(Address, "steam", Cert, Key, _openssl, default);
        var session = await GameStreamClient.LaunchViaOpensslAsync(Address, appId, new StreamOptions(), Cert, Key, _openssl, default);

        Assert.Equal(2, appId);
        Assert.Equal("rtsp://127.0.0.1:48010", session.RtspSessionUrl);
        Assert.Equal(Address, session.Address);
        Assert.NotEmpty(session.AppVersion);
        Assert.Equal(16, session.AesKey.Length);
        Assert.Equal(16, session.AesIv.Length);
        // Only the first four bytes of the IV may vary; the other twelve must be zero.
        Assert.All(session.AesIv[4..], b => Assert.Equal(0, b));
    }
}
