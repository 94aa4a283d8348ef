using System.Collections.Concurrent;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using Nwsc.Core.App;
using Nwsc.Core.Catalog;
using Nwsc.Core.Engine.Probe;
using Nwsc.Core.Report;

namespace Nwsc.Core.Engine;

/// <summary>検査の進み具合。Total は機器の検索（CheckId "discovery"）と検査項目の数。終わりは CheckId null、Done = Total。</summary>
public sealed record ScanStep(string? CheckId, int Done, int Total, double Fraction, string? Detail);

/// <summary>検査の本体: 機器を探し、選んだ項目を順に調べる。</summary>
public sealed partial class ScanService
{
    private const string Discovery = "discovery";
    private static readonly int[] Ports = [21, 22, 23, 80, 139, 443, 445, 554, 631, 8080, 9100];
    private readonly INetwork _net;
    private readonly IProbeClient? _probe;

    public ScanService(INetwork network, IProbeClient? probe)
    {
        _net = network;
        _probe = probe;
    }

    public IReadOnlyList<AdapterChoice> ListAdapters() => _net.Adapters();

    /// <summary>実行する項目の順。IPv6 の外からの確認は同意した時だけ。</summary>
    public static IReadOnlyList<string> StepCheckIds(IReadOnlyList<string> checkIds, bool ipv6Consented) =>
        checkIds.Where(id => ipv6Consented || id != "ipv6-exposure").ToList();

    /// <summary>checkIds は StepCheckIds で絞った項目。中断は OperationCanceledException。</summary>
    public async Task<ScanResult> RunAsync(AdapterChoice adapter, IReadOnlyList<string> checkIds, CheckCatalog catalog,
        IReadOnlyList<string> vendors, bool activeConsent, IProgress<string> log, IProgress<ScanStep> steps,
        CancellationToken ct)
    {
        var at = DateTimeOffset.Now;
        var total = 1 + checkIds.Count;
        log.Report($"{adapter.Name}（{adapter.IpAddress}/{adapter.PrefixLength}）の機器を探しています。");
        var hosts = await DiscoverAsync(adapter, catalog, log,
            (f, d) => steps.Report(new ScanStep(Discovery, 0, total, f, d)), ct);
        log.Report($"機器を {hosts.Count} 台見つけました。");

        var outcomes = new List<CheckOutcome>();
        for (var k = 0; k < checkIds.Count; k++)
        {
            ct.ThrowIfCancellationRequested();
            var id = checkIds[k];
            steps.Report(new ScanStep(id, 1 + k, total, 0, null));
            log.Report($"調べています: {catalog.Find(id)?.Title ?? id}");
            var o = await CheckAsync(id, hosts, catalog, vendors, activeConsent, ct);
            log.Report($"  {Signals.Name(o.Signal)}: {o.Summary}");
            outcomes.Add(o);
        }
        steps.Report(new ScanStep(null, total, total, 1, null));
        log.Report("検査が終わりました。");

        var devices = hosts.Select(h => new Device(h.Ip, h.Mac, h.Vendor, h.ModelName, h.Kind, h.Ports, h.Self, h.Gateway)).ToList();
        var firmware = hosts.Where(h => h.Kind == "router" && h.Vendor is not null)
            .Select(h => new FirmwareTarget(catalog.Vendors.First(v => v.Id == h.Vendor).Name, h.ModelName ?? "",
                catalog.Firmware.Where(g => g.Vendor == h.Vendor).ToList()))
            .ToList();
        return new ScanResult(adapter, at, devices, outcomes, firmware);
    }

