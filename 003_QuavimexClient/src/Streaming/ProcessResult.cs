namespace Quavimex.Client.Streaming;

/// <summary>
/// Resultado de uma chamada ao moonlight-qt: exit code + stdout/stderr redirecionados
/// do processo.
/// </summary>
public sealed record ProcessResult(int ExitCode, string StdOut, string StdErr)
{
    /// <summary>
    /// Only exit code 0 counts as success, whatever the process wrote to stderr.
    /// </summary>
    public bool Ok => ExitCode == 0;
}
