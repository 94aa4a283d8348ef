namespace Nwsc.Core.App.Reminder;

/// <summary>通知の設定とタスクスケジューラーの予定をそろえる。</summary>
public sealed class ReminderSync(ReminderStore store, ScheduledTask task)
{
    public ReminderSettings Current
    {
        get
        {
            var d = store.Load();
            return new ReminderSettings(d.Enabled, d.Days);
        }
    }

    public void SetDays(int days) => store.Save(store.Load() with { Days = days });

    /// <summary>オンは予定を登録できたときだけ保存する。オフは保存してから予定を消す。</summary>
    public void SetEnabled(bool on, string exe)
    {
        var d = store.Load();
        if (on)
        {
            task.Register(exe);
            store.Save(d with { Enabled = true, EnabledAt = d.Enabled ? d.EnabledAt : DateTimeOffset.Now });
        }
        else
        {
            store.Save(d with { Enabled = false });
            task.Remove();
        }
    }

    /// <summary>オンなら登録し直す（exe を移動しても予定が追従する）。</summary>
    public void SyncOnStartup(string exe)
    {
        if (store.Load().Enabled)
        {
            task.Register(exe);
        }
    }
}
