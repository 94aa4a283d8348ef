/*
 * Drives the scan wizard: it owns the catalog in use, the license-derived entitlement, the user's
 * choices and the last report. Without a LicenseManager it scans DemoNetwork and leaves the probe,
 * reminder and update parts null. Wizard moves and scans end by raising Changed so the UI redraws;
 * update checks raise UpdateChanged instead. RunScanAsync reads SelectedAdapter, SelectedSet, the
 * consents and SelectedDeviceVendors, then builds View, which SaveReport writes out.
 */
using Nwsc.Core.App;
using Nwsc.Core.App.Reminder;
using Nwsc.Core.Catalog;
using Nwsc.Core.Engine;
using Nwsc.Core.Engine.Probe;
using Nwsc.Core.License;
using Nwsc.Core.Report;
using Nwsc.Core.Update;

namespace Nwsc.App.ViewModels;

/// <summary>
/// ウィザード全体の状態。WPF の型は使わないので core に置く。
/// ライセンスが null のときは見本の画面（デモ ネットワーク）で、実ネットワークは調べない。
/// </summary>
public sealed class MainViewModel
{
    private const string ProbeBase = "https://probe.vendor.example/nwsc/";
    /// <summary>
    /// A Trial kind, so the demo passes CanStartScan and gets both sets; every other field is
    /// empty.
    /// </summary>
    private static readonly LicenseState DemoState =
        new(LicenseKind.Trial, null, null, null, null, false, null, false, null, null, false, null);

    private readonly ReminderStore? _reminderStore;
    private CancellationTokenSource? _cts;
    private bool _scanDone;

    public MainViewModel(LicenseManager? license)
    {
        License = license;
        Catalog = CheckCatalog.Builtin();
        if (license is null)
        {
            Scan = new ScanService(new DemoNetwork(), null);
            return;
        }
        // NWSC_SERVER replaces the default base address. All trailing slashes are cut and one is
        // put back, so the base ends in exactly one.
        var server = Environment.GetEnvironmentVariable("NWSC_SERVER");
        Probe = new ProbeClient(new Uri(string.IsNullOrEmpty(server) ? ProbeBase : server.TrimEnd('/') + "/"));
        Scan = new ScanService(new LocalNetwork(), Probe);
        // 保存先はライセンスと同じデータフォルダー。
        var data = Path.GetDirectoryName(license.CatalogPath)!;
        _reminderStore = new ReminderStore(data);
        Reminder = new ReminderSync(_reminderStore, new ScheduledTask());
        Updates = new UpdateNotices(data);
        // A saved catalog wins only when its edition is higher and it targets the same app major
        // version; any read or parse error keeps the built-in one.
        try
        {
            // 更新で保存した定義ファイルが組み込みより新しければ使う。
            if (File.Exists(license.CatalogPath)
                && CheckCatalog.Parse(File.ReadAllText(license.CatalogPath)) is { } saved
                && saved.Edition > Catalog.Edition && saved.AppMajor == Catalog.AppMajor)
                Catalog = saved;
        }
        catch (Exception)
        {
            // 読めない保存ファイルは無視して組み込みを使う。
        }
    }

    /// <summary>
    /// ToString(3) gives major.minor.build; the fallback is used when the assembly has no version.
    /// </summary>
    public static string AppVersion() =>
        typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";

    public event Action? Changed;
    public event Action? UpdateChanged;
    public void NotifyChanged() => Changed?.Invoke();

    public LicenseManager? License { get; }
    public LicenseState LicenseState => License?.State ?? DemoState;
    public Entitlement Entitlement => Entitlement.For(LicenseState);
    public ScanService Scan { get; }
    public IProbeClient? Probe { get; }
    public ReminderSync? Reminder { get; }
    public UpdateNotices? Updates { get; }
    public CheckCatalog Catalog { get; private set; }
    public int LocalEdition => Catalog.Edition;
    public IReadOnlyList<string> TrustKeys => License?.TrustKeys ?? Array.Empty<string>();
    public bool CatalogCheckBusy { get; set; }
    public bool LastUpdateNotV2 { get; private set; }

    public WizardFlow Flow { get; } = new();
    public AdapterChoice? SelectedAdapter { get; set; }
    public IReadOnlyList<string> AvailableVendors => Catalog.Vendors.Select(v => v.Id).ToList();
    public IReadOnlyList<string> SelectedDeviceVendors { get; set; } = Array.Empty<string>();
    public string SelectedSet { get; set; } = "standard";
    public bool ActiveConsent { get; set; }
    /// <summary>
    /// Active checks need both the user's consent and an entitlement that allows them.
    /// </summary>
    public bool EffectiveConsent => ActiveConsent && Entitlement.ActiveTrialAllowed;
    public bool Ipv6Consented { get; private set; }
    public bool NeedsIpv6Consent => !Ipv6Consented && CheckIdsFor(SelectedSet).Contains("ipv6-exposure");
    public string? ScanError { get; private set; }
    public ReportView? View { get; private set; }

