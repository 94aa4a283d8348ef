using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Nwsc.Core.App;
using Nwsc.Core.License;
using Nwsc.Core.License.Api;
using Nwsc.Core.Update;

namespace Nwsc.Core.Tests;

public class LicenseTests
{
    private const string Sent = "メールのリンクを開いて変更を確定したあと、アプリを再起動すると、画面のご登録名も新しくなります。";
    private const string Registration = """{"licensee":"山田","lic":"L-1","keys":["K"],"nameChangeDeadline":"2030-01-01T00:00:00Z"}""";
    private static readonly Uri Nowhere = new("http://127.0.0.1:1/");

    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 9, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>応答を決められる小さな HTTP サーバー（127.0.0.1）。handle は (パス, 本文) → (状態, 本文)。</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public int Hits;
        public Uri Base { get; }

        public Server(Func<string, string, (int, string)> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Base = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/");
            probe.Stop();
            _listener.Prefixes.Add(Base.ToString());
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var c = await _listener.GetContextAsync();
                    Interlocked.Increment(ref Hits);
                    var (status, text) = handle(c.Request.Url!.PathAndQuery[Base.AbsolutePath.Length..],
                        new StreamReader(c.Request.InputStream).ReadToEnd());
                    c.Response.StatusCode = status;
                    await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
                    c.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    private static string NewDir() => Path.Combine(Path.GetTempPath(), "nwsc-test-" + Guid.NewGuid().ToString("N"));

    private static LicenseManager Manager(Uri baseUrl, Clock clock, string? dir = null) =>
        new(dir ?? NewDir(), baseUrl, "2.0.0", clock);

    [Fact]
    public void TrialRunsFourteenDaysFromFirstStartThenEnds()
    {
        var clock = new Clock();
        var dir = NewDir();
        var m = Manager(Nowhere, clock, dir);
        Assert.Equal((LicenseKind.Trial, 14), (m.State.Kind, m.State.TrialDaysLeft));
        Assert.True(Entitlement.For(m.State).ActiveTrialAllowed);
        clock.Now += TimeSpan.FromDays(13.5);
        Assert.Equal(1, Manager(Nowhere, clock, dir).State.TrialDaysLeft);
        clock.Now += TimeSpan.FromDays(0.5);
        Assert.Equal(LicenseKind.TrialExpired, m.State.Kind);
        Assert.Empty(Entitlement.For(m.State).AllowedSets);
        Assert.Empty(m.TrustKeys);
    }

    [Fact]
    public void PreviousVersionRegistrationShowsDuringTrialAndBlocksAfterIt()
    {
        var clock = new Clock();
        var dir = NewDir();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "license.json"), """{"major":1,"licensee":"旧","lic":"L-0"}""");
        var m = Manager(Nowhere, clock, dir);
        Assert.Equal((LicenseKind.Trial, true, "旧", "L-0"),
            (m.State.Kind, m.State.HasPreviousVersionKey, m.State.PreviousVersionLicensee, m.State.PreviousVersionLic));
        clock.Now += TimeSpan.FromDays(14);
        Assert.Equal((LicenseKind.Version, "旧"), (m.State.Kind, m.State.Licensee));
        Assert.Empty(m.TrustKeys);
    }

    [Fact]
    public async Task RegistrationWarnsInLastWeekExpiresAfter30DaysAndCheckRenewsOrUnregisters()
    {
        var clock = new Clock();
        var check = (200, "{}");
        using var s = new Server((path, _) => path == "license/redeem" ? (200, Registration) : check);
        var m = Manager(s.Base, clock);
        Assert.True((await m.RedeemAsync("abcd-efgh-ijkl-mnop", "事務所のPC", default)).Ok);
        Assert.Equal((LicenseKind.Registered, "山田", false), (m.State.Kind, m.State.Licensee, m.State.WarnSoon));
        Assert.Equal(["K"], m.TrustKeys);
        clock.Now += TimeSpan.FromDays(23.5);
        Assert.Equal((true, 7), (m.State.WarnSoon, m.State.DaysUntilCheckDue));
        Assert.True(m.RefreshDue);
        clock.Now += TimeSpan.FromDays(6.5);
        Assert.Equal(LicenseKind.OfflineExpired, m.State.Kind);
        Assert.False(m.State.CanStartScan);

        Assert.True((await m.RefreshAsync(default)).Reached);
        Assert.Equal((LicenseKind.Registered, false), (m.State.Kind, m.RefreshDue));

        check = (403, """{"error":"unregistered","message":"登録解除済です。"}""");
        Assert.Equal("登録解除済です。", (await m.RefreshAsync(default)).Message);
        Assert.Equal(LicenseKind.Unregistered, m.State.Kind);
    }

    [Fact]
    public async Task TermsGateAsksToViewThenToAgreeAgainAfterTheTermsChange()
    {
        var current = "2026-08-01";
        using var s = new Server((path, body) => path switch
        {
            "terms" => (200, $$"""{"version":"{{current}}"}"""),
            _ when body.Contains(current) => (200, """{"status":"ok"}"""),
            _ => (409, $$"""{"version":"{{current}}"}"""),
        });
        var m = Manager(s.Base, new Clock());
        var store = new TermsConsentStore(NewDir());
        var gate = new TermsGate(m, store);
        Assert.Equal(new TermsCheck(TermsNeed.MustView, current), await gate.CheckAsync(default));
        Assert.Equal(TermsConsentStatus.Ok, (await gate.AgreeAsync(current, DateTimeOffset.UtcNow, default)).Status);
        Assert.Equal(current, store.ReadVersion());
        Assert.Equal(TermsNeed.Ok, (await gate.CheckAsync(default)).Need);

        current = "2026-12-01";
        Assert.Equal(new TermsCheck(TermsNeed.MustAgree, current), await gate.CheckAsync(default));
        Assert.Equal(new TermsConsentResult(TermsConsentStatus.NeedReview, current, null),
            await gate.AgreeAsync("2026-08-01", DateTimeOffset.UtcNow, default));

        var offline = new TermsGate(Manager(Nowhere, new Clock()), store);
        Assert.Equal(TermsNeed.Offline, (await offline.CheckAsync(default)).Need);
        Assert.Equal(TermsConsentStatus.Offline, (await offline.AgreeAsync(current, DateTimeOffset.UtcNow, default)).Status);
    }

    [Fact]
    public async Task BusyServerGivesServerBusyAndRateLimited()
    {
        using var s = new Server((_, _) => (429, ""));
        var gate = new TermsGate(Manager(s.Base, new Clock()), new TermsConsentStore(NewDir()));
        Assert.Equal(TermsNeed.ServerBusy, (await gate.CheckAsync(default)).Need);
        Assert.Equal(TermsConsentStatus.RateLimited, (await gate.AgreeAsync("v", DateTimeOffset.UtcNow, default)).Status);
    }

    [Theory]
    [InlineData(403, """{"error":"invalid","message":"コードが違います。"}""", 0)]
    [InlineData(409, """{"error":"limit","message":"3台まで登録済みです。","names":["A","B","C"]}""", 3)]
    public async Task RefusedRedeemShowsServerMessageAndNamesAtTheLimit(int status, string body, int names)
    {
        using var s = new Server((_, _) => (status, body));
        var m = Manager(s.Base, new Clock());
        var o = await m.RedeemAsync("ABCD-EFGH-IJKL-MNOP", "PC", default);
        Assert.False(o.Ok);
        Assert.Contains(o.Message, body);
        Assert.Equal((names, names > 0), (o.RegisteredNames.Count, o.ShowAccountButton));
        Assert.Equal(LicenseKind.Trial, m.State.Kind);
    }

    [Theory]
    [InlineData("ABCD-EFGH", "PC")]
    [InlineData("ABCD-EFGH-IJKL-MNO!", "PC")]
    [InlineData("ABCD-EFGH-IJKL-MNOP", " ")]
    public async Task BadCodeFormOrEmptyPcNameIsRefusedWithoutARequest(string code, string pc)
    {
        using var s = new Server((_, _) => (200, Registration));
        var o = await Manager(s.Base, new Clock()).RedeemAsync(code, pc, default);
        Assert.False(o.Ok);
        Assert.NotEmpty(o.Message);
        Assert.Equal(0, s.Hits);
    }

    [Theory]
    [InlineData("", "", "ヤマダ", false)]
    [InlineData("山田花子", "山田太郎", "ヤマダ", false)]
    [InlineData("山田花子", "山田花子", "やまだ", false)]
    [InlineData("山田花子", "山田花子", "ヤマダ ハナコ", true)]
    public async Task NameChangeIsSentOnlyWhenTheInputIsRight(string name, string confirm, string kana, bool sent)
    {
        using var s = new Server((path, _) => path == "license/redeem" ? (200, Registration) : (200, $$"""{"message":"受け付けました。{{Sent}}"}"""));
        var m = Manager(s.Base, new Clock());
        await m.RedeemAsync("ABCD-EFGH-IJKL-MNOP", "PC", default);
        Assert.Equal(sent, (await m.RequestNameChangeAsync(name, confirm, kana, default)).EndsWith(Sent));
        Assert.Equal(sent ? 2 : 1, s.Hits);
    }

    [Theory]
    [InlineData("""{"edition":5,"app":2}""", true, FetchDecision.Saved)]
    [InlineData("""{"edition":5,"app":2}""", false, FetchDecision.InvalidManifest)]
    [InlineData("""{"edition":5,"app":3}""", true, FetchDecision.InvalidManifest)]
    [InlineData("""{"edition":1,"app":2}""", true, FetchDecision.AlreadyLatest)]
    public async Task FetchedCatalogIsSavedOnlyWhenSignedByATrustKeyForThisApp(string json, bool trusted, FetchDecision expected)
    {
        using var trust = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var bytes = Encoding.UTF8.GetBytes(json);
        var sig = (trusted ? trust : other).SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        using var s = new Server((_, _) => (200,
            $$"""{"edition":5,"catalog":"{{Convert.ToBase64String(bytes)}}","signature":"{{Convert.ToBase64String(sig)}}","key":"k1"}"""));
        var m = Manager(s.Base, new Clock());
        var keys = new[] { Convert.ToBase64String(trust.ExportSubjectPublicKeyInfo()) };
        var r = await m.FetchCatalogAsync(2, keys, "2.0.0", default);
        Assert.Equal(expected, r.Decision);
        Assert.Equal(expected == FetchDecision.Saved, File.Exists(m.CatalogPath));
        if (expected == FetchDecision.Saved)
            Assert.Equal((5, m.CatalogPath, true, json), (r.Edition, r.Path, r.Verified, File.ReadAllText(m.CatalogPath)));

        Assert.Equal(FetchDecision.NoTrustKeys, (await m.FetchCatalogAsync(2, [], "2.0.0", default)).Decision);
        Assert.Equal(1, s.Hits);
    }

    [Fact]
    public async Task UpdateNoticeFromServerCanBeDismissedUnlessRequired()
    {
        var required = false;
        using var s = new Server((_, _) => (200,
            $$"""{"latest":"2.1.0","url":"https://license.vendor.example/nwsc/d","required":{{(required ? "true" : "false")}}}"""));
        var m = Manager(s.Base, new Clock());
        var updates = new UpdateNotices(NewDir());
        updates.Set(await m.CheckUpdateAsync(default));
        Assert.Equal(new UpdateNotice("2.1.0", "https://license.vendor.example/nwsc/d", false), updates.Current);
        Assert.True(UpdateBarText.For(updates.Current!).ShowClose);
        updates.Dismiss("2.1.0");
        Assert.Null(updates.Current);

        required = true;
        updates.Set(await m.CheckUpdateAsync(default));
        Assert.NotNull(updates.Current);
        Assert.False(UpdateBarText.For(updates.Current!).ShowClose);
        Assert.Null(await Manager(Nowhere, new Clock()).CheckUpdateAsync(default));
    }

    [Theory]
    [InlineData("https://license.vendor.example/nwsc/d", true)]
    [InlineData("http://license.vendor.example/nwsc/d", false)]
    [InlineData("https://evil.example/nwsc/d", false)]
    [InlineData("https://license.vendor.example.evil.example/", false)]
    [InlineData(null, false)]
    public void OnlyHttpsOnTheLicenceHostIsAllowedForDownloads(string? url, bool allowed) =>
        Assert.Equal(allowed, LicenseApiClient.IsAllowedAppUrl(url));
}
