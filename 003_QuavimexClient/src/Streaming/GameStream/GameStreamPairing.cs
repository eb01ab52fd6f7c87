// SKELETON: to be filled (issue 4)
namespace Quavimex.Client.Streaming.GameStream;
public sealed class GameStreamPairing
{
    public string CertPem { get; private set; } = "";
    public string KeyPem { get; private set; } = "";
    public Task<bool> PairAsync(string address, string pin, string deviceName, IProgress<string> progress, CancellationToken ct) => throw new NotImplementedException();
}
