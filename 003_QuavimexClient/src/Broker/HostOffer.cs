using System.Text.Json.Serialization;

namespace Quavimex.Client.Broker;

/// <summary>
/// Host = a server offered for rental.
/// Kept tiny on purpose: the client needs reachability and a catalog, nothing
/// about hosts it isn't using.
/// </summary>
public sealed class HostOffer
{
    /// <summary>
    /// Matched case-insensitively by LocalFileBroker.RequestSessionAsync.
    /// </summary>
    public required string HostId { get; init; }

    /// <summary>Shown on the offers panel.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Primary GFE address.</summary>
    public required string Address { get; init; }

    /// <summary>Extra addresses tried in order.</summary>
    public List<string> Addresses { get; init; } = [];

    /// <summary>
    /// Addresses to try, in order. When <see cref="Addresses"/> is empty, just
    /// <see cref="Address"/>.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Paths => Addresses.Count > 0 ? Addresses : [Address];

    /// <summary>Shown next to the host on the GUI offers panel; null when unknown.</summary>
    public string? Region { get; init; }

    /// <summary>Estimated round-trip time in milliseconds, or null if not measured.</summary>
    public int? EstimatedLatencyMs { get; init; }

    /// <summary>Catalog of games the host advertises; empty = unknown, don't filter.</summary>
    public List<GameInfo> Games { get; init; } = [];
}
