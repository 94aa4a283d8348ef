using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Nwsc.Core.App;
using Nwsc.Core.Catalog;
using Nwsc.Core.License.Api;
using Nwsc.Core.Update;

namespace Nwsc.Core.License;

/// <summary>
/// お試し期間・ライセンス登録・定義ファイル更新・新版確認。状態はデータフォルダーの
/// trial.json（お試し開始）、license.json（登録）、device.txt（PC の識別子）に置く。
/// </summary>
public sealed class LicenseManager
{
    private const int TrialDays = 14, CheckDays = 30, WarnDays = 7;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>登録内容。Major はこのアプリが書いた版の主番号（旧版のファイルには無く 0 になる）。</summary>
    private sealed record Registration(int Major, string? Licensee, string? Lic, string? Device, IReadOnlyList<string>? Keys,
        DateTimeOffset LastCheck, DateTimeOffset? NameChangeDeadline, bool NameChangeUsed, string? Reason, bool Unregistered);

    private sealed record Trial(DateTimeOffset Start);

    private readonly string _dir, _appVersion;
    private readonly int _major;
    private readonly TimeProvider _time;

    public LicenseManager(string directory, Uri baseUrl, string appVersion, TimeProvider? time = null)
    {
        _dir = directory;
        _appVersion = appVersion;
        _major = Version.Parse(appVersion).Major;
        _time = time ?? TimeProvider.System;
        Api = new LicenseApiClient(baseUrl);
    }

    public static LicenseManager CreateDefault(string appVersion)
    {
        var server = Environment.GetEnvironmentVariable("NWSC_SERVER");
        var baseUrl = string.IsNullOrEmpty(server) ? "https://license.vendor.example/nwsc/api/"
            : server.EndsWith('/') ? server : server + "/";
        return new LicenseManager(TermsConsentStore.DefaultDirectory(), new Uri(baseUrl), appVersion);
    }

    internal LicenseApiClient Api { get; }

    /// <summary>検証済みの定義ファイルの保存先。</summary>
    public string CatalogPath => Path.Combine(_dir, "catalog.json");

    /// <summary>定義ファイルの署名を確かめる公開鍵（登録時にサーバーから受け取る。お試し中は空）。</summary>
    public IReadOnlyList<string> TrustKeys => Current()?.Keys ?? [];

    /// <summary>登録済みで、最後の確認から1日を過ぎている。</summary>
    public bool RefreshDue =>
        Current() is { Unregistered: false } r && _time.GetUtcNow() - r.LastCheck > TimeSpan.FromDays(1);

    public LicenseState State
    {
        get
        {
            var now = _time.GetUtcNow();
            var reg = Read<Registration>("license.json");
            if (reg is not null && reg.Major == _major)
            {
                // 最後の確認が今より後なら、確認の期限は過ぎたものとする。
                var left = reg.LastCheck > now ? 0 : DaysUntil(reg.LastCheck.AddDays(CheckDays), now);
                var kind = reg.Unregistered ? LicenseKind.Unregistered
                    : left > 0 ? LicenseKind.Registered : LicenseKind.OfflineExpired;
                var registered = kind == LicenseKind.Registered;
                return new(kind, null, reg.Licensee, reg.Lic, reg.Reason, registered && left <= WarnDays,
                    registered ? left : null, false, null, null, reg.NameChangeUsed, reg.NameChangeDeadline);
            }
            var prev = reg is not null && reg.Major < _major ? reg : null;
            var days = DaysUntil(TrialStart(now).AddDays(TrialDays), now);
            var k = days > 0 ? LicenseKind.Trial : prev is not null ? LicenseKind.Version : LicenseKind.TrialExpired;
            return new(k, Math.Max(days, 0), k == LicenseKind.Version ? prev!.Licensee : null,
                k == LicenseKind.Version ? prev!.Lic : null, null, false, null, prev is not null,
                prev?.Licensee, prev?.Lic, false, null);
        }
    }

