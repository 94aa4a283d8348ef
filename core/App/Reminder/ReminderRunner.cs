namespace Nwsc.Core.App.Reminder;

/// <summary>--remind で起動されたときの処理。期日が来ていれば通知を 1 回出す。</summary>
public static class ReminderRunner
{
    public static void Run(ReminderStore store, IReminderNotifier notifier, DateTimeOffset now)
    {
        var d = store.Load();
        // 前回のチェック（記録がなければオンにした時刻）から数える。通知したあとは次の期間へ。
        DateTimeOffset? since = d.LastScan ?? d.EnabledAt;
        if (!d.Enabled || since is not { } from) { return; }
        DateTimeOffset anchor = d.LastReminder > from ? d.LastReminder.Value : from;
        if (now - anchor < TimeSpan.FromDays(d.Days)) { return; }

        int days = (int)(now - from).TotalDays;
        string what = d.LastScan == null ? "通知をオンにしてから" : "前回のチェックから";
        notifier.Show("定期チェックの時期です",
            $"{what} {days} 日が経ちました。ホームネットワークの状態が変わっていないか、もう一度チェックしましょう。");
        store.Save(d with { LastReminder = now });
    }
}
