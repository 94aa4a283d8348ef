using Nwsc.Core.Catalog;
using Nwsc.Core.Engine;

namespace Nwsc.Core.App;

/// <summary>デモ用の模擬ネットワーク（NWSC_DEMO_NETWORK=1）。見本の機器の表が INetwork に答えるので、
/// 本物の検査がそのまま動く。実際の通信は一切しない。</summary>
public sealed class DemoNetwork : INetwork
{
    private sealed record Box(string Ip, int[] Ports, string? Desc, string? Realm, string Title, DefaultLogin? Login,
        string[]? Shares, bool Form = false);

    private static readonly AdapterChoice Demo = new("デモ ネットワーク", "192.168.10.5", 24, "192.168.10.1");
    private readonly List<Box> _boxes;

    /// <summary>NWSC_DEMO_NETWORK が "1" の時にデモにする。</summary>
    public static bool IsEnabled(Func<string, string?> getenv) => getenv("NWSC_DEMO_NETWORK") == "1";

    public DemoNetwork()
    {
        // ルーターとカメラは組み込みの定義ファイルのメーカーを名乗り、その初期ログインで入れる。
        var vs = CheckCatalog.Builtin().Vendors.Where(v => v.Match.Count > 0 && v.Logins.Count > 0).ToList();
        var router = vs.ElementAtOrDefault(0);
        var camera = vs.ElementAtOrDefault(1) ?? router;
        _boxes =
        [
            new("192.168.10.1", [80, 443], Desc("InternetGatewayDevice", router?.Match[0] ?? "Demo", "DR-1800"),
                "DR-1800", "Router", router?.Logins[0], null),
            new("192.168.10.10", [80, 139, 445], Desc("MediaServer", "Demo Storage", "DS-200"),
                null, "NAS ログイン", null, ["share"], Form: true),
            new("192.168.10.20", [139, 445], null, null, "", null, null),
            new("192.168.10.30", [23, 80, 554], null, $"{camera?.Match[0]} Network Camera", "Camera", camera?.Logins[0], null),
        ];
    }

    private static string Desc(string type, string maker, string model) =>
        $"<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:schemas-upnp-org:device:{type}:1</deviceType>"
        + $"<friendlyName>{model}</friendlyName><manufacturer>{maker}</manufacturer><modelName>{model}</modelName></device></root>";

    private Box? Find(string ip) => _boxes.FirstOrDefault(b => b.Ip == ip);

    public IReadOnlyList<AdapterChoice> Adapters() => [Demo];

    public Task<bool> PingAsync(string ip, CancellationToken ct) => Task.FromResult(Find(ip) is not null);

    public Task<bool> ConnectAsync(string ip, int port, CancellationToken ct) =>
        Task.FromResult(Find(ip)?.Ports.Contains(port) == true);

    public Task<IReadOnlyDictionary<string, string>> ArpAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyDictionary<string, string>>(
            _boxes.ToDictionary(b => b.Ip, b => "00:1A:2B:00:00:" + b.Ip.Split('.')[3].PadLeft(2, '0')));

    public Task<IReadOnlyList<string>> SsdpSearchAsync(AdapterChoice adapter, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<string>>(
            _boxes.Where(b => b.Desc is not null).Select(b => $"http://{b.Ip}:5000/desc.xml").ToList());

    public Task<HttpAnswer?> GetAsync(Uri url, string? user, string? password, CancellationToken ct)
    {
        var b = Find(url.Host);
        HttpAnswer? a = b switch
        {
            null => null,
            { Desc: { } d } when url.Port == 5000 => new(200, null, null, null, d),
            _ when !b.Ports.Contains(url.Port) => null,
            { Realm: { } realm } when b.Login is not { } l || l.User != user || l.Password != password =>
                new(401, realm, "httpd", null, ""),
            _ => new(200, null, "httpd", b.Title,
                $"<html><title>{b.Title}</title>{(b.Form ? "<input type=\"password\" name=\"pw\">" : "")}</html>"),
        };
        return Task.FromResult(a);
    }

    public Task<IReadOnlyList<string>?> GuestSharesAsync(string ip, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<string>?>(Find(ip)?.Shares);
}