    public async Task<RedeemOutcome> RedeemAsync(string code, string pcName, CancellationToken ct)
    {
        var c = code.Replace("-", "").Replace(" ", "").ToUpperInvariant();
        if (!Regex.IsMatch(c, "^[A-Z0-9]{16}$"))
            return Refused("ライセンスコードは英数字16桁（XXXX-XXXX-XXXX-XXXX）で入力してください。");
        if (string.IsNullOrWhiteSpace(pcName))
            return Refused("この PC の名前を入力してください。");
        if (DeviceId() is not { } device)
            return Refused("この PC の識別情報を読み取れないため、登録できませんでした。");
        c = string.Join("-", c.Chunk(4).Select(p => new string(p)));
        var r = await Api.RedeemAsync(c, pcName.Trim(), device, _appVersion, ct);
        if (r is null || r.Status >= 500)
            return Refused("ライセンスサーバーに接続できませんでした。インターネット接続を確認して、再度実行してください。");
        if (r.Status != 200)
        {
            var limit = r.Text("error") == "limit";
            return new(false, r.Text("message") ?? "ライセンスコードを登録できませんでした。",
                limit ? r.List("names") : [], limit);
        }
        Write("license.json", new Registration(_major, r.Text("licensee"), r.Text("lic"), device, r.List("keys"),
            _time.GetUtcNow(), Date(r.Text("nameChangeDeadline")), false, null, false));
        return new(true, "ライセンスを登録しました。", [], false);
    }

    /// <summary>サーバーでライセンスを確認する。登録解除の応答で Unregistered になる。</summary>
    public async Task<RefreshResult> RefreshAsync(CancellationToken ct)
    {
        if (Current() is not { } reg || DeviceId() is not { } device)
            return new(false, null);
        var r = await Api.CheckAsync(reg.Lic ?? "", device, _appVersion, ct);
        if (r is null || r.Status >= 500)
            return new(false, null);
        Write("license.json", r.Status == 200
            ? reg with
            {
                LastCheck = _time.GetUtcNow(), Reason = null, Unregistered = false,
                Licensee = r.Text("licensee") ?? reg.Licensee, NameChangeUsed = reg.NameChangeUsed || r.Flag("nameChangeUsed"),
            }
            : reg with { Reason = r.Text("message"), Unregistered = r.Text("error") == "unregistered" });
        return new(true, r.Text("message"));
    }

    /// <summary>ご登録名の変更を依頼する。入力の誤りはここで断り、送れたときはサーバーの案内文を返す。</summary>
    public async Task<string> RequestNameChangeAsync(string name, string confirm, string kana, CancellationToken ct)
    {
        name = name.Trim();
        kana = kana.Trim();
        if (name.Length == 0)
            return "新しいご登録名を入力してください。";
        if (name != confirm.Trim())
            return "確認のため入力したご登録名が一致しません。";
        if (!Regex.IsMatch(kana, "^[\u30A1-\u30FC\u3000 ]+$"))
            return "フリガナは全角カタカナで入力してください。";
        if (Current() is not { } reg || DeviceId() is not { } device)
            return "ライセンスが登録されていないため、ご登録名を変更できません。";
        var r = await Api.NameChangeAsync(reg.Lic ?? "", device, name, kana, ct);
        return r?.Text("message") ?? "サーバーに接続できませんでした。再度実行してください。";
    }

