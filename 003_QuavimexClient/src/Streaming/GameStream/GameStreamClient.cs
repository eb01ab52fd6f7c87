// SKELETON: to be filled (issue 4)
namespace Quavimex.Client.Streaming.GameStream;
public static class GameStreamClient
{
    public static Task<bool> IsPairedViaOpensslAsync(string address, string certPath, string keyPath, string openssl, CancellationToken ct) => throw new NotImplementedException();
    public static Task<int> ResolveAppIdViaOpensslAsync(string address, string app, string certPath, string keyPath, string openssl, CancellationToken ct) => throw new NotImplementedException();
    public static Task<StreamSession> LaunchViaOpensslAsync(string address, int appId, StreamOptions options, string certPath, string keyPath, string openssl, CancellationToken ct) => throw new NotImplementedException();
}
