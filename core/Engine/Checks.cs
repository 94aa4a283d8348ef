using System.Text.RegularExpressions;
using Nwsc.Core.Catalog;
using Nwsc.Core.Report;

namespace Nwsc.Core.Engine;

/// <summary>各検査項目。</summary>
public sealed partial class ScanService
{
    /// <summary>外からの確認で、確認用サーバーに接続を試してもらうポート。</summary>
    private static readonly int[] Ipv6Ports = [21, 22, 23, 80, 443, 445, 3389, 8080];

    private async Task<CheckOutcome> CheckAsync(string id, List<Host> hosts, CheckCatalog catalog,
        IReadOnlyList<string> vendors, bool active, CancellationToken ct)
    {
        switch (id)
        {
            case "upnp":
            {
                var f = hosts.Where(h => h.Igd)
                    .Select(h => new Finding(h.Ip, "UPnP（機器が自分でポートを開ける機能）が有効です")).ToList();
                var raw = Raw(("igd", string.Join(" ", f.Select(x => x.Ip))));
                return f.Count > 0
                    ? Outcome(id, Signal.Caution, "ルーターの UPnP が有効です", f, raw)
                    : Outcome(id, Signal.Safe, "UPnP に答えるルーターはありませんでした", f, raw);
            }
            case "telnet":
            {
                var f = hosts.Where(h => h.Has(23))
                    .Select(h => new Finding(h.Ip, "Telnet（ポート23）が開いています。通信が暗号化されません")).ToList();
                return f.Count > 0
                    ? Outcome(id, Signal.Danger, $"Telnet が開いている機器が {f.Count} 台あります", f)
                    : Outcome(id, Signal.Safe, "Telnet が開いている機器はありませんでした");
            }
            case "admin-page":
            {
                var r = hosts.Where(h => h.Kind == "router").OrderBy(h => !h.Gateway).FirstOrDefault();
                if (r is null)
                    return Unknown(id, "ルーターが見つかりませんでした", "ゲートウェイのアドレスにも UPnP にも、ルーターが答えませんでした。");
                if (r.Http is { } http)
                    return Outcome(id, Signal.Info, "ルーターの管理画面が暗号化なし（HTTP）で開きます",
                        [new Finding(r.Ip, $"管理画面が HTTP（暗号化なし）で開きます: {r.AdminUrl}")],
                        Raw(("url", r.AdminUrl!.ToString()), ("status", http.Status.ToString()),
                            ("realm", http.Realm), ("server", http.Server), ("title", http.Title)));
                return r.Https
                    ? Outcome(id, Signal.Safe, "ルーターの管理画面は HTTPS（暗号化あり）だけで開きます")
                    : Unknown(id, "ルーターの管理画面に接続できませんでした",
                        $"ルーター（{r.Ip}）の 80・8080・443 番で管理画面が見つかりませんでした。");
            }
            case "ipv6-exposure":
            {
                if (_probe is null)
                    return Unknown(id, "外からの確認を行いませんでした", "確認用サーバーを使わない設定です。");
                var reach = await _probe.ReachAsync(Ipv6Ports, ct);
                if (reach is null)
                    return Unknown(id, "外からの確認ができませんでした",
                        "確認用サーバーから答えがありませんでした。この回線で IPv6 が使えない可能性があります。");
                var raw = Raw(("address", reach.Address), ("open", string.Join(",", reach.Open)));
                return reach.Open.Count > 0
                    ? Outcome(id, Signal.Danger,
                        $"インターネットから {reach.Address} のポート {string.Join(", ", reach.Open)} に接続できました", [], raw)
                    : Outcome(id, Signal.Safe, $"インターネットから {reach.Address} に接続できるポートはありませんでした", [], raw);
            }
            case "default-login" when active:
                return await DefaultLoginAsync(id, hosts, catalog, vendors, ct);
            case "smb-guest" when active:
                return await SmbGuestAsync(id, hosts, ct);
            case "default-login" or "smb-guest":
                return Unknown(id, "実行しませんでした", "機器に実際に接続して試す検査への同意がないため、実行しませんでした。");
            default:
                return Unknown(id, "この項目はこのバージョンでは調べられません",
                    "新しい定義ファイルの項目で、このバージョンのアプリは調べ方を知りません。アプリを更新してください。");
        }
    }

