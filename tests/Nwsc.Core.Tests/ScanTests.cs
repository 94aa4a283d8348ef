using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Nwsc.Core.App;
using Nwsc.Core.Catalog;
using Nwsc.Core.Engine;
using Nwsc.Core.Engine.Probe;
using Nwsc.Core.Report;

namespace Nwsc.Core.Tests;

public class ScanTests
{
    internal const string CatalogJson = """
        {"edition":1,"app":2,
         "checks":[{"id":"telnet","title":"Telnet","plain":"p","actions":[{"vendor":"generic","text":"g"},
           {"vendor":"acme","text":"a"},{"vendor":"bar","text":"b"},{"vendor":"foo","text":"f"}]}],
         "vendors":[{"id":"acme","name":"アクメ","match":["Acme"],"logins":[{"user":"admin","password":"password"}]}],
         "firmware":[{"vendor":"acme","name":"アクメ更新","url":"https://acme.example/fw","gateway":false}],
         "categories":[{"id":"router","name":"ルーター"}]}
        """;

    private static readonly string[] All =
        ["upnp", "telnet", "admin-page", "ipv6-exposure", "default-login", "smb-guest", "future-check"];

    internal sealed class Sink<T> : IProgress<T>
    {
        public ConcurrentQueue<T> Items { get; } = new();
        public void Report(T value) => Items.Enqueue(value);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LoopbackScanFindsTelnetUpnpGatewayAndDefaultLoginOnlyWithConsent(bool consent)
    {
        // 127.0.0.2: ゲートウェイ（SSDP に IGD として答え、Basic 認証の管理画面は初期ログインで入れる）
        // 127.0.0.3: Telnet。確認用サーバーは [::1] で答える。
        using var lan = new LoopbackLan();
        var scan = new ScanService(new LocalNetwork(lan.Ssdp), new ProbeClient(lan.ProbeBase));
        var steps = new Sink<ScanStep>();
        var r = await scan.RunAsync(new AdapterChoice("lo", "127.0.0.1", 29, "127.0.0.2"), All,
            CheckCatalog.Parse(CatalogJson), [], consent, new Sink<string>(), steps, CancellationToken.None);

        CheckOutcome Get(string id) => r.Checks.Single(c => c.Id == id);
        Assert.Equal(Signal.Danger, Get("telnet").Signal);
        Assert.Contains(Get("telnet").Findings, f => f.Ip == "127.0.0.3");
        Assert.Equal(Signal.Caution, Get("upnp").Signal);
        Assert.Equal(Signal.Info, Get("admin-page").Signal);
        Assert.Equal(Signal.Danger, Get("ipv6-exposure").Signal);
        Assert.Equal(consent ? Signal.Danger : Signal.Unknown, Get("default-login").Signal);
        Assert.Equal(consent ? Signal.Safe : Signal.Unknown, Get("smb-guest").Signal);
        Assert.NotNull(Get("future-check").UnknownReason);
        var fw = Assert.Single(r.Firmware);
        Assert.Equal(("アクメ", "AR-100", 1), (fw.Vendor, fw.Model, fw.Links.Count));
        Assert.Contains(r.Devices, d => d is { Ip: "127.0.0.2", Kind: "router", Vendor: "acme", Gateway: true });
        Assert.Contains(r.Devices, d => d is { Ip: "127.0.0.1", Self: true });

        var s = steps.Items.ToList();
        Assert.All(s.TakeWhile(x => x.CheckId == "discovery"), x => Assert.Equal(0, x.Done));
        Assert.Equal(All, s.Where(x => x.CheckId is not (null or "discovery")).Select(x => x.CheckId));
        Assert.Equal(new ScanStep(null, 8, 8, 1, null), s[^1]);
        Assert.Equal("::1", await new ProbeClient(lan.ProbeBase).SourceAsync(CancellationToken.None));
    }

    [Fact]
    public async Task CancelledScanThrows()
    {
        var scan = new ScanService(new DemoNetwork(), null);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan.RunAsync(
            scan.ListAdapters()[0], All, CheckCatalog.Parse(CatalogJson), [], true,
            new Sink<string>(), new Sink<ScanStep>(), new CancellationToken(true)));
    }