    public bool IsSetAllowed(string set) => Entitlement.AllowedSets.Contains(set);
    public IReadOnlyList<string> CheckIdsFor(string set) => Catalog.CheckIdsFor(set);

    /// <summary>
    /// Target needs an adapter. Select needs a license that can scan, an allowed set and, for
    /// advanced, effective consent. Run waits for a finished scan. Other steps always pass.
    /// </summary>
    public bool CanGoNext => Flow.Current switch
    {
        WizardStep.Target => SelectedAdapter is not null,
        WizardStep.Select => LicenseState.CanStartScan && IsSetAllowed(SelectedSet)
                             && (SelectedSet != "advanced" || EffectiveConsent),
        WizardStep.Run => _scanDone,
        _ => true,
    };

    public void Next()
    {
        // Only forward moves are gated; Back and GoTo move without checks.
        if (!CanGoNext) return;
        Flow.Next();
        NotifyChanged();
    }

    public void Back()
    {
        Flow.Back();
        NotifyChanged();
    }

    public void GoTo(WizardStep step)
    {
        Flow.GoTo(step);
        NotifyChanged();
    }

    public void AgreeIpv6() => Ipv6Consented = true;

    public async Task RunScanAsync(IProgress<string> log, IProgress<ScanStep> steps)
    {
        ScanError = null;
        _scanDone = false;
        // この診断の中断元。新しい診断に替わったら、この診断は何も書かない。
        var cts = _cts = new CancellationTokenSource();
        try
        {
            // 実ネットワークの診断はライセンスの状態が許すときだけ。
            if (!LicenseState.CanStartScan)
            {
                ScanError = "現在のライセンスでは新しい診断を始められません。";
                return;
            }
            if (SelectedAdapter is not { } adapter)
            {
                ScanError = "調べるネットワークが選ばれていません。";
                return;
            }
            var ids = ScanService.StepCheckIds(CheckIdsFor(SelectedSet), Ipv6Consented);
            var result = await Scan.RunAsync(adapter, ids, Catalog, SelectedDeviceVendors,
                EffectiveConsent, log, steps, cts.Token);
            // A cancel that RunAsync completed without noticing still ends in the cancelled
            // message rather than a report.
            cts.Token.ThrowIfCancellationRequested();
            // A replaced run leaves View and the error message to the newer run.
            if (_cts != cts) return;
            View = ReportView.From(result, Catalog, SelectedDeviceVendors);
            _scanDone = true;
            // A failure to record the scan time is ignored, so it cannot turn a finished scan into
            // an error.
            try { _reminderStore?.RecordScan(DateTimeOffset.Now); } catch (Exception) { }
        }
        catch (OperationCanceledException)
        {
            if (_cts == cts) ScanError = "検査を中断しました。";
        }
        catch (Exception ex)
        {
            if (_cts == cts) ScanError = "検査中にエラーが発生しました: " + ex.Message;
        }
        finally
        {
            // Also runs after the early returns, so their error message is shown.
            NotifyChanged();
        }
    }

    public void Cancel() => _cts?.Cancel();

    /// <summary>実行画面を離れるときの後始末。結果（View）は残す。</summary>
    public void ResetScan()
    {
        Cancel();
        ScanError = null;
        _scanDone = false;
    }

    /// <summary>
    /// Throws when no scan has produced a report yet.
    /// </summary>
    public void SaveReport(string path, bool preferHtml) =>
        ReportWriter.Save(View ?? throw new InvalidOperationException("結果がありません。"), path, preferHtml);

    /// <summary>保存された新しい定義ファイルを読み込む。置き換えたときだけ true。</summary>
    public bool ApplyUpdate(FetchResult result)
    {
        if (result.Decision != FetchDecision.Saved || result.Path is null) return false;
        var next = CheckCatalog.Parse(File.ReadAllText(result.Path));
        // Only a higher edition is taken; Changed fires only when the catalog is replaced.
        if (next.Edition <= Catalog.Edition) return false;
        Catalog = next;
        NotifyChanged();
        return true;
    }

    public async Task CheckUpdateAsync()
    {
        if (License is null || Updates is null) return;
        try
        {
            var notice = await License.CheckUpdateAsync(CancellationToken.None);
            Updates.Set(notice);
            // True when the latest version does not start with "2."; false when there is no
            // notice.
            LastUpdateNotV2 = notice?.Latest is { } latest && !latest.StartsWith("2.", StringComparison.Ordinal);
            UpdateChanged?.Invoke();
        }
        catch (Exception)
        {
            // 更新確認の失敗は案内を出さないだけ。
        }
    }

    public void DismissUpdate(string latest)
    {
        Updates?.Dismiss(latest);
        UpdateChanged?.Invoke();
    }

    /// <summary>登録から1日以上確認していなければ、起動時に静かにライセンスを確認する。</summary>
    public async Task StartupRefreshAsync()
    {
        // Skips in demo mode and when no check is due. A failed refresh is ignored and raises no
        // Changed.
        if (License is not { RefreshDue: true }) return;
        try
        {
            await License.RefreshAsync(CancellationToken.None);
            NotifyChanged();
        }
        catch (Exception)
        {
        }
    }
}
