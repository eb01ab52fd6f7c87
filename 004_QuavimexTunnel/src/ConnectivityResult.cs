namespace Quavimex.Tunnel;

/// <summary>Por onde a sessão chega ao host: rede local, túnel P2P ou túnel via relay.</summary>
public enum PathKind
{
    Direct,
    P2P,
    Relay,
}

/// <summary>Resultado da ConnectivityLadder: o caminho, o endereço do stream e a latência medida.</summary>
public sealed record ConnectivityResult(PathKind Kind, string StreamAddress, int? LatencyMs = null)
{
    public string Describe() => $"{Kind} ({LatencyMs?.ToString() ?? "?"} ms)";
}
