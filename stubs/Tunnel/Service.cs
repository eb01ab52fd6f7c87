// Stand-in for WireGuard's embeddable tunnel service for Windows (namespace Tunnel) and its kernel
// network device, WireGuardNT. Plain stand-in: it parses the conf, opens a UDP socket on 127.0.0.1,
// sends each peer with an Endpoint one handshake datagram (to 127.0.0.1 only; other endpoints get
// none, like unreachable ones) and counts bytes each way. It routes no traffic.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Tunnel.Driver.Adapter;

namespace Tunnel
{
    public static class Service
    {
        private static readonly ConcurrentDictionary<string, Adapter> Up = new();

        /// <summary>Brings the tunnel up as Run does, not blocking; a bad conf throws.</summary>
        public static void Add(string confPath, bool ephemeral) => Start(confPath);

        /// <summary>Brings the tunnel up and blocks until Remove is called for the same conf.</summary>
        public static void Run(string confPath) => Start(confPath).Down.Wait();

        public static void Remove(string confPath, bool ephemeral)
        {
            if (!Up.TryRemove(Path.GetFullPath(confPath), out var a)) return;
            a.Down.Set();
            a.Udp.Dispose();
        }

        public static Adapter GetAdapter(string confPath) =>
            Up.TryGetValue(Path.GetFullPath(confPath), out var a) ? a
                : throw new InvalidOperationException("not up: " + confPath);

        private static Adapter Start(string confPath)
        {
            var key = Path.GetFullPath(confPath);
            var (port, peers) = Parse(File.ReadAllText(key));
            var a = new Adapter(new UdpClient(new IPEndPoint(IPAddress.Loopback, port)), peers);
            if (!Up.TryAdd(key, a)) { a.Udp.Dispose(); throw new InvalidOperationException("already up: " + confPath); }
            _ = a.ReceiveAsync();
            foreach (var (ep, stats) in peers)
            {
                if (ep is null || !ep.Address.Equals(IPAddress.Loopback)) continue;
                var init = new byte[148]; // a handshake initiation: type 1, 148 bytes
                init[0] = 1;
                a.Udp.Send(init, ep);
                lock (peers) { stats.TxBytes += (ulong)init.Length; stats.LastHandshake = DateTime.UtcNow; }
            }
            return a;
        }

        /// <summary>wg-quick's INI; an unknown line, a bad key or port fails.</summary>
        private static (int Port, List<(IPEndPoint?, Adapter.Peer)> Peers) Parse(string text)
        {
            int port = 0, interfaces = 0;
            bool privateKey = false;
            string? section = null;
            var peers = new List<(IPEndPoint? Ep, Adapter.Peer Stats, bool Key)>();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Split('#')[0].Trim();
                if (line.Length == 0) continue;
                if (line is "[Interface]") { section = line; interfaces++; continue; }
                if (line is "[Peer]") { section = line; peers.Add((null, new(), false)); continue; }
                var eq = line.IndexOf('=');
                if (eq < 1 || section is null) throw new FormatException("conf line not understood: " + line);
                var (k, v) = (line[..eq].Trim().ToLowerInvariant(), line[(eq + 1)..].Trim());
                var i = peers.Count - 1;
                switch (section, k)
                {
                    case ("[Interface]", "privatekey"): Key(v); privateKey = true; break;
                    case ("[Interface]", "listenport"): port = ushort.Parse(v); break;
                    case ("[Interface]", "address" or "mtu" or "dns"): break; // no device to set them on
                    case ("[Peer]", "publickey"): Key(v); peers[i] = peers[i] with { Key = true }; break;
                    case ("[Peer]", "presharedkey"): Key(v); break;
                    case ("[Peer]", "endpoint"): peers[i] = peers[i] with { Ep = IPEndPoint.Parse(v) }; break;
                    case ("[Peer]", "allowedips" or "persistentkeepalive"): break; // nothing is routed or kept alive
                    default: throw new FormatException($"unknown key '{k}' in {section}");
                }
            }
            if (interfaces != 1 || !privateKey || peers.Any(p => !p.Key))
                throw new FormatException("need one [Interface] with PrivateKey, a PublicKey per [Peer]");
            return (port, peers.Select(p => (p.Ep, p.Stats)).ToList());
        }

        private static void Key(string v) =>
            _ = Convert.FromBase64String(v).Length == 32 ? 0 : throw new FormatException("key is not 32 bytes");
    }
}

namespace Tunnel.Driver.Adapter
{
    public sealed class Adapter
    {
        internal readonly UdpClient Udp;
        internal readonly ManualResetEventSlim Down = new();
        private readonly List<(IPEndPoint? Ep, Peer Stats)> _peers;

        internal Adapter(UdpClient udp, List<(IPEndPoint?, Peer)> peers) => (Udp, _peers) = (udp, peers);

        public Interface GetConfiguration()
        {
            var i = new Interface();
            lock (_peers)
                foreach (var (_, s) in _peers)
                    i.Peers.Add(new Peer { RxBytes = s.RxBytes, TxBytes = s.TxBytes, LastHandshake = s.LastHandshake });
            return i;
        }

        // Counts what each peer's endpoint sends back, until Remove closes the socket.
        internal async Task ReceiveAsync()
        {
            while (!Down.IsSet)
            {
                try
                {
                    var r = await Udp.ReceiveAsync();
                    lock (_peers)
                        foreach (var (ep, s) in _peers)
                            if (r.RemoteEndPoint.Equals(ep)) s.RxBytes += (ulong)r.Buffer.Length;
                }
                catch (SocketException) { } // ICMP from a closed port
                catch (ObjectDisposedException) { return; }
            }
        }

        public sealed class Interface { public List<Peer> Peers { get; } = new(); }
        public sealed class Peer { public ulong RxBytes, TxBytes; public DateTime LastHandshake; }
    }
}
