/*
 * Runs one play session from start to finish. It asks the broker for a grant, fills in the screen
 * position and size, and gets an address from the tunnel or the caller. It then pairs if needed
 * and streams while a keep-alive loop pings the broker. If the helper asks to reconnect and
 * nextScreen supplies a monitor, the stream is started again under the same grant. Cleanup takes
 * the tunnel down only once it has come up, and it releases the session with a reason that
 * reflects how the session ended.
 */
using Quavimex.Client.Broker;
using Quavimex.Client.Streaming;
using Quavimex.Client.Tunnel;

namespace Quavimex.Client;

public sealed class SessionFlow
{
    private readonly IBrokerClient _broker;
    private readonly IStreamHost _stream;
    private readonly ITunnel _tunnel;

    public SessionFlow(IBrokerClient broker, IStreamHost stream, ITunnel tunnel)
    {
        _broker = broker;
        _stream = stream;
        _tunnel = tunnel;
    }

    /// <summary>
    /// Returns 0 after a normal end or a dry run, and the stream result's Code on failure.
    /// Exceptions propagate after cleanup. nextScreen receives the current position and returns the
    /// next monitor, or null to stop.
    /// </summary>
    public async Task<int> PlayAsync(
        string hostId,
        string app,
        bool dryRun,
        string? addressOverride = null,
        IProgress<string>? progress = null,
        (int X, int Y, int Width, int Height)? clientScreen = null,
        Func<(int X, int Y), (int X, int Y, int Width, int Height)?>? nextScreen = null,
        CancellationToken ct = default)
    {
        progress?.Report("Reservando a máquina...");
        // This call sits outside the try, so if the request fails there is no session to release
        // and no tunnel to take down.
        var grant = await _broker.RequestSessionAsync(hostId, app, ct);
        Log.Info($"sessão {grant.SessionId} concedida em {grant.Host.DisplayName}");

        // The position comes from clientScreen whenever it is given, even when the broker already
        // chose a size.
        if (clientScreen is { } screen)
        {
            grant.Stream.ScreenX = screen.X;
            grant.Stream.ScreenY = screen.Y;
        }

        // The size is replaced only when the broker sent a non-positive value. For example, 0x0
        // with a clientScreen of 2560x1440 becomes 2560x1440. With no clientScreen, or one with
        // zero size, it becomes 1920x1080.
        if (grant.Stream.Width <= 0 || grant.Stream.Height <= 0)
        {
            if (clientScreen is { Width: > 0, Height: > 0 } full)
            {
                grant.Stream.Width = full.Width;
                grant.Stream.Height = full.Height;
            }
            else
            {
                grant.Stream.Width = 1920;
                grant.Stream.Height = 1080;
            }
        }

        Log.Info($"stream: {grant.Stream.Width}x{grant.Stream.Height}@{grant.Stream.Fps}, {grant.Stream.BitrateKbps} kbps, codec {grant.Stream.VideoCodec}");

        var tunnelUp = false;
        // The finally block passes this reason to ReleaseSessionAsync; the failure and cancel
        // paths overwrite it.
        var reason = "encerrado normalmente";

        try
        {
            // addressOverride: IP já decidido (descoberta na LAN pelo launcher).
            // É a prova de que o cliente consegue seguir o resultado do broker sem tunel.
            progress?.Report("Encontrando o melhor caminho...");
            // With addressOverride set, UpAsync is skipped, but tunnelUp still becomes true, so
            // DownAsync runs during cleanup.
            var address = addressOverride ?? await _tunnel.UpAsync(grant, ct);
            tunnelUp = true;
            // The stream host connects to grant.Host.Address, so the grant is rebuilt with the
            // resolved address. The Stream object is the same reference, so later edits to the
            // screen fields still reach it.
            if (address != grant.Host.Address)
            {
                grant = new Broker.SessionGrant
                {
                    SessionId = grant.SessionId,
                    Host = new Broker.HostOffer
                    {
                        HostId = grant.Host.HostId,
                        DisplayName = grant.Host.DisplayName,
                        Address = address,
                        Region = grant.Host.Region,
                        EstimatedLatencyMs = grant.Host.EstimatedLatencyMs,
                        Games = grant.Host.Games,
                    },
                    App = grant.App,
                    Stream = grant.Stream,
                    Pairing = grant.Pairing,
                    PairingPin = grant.PairingPin,
                };
            }

            // A dry run only prints a description, but the finally block still takes the tunnel
            // down and releases the session.
            if (dryRun)
            {
                Console.WriteLine(_stream.DescribeStream(grant));
                return 0;
            }

            // Emparelhamento do mockup 3 ("Aguarde enquanto realizamos o pareamento..."):
            // só segue para o stream depois que ele conclui; se falhar, segue para o stream mesmo assim.
            if (!string.IsNullOrWhiteSpace(grant.PairingPin))
            {
                // Cert já gravado de uma sessão anterior: não precisa emparelhar de novo.
                if (await _stream.IsPairedAsync(address, ct))
                {
                    Log.Info("host já pareado; pulando pareamento");
                }
                else
                {
                    progress?.Report("Preparando a conexão segura...");
                    var pair = await _stream.PairAsync(address, grant.PairingPin, ct);
                    Log.Info(pair.Ok ? "pareado automaticamente" : $"pareamento falhou: {pair.Error}");
                }
            }
            progress?.Report("Abrindo " + grant.App + "...");
            StreamSessionResult result;
            // Each pass runs one stream with its own keep-alive loop. The loop repeats only when
            // the helper requested a reconnect and nextScreen returns a monitor.
            while (true)
            {
                using var keepAliveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var keepAlive = KeepAliveLoopAsync(grant.SessionId, keepAliveCts.Token);
                try
                {
                    result = await _stream.StreamAsync(grant, ct);
                }
                finally
                {
                    // Cancelling and then awaiting the keep-alive stops it before the next pass or
                    // the return. KeepAliveLoopAsync absorbs its own cancellation, so this await
                    // does not throw for that reason.
                    keepAliveCts.Cancel();
                    await keepAlive;
                }

                // Troca de monitor: recria o stream antes de o broker liberar a sessão.
                if (!result.Reconnect || nextScreen is null) break;
                // If the callback returns (1920, 0, 2560, 1440), the next stream starts at
                // (1920,0) at 2560x1440.
                var next = nextScreen((grant.Stream.ScreenX, grant.Stream.ScreenY));
                if (next is null) break;
                grant.Stream.ScreenX = next.Value.X;
                grant.Stream.ScreenY = next.Value.Y;
                grant.Stream.Width = next.Value.Width;
                grant.Stream.Height = next.Value.Height;
                Log.Info($"trocando de monitor -> {next.Value.Width}x{next.Value.Height} em ({next.Value.X},{next.Value.Y})");
                progress?.Report("Trocando de monitor...");
            }

            // Only the result of the last pass through the loop is checked here.
            if (!result.Ok)
            {
                reason = result.Reason;
                Log.Error(reason);
                if (!string.IsNullOrEmpty(result.Detail))
                {
                    Log.Error(result.Detail);
                }
                return result.Code;
            }

            Log.Info("stream encerrado");
            return 0;
        }
        catch (OperationCanceledException)
        {
            // Both catch blocks set reason before rethrowing, so the release reports the cause.
            reason = "cancelado pelo usuário";
            throw;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            throw;
        }
        finally
        {
            // Cleanup uses CancellationToken.None so it still runs after the caller cancels.
            // SafeAsync logs cleanup failures instead of letting them replace the exception
            // already in flight.
            if (tunnelUp)
            {
                await SafeAsync("derrubar túnel", () => _tunnel.DownAsync(CancellationToken.None));
            }
            await SafeAsync("liberar sessão",
                () => _broker.ReleaseSessionAsync(grant.SessionId, reason, CancellationToken.None));
        }
    }

    /// <summary>
    /// Sends a ping at once and then every 30 seconds until ct is cancelled. A failed ping is
    /// logged and the loop continues. Cancellation during the ping or the delay ends the loop
    /// quietly.
    /// </summary>
    private async Task KeepAliveLoopAsync(string sessionId, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await _broker.KeepAliveAsync(sessionId, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Warn("keepalive falhou: " + ex.Message);
                }
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Runs one cleanup step and logs any exception, tagged with the step's name, instead of
    /// rethrowing it.
    /// </summary>
    private static async Task SafeAsync(string what, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Log.Error($"cleanup: '{what}' falhou: {ex.Message}");
        }
    }
}
