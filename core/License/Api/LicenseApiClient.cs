using System.Net.Http.Json;
using System.Text.Json;

namespace Nwsc.Core.License.Api;

/// <summary>サーバーの応答（状態コードと JSON 本文。本文が JSON でなければ Undefined）。</summary>
public sealed record ApiReply(int Status, JsonElement Body)
{
    private JsonElement? Get(string name) =>
        Body.ValueKind == JsonValueKind.Object && Body.TryGetProperty(name, out var v) ? v : null;

    public string? Text(string name) => Get(name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    public bool Flag(string name) => Get(name)?.ValueKind == JsonValueKind.True;

    public IReadOnlyList<string> List(string name) => Get(name) is { ValueKind: JsonValueKind.Array } v
        ? v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
        : [];
}

/// <summary>ライセンス・利用規約・更新確認のサーバーとの通信。応答がないときは null を返す。</summary>
public sealed class LicenseApiClient(Uri baseUrl)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>アプリのダウンロード先として開いてよい URL か（https の license.vendor.example だけ）。</summary>
    public static bool IsAllowedAppUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
        && u.Host == "license.vendor.example";

    public Task<ApiReply?> TermsAsync(CancellationToken ct) => Send(HttpMethod.Get, "terms", null, null, ct);

    public Task<ApiReply?> ConsentAsync(string version, string device, DateTimeOffset at, CancellationToken ct) =>
        Send(HttpMethod.Post, "terms/consent", new { version, device, at }, null, ct);

    public Task<ApiReply?> RedeemAsync(string code, string pcName, string device, string app, CancellationToken ct) =>
        Send(HttpMethod.Post, "license/redeem", new { code, pcName, device, app }, null, ct);

    public Task<ApiReply?> CheckAsync(string lic, string device, string app, CancellationToken ct) =>
        Send(HttpMethod.Post, "license/check", new { lic, device, app }, null, ct);

    public Task<ApiReply?> NameChangeAsync(string lic, string device, string name, string kana, CancellationToken ct) =>
        Send(HttpMethod.Post, "license/name-change", new { lic, device, name, kana }, null, ct);

    public Task<ApiReply?> CatalogAsync(int edition, string app, string? lic, CancellationToken ct) =>
        Send(HttpMethod.Get, $"catalog?edition={edition}&app={Uri.EscapeDataString(app)}", null, lic, ct);

    public Task<ApiReply?> UpdateAsync(string app, CancellationToken ct) =>
        Send(HttpMethod.Get, $"update?app={Uri.EscapeDataString(app)}", null, null, ct);

    private async Task<ApiReply?> Send(HttpMethod method, string path, object? body, string? lic, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, new Uri(baseUrl, path));
        if (body is not null)
            req.Content = JsonContent.Create(body);
        if (lic is not null)
            req.Headers.Add("X-Nwsc-Lic", lic);
        try
        {
            using var res = await Http.SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            JsonElement json = default;
            try { json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
            return new ApiReply((int)res.StatusCode, json);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
