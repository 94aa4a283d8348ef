using System.Text.Json;

namespace Nwsc.Core.Catalog;

/// <summary>一つの検査項目（定義ファイルの checks の1件）。</summary>
public sealed record CatalogCheck(string Id, string Title, string Plain, IReadOnlyList<CatalogAction> Actions);

/// <summary>対処手順。Vendor が "generic" のものは全メーカー共通。</summary>
public sealed record CatalogAction(string Vendor, string Text);

/// <summary>メーカーのファームウェア更新案内。Gateway はホームゲートウェイ（回線事業者の機器）。</summary>
public sealed record FirmwareGuide(string Vendor, string Name, string Url, bool Gateway);

/// <summary>ルーターメーカー: 推定に使う語と、初期ID/パスワード。</summary>
public sealed record CatalogVendor(string Id, string Name, IReadOnlyList<string> Match, IReadOnlyList<DefaultLogin> Logins);

public sealed record DefaultLogin(string User, string Password);

/// <summary>機器の種類（router, nas, camera, printer, pc, other）とその表示名。</summary>
public sealed record DeviceCategory(string Id, string Name);

/// <summary>定義ファイル。組み込みの catalog.json か、更新で保存したものを読む。</summary>
public sealed class CheckCatalog
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    private sealed record FileForm(int Edition, int App, Dictionary<string, List<string>>? Sets,
        List<CatalogCheck>? Checks, List<CatalogVendor>? Vendors, List<FirmwareGuide>? Firmware,
        List<DeviceCategory>? Categories);

    private readonly IReadOnlyDictionary<string, List<string>> _sets;

    private CheckCatalog(FileForm f)
    {
        Edition = f.Edition;
        AppMajor = f.App;
        _sets = f.Sets ?? new();
        Checks = f.Checks ?? new();
        Vendors = f.Vendors ?? new();
        Firmware = f.Firmware ?? new();
        Categories = f.Categories ?? new();
    }

    public int Edition { get; }
    public int AppMajor { get; }
    public IReadOnlyList<CatalogCheck> Checks { get; }
    /// <summary>表示順のメーカー一覧。</summary>
    public IReadOnlyList<CatalogVendor> Vendors { get; }
    public IReadOnlyList<FirmwareGuide> Firmware { get; }
    public IReadOnlyList<DeviceCategory> Categories { get; }

    /// <summary>検査範囲（standard / advanced）の項目ID。知らない範囲は空。</summary>
    public IReadOnlyList<string> CheckIdsFor(string set) =>
        _sets.TryGetValue(set, out var ids) ? ids : Array.Empty<string>();

    public CatalogCheck? Find(string id) => Checks.FirstOrDefault(c => c.Id == id);

    public static CheckCatalog Parse(string json) =>
        new(JsonSerializer.Deserialize<FileForm>(json, Options)
            ?? throw new JsonException("empty catalog"));

    public static CheckCatalog Builtin()
    {
        using var s = typeof(CheckCatalog).Assembly.GetManifestResourceStream("Nwsc.Core.Catalog.catalog.json")!;
        using var r = new StreamReader(s);
        return Parse(r.ReadToEnd());
    }
}

/// <summary>メーカーIDの表示名（組み込みの定義ファイルから）。</summary>
public static class VendorNames
{
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Names =
        new(() => CheckCatalog.Builtin().Vendors.ToDictionary(v => v.Id, v => v.Name));

    public static string Display(string vendor) =>
        Names.Value.TryGetValue(vendor, out var name) ? name : vendor;
}
