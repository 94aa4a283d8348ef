using Nwsc.Core.App;
using Nwsc.Core.Catalog;
using Nwsc.Core.Engine;
using Nwsc.Core.Report;

namespace Nwsc.Core.Tests;

public class ReportTests
{
    private static ReportView Sample()
    {
        var catalog = CheckCatalog.Parse(ScanTests.CatalogJson);
        Device D(string ip, string kind, string? vendor = null, string? model = null, bool gw = false) =>
            new(ip, null, vendor, model, kind, [], false, gw);
        CheckOutcome O(string id, Signal s, params Finding[] f) => new(id, s, id + " summary", f, null, new Dictionary<string, string>());
        var result = new ScanResult(new AdapterChoice("lo", "127.0.0.1", 29, "192.168.1.1"), DateTimeOffset.Now,
            [D("192.168.1.20", "nas", model: "<script>x</script>"), D("192.168.1.3", "other"),
             D("192.168.1.1", "router", "acme", "AR-100", gw: true)],
            [
                O("admin-page", Signal.Info, new Finding("192.168.1.1", "http")),
                O("smb-guest", Signal.Safe),
                O("ipv6-exposure", Signal.Unknown),
                O("upnp", Signal.Caution, new Finding("192.168.1.1", "upnp on")),
                O("telnet", Signal.Danger, new Finding("192.168.1.3", "telnet open")),
            ],
            [new FirmwareTarget("アクメ", "AR-100", catalog.Firmware)]);
        return ReportView.From(result, catalog, ["bar"]);
    }

    [Fact]
    public void ViewOrdersChecksWorstFirstCountsSignalsAndPicksActions()
    {
        var v = Sample();
        Assert.Equal(new SignalSummary(1, 1, 1, 1, 1), v.Summary);
        Assert.Equal([Signal.Danger, Signal.Caution, Signal.Unknown, Signal.Info, Signal.Safe], v.Checks.Select(c => c.Signal));
        // 共通と、見つけた（acme）・選んだ（bar）メーカーの手順だけ。
        Assert.Equal(["generic", "acme", "bar"], v.Checks[0].Actions.Select(a => a.Vendor));
        Assert.True(v.Firmware.Identified);
    }

    [Fact]
    public void InventoryPutsRouterFirstThenAddressOrderWithWorstSignal()
    {
        var rows = Sample().Inventory;
        Assert.Equal(["アクメ AR-100", "other", "<script>x</script>"], rows.Select(r => r.Name));
        Assert.Equal(new Signal?[] { Signal.Caution, Signal.Danger, null }, rows.Select(r => r.Worst));
        Assert.Equal(["upnp on", "http"], rows[0].Findings);
        Assert.True(rows[1].NameIsCategory);
        Assert.True(rows[2].ShowsNoProblem);
    }

    [Theory]
    [InlineData(true, "&lt;script&gt;x&lt;/script&gt;")]
    [InlineData(false, "<script>x</script>")]
    public void WriterSavesSameContentEscapedInHtml(bool html, string device)
    {
        var path = Path.GetTempFileName();
        try
        {
            ReportWriter.Save(Sample(), path, html);
            var text = File.ReadAllText(path);
            Assert.Contains(device, text);
            Assert.Equal(html, !text.Contains("<script>"));
            Assert.Contains("[危険] Telnet", text);
            Assert.Contains("lo（127.0.0.1/29）", text);
            Assert.Contains("https://acme.example/fw", text);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
