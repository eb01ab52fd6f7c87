namespace Quavimex.Tunnel;

using System.Collections.Generic;
using System.Linq;
using System.Text;

public sealed class WireGuardPeer
{
    /// <summary>Base64 da chave pública do peer (vem do broker).</summary>
    public required string PublicKey { get; init; }

    /// <summary>Host:porta do servidor de túnel.</summary>
    public string? Endpoint { get; init; }

    /// <summary>Redes que este peer roteia (ex: 10.20.0.1/32).</summary>
    public required List<string> AllowedIPs { get; init; }

    /// <summary>Base64 da pre-shared key — opcional.</summary>
    public string? PresharedKey { get; init; }

    /// <summary>
    /// The peer default is 25 s; a value of 0 or below leaves the keepalive line out entirely.
    /// </summary>
    public int PersistentKeepalive { get; init; } = 25;
}

public sealed class WireGuardConfig
{
    /// <summary>Base64 da chave privada DESTA interface.</summary>
    public required string PrivateKey { get; init; }

    /// <summary>IP do cliente dentro do túnel (ex: 10.20.0.2/32).</summary>
    public required string Address { get; init; }

    /// <summary>MTU da interface (padrão 1380).</summary>
    public int Mtu { get; init; } = 1380;

    public List<string>? Dns { get; init; }

    /// <summary>0 = porta efêmera (ok pra client); servidor fixa uma porta.</summary>
    public int ListenPort { get; set; }

    public required List<WireGuardPeer> Peers { get; init; }

    /// <summary>Serializa como .conf do wg-quick (formato INI do WireGuardNT).</summary>
    public string ToConfString()
    {
        var sb = new StringBuilder();

        sb.AppendLine("[Interface]");
        sb.AppendLine($"PrivateKey = {PrivateKey}");
        sb.AppendLine($"Address = {Address}");
        sb.AppendLine($"MTU = {Mtu}");
        // A ListenPort of 0 or less is left out, so the driver picks an ephemeral port.
        if (ListenPort > 0) sb.AppendLine($"ListenPort = {ListenPort}");
        if (Dns is { Count: > 0 }) sb.AppendLine($"DNS = {string.Join(", ", Dns)}");

        foreach (var p in Peers)
        {
            sb.AppendLine();
            sb.AppendLine("[Peer]");
            sb.AppendLine($"PublicKey = {p.PublicKey}");
            if (!string.IsNullOrWhiteSpace(p.PresharedKey))
                sb.AppendLine($"PresharedKey = {p.PresharedKey}");
            sb.AppendLine($"AllowedIPs = {string.Join(", ", p.AllowedIPs)}");
            // A peer without an Endpoint only answers incoming handshakes; it never starts one.
            if (!string.IsNullOrWhiteSpace(p.Endpoint))
                sb.AppendLine($"Endpoint = {p.Endpoint}");
            if (p.PersistentKeepalive > 0)
                sb.AppendLine($"PersistentKeepalive = {p.PersistentKeepalive}");
        }

        return sb.ToString();
    }
}
