// SKELETON: to be filled (issues 5 and 7)
using Avalonia.Controls;
using Quavimex.Client.Broker;
namespace Quavimex.Panel;
public class App : Avalonia.Application { public static void SwitchMainWindow(Window next, Window current) => throw new NotImplementedException(); }
public class LoginWindow : Window { }
public class GameVm
{
    public static List<GameVm> Catalog(IReadOnlyList<HostOffer> hosts) => throw new NotImplementedException();
    public string App { get; init; } = ""; public string Title { get; init; } = "";
    public List<HostVm> Hosts { get; } = new(); public HostVm? Best => null; public void LatencyUpdated() { }
    public sealed class HostVm { public string HostId { get; init; } = ""; public string HostName { get; init; } = ""; public void ChoosePath(Dictionary<string, int?> m) { } }
}
internal static class SmokeTest { public static int? TryRun(string[] args) => null; }
internal static class TailscaleTest { public static int? TryRun(string[] args) => null; }
