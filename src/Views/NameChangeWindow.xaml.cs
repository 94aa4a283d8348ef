/*
 * Collects a new registered name twice, plus its reading, sends them to the license manager and
 * shows the server's reply in the window. The controls are built in code and added to the Root
 * panel from the XAML, and that panel is then wrapped in a dialog frame. Each send creates a
 * cancellation source that closing the window cancels. The send button stays disabled only after a
 * reply ending with the confirmation-link sentence, so only that reply counts as sent.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nwsc.Core.License;

namespace Nwsc.App.Views;

/// <summary>
/// ご登録名の変更をライセンスサーバーへ依頼する。
/// 依頼は登録メールへ届いたリンクを開いて確定する。
/// </summary>
public partial class NameChangeWindow : Window
{
    private readonly LicenseManager _license;
    private readonly TextBox _name = Field();
    private readonly TextBox _confirm = Field();
    private readonly TextBox _kana = Field();
    private readonly Button _send = Ui.Primary("送信する");
    private readonly Button _close = new() { Content = "閉じる", Padding = new Thickness(20, 6, 20, 6), IsCancel = true };
    private readonly TextBlock _result = Ui.Text("", 15, color: Ui.Muted, margin: new Thickness(0, 12, 0, 4));
    /// <summary>
    /// Replaced on each send, and only the latest source is cancelled when the window closes.
    /// </summary>
    private CancellationTokenSource? _cts;

    private static TextBox Field() => new()
    {
        FontSize = 16,
        MaxLength = 100,
        Margin = new Thickness(0, 0, 0, 12),
        Padding = new Thickness(4),
    };

    public NameChangeWindow(LicenseManager license)
    {
        _license = license;
        InitializeComponent();

        Root.Children.Add(Ui.Text("新しいご登録名", 14, color: Ui.Muted, margin: new Thickness(0, 0, 0, 4)));
        Root.Children.Add(_name);
        Root.Children.Add(Ui.Text("新しいご登録名（確認のため再度入力）", 14, color: Ui.Muted, margin: new Thickness(0, 0, 0, 4)));
        Root.Children.Add(_confirm);
        Root.Children.Add(Ui.Text("フリガナ", 14, color: Ui.Muted, margin: new Thickness(0, 0, 0, 4)));
        Root.Children.Add(_kana);
        Root.Children.Add(Ui.ButtonRow(_close, _send));
        Root.Children.Add(_result);
        // Content is cleared before the frame is assigned, so an element that is still the
        // window's content can be placed inside the frame, since WPF gives an element only one
        // logical parent.
        Content = null;
        Content = Ui.DialogFrame(Title, Root);

        _send.IsDefault = true;
        _send.Click += OnSend;
        Loaded += (_, _) => _name.Focus();
        Closed += (_, _) => _cts?.Cancel();
    }

    private async void OnSend(object? sender, RoutedEventArgs e)
    {
        _send.IsEnabled = false;
        // Reset to the muted colour so the red of an earlier failure does not carry over to this
        // attempt.
        _result.Foreground = Ui.Muted;
        _result.Text = "送信しています...";
        _cts = new CancellationTokenSource();
        var sent = false;
        try
        {
            var message = await _license.RequestNameChangeAsync(_name.Text, _confirm.Text, _kana.Text, _cts.Token);
            sent = message.EndsWith("メールのリンクを開いて変更を確定したあと、アプリを再起動すると、画面のご登録名も新しくなります。", StringComparison.Ordinal);
            _result.Text = Ui.Ja(message);
        }
        catch (OperationCanceledException)
        {
            // 画面を閉じただけなので何もしない。
        }
        catch (Exception)
        {
            _result.Foreground = Brushes.Firebrick;
            _result.Text = Ui.Ja("サーバーに接続できませんでした。再度実行してください。");
        }
        finally
        {
            _send.IsEnabled = !sent; // 送信済みは再送不要なのでボタンを戻さない
        }
    }
}
