/*
 * Shows a modal consent dialog. It asks the gate whether the terms must be viewed or agreed to,
 * sends the agreement, and closes with a true DialogResult on success. Render is the single place
 * that maps the mode, revised flag, version and notice onto the controls, and it stores those
 * values for later handlers. CheckAsync and OnAgreeAsync both wrap their awaited gate call in
 * SetBusy, turn unexpected exceptions into an offline result, and stop if the window closed in the
 * meantime. Closing the window cancels and disposes the token source that both calls share.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Nwsc.Core.App;

namespace Nwsc.App.Views;

/// <summary>
/// 利用開始前の同意ダイアログ。
/// </summary>
public partial class TermsWindow : Window
{
    const string OfflineMessage = "インターネットに接続してから起動してください。";
    const string ServerBusyMessage = "サーバーへのアクセスが集中しているか、一時的に使えません。再度実行してください。";
    /// <summary>
    /// Set by the last failed check: ServerBusyMessage when the gate reported ServerBusy, otherwise
    /// OfflineMessage. Render shows it only in Offline mode.
    /// </summary>
    string _offlineMessage = OfflineMessage; // 「再度実行」で成功するまで切り替える

    readonly TermsGate _gate;
    readonly CancellationTokenSource _cts = new();
    readonly Button _agree = Ui.Primary("利用規約に同意して始める");
    readonly Button _retry = Ui.Primary("再度実行");
    readonly Button _decline = new Button { Content = "同意しない", Padding = new Thickness(20, 6, 20, 6), IsCancel = true };
    readonly Button _web = Link("利用規約を読む（Web）");
    readonly TextBlock _fail = new TextBlock
    {
        Text = Ui.Ja("ブラウザを開けませんでした。下のアドレスをブラウザに貼り付けてください。"),
        FontSize = 14, TextWrapping = TextWrapping.Wrap,
        Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 4)
    };
    readonly TextBox _url = new TextBox
    {
        Text = "https://terms.example/terms/", IsReadOnly = true, FontSize = 14,
        BorderThickness = new Thickness(0), Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 0, 0, 12)
    };
    readonly TextBlock _body;
    readonly TextBlock _versionText;
    readonly TextBlock _noticeText;
    /// <summary>
    /// Assigned in BuildTree from the frame built by Ui.DialogFrame, so Render must not run before
    /// BuildTree.
    /// </summary>
    TextBlock _heading = null!;

    Mode _mode;
    bool _revised;
    string? _version;
    bool _busy;
    bool _closed;

    public TermsWindow(TermsGate gate, TermsCheck? initial = null)
    {
        _gate = gate;
        _body = Ui.Text("", size: 15, color: Ui.Muted, margin: new Thickness(0, 0, 0, 12));
        _versionText = Ui.Text("", size: 13, color: Ui.Muted, margin: new Thickness(0, 6, 0, 8));
        _noticeText = Ui.Text("", size: 14, color: Ui.Muted, margin: new Thickness(0, 0, 0, 8));

        InitializeComponent();
        // Must come before every Render call, because Render writes to _heading.
        BuildTree();

        _web.Click += (_, _) => OpenWeb();
        _agree.Click += (_, _) => OnAgreeAsync();
        _retry.Click += (_, _) => CheckAsync();
        // Setting _closed makes pending CheckAsync or OnAgreeAsync continuations return without
        // touching DialogResult or the controls.
        Closed += (_, _) => { _closed = true; _cts.Cancel(); _cts.Dispose(); };

        // A caller that already knows the terms must be viewed or agreed to skips the network
        // check. Any other initial value, including null, starts on the Checking screen and checks
        // once the window has loaded.
        if (initial is { Need: TermsNeed.MustView or TermsNeed.MustAgree })
        {
            Show(initial.Need == TermsNeed.MustAgree, initial.Version);
            Loaded += (_, _) => _web.Focus();
        }
        else
        {
            Render(Mode.Checking, notice: "確認しています…");
            Loaded += (_, _) => CheckAsync();
        }
    }

    static Button Link(string text) => new Button
    {
        Content = text,
        Style = (Style)Application.Current.FindResource("LinkButton"),
        FontSize = 15,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 0, 0, 2)
    };

    /// <summary>
    /// revised と version を呼び出し元の判定結果からそのまま渡す（固定文言を再生成しない）。
    /// </summary>
    void Show(bool revised, string? version)
    {
        // A null or empty version cannot be agreed to, so it is shown as the offline screen with
        // the current _offlineMessage.
        if (string.IsNullOrEmpty(version)) { Render(Mode.Offline); return; }
        Render(Mode.Ready, revised, version);
    }

    void BuildTree()
    {
        Root.Children.Add(_body);
        Root.Children.Add(_web);
        Root.Children.Add(_versionText);
        Root.Children.Add(_fail);
        Root.Children.Add(_url);
        Root.Children.Add(_noticeText);
        Root.Children.Add(Ui.ButtonRow(_decline, _retry, _agree)); // 引数の左から順

        // Root is detached from the window first, because a WPF element can have only one parent
        // and it is about to be placed inside the frame.
        Content = null; // Xaml の Root を子要素の置き場に使うので、木の組み立てに移す
        var grid = Ui.DialogFrame(Title, Root);
        // Relies on the frame's first child being a Border around the heading TextBlock; any other
        // layout makes this cast throw.
        _heading = (TextBlock)((Border)grid.Children[0]).Child;
        Content = grid;
    }

    static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    void Render(Mode mode, bool revised = false, string? version = null, string? notice = null)
    {
        _mode = mode;
        _revised = revised;
        // Every call overwrites these three values, so a caller that wants to keep the current
        // revised flag and version must pass them back in, as OnAgreeAsync does.
        _version = version;

        Title = revised ? "利用規約が変更されました" : "利用規約への同意";
        _heading.Text = Title;

        bool offline = mode == Mode.Offline;
        _body.Text = Ui.Ja(offline ? _offlineMessage :
            revised ? "利用規約が変更されました。変更後の利用規約をご確認ください。同意いただくと、ご利用を開始できます。" :
                      "Wi-Fi・ルーター＆ネットワーク セキュリティチェッカーをご利用いただく前に、利用規約をご確認ください。同意いただくと、ご利用を開始できます。");

        _web.Visibility = Vis(!offline);

        _versionText.Text = version == null ? "" : "規約バージョン：" + version;
        _versionText.Visibility = Vis(!offline && version != null);

        // The browser-failure text and address are hidden only when going offline; other modes
        // leave them as OpenWeb last set them.
        if (offline) { _fail.Visibility = Visibility.Collapsed; _url.Visibility = Visibility.Collapsed; }

        _noticeText.Text = Ui.Ja(notice ?? "");
        _noticeText.Visibility = Vis(notice != null);

        _retry.Visibility = Vis(offline);
        _agree.Visibility = Vis(!offline);
        _decline.Content = offline ? "終了" : "同意しない";
        UpdateEnabled();
    }

    void UpdateEnabled()
    {
        _agree.IsEnabled = _mode == Mode.Ready && !_busy; // 多重送信防止
        // Retry stays enabled in Ready mode too, although it is visible only when offline.
        _retry.IsEnabled = !_busy;
    }

    void SetBusy(bool busy) { _busy = busy; UpdateEnabled(); }

    async Task CheckAsync()
    {
        Render(Mode.Checking, notice: "確認しています…");
        SetBusy(true);
        TermsCheck check;
        try { check = await _gate.CheckAsync(_cts.Token); }
        catch { check = new TermsCheck(TermsNeed.Offline, null); } // 想定外の例外でも画面を残さない
        // After close the token source has been disposed and the window has closed, so nothing
        // further is touched.
        if (_closed) return;
        SetBusy(false);

        switch (check.Need)
        {
            case TermsNeed.Ok:
                // Already agreed: closing with true lets the caller go ahead without showing the
                // terms.
                DialogResult = true;
                break;
            case TermsNeed.MustView:
                Show(false, check.Version);
                _web.Focus();
                break;
            case TermsNeed.MustAgree:
                Show(true, check.Version);
                _web.Focus();
                break;
            default:
                _offlineMessage = check.Need == TermsNeed.ServerBusy ? ServerBusyMessage : OfflineMessage;
                Render(Mode.Offline);
                _retry.Focus();
                break;
        }
    }

    async Task OnAgreeAsync()
    {
        // Ignores a second click that arrives before IsEnabled updates, and refuses to agree
        // without a known version.
        if (_busy || _mode != Mode.Ready || _version == null) return;
        SetBusy(true);
        TermsConsentResult result;
        try { result = await _gate.AgreeAsync(_version, DateTimeOffset.UtcNow, _cts.Token); }
        catch { result = new TermsConsentResult(TermsConsentStatus.Offline, null, null); } // 想定外の例外でも押せる状態に戻す
        if (_closed) return;

        switch (result.Status)
        {
            case TermsConsentStatus.Ok:
                DialogResult = true;
                return;
            // A review request with a null or empty version falls through to the default generic
            // failure message.
            case TermsConsentStatus.NeedReview when result.Version is { Length: > 0 }:
                Show(true, result.Version);
                _web.Focus();
                break;
            case TermsConsentStatus.Offline:
                // A send failure keeps the Ready screen with its current version and revised flag
                // and adds a notice, rather than switching to the offline screen, so the user can
                // press agree again.
                Render(Mode.Ready, _revised, _version, notice: OfflineMessage);
                break;
            case TermsConsentStatus.RateLimited:
                Render(Mode.Ready, _revised, _version, notice: "同意の送信回数が上限に達しました。1時間以上経過してから、再度実行してください。");
                break;
            case TermsConsentStatus.NoDeviceId:
                Render(Mode.Ready, _revised, _version, notice: "この PC の識別情報を読み取れないため、同意を記録できませんでした。");
                break;
            default:
                Render(Mode.Ready, _revised, _version, notice: "同意を記録できませんでした。再度実行してください。");
                break;
        }
        // Not reached on Ok, since the window is closing; every other branch re-enables the
        // buttons here.
        SetBusy(false);
    }

    void OpenWeb()
    {
        // On failure the address box is shown so the user can copy the address by hand; a later
        // success hides it again.
        if (TermsOpener.OpenWeb())
        {
            _fail.Visibility = Visibility.Collapsed;
            _url.Visibility = Visibility.Collapsed;
        }
        else
        {
            _fail.Visibility = Visibility.Visible;
            _url.Visibility = Visibility.Visible;
        }
    }

    enum Mode { Checking, Ready, Offline }
}
