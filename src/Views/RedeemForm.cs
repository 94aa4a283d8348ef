/*
 * Builds the license-code entry form in one of two layouts and redeems the code through the
 * license manager. In the full layout each field has a label above it and the register button sits
 * in Buttons. In the compact layout the fields carry overlaid placeholders, the button sits beside
 * the PC-name field, and Buttons stays empty and is not added to the form. A register click marks
 * the form busy and awaits RedeemAsync. On success it raises Registered; on failure it shows the
 * message, any already-registered PC names and, when asked, the account button.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nwsc.Core.License;

namespace Nwsc.App.Views;

/// <summary>
/// ライセンスコードと PC 名を入力して登録するフォーム。
/// 登録に成功すると <see cref="Registered"/> が上がる。
/// </summary>
internal sealed class RedeemForm : StackPanel
{
    private readonly LicenseManager _license;
    private readonly TextBox _code;
    private readonly TextBox _pcName;
    private readonly Button _register;
    private readonly TextBlock _result;
    private readonly StackPanel _names;
    private readonly Button _account;

    /// <summary>
    /// Raised only after a successful redeem, once the code box has been cleared and busy has been
    /// turned off.
    /// </summary>
    public event Action? Registered;

    /// <summary>登録ボタンの横並び。</summary>
    public StackPanel Buttons { get; }

    // プレースホルダーの淡色。
    private static readonly Brush HintBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x6B, 0x77, 0x70)));

    /// <summary>
    /// Freezing makes the shared static brush read-only, which lets WPF use it from any thread.
    /// </summary>
    private static Brush Freeze(Brush b) { b.Freeze(); return b; }

    public RedeemForm(LicenseManager license, bool compact)
    {
        _license = license;
        // Vertical spacing below each field is 8 in compact mode and 12 otherwise.
        int gap = compact ? 8 : 12;

        _code = new TextBox { FontSize = 16, MaxLength = 40, Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, gap) };
        _pcName = new TextBox { FontSize = 16, MaxLength = 30, Padding = new Thickness(4), Margin = new Thickness(0, 0, 0, gap) };
        if (compact)
        {
            // コンパクト表示では文字を少し小さくする
            _code.FontSize = 14;
            _pcName.FontSize = 14;
        }

        _register = Ui.Primary("登録する");
        _register.Margin = new Thickness(8, 0, 0, 0);
        if (!compact)
        {
            // Only the full layout makes the Enter key press the register button.
            _register.IsDefault = true;
        }

        _result = Ui.Text("", 15, bold: true, color: Brushes.Firebrick, margin: new Thickness(0, gap, 0, 4));
        _names = new StackPanel { Visibility = Visibility.Collapsed };
        _account = Ui.Secondary("マイページを開く");
        _account.HorizontalAlignment = HorizontalAlignment.Left;
        _account.Visibility = Visibility.Collapsed;
        _account.Margin = new Thickness(0, 4, 0, 0);
        // The result text, the PC-name list and the account button start hidden and appear only
        // after a register attempt.
        _result.Visibility = Visibility.Collapsed;

        Buttons = new StackPanel { Orientation = Orientation.Horizontal };
        if (compact)
        {
            BuildCompact();
        }
        else
        {
            Children.Add(Ui.Text("ご購入後のメールまたはマイページに記載の英数字16桁（XXXX-XXXX-XXXX-XXXX）",
                14, color: Ui.Muted, margin: new Thickness(0, 0, 0, 4)));
            Children.Add(_code);
            Children.Add(Ui.Text("この PC の名前（例：事務所のPC）。マイページの PC 一覧に表示されます。30文字まで",
                14, color: Ui.Muted, margin: new Thickness(0, 0, 0, 4)));
            Children.Add(_pcName);
            Children.Add(Ui.Text("同時に3台まで登録できます。インターネット接続が必要です。",
                14, color: Ui.Muted, margin: new Thickness(0, 0, 0, 12)));

            Buttons.Children.Add(_register);
            Children.Add(Buttons);
        }
        Children.Add(_result);
        Children.Add(_names);
        Children.Add(_account);

        _register.Click += OnRegister;
        _account.Click += (_, _) => LicenseWindow.OpenAccount();
    }

    /// <summary>
    /// コンパクト表示の配置。ラベルの代わりに入力欄へプレースホルダーを重ね、
    /// 登録ボタンは PC 名の欄の右に置く。
    /// </summary>
    private void BuildCompact()
    {
        // These margins are set before Hinted runs, because Hinted copies each box's bottom margin
        // into its placeholder.
        _code.Margin = new Thickness(0, 0, 0, 8);
        _pcName.Margin = new Thickness(0);
        _register.Margin = new Thickness(10, 0, 0, 0);
        // 登録ボタンは行の高さいっぱいに伸ばす。
        _register.VerticalAlignment = VerticalAlignment.Stretch;
        // ラベルが無いので、入力欄にスクリーンリーダー用の名前を付ける。
        System.Windows.Automation.AutomationProperties.SetName(_code, "ライセンスコード");
        System.Windows.Automation.AutomationProperties.SetName(_pcName, "この PC の名前");
        Children.Add(Hinted(_code, "ライセンスコード（XXXX-XXXX-XXXX-XXXX）"));

        // Column 0 takes the remaining width for the PC-name field, and the Auto column sizes to
        // the button.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var pc = Hinted(_pcName, "この PC の名前（例：事務所のPC）");
        Grid.SetColumn(_register, 1);
        row.Children.Add(pc);
        row.Children.Add(_register);
        Children.Add(row);

        Children.Add(Ui.Text("コードはご購入後のメール・マイページに記載の英数字16桁。PC の名前はマイページの一覧に表示（30文字まで）。3台まで登録でき、インターネット接続が必要です。",
            13, color: Ui.Muted, margin: new Thickness(0)));
    }

    /// <summary>
    /// 入力欄に淡色のプレースホルダーを重ねる。欄が空の間だけ表示する。
    /// </summary>
    private static Grid Hinted(TextBox box, string hint)
    {
        // The tip shares the box's font size and bottom margin, so it lines up with the text
        // inside the box rather than the gap below it. It ignores hits, so clicks reach the box
        // underneath.
        var tip = new TextBlock
        {
            Text = hint,
            FontSize = box.FontSize,
            Foreground = HintBrush,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 0, box.Margin.Bottom),
        };
        // Called once now so a box that already holds text starts with the hint hidden, and again
        // on every text change.
        void Sync() => tip.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Sync();
        Sync();

        var grid = new Grid();
        grid.Children.Add(box);
        grid.Children.Add(tip);
        return grid;
    }

    public void FocusCode() => _code.Focus();

    /// <summary>登録サーバーへ通信中。</summary>
    public bool IsBusy { get; private set; }

    /// <summary>通信中かどうかの変化。</summary>
    public event Action<bool>? BusyChanged;

    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        BusyChanged?.Invoke(busy);
    }

    private async void OnRegister(object? sender, RoutedEventArgs e)
    {
        _register.IsEnabled = false;
        SetBusy(true);
        _result.Foreground = Ui.Muted;
        _result.Text = "確認しています...";
        _result.Visibility = Visibility.Visible;
        // Hides the names and the account button left over from an earlier failed attempt before
        // this one starts.
        _names.Visibility = Visibility.Collapsed;
        _account.Visibility = Visibility.Collapsed;
        try
        {
            // Nothing here cancels the call, so the empty OperationCanceledException handler only
            // covers one raised from inside RedeemAsync.
            var outcome = await _license.RedeemAsync(_code.Text, _pcName.Text, CancellationToken.None);
            if (outcome.Ok)
            {
                _result.Text = "";
                _result.Visibility = Visibility.Collapsed;
                _code.Text = "";
                // Busy is cleared before Registered so handlers already see IsBusy as false, and
                // the finally guard then skips a second BusyChanged.
                SetBusy(false);
                Registered?.Invoke();
            }
            else
            {
                _result.Foreground = Brushes.Firebrick;
                _result.Text = Ui.Ja(outcome.Message);
                // When no names are returned, the list stays collapsed as set at the start of the
                // attempt.
                if (outcome.RegisteredNames.Count > 0)
                {
                    // The list is rebuilt from scratch each time, so names from an earlier failure
                    // are not kept.
                    _names.Children.Clear();
                    _names.Children.Add(Ui.Text("登録済み PC", 14, bold: true, margin: new Thickness(0, 0, 0, 2)));
                    foreach (var name in outcome.RegisteredNames)
                    {
                        _names.Children.Add(Ui.Text("・" + name, 14, color: Ui.Muted, margin: new Thickness(0, 0, 0, 2)));
                    }
                    _names.Visibility = Visibility.Visible;
                }
                _account.Visibility = outcome.ShowAccountButton ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // 通信エラーを表示し、再実行させる。
            _result.Foreground = Brushes.Firebrick;
            _result.Text = Ui.Ja("ライセンスサーバーから正しい応答を受信できませんでした。再度入力してください。");
        }
        finally
        {
            _register.IsEnabled = true;
            if (IsBusy) SetBusy(false); // キャンセルや例外では戻らないので、ここで必ず解除する
        }
    }
}
