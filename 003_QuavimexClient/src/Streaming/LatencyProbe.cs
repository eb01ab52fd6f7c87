namespace Quavimex.Client.Streaming;

/// <summary>
/// Mede latência até o host alvo.
///
/// Estratégia: TCP connect (SYN→SYN/ACK) na porta 47989 (NVIDIA GameStream). Funciona
/// quando o ICMP é filtrado. Cai em ICMP quando TCP não responde, para redes onde
/// 47989 está fechado mas o host ainda responde a ping.
/// </summary>
public static class LatencyProbe
{
    /// <summary>Porta do GameStream/Sunshine.</summary>
    private const int SunshinePort = 47989;
    /// <summary>
    /// One budget per attempt, so an unreachable host costs about 1.5 s for TCP plus up to 1.5 s
    /// for ICMP, roughly 3 s, before null is returned.
    /// </summary>
    private const int TimeoutMs = 1500;

    /// <summary>
    /// Mede latência em ms até <paramref name="address"/>. Tenta TCP 47989 primeiro,
    /// cai em ping ICMP se a porta não responder, retorna null se ambas falharem.
    /// </summary>
    public static async Task<int?> MeasureAsync(string address, CancellationToken ct = default)
    {
        // 1. TCP connect first: mede SYN→SYN/ACK na porta sunshine (47989).
        var tcp = await TcpAsync(address, ct);
        // A successful connect short-circuits, so ICMP is only tried after TCP fails or times out,
        // including when the caller's token is already cancelled.
        if (tcp is not null) return tcp;
        // 2. Fallback ICMP para hosts que respondem a ping mas têm 47989 fechada.
        return await IcmpAsync(address, ct);
    }

    private static async Task<int?> TcpAsync(string address, CancellationToken ct)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            // The linked source ends the connect on whichever comes first, the caller's
            // cancellation or the 1500 ms deadline.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeoutMs);

            // Only the connect is timed; the disposal of the client happens after the stopwatch
            // has stopped.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await tcp.ConnectAsync(address, SunshinePort, timeout.Token); // TCP 3-way == SYN→SYN/ACK.
            sw.Stop();
            // Whole milliseconds, truncated, so a sub-millisecond LAN connect reports 0, which is
            // still a success and not null.
            return (int)sw.ElapsedMilliseconds;
        }
        catch (Exception) 
        { 
            // Timeouts/conn-refused são falhas esperadas de probes.
            return null; 
        }
    }

    private static async Task<int?> IcmpAsync(string address, CancellationToken ct)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // Only the caller's token is passed; the ping has its own timeout, so it does not
            // share the TCP deadline.
            var reply = await ping.SendPingAsync(address, TimeSpan.FromMilliseconds(TimeoutMs), cancellationToken: ct);
            return reply.Status is System.Net.NetworkInformation.IPStatus.Success
                ? (int)reply.RoundtripTime
                : null;
        }
        catch (Exception ex) 
        { 
            // Only exceptions are logged; a reply with a non-success status returns null silently.
            Log.Warn($"latência de {address}: {ex.Message}");
            return null; 
        }
    }
}
