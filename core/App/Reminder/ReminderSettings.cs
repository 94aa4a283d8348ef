namespace Nwsc.Core.App.Reminder;

/// <summary>定期チェック通知の設定。Days は前回のチェックから通知までの日数。</summary>
public sealed record ReminderSettings(bool Enabled, int Days)
{
    /// <summary>選べる日数（30 が初期値）。</summary>
    public static IReadOnlyList<int> DayChoices { get; } = new[] { 7, 14, 30, 60, 90 };
}

/// <summary>通知を表示するもの（アプリではトースト）。</summary>
public interface IReminderNotifier
{
    void Show(string title, string message);
}
