namespace Quavimex.Client.Streaming;

/// <summary>Resultado do pareamento com o host: <c>Ok</c> e mensagem de erro quando falhou.</summary>
public sealed record StreamPairResult(bool Ok, string? Error);

/// <summary>Resultado de encerrar a sessão de stream (moonlight-qt).
/// <c>Ok</c> é exit=0; qualquer outro código cai em <c>Ok=false</c>.
/// </summary>
/// <param name="Ok">true se exit code = 0.</param>
/// <param name="Code">Exit code literal do processo.</param>
/// <param name="Reason">
/// Descrição legível do resultado ("encerrado normalmente", "moonlight saiu com X").
/// </param>
public sealed record StreamSessionResult(bool Ok, int Code, string Reason)
{
    /// <summary>Saída crua do moonlight (stderr+stdout trimados); <c>null</c> quando vazia.</summary>
    public string? Detail { get; init; }
    /// <summary>
    /// Set when the helper asked to reopen the stream on another monitor; SessionFlow then reconnects.
    /// </summary>
    public bool Reconnect { get; init; }
}

/// <summary>
/// Payload do evento <c>EventHandler&lt;StreamTerminatedEventArgs&gt;</c>,
/// disparado ao final da sessão de stream.
/// </summary>
public sealed record StreamTerminatedEventArgs(string Reason, int Code);

/// <summary>
/// Telemetria de desempenho da sessão de stream (payload de <c>IStreamHost.Status</c>):
/// estágio atual, latência em ms, fps e taxa de bits em kbps.
/// </summary>
public sealed record StreamStatusEventArgs(string? Stage, int LatencyMs, int Fps, int BitrateKbps);
