/*
 * Tests LicenseManager, the terms gate, update notices and download URL checks. Each uses a fixed
 * clock, a fresh temp folder per manager, and either a small local HTTP server with scripted
 * replies or an address where requests fail. Trial and previous-version cases rely on files
 * written into the data folder before the manager starts. Request counts on the server show which
 * inputs are refused before anything is sent.
 */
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
    /// <summary>
    /// Loopback port 1, used where requests must fail, giving the offline and unreachable results.
    /// </summary>
    private static readonly Uri Nowhere = new("http://127.0.0.1:1/");

    /// <summary>
    /// Time stands still until a test moves Now, so day counts are exact.
    /// </summary>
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
            // Port 0 lets the system pick a free port. The probe listener is stopped so
            // HttpListener can take the same port.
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
                    // Counts every request, so tests can assert that none was sent.
                    Interlocked.Increment(ref Hits);
                    // The handler gets the path after /api/ with its query, plus the raw request
                    // body.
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
        // A first start with an empty folder begins a 14-day trial with active checks allowed.
        Assert.Equal((LicenseKind.Trial, 14), (m.State.Kind, m.State.TrialDaysLeft));
        Assert.True(Entitlement.For(m.State).ActiveTrialAllowed);
        clock.Now += TimeSpan.FromDays(13.5);
        // A second manager on the same folder reads the same start. The half day left shows as 1,
        // so partial days count up.
        Assert.Equal(1, Manager(Nowhere, clock, dir).State.TrialDaysLeft);
        clock.Now += TimeSpan.FromDays(0.5);
        // The first manager reflects the moved clock because its state is derived on each read. At
        // exactly 14 days the trial has ended, leaving no sets and no trust keys.
        Assert.Equal(LicenseKind.TrialExpired, m.State.Kind);
        Assert.Empty(Entitlement.For(m.State).AllowedSets);
        Assert.Empty(m.TrustKeys);

        // 開始が今より後のお試しと、記録できないお試しは終わったものとする。
        var future = NewDir();
        Directory.CreateDirectory(future);
        // A start in the future does not extend the trial.
        File.WriteAllText(Path.Combine(future, "trial.json"), """{"start":"9999-12-31T00:00:00Z"}""");
        Assert.Equal(LicenseKind.TrialExpired, Manager(Nowhere, clock, future).State.Kind);
        var unwritable = NewDir();
        // A folder in place of trial.json makes the trial file unusable.
        Directory.CreateDirectory(Path.Combine(unwritable, "trial.json"));
        Assert.Equal(LicenseKind.TrialExpired, Manager(Nowhere, clock, unwritable).State.Kind);
    }

    [Fact]
    public void PreviousVersionRegistrationShowsDuringTrialAndBlocksAfterIt()
    {
        var clock = new Clock();
        var dir = NewDir();
        Directory.CreateDirectory(dir);
        // A major-1 license file counts as a previous-version key, not as a registration.
        File.WriteAllText(Path.Combine(dir, "license.json"), """{"major":1,"licensee":"旧","lic":"L-0"}""");
        var m = Manager(Nowhere, clock, dir);
        Assert.Equal((LicenseKind.Trial, true, "旧", "L-0"),
            (m.State.Kind, m.State.HasPreviousVersionKey, m.State.PreviousVersionLicensee, m.State.PreviousVersionLic));
        clock.Now += TimeSpan.FromDays(14);
        // After the trial the kind becomes Version, carrying the old licensee, still with no trust
        // keys.
        Assert.Equal((LicenseKind.Version, "旧"), (m.State.Kind, m.State.Licensee));
        Assert.Empty(m.TrustKeys);
    }

    [Fact]
    public async Task TermsGateAsksToViewThenToAgreeAgainAfterTheTermsChange()
    {
        var current = "2026-08-01";
        // The reply reads current at each request, so changing it simulates new terms. A consent
        // body containing the current version gets ok; anything else gets 409 with the current
        // version.
        using var s = new Server((path, body) => path switch
        {
            "terms" => (200, $$"""{"version":"{{current}}"}"""),
            _ when body.Contains(current) => (200, """{"status":"ok"}"""),
            _ => (409, $$"""{"version":"{{current}}"}"""),
        });
        var m = Manager(s.Base, new Clock());
        var store = new TermsConsentStore(NewDir());
        var gate = new TermsGate(m, store);
        // With nothing stored, the user must first view the terms; after agreeing, the stored
        // version matches and no step is needed.
        Assert.Equal(new TermsCheck(TermsNeed.MustView, current), await gate.CheckAsync(default));
        Assert.Equal(TermsConsentStatus.Ok, (await gate.AgreeAsync(current, DateTimeOffset.UtcNow, default)).Status);
        Assert.Equal(current, store.ReadVersion());
        Assert.Equal(TermsNeed.Ok, (await gate.CheckAsync(default)).Need);

        current = "2026-12-01";
        // Once the server moves on, the older stored version means agreeing again. Agreeing to the
        // old version asks for a review of the new one.
        Assert.Equal(new TermsCheck(TermsNeed.MustAgree, current), await gate.CheckAsync(default));
        Assert.Equal(new TermsConsentResult(TermsConsentStatus.NeedReview, current, null),
            await gate.AgreeAsync("2026-08-01", DateTimeOffset.UtcNow, default));

        // The same store with an unreachable server: both calls report offline.
        var offline = new TermsGate(Manager(Nowhere, new Clock()), store);
        Assert.Equal(TermsNeed.Offline, (await offline.CheckAsync(default)).Need);
        Assert.Equal(TermsConsentStatus.Offline, (await offline.AgreeAsync(current, DateTimeOffset.UtcNow, default)).Status);
    }

    [Fact]
    public async Task BusyServerGivesServerBusyAndRateLimited()
    {
        // A 429 on every path maps to ServerBusy for the check and RateLimited for consent.
        using var s = new Server((_, _) => (429, ""));
        var gate = new TermsGate(Manager(s.Base, new Clock()), new TermsConsentStore(NewDir()));
        Assert.Equal(TermsNeed.ServerBusy, (await gate.CheckAsync(default)).Need);
        Assert.Equal(TermsConsentStatus.RateLimited, (await gate.AgreeAsync("v", DateTimeOffset.UtcNow, default)).Status);
    }

    /// <summary>
    /// A plain refusal gives no names. The limit reply lists the registered PC names and turns on
    /// the account button. Either way the server's message is shown and the trial stays.
    /// </summary>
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

    /// <summary>
    /// A code with only two groups and a whitespace-only PC name are both rejected locally.
    /// </summary>
    [Theory]
    [InlineData("ABCD-EFGH", "PC")]
    [InlineData("ABCD-EFGH-IJKL-MNOP", " ")]
    public async Task BadCodeFormOrEmptyPcNameIsRefusedWithoutARequest(string code, string pc)
    {
        using var s = new Server((_, _) => (403, ""));
        var o = await Manager(s.Base, new Clock()).RedeemAsync(code, pc, default);
        Assert.False(o.Ok);
        Assert.NotEmpty(o.Message);
        Assert.Equal(0, s.Hits);
    }

    /// <summary>
    /// In order: empty input, a confirmation that differs, a reading not in full-width katakana,
    /// and valid input from a trial with no registration.
    /// </summary>
    [Theory]
    [InlineData("", "", "ヤマダ", "入力してください")]
    [InlineData("山田花子", "山田太郎", "ヤマダ", "一致しません")]
    [InlineData("山田花子", "山田花子", "やまだ", "全角カタカナ")]
    [InlineData("山田花子", "山田花子", "ヤマダ ハナコ", "登録されていない")]
    public async Task NameChangeIsRefusedWithoutARequestWhenTheInputIsWrongOrUnregistered(string name, string confirm,
        string kana, string refusal)
    {
        using var s = new Server((_, _) => (403, ""));
        var m = Manager(s.Base, new Clock());
        Assert.Contains(refusal, await m.RequestNameChangeAsync(name, confirm, kana, default));
        Assert.Equal(0, s.Hits);
    }

    [Fact]
    public async Task FetchedCatalogNeedsTrustKeysAndASignatureByOneOfThem()
    {
        // The catalog is signed with a key other than the one handed over as trusted.
        using var handed = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var bytes = Encoding.UTF8.GetBytes("""{"edition":5,"app":2}""");
        var sig = other.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        using var s = new Server((_, _) => (200,
            $$"""{"edition":5,"catalog":"{{Convert.ToBase64String(bytes)}}","signature":"{{Convert.ToBase64String(sig)}}","key":"k1"}"""));
        var m = Manager(s.Base, new Clock());
        // With no trust keys the fetch stops before any request.
        Assert.Equal(FetchDecision.NoTrustKeys, (await m.FetchCatalogAsync(2, [], "2.0.0", default)).Decision);
        Assert.Equal(0, s.Hits);
        var keys = new[] { Convert.ToBase64String(handed.ExportSubjectPublicKeyInfo()) };
        // A signature no listed key verifies gives InvalidManifest, and nothing is saved.
        Assert.Equal(FetchDecision.InvalidManifest, (await m.FetchCatalogAsync(2, keys, "2.0.0", default)).Decision);
        Assert.False(File.Exists(m.CatalogPath));
    }

    [Fact]
    public async Task UpdateNoticeFromServerCanBeDismissedUnlessRequired()
    {
        // The handler reads required at each request, so setting it later changes the next reply.
        var required = false;
        using var s = new Server((_, _) => (200,
            $$"""{"latest":"2.1.0","url":"https://license.vendor.example/nwsc/d","required":{{(required ? "true" : "false")}}}"""));
        var m = Manager(s.Base, new Clock());
        var updates = new UpdateNotices(NewDir());
        updates.Set(await m.CheckUpdateAsync(default));
        Assert.Equal(new UpdateNotice("2.1.0", "https://license.vendor.example/nwsc/d", false), updates.Current);
        Assert.True(UpdateBarText.For(updates.Current!).ShowClose);
        // Closing an optional notice hides that version.
        updates.Dismiss("2.1.0");
        Assert.Null(updates.Current);

        required = true;
        // A required notice for the same version shows again, without a close button.
        updates.Set(await m.CheckUpdateAsync(default));
        Assert.NotNull(updates.Current);
        Assert.False(UpdateBarText.For(updates.Current!).ShowClose);
        Assert.Null(await Manager(Nowhere, new Clock()).CheckUpdateAsync(default));
    }

    /// <summary>
    /// Only https on the exact licence host passes. Plain http, a longer host that merely starts
    /// with it, and null all fail.
    /// </summary>
    [Theory]
    [InlineData("https://license.vendor.example/nwsc/d", true)]
    [InlineData("http://license.vendor.example/nwsc/d", false)]
    [InlineData("https://license.vendor.example.evil.example/", false)]
    [InlineData(null, false)]
    public void OnlyHttpsOnTheLicenceHostIsAllowedForDownloads(string? url, bool allowed) =>
        Assert.Equal(allowed, LicenseApiClient.IsAllowedAppUrl(url));
}
