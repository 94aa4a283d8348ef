using Nwsc.Core.App.Reminder;

namespace Nwsc.Core.Tests;

public class ReminderTests
{
    private sealed class Recorder : IReminderNotifier
    {
        public List<string> Shown { get; } = new();
        public void Show(string title, string message) => Shown.Add(message);
    }

    private static string TempDir() => Directory.CreateTempSubdirectory("nwsc-rem-").FullName;

    private static string Stub()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "stubs", "schtasks.exe"))) { d = d.Parent!; }
        return Path.Combine(d.FullName, "stubs", "schtasks.exe");
    }

    [Fact]
    public void RemindsOnceDaysAfterLastScanAndNotWhileOff()
    {
        var store = new ReminderStore(TempDir());
        var sync = new ReminderSync(store, new ScheduledTask("true"));
        var n = new Recorder();
        var t0 = DateTimeOffset.Now;
        store.RecordScan(t0);
        sync.SetDays(7);

        ReminderRunner.Run(store, n, t0.AddDays(30));
        Assert.Empty(n.Shown); // off

        sync.SetEnabled(true, "nwsc.exe");
        ReminderRunner.Run(store, n, t0.AddDays(6));
        Assert.Empty(n.Shown);
        ReminderRunner.Run(store, n, t0.AddDays(7));
        ReminderRunner.Run(store, n, t0.AddDays(8));
        Assert.Single(n.Shown);
        Assert.Contains("前回のチェックから 7 日", n.Shown[0]);

        store.RecordScan(t0.AddDays(9));
        ReminderRunner.Run(store, n, t0.AddDays(15));
        Assert.Single(n.Shown);
        ReminderRunner.Run(store, n, t0.AddDays(16));
        Assert.Equal(2, n.Shown.Count);
    }

    [Fact]
    public void WithoutScanCountsFromSwitchingOn()
    {
        var store = new ReminderStore(TempDir());
        new ReminderSync(store, new ScheduledTask("true")).SetEnabled(true, "nwsc.exe");
        var n = new Recorder();
        ReminderRunner.Run(store, n, DateTimeOffset.Now.AddDays(29));
        Assert.Empty(n.Shown);
        ReminderRunner.Run(store, n, DateTimeOffset.Now.AddDays(30));
        Assert.Single(n.Shown);
    }

    [Fact]
    public void StaysOffWhenSchedulerFails()
    {
        var sync = new ReminderSync(new ReminderStore(TempDir()), new ScheduledTask("false"));
        Assert.Throws<InvalidOperationException>(() => sync.SetEnabled(true, "nwsc.exe"));
        Assert.False(sync.Current.Enabled);
    }

    [Fact]
    public void SwitchingOnRegistersExeWithRemindAndOffRemovesIt()
    {
        string tasks = TempDir();
        Environment.SetEnvironmentVariable("NWSC_SCHTASKS_DIR", tasks);
        var sync = new ReminderSync(new ReminderStore(TempDir()), new ScheduledTask(Stub()));

        sync.SetEnabled(true, "/opt/My Apps/nwsc.exe");
        Assert.True(sync.Current.Enabled);
        Assert.Contains("Task To Run: \"/opt/My Apps/nwsc.exe\" --remind", File.ReadAllText(Directory.GetFiles(tasks).Single()));

        sync.SetEnabled(false, "/opt/My Apps/nwsc.exe");
        Assert.False(sync.Current.Enabled);
        Assert.Empty(Directory.GetFiles(tasks));
    }
}
