using Nwsc.App.ViewModels;
using Nwsc.Core.App;
using Nwsc.Core.Engine;
using Nwsc.Core.License;
using Nwsc.Core.Report;

namespace Nwsc.Core.Tests;

public class ViewModelTests
{
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task DemoScanReachesResultAndSavesReport()
    {
        Assert.True(DemoNetwork.IsEnabled(n => n == "NWSC_DEMO_NETWORK" ? "1" : null));
        var vm = new MainViewModel(null);
        vm.Next();
        vm.SelectedAdapter = vm.Scan.ListAdapters()[0];
        vm.Next();
        Assert.Equal(WizardStep.Select, vm.Flow.Current);
        (vm.SelectedSet, vm.ActiveConsent) = ("advanced", true);
        vm.AgreeIpv6();
        vm.Next();
        await vm.RunScanAsync(new Progress<string>(), new Progress<ScanStep>());
        Assert.Null(vm.ScanError);
        vm.Next();
        Assert.Equal(WizardStep.Result, vm.Flow.Current);
        Assert.NotNull(vm.View);
        Assert.True(vm.View!.Summary.Danger > 0);
        Signal Get(string id) => vm.View.Checks.Single(c => c.Id == id).Signal;
        Assert.Equal((Signal.Caution, Signal.Danger, Signal.Danger, Signal.Unknown),
            (Get("upnp"), Get("telnet"), Get("smb-guest"), Get("ipv6-exposure")));
        Assert.Contains(vm.View.Inventory, row => row is { CategoryName: "NAS", Worst: Signal.Danger });
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        vm.SaveReport(path, false);
        Assert.Contains("telnet", File.ReadAllText(path), StringComparison.OrdinalIgnoreCase);
        File.Delete(path);
    }

    [Fact]
    public async Task AbandonedScanLeavesTheNextScansSuccess()
    {
        var vm = new MainViewModel(null);
        vm.SelectedAdapter = vm.Scan.ListAdapters()[0];
        vm.GoTo(WizardStep.Run);
        var first = vm.RunScanAsync(new Progress<string>(), new Progress<ScanStep>());
        vm.ResetScan();
        await vm.RunScanAsync(new Progress<string>(), new Progress<ScanStep>());
        await first;
        Assert.Null(vm.ScanError);
        Assert.True(vm.CanGoNext);
    }

    [Fact]
    public void WizardWaitsForAdapterAndAdvancedConsent()
    {
        var vm = new MainViewModel(null);
        vm.Next();
        vm.Next();
        Assert.Equal(WizardStep.Target, vm.Flow.Current);
        vm.SelectedAdapter = vm.Scan.ListAdapters()[0];
        vm.Next();
        vm.SelectedSet = "advanced";
        Assert.False(vm.CanGoNext);
        vm.ActiveConsent = true;
        Assert.True(vm.CanGoNext);
    }

    [Fact]
    public void Ipv6ConsentIsAskedOnlyUntilAgreed()
    {
        var vm = new MainViewModel(null);
        Assert.True(vm.NeedsIpv6Consent);
        vm.AgreeIpv6();
        Assert.False(vm.NeedsIpv6Consent);
    }

    [Fact]
    public async Task ExpiredTrialCannotStartScan()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var clock = new Clock(DateTimeOffset.UtcNow);
        var license = new LicenseManager(dir, new Uri("http://127.0.0.1:9/"), "2.0.0", clock);
        var vm = new MainViewModel(license);
        Assert.True(vm.LicenseState.CanStartScan);
        clock.Now = clock.Now.AddDays(15);
        Assert.Equal(LicenseKind.TrialExpired, vm.LicenseState.Kind);
        vm.SelectedAdapter = new AdapterChoice("lo", "127.0.0.1", 29, null);
        vm.GoTo(WizardStep.Select);
        Assert.False(vm.CanGoNext);
        await vm.RunScanAsync(new Progress<string>(), new Progress<ScanStep>());
        Assert.NotNull(vm.ScanError);
        Assert.Null(vm.View);
        Directory.Delete(dir, true);
    }
}
