// Stand-in for the maker's licence / terms / update / probe server, for runs and tries on a machine
// without it. It never grants: every license/* call and catalog refuse.
// Settings (environment variables or config keys): NWSC_STUB_TERMS (current terms version, default
// 2026-08-01), NWSC_STUB_LATEST (latest app version, default 2.1.0), NWSC_STUB_MINIMUM (oldest usable
// app version, default 2.0.0).
using System.Net.Sockets;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var terms = config["NWSC_STUB_TERMS"] ?? "2026-08-01";
var latest = Version.Parse(config["NWSC_STUB_LATEST"] ?? "2.1.0");
var minimum = Version.Parse(config["NWSC_STUB_MINIMUM"] ?? "2.0.0");

IResult Refuse(string message) =>
    Results.Json(new { error = "refused", message }, statusCode: 403);

app.MapGet("/terms", () => Results.Json(new { version = terms }));

app.MapPost("/terms/consent", (JsonElement body) =>
{
    var version = body.TryGetProperty("version", out var v) ? v.GetString() : null;
    var device = body.TryGetProperty("device", out var d) ? d.GetString() : null;
    if (string.IsNullOrEmpty(device))
        return Results.BadRequest();
    if (version != terms)
        return Results.Json(new { version = terms }, statusCode: 409);
    return Results.Json(new { status = "ok" });
});

app.MapPost("/license/redeem", () =>
    Refuse("このサーバーは試験用の代わりのため、ライセンスコードを登録できません。"));
app.MapPost("/license/check", () =>
    Refuse("このサーバーは試験用の代わりのため、ライセンスを確認できません。"));
app.MapPost("/license/name-change", () =>
    Refuse("このサーバーは試験用の代わりのため、ご登録名を変更できません。"));
app.MapGet("/catalog", () =>
    Refuse("このサーバーは試験用の代わりのため、定義ファイルを配布できません。"));

app.MapGet("/update", (string? app) =>
{
    if (!Version.TryParse(app, out var current))
        return Results.BadRequest();
    if (current >= latest)
        return Results.NoContent();
    return Results.Json(new
    {
        latest = latest.ToString(),
        url = $"https://license.vendor.example/nwsc/download/{latest}",
        required = current < minimum,
    });
});

app.MapGet("/source", (HttpContext c) => c.Connection.RemoteIpAddress?.ToString() ?? "");

app.MapPost("/reach", async (HttpContext c, JsonElement body) =>
{
    var address = c.Connection.RemoteIpAddress!;
    var ports = body.GetProperty("ports").EnumerateArray().Select(p => p.GetInt32()).Distinct().ToList();
    var open = await Task.WhenAll(ports.Select(async port =>
    {
        using var tcp = new TcpClient(address.AddressFamily);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await tcp.ConnectAsync(address, port, cts.Token);
            return port;
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            return 0;
        }
    }));
    return Results.Json(new { address = address.ToString(), open = open.Where(p => p != 0) });
});

app.Run();
