/*
 * Builds the welcome screen in code: an introduction card, a definition-file card with the current
 * edition, an update button, a status line and a slot for a success box, plus an optional reminder
 * and a fixed notice. When a license is present, the definition-file card sits beside a
 * LicensePanel. Clicking the button fetches the catalog through the license, applies it if it was
 * saved, and shows either a diff summary or a message from MessageFor. The page's _busy flag and
 * the view model's CatalogCheckBusy are set during a check and cleared in finally. OnChanged reads
 * both flags to keep the button and status in step with changes to the view model.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Nwsc.App.ViewModels;
using Nwsc.Core.Catalog;
using Nwsc.Core.License;
using Nwsc.Core.Update;

namespace Nwsc.App.Views;

public partial class WelcomePage : UserControl
{
    private readonly MainViewModel _vm;
    private readonly TextBlock _status = Ui.Text("", 14, false, Ui.Muted, new Thickness(0, 0, 0, 8));
    private readonly ContentPresenter _updated = new();
    private readonly TextBlock _ver;
    private readonly Button _btn = Ui.Secondary("定義ファイル更新を確認");
    /// <summary>
    /// The license kind seen when the status was last set. OnChanged hides the status only once the
    /// kind differs from this value.
    /// </summary>
    private LicenseKind _lastKind;
    /// <summary>
    /// Blocks repeat clicks on this page while the fetch is awaited. CatalogCheckBusy is the shared
    /// counterpart on the view model.
    /// </summary>
    private bool _busy;

    public WelcomePage(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();

        Root.Children.Add(Ui.Card(null, accent: true,
            Ui.Text("このツールは、接続中のネットワークを診断します", 19, true, Ui.Dark,
                new Thickness(0, 0, 0, 8)),
            Ui.Text("お使いのネットワーク上の機器を調べ、設定の危険や注意点を分かりやすくお知らせします。"
                + "自動で設定を変更することはありません。", 15, false, Ui.Muted, new Thickness(0))));

        _ver = Ui.Text("", 14, false, Ui.Muted, new Thickness(0, 0, 0, 10));
        ShowVersion();
        _btn.HorizontalAlignment = HorizontalAlignment.Left;
        _btn.Margin = new Thickness(0, 0, 0, 8);
        _btn.Click += OnCheckUpdate;
        _lastKind = _vm.LicenseState.Kind;
        // Subscribing on Loaded and unsubscribing on Unloaded means the view model's event does
        // not keep a detached page alive or keep updating it.
        Loaded += (_, _) => _vm.Changed += OnChanged;
        Unloaded += (_, _) => _vm.Changed -= OnChanged;
        _status.Visibility = Visibility.Collapsed;
        if (_vm.License == null)
        {
            // 見本の画面では通信ボタンを隠す
            _btn.Visibility = Visibility.Collapsed;
            _status.Text = Ui.Ja("見本の画面では定義ファイル更新を確認できません。");
            _status.Visibility = Visibility.Visible;
        }
        else if (_vm.CatalogCheckBusy)
        {
            _btn.IsEnabled = false;
            // This literal is not passed through Ja, because OnChanged compares the status text
            // against it exactly.
            _status.Text = "確認中...";
            _status.Visibility = Visibility.Visible;
        }

        var catalogCard = Ui.Card("定義ファイル", false, _ver, _btn, _status, _updated);
        catalogCard.Margin = new Thickness(0);

        if (_vm.License != null)
        {
            var cols = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14),
            };
            cols.ColumnDefinitions.Add(new ColumnDefinition());
            // A fixed 18-unit gutter sits between two equal columns. The license panel stays in
            // column 0.
            cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            cols.ColumnDefinitions.Add(new ColumnDefinition());
            var panel = new LicensePanel(_vm, gateOnly: false);
            cols.Children.Add(panel);
            Grid.SetColumn(catalogCard, 2);
            cols.Children.Add(catalogCard);
            Root.Children.Add(cols);
        }
        else
        {
            var cols = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14),
            };
            cols.ColumnDefinitions.Add(new ColumnDefinition());
            cols.Children.Add(catalogCard);
            Root.Children.Add(cols);
        }

        if (_vm.Reminder is { } reminder)
            Root.Children.Add(new ReminderPanel(reminder) { Margin = new Thickness(0, -16, 0, 14) });
        Root.Children.Add(Ui.Notice("配布についての注意（未署名）",
            "このソフトウェアはコード署名されていないため、起動時にWindows SmartScreenやウイルス対策ソフトが警告を出すことがあります。"
            + "その場合は、警告画面の「詳細情報」を押し、表示される「実行」を選んでください。"
            + "ダウンロードしたファイルが正規のものかは、配布ページに記載のSHA256と照合して確認できます。"));
    }

    private void ShowVersion()
    {
        _ver.Text = Ui.Ja($"現在の定義ファイルのバージョンは {_vm.LocalEdition} です。更新確認はこのボタンを押したときだけ通信します。");
    }

    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        if (_vm.License == null) return; // 見本の画面では通信しない
        if (_busy) return;
        // _busy covers this page only, and CatalogCheckBusy covers a check that is already running
        // from anywhere.
        if (_vm.CatalogCheckBusy) return;
        _busy = true;
        _vm.CatalogCheckBusy = true;
        _btn.IsEnabled = false;
        _updated.Content = null; // 直前の更新成功表示を、次の確認の結果に変える
        _status.Visibility = Visibility.Visible;
        _status.Text = "確認中...";
        try
        {
            var before = _vm.Catalog;
            string msg;
            FetchResult result;
            try
            {
                result = await _vm.License.FetchCatalogAsync(_vm.LocalEdition, _vm.TrustKeys, "2.0.0",
                    CancellationToken.None);
            }
            catch (Exception)
            {
                // Any exception from the fetch becomes an Unreachable result, so it is handled by
                // the same message path as a reported failure.
                result = new FetchResult(FetchDecision.Unreachable, null, null, null, null, false);
            }
            try
            {
                // The success box appears only for a Saved decision where ApplyUpdate also returns
                // true. The return still runs the finally block.
                if (result.Decision == FetchDecision.Saved && _vm.ApplyUpdate(result))
                {
                    var diff = CatalogDiff.Of(before, _vm.Catalog);
                    _updated.Content = Ui.SuccessBox(diff.Headline(), diff.Lines());
                    _status.Visibility = Visibility.Collapsed;
                    ShowVersion();
                    _lastKind = _vm.LicenseState.Kind;
                    return;
                }
                msg = _vm.LastUpdateNotV2 ? "定義ファイルは最新です。" : MessageFor(result);
            }
            catch (Exception)
            {
                // Anything thrown while applying, diffing or choosing the message is reported as a
                // save failure for the fetched edition.
                msg = LicenseMessages.CatalogSaveFailed(result.Edition);
            }
            _status.Text = Ui.Ja(msg);
            _status.Visibility = Visibility.Visible;
            // Recording the kind here stops the next OnChanged from hiding this message just
            // because the fetch changed the license kind.
            _lastKind = _vm.LicenseState.Kind;
        }
        finally
        {
            // The flags are cleared before NotifyChanged so that listeners see the check as
            // finished.
            _busy = false;
            _vm.CatalogCheckBusy = false;
            _btn.IsEnabled = true;
            _vm.NotifyChanged();
            _vm.CheckUpdateAsync();
        }
    }

    private string NoKeyMessage(int ed) =>
        _vm.LicenseState.Kind == LicenseKind.Trial
            ? LicenseMessages.CatalogTrial(ed)
            : LicenseMessages.CatalogTrialEnded(ed);

    /// <summary>
    /// Saved only reaches here when ApplyUpdate returned false. The Version InvalidManifest arm
    /// must stay before the combined arm, or it is never chosen.
    /// </summary>
    private string MessageFor(FetchResult r)
    {
        // The arms are tested in order. Saved reports the fetched edition, and the other arms use
        // the local edition. For InvalidKey, an Unregistered license gets the re-entry prompt and
        // any other kind gets NoKeyMessage. Any decision not listed falls to the unverified
        // message.
        int e = _vm.LocalEdition;
        return r.Decision switch
        {
            FetchDecision.Saved => LicenseMessages.CatalogSaveFailed(r.Edition),
            FetchDecision.AlreadyLatest => "定義ファイルは最新です。",
            FetchDecision.NoTrustKeys => NoKeyMessage(e),
            FetchDecision.InvalidKey => _vm.LicenseState.Kind == LicenseKind.Unregistered
                ? "このPCは登録解除済です。続けて使うには、ライセンスコードを再度入力してください。"
                : NoKeyMessage(e),
            FetchDecision.InvalidManifest when _vm.LicenseState.Kind == LicenseKind.Version
                => LicenseMessages.CatalogPreviousVersion(e),
            FetchDecision.InvalidManifest or FetchDecision.NotAllowed => LicenseMessages.CatalogNotAllowed(e),
            FetchDecision.RateLimited => "確認回数が上限に達しました。1時間以上経過してから、再度実行してください。",
            FetchDecision.Unreachable => LicenseMessages.CatalogUnreachable(e),
            _ => LicenseMessages.CatalogUnverified(e),
        };
    }

    private void OnChanged()
    {
        if (Dispatcher.HasShutdownStarted) return; // ウィンドウが失われた後の予約は捨てる
        // BeginInvoke queues the work on the page's dispatcher thread, whichever thread raised
        // Changed.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_busy)
            {
                // Follows the shared busy flag, so a check started elsewhere disables this button.
                // Once that check ends, a progress text left by the constructor is hidden.
                _btn.IsEnabled = !_vm.CatalogCheckBusy;
                ShowVersion();
                if (!_vm.CatalogCheckBusy && _status.Text == "確認中...") _status.Visibility = Visibility.Collapsed;
            }
            if (_busy) return;
            var kind = _vm.LicenseState.Kind;
            // Only a change of license kind hides the status, so an earlier result stays visible
            // through unrelated changes.
            if (kind == _lastKind) return;
            _lastKind = kind;
            if (_vm.License != null) _status.Visibility = Visibility.Collapsed;
        });
    }
}
