/*
 * Turns a finished scan into what the result pages and saved reports show. ReportView.From looks
 * each outcome up in the catalog and keeps only generic actions or those for a vendor seen on a
 * device or chosen by the user. It then sorts checks worst first by Signals.Rank and counts them
 * per signal. InventoryRows.From puts the router first and orders the rest by address: IPv4 text
 * is compared as a Version, so .9 precedes .10, while text that does not parse, such as IPv6,
 * counts as 0.0 and sorts ahead. Both device lists are always built; ShowsInventory picks one.
 */
using Nwsc.Core.Catalog;
using Nwsc.Core.Engine;

namespace Nwsc.Core.Report;

/// <summary>判定。悪い順は Danger, Caution, Unknown, Info, Safe。</summary>
public enum Signal { Danger, Caution, Info, Safe, Unknown }

/// <summary>
/// Rank differs from the enum order: Unknown ranks third, between Caution and Info, so sorting by
/// the enum value would put it last. Safe and any unlisted value rank 4.
/// </summary>
internal static class Signals
{
    /// <summary>悪い順の順位（小さいほど悪い）。</summary>
    public static int Rank(Signal s) => s switch
    {
        Signal.Danger => 0,
        Signal.Caution => 1,
        Signal.Unknown => 2,
        Signal.Info => 3,
        _ => 4,
    };

    public static string Name(Signal s) => s switch
    {
        Signal.Danger => "危険",
        Signal.Caution => "注意",
        Signal.Info => "情報",
        Signal.Safe => "安全",
        _ => "不明",
    };
}

/// <summary>結果ページの1項目。Actions は共通の手順と、見つけた・選んだメーカーの手順。</summary>
public sealed record CheckView(string Id, string Title, Signal Signal, string? Summary, string? Plain, string? Detail,
    string? UnknownReason, IReadOnlyDictionary<string, string>? Raw, IReadOnlyList<CatalogAction> Actions);

/// <summary>判定ごとの項目数。</summary>
public sealed record SignalSummary(int Danger, int Caution, int Info, int Safe, int Unknown);

/// <summary>機器一覧の1行（定義ファイルに機器の種類がない時）。</summary>
public sealed record DeviceView(string Ip, string? Mac, string? Vendor, string? Model, string Kind, IReadOnlyList<int> OpenPorts);

/// <summary>機器一覧（種類つき）の1行。Worst は指摘のうち最も悪い判定。</summary>
public sealed record DeviceRow(string CategoryName, string Name, bool NameIsCategory, string Address, string? Note,
    IReadOnlyList<string> Findings, Signal? Worst, bool ShowsNoProblem);

/// <summary>機器一覧（種類つき）を作る。</summary>
public static class InventoryRows
{
    /// <summary>ルーターを先頭に、あとはアドレス順。</summary>
    public static IReadOnlyList<DeviceRow> From(IReadOnlyList<Device> devices, IReadOnlyList<CheckOutcome> checks,
        CheckCatalog catalog) =>
        devices.OrderBy(d => d.Kind == "router" ? 0 : 1)
            .ThenBy(d => Version.TryParse(d.Ip, out var v) ? v : new Version())
            .Select(d =>
            {
                // A kind with no matching category falls back to the raw kind id.
                var category = catalog.Categories.FirstOrDefault(c => c.Id == d.Kind)?.Name ?? d.Kind;
                // Null or empty parts are dropped, so a null vendor with model X gives X. With
                // both missing the name is empty, so the row uses the category name instead and
                // sets NameIsCategory.
                var name = string.Join(" ", new[] { VendorName(catalog, d.Vendor), d.Model }.Where(s => !string.IsNullOrEmpty(s)));
                // Each finding is tagged with its check's signal. The stable sort puts the worst
                // first and keeps check order among equals, so found[0] supplies Worst.
                var found = checks.SelectMany(c => c.Findings.Where(f => f.Ip == d.Ip).Select(f => (c.Signal, f.Text)))
                    .OrderBy(f => Signals.Rank(f.Signal)).ToList();
                // Note prefers self over gateway when both are set. ShowsNoProblem is true, and
                // Worst null, exactly when no finding matched.
                return new DeviceRow(category, name.Length > 0 ? name : category, name.Length == 0,
                    d.Mac is null ? d.Ip : $"{d.Ip}（MAC {d.Mac}）",
                    d.Self ? "このパソコン" : d.Gateway ? "ゲートウェイ" : null,
                    found.Select(f => f.Text).ToList(),
                    found.Count > 0 ? found[0].Signal : null, found.Count == 0);
            })
            .ToList();

    public static string CardTitle(int count) => $"ネットワーク内の機器（{count} 台）";

