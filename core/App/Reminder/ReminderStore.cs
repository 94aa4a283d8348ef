using System.Text.Json;

namespace Nwsc.Core.App.Reminder;

/// <summary>通知の設定、前回のチェックと前回の通知の時刻（データフォルダーの reminder.json）。</summary>
public sealed class ReminderStore(string directory)
{
    internal sealed record Data(bool Enabled = false, int Days = 30, DateTimeOffset? EnabledAt = null,
        DateTimeOffset? LastScan = null, DateTimeOffset? LastReminder = null);

    private readonly string _path = Path.Combine(directory, "reminder.json");

    public static string DefaultDirectory() => TermsConsentStore.DefaultDirectory();

    /// <summary>チェックが最後まで終わった時刻を記録する。</summary>
    public void RecordScan(DateTimeOffset at) => Save(Load() with { LastScan = at });

    internal Data Load() =>
        File.Exists(_path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) ?? new() : new();

    internal void Save(Data d)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(_path, JsonSerializer.Serialize(d));
    }
}