    /// <summary>
    /// 新しい定義ファイルを取得し、署名を確かめて保存する。応答の "catalog" は定義ファイルのバイト列の base64、
    /// "signature" はそのバイト列への ECDSA 署名（SHA-256、DER 形式）の base64、"key" は署名した鍵の ID。
    /// 信頼する鍵（SubjectPublicKeyInfo の base64）のどれかで検証できたものだけを受け入れる。
    /// 版番号は署名された定義ファイルの中の edition を使う。
    /// </summary>
    public async Task<FetchResult> FetchCatalogAsync(int localEdition, IReadOnlyList<string> trustKeys, string appVersion,
        CancellationToken ct)
    {
        if (trustKeys.Count == 0)
            return Result(FetchDecision.NoTrustKeys);
        var r = await Api.CatalogAsync(localEdition, appVersion, Current()?.Lic, ct);
        if (r is null)
            return Result(FetchDecision.Unreachable);
        if (r.Status != 200)
            return Result(r.Status switch
            {
                204 => FetchDecision.AlreadyLatest,
                401 => FetchDecision.InvalidKey,
                403 => FetchDecision.NotAllowed,
                429 => FetchDecision.RateLimited,
                _ => FetchDecision.Unverified,
            }, message: r.Text("message"));
        byte[] bytes;
        CheckCatalog catalog;
        try
        {
            bytes = Convert.FromBase64String(r.Text("catalog") ?? "");
            if (!Verify(bytes, Convert.FromBase64String(r.Text("signature") ?? ""), trustKeys))
                return Result(FetchDecision.InvalidManifest);
            catalog = CheckCatalog.Parse(Encoding.UTF8.GetString(bytes));
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return Result(FetchDecision.InvalidManifest);
        }
        var key = r.Text("key");
        if (catalog.AppMajor != Version.Parse(appVersion).Major)
            return Result(FetchDecision.InvalidManifest, catalog.Edition, key: key, verified: true);
        if (catalog.Edition <= localEdition)
            return Result(FetchDecision.AlreadyLatest, catalog.Edition, key: key, verified: true);
        try
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllBytes(CatalogPath + ".tmp", bytes);
            File.Move(CatalogPath + ".tmp", CatalogPath, true);
            return Result(FetchDecision.Saved, catalog.Edition, CatalogPath, key, verified: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Result(FetchDecision.Saved, catalog.Edition, null, key, verified: true);
        }
    }

    /// <summary>アプリの新版を確認する。新版がない・応答がないときは null。</summary>
    public async Task<UpdateNotice?> CheckUpdateAsync(CancellationToken ct)
    {
        var r = await Api.UpdateAsync(_appVersion, ct);
        return r is { Status: 200 } && r.Text("url") is { } url ? new UpdateNotice(r.Text("latest"), url, r.Flag("required")) : null;
    }

    /// <summary>この PC の識別子（GUID）。読めず作れもしないときは null。</summary>
    internal string? DeviceId()
    {
        var path = Path.Combine(_dir, "device.txt");
        try
        {
            if (File.Exists(path))
                return Guid.TryParse(File.ReadAllText(path).Trim(), out var g) ? g.ToString() : null;
            var id = Guid.NewGuid().ToString();
            Directory.CreateDirectory(_dir);
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool Verify(byte[] data, byte[] signature, IReadOnlyList<string> keys)
    {
        foreach (var key in keys)
        {
            try
            {
                using var ec = ECDsa.Create();
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                if (ec.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                    return true;
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
            }
        }
        return false;
    }

    private static FetchResult Result(FetchDecision d, int? edition = null, string? path = null, string? key = null,
        string? message = null, bool verified = false) => new(d, edition, path, key, message, verified);

    private static RedeemOutcome Refused(string message) => new(false, message, [], false);

    private static int DaysUntil(DateTimeOffset end, DateTimeOffset now) => (int)Math.Ceiling((end - now).TotalDays);

    private static DateTimeOffset? Date(string? s) => DateTimeOffset.TryParse(s, out var d) ? d : null;

    /// <summary>この版の登録（旧版の登録は含まない）。</summary>
    private Registration? Current() => Read<Registration>("license.json") is { } r && r.Major == _major ? r : null;

    /// <summary>
    /// お試しの開始。初めてのときは今を記録する。ファイルが壊れている・開始が今より後・記録できないときは
    /// 期間は終わったものとする。
    /// </summary>
    private DateTimeOffset TrialStart(DateTimeOffset now)
    {
        if (File.Exists(Path.Combine(_dir, "trial.json")))
            return Read<Trial>("trial.json")?.Start is { } start && start <= now ? start : DateTimeOffset.MinValue;
        try
        {
            Write("trial.json", new Trial(now));
            return now;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return DateTimeOffset.MinValue;
        }
    }

    private T? Read<T>(string name) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(_dir, name)), Json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, name), JsonSerializer.Serialize(value, Json));
    }
}