    /// <summary>Basic 認証の管理画面に、選んだメーカーと推定したメーカーの初期ID/パスワードを試す。</summary>
    private async Task<CheckOutcome> DefaultLoginAsync(string id, List<Host> hosts, CheckCatalog catalog,
        IReadOnlyList<string> vendors, CancellationToken ct)
    {
        var hits = new List<Finding>();
        var forms = new List<Finding>();
        int pages = 0, tried = 0;
        foreach (var h in hosts)
        {
            if (h.Http is not { } http) continue;
            if (http.Status == 401 && http.Realm is not null)
            {
                pages++;
                var logins = catalog.Vendors.Where(v => vendors.Contains(v.Id) || v.Id == h.Vendor)
                    .SelectMany(v => v.Logins).Distinct();
                foreach (var l in logins)
                {
                    tried++;
                    if (await _net.GetAsync(h.AdminUrl!, l.User, l.Password, ct) is { Status: >= 200 and < 400 })
                    {
                        hits.Add(new Finding(h.Ip, $"初期のID/パスワード（{l.User} / {l.Password}）で管理画面に入れました"));
                        break;
                    }
                }
            }
            else if (PasswordInput().IsMatch(http.Body))
            {
                forms.Add(new Finding(h.Ip, "フォーム型のログイン画面です。初期パスワードのままでないか、ご自身で確認してください"));
            }
        }
        var raw = Raw(("basicPages", pages.ToString()), ("tried", tried.ToString()), ("formPages", forms.Count.ToString()));
        if (hits.Count > 0)
            return Outcome(id, Signal.Danger, $"初期パスワードのまま入れる管理画面が {hits.Count} 台あります", hits, raw);
        if (forms.Count > 0)
            return Outcome(id, Signal.Info, "自動では試せないログイン画面があります", forms, raw);
        return Outcome(id, Signal.Safe, pages == 0
            ? "Basic 認証の管理画面は見つかりませんでした"
            : "初期パスワードで入れる管理画面はありませんでした", [], raw);
    }

    [GeneratedRegex("type\\s*=\\s*[\"']?password", RegexOptions.IgnoreCase)]
    private static partial Regex PasswordInput();

    /// <summary>445 番が開いた機器に、パスワードなしで読める共有フォルダーがないかを見る。</summary>
    private async Task<CheckOutcome> SmbGuestAsync(string id, List<Host> hosts, CancellationToken ct)
    {
        var f = new List<Finding>();
        var raw = new Dictionary<string, string>();
        var targets = hosts.Where(h => h.Has(445)).ToList();
        foreach (var h in targets)
        {
            var shares = await _net.GuestSharesAsync(h.Ip, ct);
            raw[h.Ip] = shares is null ? "ゲスト不可" : string.Join(",", shares);
            if (shares is { Count: > 0 })
                f.Add(new Finding(h.Ip, $"パスワードなしで読める共有フォルダーがあります: {string.Join("、", shares)}"));
        }
        if (f.Count > 0)
            return Outcome(id, Signal.Danger, $"パスワードなしで読める共有フォルダーが {f.Count} 台にあります", f, raw);
        return Outcome(id, Signal.Safe, targets.Count == 0
            ? "共有フォルダーを公開している機器はありませんでした"
            : "パスワードなしで読める共有フォルダーはありませんでした", [], raw);
    }

    private static Dictionary<string, string> Raw(params (string Key, string? Value)[] pairs) =>
        pairs.Where(p => !string.IsNullOrEmpty(p.Value)).ToDictionary(p => p.Key, p => p.Value!);

    private static CheckOutcome Outcome(string id, Signal s, string summary, IReadOnlyList<Finding>? f = null,
        Dictionary<string, string>? raw = null) => new(id, s, summary, f ?? [], null, raw ?? new());

    private static CheckOutcome Unknown(string id, string summary, string reason) =>
        new(id, Signal.Unknown, summary, [], reason, new Dictionary<string, string>());
}
