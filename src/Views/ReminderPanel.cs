/*
 * Shows the reminder switch and the day choice, and passes changes to ReminderSync, which holds
 * the current settings. The switch runs ToggleAsync, which calls SetEnabled on a worker thread
 * with this executable's path. When turning off, it also calls ToastNotifier.Uninstall. The day
 * box calls SetDays directly. Whenever the code moves a control back to match sync.Current, it
 * sets _applying so that control's event does not start another change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nwsc.App.Notifications;
using Nwsc.Core.App.Reminder;

namespace Nwsc.App.Views;

/// <summary>
/// 定期チェック通知の設定。
///
/// オンにするとタスクスケジューラーへ 1 日 1 回の予定を登録する。
/// 日数は「前回のチェックから何日で通知するか」。
/// </summary>
internal sealed class ReminderPanel : ContentControl
{
    internal const string Title = "定期チェック通知";
    internal const string SwitchLabel = "Windows 通知でお知らせする";
    internal const string DaysLabel = "日数";
    internal const string Note = "前回のチェックからこの日数が経過すると、通知します。";
    internal const string OffHint = "オンにすると、この PC のタスクスケジューラーに、1日1回の予定を登録します。";
    internal const string OnHint = "この PC のタスクスケジューラーに、1日1回の予定を登録しています。nwsc.exe を削除する前にオフにしてください。";
    internal const string RegisterFailed = "タスクスケジューラーに予定を登録できませんでした。お知らせはオフのままです。";
    internal const string DaysFailed = "日数を保存できませんでした。";

    private readonly ReminderSync _sync;
    private readonly CheckBox _switch;
    private readonly ComboBox _days;
    private readonly TextBlock _hint;
    private readonly TextBlock _error;
    /// <summary>
    /// True while a toggle is running, so a second toggle in that time returns at once.
    /// </summary>
    private bool _busy;
    private bool _applying;

    public ReminderPanel(ReminderSync sync)
    {
        _sync = sync;
        ReminderSettings now = sync.Current;

        _switch = new CheckBox
        {
            Content = new TextBlock { Text = SwitchLabel, TextWrapping = TextWrapping.Wrap },
            FontSize = 15,
            IsChecked = now.Enabled,
            Margin = new Thickness(0, 0, 0, 8),
        };

        _days = new ComboBox { MinWidth = 140, FontSize = 15, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        foreach (var d in ReminderSettings.DayChoices)
        {
            // Each item's Tag holds the day count that SetDays receives, and the 30-day item is
            // labelled as the default.
            _days.Items.Add(new ComboBoxItem { Content = d == 30 ? $"{d}日（初期値）" : $"{d}日", Tag = d });
        }
        // IndexOf gives -1 for a stored count that is not among DayChoices, and Math.Max turns
        // that into 0, so the first choice is shown.
        _days.SelectedIndex = Math.Max(0, ReminderSettings.DayChoices.ToList().IndexOf(now.Days));

        _hint = Ui.Text("", 14, color: Ui.Muted, margin: new Thickness(0, 6, 0, 0));
        // Starts with the registration message, which the day handler replaces with DaysFailed
        // when saving fails.
        _error = Ui.Text(RegisterFailed, 14, bold: true, color: Brushes.Firebrick, margin: new Thickness(0, 6, 0, 0));
        _error.Visibility = Visibility.Collapsed;
        ShowHint(now.Enabled);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(new TextBlock { Text = DaysLabel, FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Dark });
        row.Children.Add(_days);

        _switch.Checked += (_, _) => { if (!_applying) { ToggleAsync(true); } };
        _switch.Unchecked += (_, _) => { if (!_applying) { ToggleAsync(false); } };
        _days.SelectionChanged += (_, _) =>
        {
            if (!_applying && _days.SelectedItem is ComboBoxItem { Tag: int d })
            {
                _error.Visibility = Visibility.Collapsed;
                try { _sync.SetDays(d); }
                catch (Exception)
                {
                    // As with the switch, the box goes back to the stored count and the failure is shown.
                    _applying = true;
                    _days.SelectedIndex = Math.Max(0, ReminderSettings.DayChoices.ToList().IndexOf(_sync.Current.Days));
                    _applying = false;
                    _error.Text = DaysFailed;
                    _error.Visibility = Visibility.Visible;
                }
            }
        };

        var card = Ui.Card(Title, false,
            _switch, row,
            Ui.Text(Note, 14, color: Ui.Muted, margin: new Thickness(0)), _hint, _error);
        card.Margin = new Thickness(0, 16, 0, 0);
        Content = card;
    }

    private void ShowHint(bool on)
    {
        _hint.Text = Ui.Ja(on ? OnHint : OffHint);
    }

    private async Task ToggleAsync(bool on)
    {
        if (_busy) { return; }
        _busy = true;
        _switch.IsEnabled = false;
        _error.Visibility = Visibility.Collapsed;

        // When the process path is unavailable, an empty string is passed.
        string exe = Environment.ProcessPath ?? "";
        bool ok;
        try
        {
            // タスクスケジューラーとの往復は UI スレッドから外す。
            await Task.Run(() => _sync.SetEnabled(on, exe));
            ok = true;
        }
        catch (Exception)
        {
            ok = false;
        }

        // Uninstall runs whenever the switch is turned off, even if SetEnabled failed.
        if (!on)
        {
            await Task.Run(() => ToastNotifier.Uninstall());
        }

        // Only a failed turn-on shows an error; a failed turn-off shows up only in the switch
        // state read below.
        if (on && !ok) { _error.Text = RegisterFailed; _error.Visibility = Visibility.Visible; }
        // After the awaits this runs back on the UI thread, since ToggleAsync starts from a
        // control event. The switch then shows what sync.Current reports, not what the user
        // clicked.
        bool nowOn = _sync.Current.Enabled;
        _applying = true;
        _switch.IsChecked = nowOn;
        _applying = false;
        ShowHint(nowOn);
        _switch.IsEnabled = true;
        _busy = false;
    }
}
