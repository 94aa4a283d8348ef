/*
 * Shows a modal consent dialog before the outside reachability check, and fills in the line's
 * source address from the probe once the window has loaded. The agree button stays disabled until
 * that lookup finishes or fails, so consent can only be given after the address has been shown.
 * The decline button works at once. Answer carries the choice back to the caller.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nwsc.Core.App;
using Nwsc.Core.Engine.Probe;

namespace Nwsc.App.Views;

/// <summary>
/// IPv6 による外からの確認に進む前に、ユーザーの同意を取る画面。
/// <para>
/// 同意しなかった場合、外からの確認は行わない。
/// </para>
/// </summary>
public partial class Ipv6ConsentWindow : Window
{
    /// <summary>
    /// Cancelled and disposed when the window closes, which stops an address lookup that is still
    /// running.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly TextBlock _source = new()
    {
        Text = "確認しています…",
        FontSize = 16,
        FontFamily = new FontFamily("Consolas, Yu Gothic UI"),
        TextWrapping = TextWrapping.Wrap,
        Foreground = Brushes.Black,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>true＝同意した。例外終了では null のまま。</summary>
    public bool? Answer { get; private set; }

    public Ipv6ConsentWindow(IProbeClient probe)
    {
        InitializeComponent();
        var agree = Ui.Primary("同意して進める");
        var decline = Ui.Secondary("同意しないで進める");
        agree.IsEnabled = false;
        agree.Click += (_, _) => Finish(true);
        decline.Click += (_, _) => Finish(false);
        Root.Children.Add(Ui.Text(
            "家の機器に外から接続できてしまうかを、当社の確認用サーバーから試します。" +
            "このため、家の機器の IPv6 アドレスを当社のサーバーへ送ります。",
            15, false, Ui.Muted, new Thickness(0, 0, 0, 12)));
        var sourceBlock = new StackPanel();
        sourceBlock.Children.Add(Ui.Text(
            "当社のサーバーから見える、この回線の送り元アドレス", 14, false,
            Ui.Muted, new Thickness(0)));
        sourceBlock.Children.Add(_source);
        Root.Children.Add(new Border
        {
            Background = Ui.Hex("#F2F6F3"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = sourceBlock,
        });
        Root.Children.Add(Ui.Text(
            "同意しないと、外からの確認は行いません。ほかの確認は行います。",
            14, false, Ui.Muted, new Thickness(0, 0, 0, 8)));
        Root.Children.Add(Ui.ButtonRow(decline, agree));
        // 既存規約画面と同じ「自前タイトルバー＋土台」のフレームを使う。
        Content = null;
        Content = Ui.DialogFrame("外からの確認について", Root);
        // Sets _closed first, so the Loaded handler can tell that the window is gone when it
        // resumes after its await.
        Closed += (_, _) => { _closed = true; _cts.Cancel(); _cts.Dispose(); };
        Loaded += async (_, _) =>
        {
            // Any failure, including the cancellation raised on close, leaves source null, and
            // that null goes to SourceText instead of an error being shown.
            string? source = null;
            try
            {
                if (probe is not null)
                    source = await probe.SourceAsync(_cts.Token);
            }
            catch (Exception)
            {
                source = null;
            }
            if (_closed) return; // 取得中に画面を閉じていたら何もしない
            _source.Text = Ipv6ConsentGate.SourceText(source);
            // Enabled even when the lookup failed, so the user can still agree after seeing the
            // fallback text.
            agree.IsEnabled = true;
        };
    }

    private bool _closed;

    /// <summary>
    /// Both buttons set DialogResult to true, so ShowDialog returns true for a decline as well, and
    /// callers must read Answer to tell the two apart.
    /// </summary>
    private void Finish(bool answer)
    {
        Answer = answer;
        DialogResult = true;
    }
}
