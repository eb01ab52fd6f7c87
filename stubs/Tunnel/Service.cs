// SKELETON: to be filled (issue 8)
namespace Tunnel
{
    public static class Service
    {
        public static void Add(string confPath, bool ephemeral) => throw new NotImplementedException();
        public static void Remove(string confPath, bool ephemeral) => throw new NotImplementedException();
        public static void Run(string confPath) => throw new NotImplementedException();
        public static Tunnel.Driver.Adapter.Adapter GetAdapter(string confPath) => throw new NotImplementedException();
    }
}
namespace Tunnel.Driver.Adapter
{
    public sealed class Adapter { public Adapter.Interface GetConfiguration() => throw new NotImplementedException();
        public sealed class Interface { public List<Peer> Peers { get; } = new(); }
        public sealed class Peer { public ulong RxBytes, TxBytes; public DateTime LastHandshake; } }
}