    /// <summary>
    /// A null id gives null; an id missing from the catalog is shown as is.
    /// </summary>
    internal static string? VendorName(CheckCatalog catalog, string? id) =>
        id is null ? null : catalog.Vendors.FirstOrDefault(v => v.Id == id)?.Name ?? id;
}

/// <summary>ファームウェア更新の対象（ルーターのメーカー表示名と機種、更新案内）。</summary>
public sealed record FirmwareTarget(string Vendor, string Model, IReadOnlyList<FirmwareGuide> Links);

/// <summary>ファームウェア更新のお知らせ。Identified は機種まで読めた時。</summary>
public sealed record FirmwareNotice(IReadOnlyList<FirmwareTarget> Targets, bool Identified, IReadOnlyList<FirmwareGuide> AllGuides)
{
    public static IReadOnlyList<string> Lead { get; } =
    [
        "古いファームウェアには、すでに見つかっている弱点が残っていることがあります。",
        "管理画面の「ファームウェア更新」などで、最新になっているかを確認してください。",
    ];

    public static string Model(FirmwareTarget t) =>
        $"お使いのルーター: {t.Vendor} {(t.Model.Length > 0 ? t.Model : "（機種名を読み取れませんでした）")}";

    /// <summary>
    /// Replace collapses the double space an empty model leaves, so vendor A with no model reads "A
    /// ファームウェア".
    /// </summary>
    public static string Search(FirmwareTarget t) =>
        $"案内が見つからない場合は「{t.Vendor} {t.Model} ファームウェア」で検索してください。".Replace("  ", " ");
}

/// <summary>結果ページ・対処方法・レポートに出す内容。</summary>
public sealed class ReportView
{
    public required DateTimeOffset At { get; init; }
    /// <summary>調べたネットワーク（アダプタ名とアドレス）。</summary>
    public required string Network { get; init; }
    public required SignalSummary Summary { get; init; }
    /// <summary>悪い順。</summary>
    public required IReadOnlyList<CheckView> Checks { get; init; }
    public required FirmwareNotice Firmware { get; init; }
    public required IReadOnlyList<DeviceRow> Inventory { get; init; }
    /// <summary>定義ファイルに機器の種類がある時は Inventory を、ない時は Devices を出す。</summary>
    public required bool ShowsInventory { get; init; }
    public required IReadOnlyList<DeviceView> Devices { get; init; }

    public static ReportView From(ScanResult result, CheckCatalog catalog, IReadOnlyList<string> selectedVendors)
    {
        // Vendor ids seen on devices plus the user's choices, deduplicated; they filter each
        // check's actions below.
        var vendors = result.Devices.Select(d => d.Vendor).OfType<string>().Concat(selectedVendors).ToHashSet();
        var checks = result.Checks.Select(o =>
            {
                // A check missing from the catalog still appears, titled by its id, with no plain
                // text and no actions. Detail has one "ip: text" line per finding, or is null when
                // there are none.
                var c = catalog.Find(o.Id);
                return new CheckView(o.Id, c?.Title ?? o.Id, o.Signal, o.Summary, c?.Plain,
                    o.Findings.Count > 0 ? string.Join("\n", o.Findings.Select(f => $"{f.Ip}: {f.Text}")) : null,
                    o.UnknownReason, o.Raw,
                    c?.Actions.Where(a => a.Vendor == "generic" || vendors.Contains(a.Vendor)).ToList() ?? []);
            })
            .OrderBy(c => Signals.Rank(c.Signal)).ToList();
        int N(Signal s) => checks.Count(c => c.Signal == s);
        var a = result.Adapter;
        // Identified needs at least one target with a non-empty model, so an empty target list
        // counts as unidentified. Inventory is built from the raw outcomes, not from the filtered
        // views.
        return new ReportView
        {
            At = result.At,
            Network = $"{a.Name}（{a.IpAddress}/{a.PrefixLength}）",
            Summary = new SignalSummary(N(Signal.Danger), N(Signal.Caution), N(Signal.Info), N(Signal.Safe), N(Signal.Unknown)),
            Checks = checks,
            Firmware = new FirmwareNotice(result.Firmware, result.Firmware.Any(t => t.Model.Length > 0), catalog.Firmware),
            Inventory = InventoryRows.From(result.Devices, result.Checks, catalog),
            ShowsInventory = catalog.Categories.Count > 0,
            Devices = result.Devices.Select(d => new DeviceView(d.Ip, d.Mac, InventoryRows.VendorName(catalog, d.Vendor),
                d.Model, catalog.Categories.FirstOrDefault(c => c.Id == d.Kind)?.Name ?? d.Kind, d.OpenPorts)).ToList(),
        };
    }
}
