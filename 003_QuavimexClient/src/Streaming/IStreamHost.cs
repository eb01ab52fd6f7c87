using Quavimex.Client.Broker;

namespace Quavimex.Client.Streaming;

/// <summary>
/// Stream-engine side of the lifecycle. One implementation per upstream engine.
///
/// Contract for implementors:
///   - StreamAsync blocks until the session ends (user quit or connection failure) or 'ct' is cancelled.
///   - On cancellation, tear the stream down cleanly; the caller owns session release.
/// </summary>
public interface IStreamHost
{
    /// <summary>
    /// Raised once the stream is up.
    /// </summary>
    event EventHandler<StreamConnectedEventArgs>? Connected;
    event EventHandler<StreamTerminatedEventArgs>? Terminated;
    event EventHandler<StreamStatusEventArgs>? Status;

    /// <summary>
    /// First half of choosing a session: check whether this engine already holds a valid
    /// pairing with the host, WITHOUT starting a stream. True means a stream can begin
    /// immediately; false means the client needs a PIN first and will call PairAsync.
    /// </summary>
    Task<bool> IsPairedAsync(string address, CancellationToken ct = default);

    /// <summary>
    /// Pairs with the host at the given address using the supplied PIN.
    /// </summary>
    Task<StreamPairResult> PairAsync(string address, string pin, CancellationToken ct = default);

    /// <summary>
    /// Blocks until the session ends or ct is cancelled; on cancellation tear down the stream but
    /// do not release the session.
    /// </summary>
    Task<StreamSessionResult> StreamAsync(SessionGrant grant, CancellationToken ct = default);

    /// <summary>
    /// Returns a human-readable summary of the grant without starting a stream.
    /// </summary>
    string DescribeStream(SessionGrant grant);
}