    /// <summary>サブネット（広くても自分のアドレスを含む /24）の機器を探し、ポート・MAC・UPnP・管理画面を読む。</summary>
    private async Task<List<Host>> DiscoverAsync(AdapterChoice a, CheckCatalog catalog, IProgress<string> log,
        Action<double, string?> report, CancellationToken ct)
    {
        var addrs = Subnet(a);
        var inNet = addrs.ToHashSet();
        var found = new ConcurrentDictionary<string, Host>();
        found[a.IpAddress] = new Host(a.IpAddress);
        var done = 0;
        report(0, null);
        await Parallel.ForEachAsync(addrs, new ParallelOptions { MaxDegreeOfParallelism = 64, CancellationToken = ct },
            async (ip, c) =>
            {
                var ping = _net.PingAsync(ip, c);
                var open = await Task.WhenAll(Ports.Select(async p => await _net.ConnectAsync(ip, p, c) ? p : 0));
                if (await ping || open.Any(p => p > 0))
                    found.GetOrAdd(ip, i => new Host(i)).Ports.AddRange(open.Where(p => p > 0));
                var n = Interlocked.Increment(ref done);
                report(0.7 * n / addrs.Count, $"{n} / {addrs.Count} アドレス");
            });

        foreach (var (ip, mac) in await _net.ArpAsync(ct))
            if (inNet.Contains(ip))
                found.GetOrAdd(ip, i => new Host(i)).Mac = mac;

        report(0.75, "UPnP");
        log.Report("UPnP（SSDP）で機器に問い合わせています。");
        foreach (var loc in await _net.SsdpSearchAsync(a, ct))
        {
            // 説明書はサブネット内の機器からだけ読む。
            if (!Uri.TryCreate(loc, UriKind.Absolute, out var u) || u.Scheme != "http" || !inNet.Contains(u.Host)) continue;
            var h = found.GetOrAdd(u.Host, i => new Host(i));
            if (h.Igd || await _net.GetAsync(u, null, null, ct) is not { Status: 200 } desc) continue;
            try
            {
                var dev = XDocument.Parse(desc.Body).Descendants().FirstOrDefault(e => e.Name.LocalName == "device");
                string? V(string n) => dev?.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value.Trim();
                (h.DeviceType, h.Manufacturer, h.ModelName, h.FriendlyName) =
                    (V("deviceType"), V("manufacturer"), V("modelName"), V("friendlyName"));
            }
            catch (XmlException)
            {
                // 読めない説明書は使わない。
            }
        }

        report(0.85, "HTTP");
        log.Report("管理画面（HTTP/HTTPS）を確認しています。");
        await Task.WhenAll(found.Values.Select(async h =>
        {
            foreach (var port in new[] { 80, 8080 })
            {
                if (!h.Has(port) || h.Http is not null) continue;
                var u = new Uri(port == 80 ? $"http://{h.Ip}/" : $"http://{h.Ip}:{port}/");
                if ((h.Http = await _net.GetAsync(u, null, null, ct)) is not null) h.AdminUrl = u;
            }
            if (h.Has(443)) h.Https = await _net.GetAsync(new Uri($"https://{h.Ip}/"), null, null, ct) is not null;
        }));

        var list = found.Values.OrderBy(h => Number(h.Ip)).ToList();
        foreach (var h in list)
        {
            h.Self = h.Ip == a.IpAddress;
            h.Gateway = h.Ip == a.Gateway;
            h.Ports.Sort();
            var text = string.Join(" ", h.Manufacturer, h.ModelName, h.FriendlyName, h.Http?.Realm, h.Http?.Title, h.Http?.Server);
            h.Vendor = catalog.Vendors.FirstOrDefault(v =>
                v.Match.Any(w => w.Length > 0 && text.Contains(w, StringComparison.OrdinalIgnoreCase)))?.Id;
            bool Says(string w) => text.Contains(w, StringComparison.OrdinalIgnoreCase);
            h.Kind = h.Gateway || h.Igd ? "router"
                : h.Self ? "pc"
                : h.Has(554) || Says("camera") ? "camera"
                : h.Has(631) || h.Has(9100) || Says("printer") ? "printer"
                : (h.Has(445) || h.Has(139)) && (h.Http is not null || h.DeviceType is not null) ? "nas"
                : h.Has(445) || h.Has(139) || h.Has(22) ? "pc"
                : "other";
        }
        report(1, null);
        return list;
    }

    /// <summary>調べるアドレス。/24 より広いサブネットは自分のアドレスを含む /24 に絞る。</summary>
    private static List<string> Subnet(AdapterChoice a)
    {
        var self = Number(a.IpAddress);
        var prefix = Math.Max(a.PrefixLength, 24);
        var mask = uint.MaxValue << (32 - prefix);
        var net = self & mask;
        var list = new List<string>();
        for (var n = net + 1; n < (net | ~mask); n++)
            list.Add(new IPAddress([(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n]).ToString());
        return list;
    }

    private static uint Number(string ip)
    {
        var b = IPAddress.Parse(ip).GetAddressBytes();
        return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }

    /// <summary>検索中の機器の情報。</summary>
    private sealed class Host(string ip)
    {
        public string Ip { get; } = ip;
        public string? Mac { get; set; }
        public List<int> Ports { get; } = [];
        public bool Self { get; set; }
        public bool Gateway { get; set; }
        public string? DeviceType { get; set; }
        public string? Manufacturer { get; set; }
        public string? ModelName { get; set; }
        public string? FriendlyName { get; set; }
        public Uri? AdminUrl { get; set; }
        public HttpAnswer? Http { get; set; }
        public bool Https { get; set; }
        public string? Vendor { get; set; }
        public string Kind { get; set; } = "other";
        public bool Igd => DeviceType?.Contains("InternetGatewayDevice", StringComparison.OrdinalIgnoreCase) == true;
        public bool Has(int port) => Ports.Contains(port);
    }
}