    [Theory]
    [InlineData(true, new[] { "upnp", "ipv6-exposure", "telnet" })]
    [InlineData(false, new[] { "upnp", "telnet" })]
    public void StepCheckIdsDropsIpv6WithoutConsent(bool consented, string[] expected) =>
        Assert.Equal(expected, ScanService.StepCheckIds(["upnp", "ipv6-exposure", "telnet"], consented));

    [Theory]
    [InlineData("Interface: 192.168.1.10 --- 0x5\r\n  Internet Address      Physical Address      Type\r\n"
        + "  192.168.1.1           aa-bb-cc-dd-ee-0f     dynamic\r\n")]
    [InlineData("? (192.168.1.1) at aa:bb:cc:dd:ee:0f [ether] on wlan0\n? (192.168.1.9) at <incomplete> on wlan0\n")]
    public void ArpTableReadsWindowsAndNetToolsForms(string text) =>
        Assert.Equal(new Dictionary<string, string> { ["192.168.1.1"] = "AA:BB:CC:DD:EE:0F" }, LocalNetwork.ParseArp(text));

    /// <summary>ループバック上の見本機器と、[::1] の確認用サーバー。</summary>
    private sealed class LoopbackLan : IDisposable
    {
        private readonly TcpListener _web = new(IPAddress.Parse("127.0.0.2"), 8080);
        private readonly TcpListener _probe = new(IPAddress.IPv6Loopback, 0);
        private readonly TcpListener _telnet = new(IPAddress.Parse("127.0.0.3"), 23);
        private readonly UdpClient _ssdp = new(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));

        public LoopbackLan()
        {
            foreach (var l in new[] { _web, _probe, _telnet }) l.Start();
            _ = ServeAsync(_web);
            _ = ServeAsync(_probe);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var m = await _ssdp.ReceiveAsync();
                    if (Encoding.ASCII.GetString(m.Buffer).StartsWith("M-SEARCH"))
                        await _ssdp.SendAsync(Encoding.ASCII.GetBytes(
                            "HTTP/1.1 200 OK\r\nLOCATION: http://127.0.0.2:8080/desc.xml\r\nST: upnp:rootdevice\r\n\r\n"), m.RemoteEndPoint);
                }
            });
        }

        public Uri ProbeBase => new($"http://[::1]:{((IPEndPoint)_probe.LocalEndpoint).Port}/");
        public IPEndPoint Ssdp => (IPEndPoint)_ssdp.Client.LocalEndPoint!;

        /// <summary>一問一答の小さな HTTP サーバー。</summary>
        private static async Task ServeAsync(TcpListener l)
        {
            while (true)
            {
                var c = await l.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var _ = c;
                    var s = c.GetStream();
                    var buf = new byte[8192];
                    int n = 0, r, end;
                    string text;
                    do
                    {
                        if ((r = await s.ReadAsync(buf.AsMemory(n))) == 0) return;
                        n += r;
                    }
                    while ((end = (text = Encoding.ASCII.GetString(buf, 0, n)).IndexOf("\r\n\r\n")) < 0);
                    var length = text.Split("\r\n").FirstOrDefault(h => h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
                    while (length is not null && n < end + 4 + int.Parse(length[15..])) n += await s.ReadAsync(buf.AsMemory(n));
                    var (status, body) = text.Split(' ')[1] switch
                    {
                        "/desc.xml" => (200, "<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>"
                            + "urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><manufacturer>Acme Inc.</manufacturer>"
                            + "<modelName>AR-100</modelName></device></root>"),
                        "/source" => (200, "::1"),
                        "/reach" => (200, "{\"address\":\"::1\",\"open\":[23]}"),
                        _ when text.Contains("Authorization: Basic YWRtaW46cGFzc3dvcmQ=") => (200, "<title>AR-100</title>"),
                        _ => (401, ""),
                    };
                    var auth = status == 401 ? "WWW-Authenticate: Basic realm=\"AR-100\"\r\n" : "";
                    await s.WriteAsync(Encoding.UTF8.GetBytes(
                        $"HTTP/1.1 {status} X\r\n{auth}Content-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                });
            }
        }

        public void Dispose()
        {
            foreach (var l in new[] { _web, _probe, _telnet }) l.Stop();
            _ssdp.Dispose();
        }
    }
}
