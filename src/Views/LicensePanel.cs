/*
 * Builds the license card, shown either as a gate before a real scan or on the settings page, and
 * keeps each child's text and visibility in line with the view model's license state. The
 * constructor lays out the controls once and wires the buttons. Update then recomputes what to
 * show from LicenseState. It reruns on load, on each vm.Changed while loaded, and after a license
 * check. Registering through the inline form or through the license dialog notifies the view model
 * and starts an update check without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Nwsc.App.ViewModels;
using Nwsc.Core.License;

namespace Nwsc.App.Views;

/// <summary>
/// 詳細設定・ライセンス情報に置く「ライセンス」表示部品。
/// gateOnly=true は実診断前ゲートで、診断を始められる状態では隠れる。
/// </summary>
internal sealed class LicensePanel : Border
{
    private readonly MainViewModel _vm;
    private readonly bool _gateOnly;
    /// <summary>
    /// Inline registration form, created only on the settings page and only when the view model has
    /// a license manager, so it stays null in gate mode.
    /// </summary>
    private readonly RedeemForm? _form;

    private readonly StackPanel _body = new();
    private readonly TextBlock _msg = Ui.Text("", 15, true, null, new Thickness(0, 0, 0, 6));
    /// <summary>
    /// Holds the registered-state success box, which Update rebuilds or clears to null.
    /// </summary>
    private readonly ContentPresenter _registered = new();
    private readonly TextBlock _sub = Ui.Text("", 14, false, Ui.Muted, new Thickness(0, 0, 0, 6));
    private readonly TextBlock _ids = new()
    {
        FontSize = 14,
        Foreground = Ui.Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6),
    };
    private readonly WrapPanel _buttons = new();
    /// <summary>
    /// Result of the last license check; its text survives Update calls and is shown only outside
    /// gate mode.
    /// </summary>
    private readonly TextBlock _result = Ui.Text("", 14, false, Ui.Muted, new Thickness(0, 6, 0, 0));
    private readonly Button _enter = Btn("ライセンスコードを入力する");
    private readonly Button _check = Btn("ライセンス確認");
    private readonly Button _name = Btn("ご登録名の変更");
    private readonly Button _account = Ui.Secondary("マイページ（PC 登録解除・ライセンスコード再表示・領収書）");
    private static Button Btn(string text)
    {
        var b = Ui.Secondary(text);
        b.Margin = new Thickness(0, 0, 8, 4);
        return b;
    }
    private readonly Button _buy = MakeBuy();
    private readonly TextBlock _buyNote = Ui.Text(
        "ご購入後にメールまたはマイページに記載のライセンスコードを、下の欄に入力します。",
        13, false, Ui.Muted, new Thickness(0, 0, 0, 6));
    /// <summary>
    /// Two-column row for the check and rename buttons; Update decides whether the check button
    /// spans both columns.
    /// </summary>
    private readonly Grid _pair = new();

    private static Button MakeBuy()
    {
        var b = new Button
        {
            Content = "ライセンスを購入する",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 4),
        };
        // Keeps the default button style when there is no application or no BuyButton resource.
        if (Application.Current?.TryFindResource("BuyButton") is Style s)
            b.Style = s;
        return b;
    }

    public LicensePanel(MainViewModel vm, bool gateOnly)
    {
        _vm = vm;
        _gateOnly = gateOnly;
        // Both branches tone the message down the same way; the modes differ in card margin and in
        // whether an inline form is created.
        if (gateOnly)
        {
            Child = Ui.Card("ライセンス", false, _body);
            _msg.FontSize = 14;
            _msg.FontWeight = FontWeights.Normal;
            _msg.Foreground = Ui.Muted;
        }
        else
        {
            var card = Ui.Card("ライセンス", false, _body);
            card.Margin = new Thickness(0); // 詳細設定ページ側のマージンに任せる
            Child = card;
            // メッセージは本文より一段控えめに。
            _msg.FontSize = 14;
            _msg.FontWeight = FontWeights.Normal;
            _msg.Foreground = Ui.Muted;

            if (vm.License is not null)
            {
                _form = new RedeemForm(vm.License, true)
                {
                    Margin = new Thickness(0, 4, 0, 8),
                };
                // After a registration from the inline form, the view model is notified so that
                // listening panels refresh, and an update check starts without being awaited.
                _form.Registered += () =>
                {
                    _vm.NotifyChanged();
                    _ = _vm.CheckUpdateAsync();
                };
            }
        }

        _body.Children.Add(_msg);
        _body.Children.Add(_ids);
        // In gate mode the buy button joins the enter button on the wrap row, and the purchase
        // note is never added.
        if (gateOnly)
        {
            // ゲートでは購入ボタンを入力ボタンと同じ行に、左寄せで並べる。
            _buy.HorizontalAlignment = HorizontalAlignment.Left;
            _buy.Margin = new Thickness(0, 0, 8, 4);
            _buttons.Children.Add(_buy);
        }
        else
        {
            _body.Children.Add(_buy);
            _body.Children.Add(_buyNote);
        }
        _body.Children.Add(_registered);
        _body.Children.Add(_sub);
        if (_form is not null) _body.Children.Add(_form);
        _buttons.Children.Add(_enter);
        _body.Children.Add(_buttons);
        _pair.ColumnDefinitions.Add(new ColumnDefinition());
        _pair.ColumnDefinitions.Add(new ColumnDefinition());
        _check.HorizontalAlignment = HorizontalAlignment.Stretch;
        _name.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Check stays in the default column 0, so only the rename button needs an explicit column.
        Grid.SetColumn(_name, 1);
        _pair.Children.Add(_check);
        _pair.Children.Add(_name);
        _body.Children.Add(_pair);
        _account.HorizontalAlignment = HorizontalAlignment.Stretch;
        _account.Margin = new Thickness(0, 8, 0, 4);
        _body.Children.Add(_account);
        _body.Children.Add(_result);

        _enter.Click += (_, _) => OnEnter();
        _check.Click += OnCheck;
        _name.Click += (_, _) => OnNameChange();
        _account.Click += (_, _) => LicenseWindow.OpenAccount();
        _buy.Click += (_, _) => LicenseWindow.OpenBuy();
        // Runs once so that the panel has the right visibility before it is first loaded.
        Update();

        // The Changed subscription lasts only while the panel is loaded, and Unloaded removes it;
        // this Update catches up on any changes made while the panel was unloaded.
        Loaded += (_, _) =>
        {
            _vm.Changed += BeginUpdate;
            Update();
        };
        Unloaded += (_, _) => _vm.Changed -= BeginUpdate;
    }

    private void Update()
    {
        // With no license manager the panel is never shown, in either mode.
        if (_vm.License is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        var ls = _vm.LicenseState;
        if (_gateOnly && ls.CanStartScan)
        {
            // 実診断前ゲートは、診断を始められる状態では置かない。
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        string msg;
        // The gate uses a shorter expired message that leaves out the note about past results.
        if (_gateOnly && ls.Kind == LicenseKind.TrialExpired)
            msg = "お試し期間が終わりました。新しい診断にはライセンスコード入力が必要です。";
        else
        {
            msg = Ui.Ja(ls.Kind switch
            {
                LicenseKind.Trial => $"お試し期間中です（残り{ls.TrialDaysLeft ?? 0}日）。",
                LicenseKind.TrialExpired => "お試し期間が終わりました。新しい診断にはライセンスコード入力が必要です。過去の診断結果と対処方法は引き続き参照可能です。",
                LicenseKind.Registered => $"ご登録名：{ls.Licensee}",
                LicenseKind.OfflineExpired => string.IsNullOrWhiteSpace(ls.Reason)
                    ? "最後の確認から30日が過ぎました。インターネットにつないで、ライセンスを確認してください。"
                    : ls.Reason,
                LicenseKind.Unregistered => "このPCは登録解除済です。続けて使うには、ライセンスコードを再度入力してください。",
                // 旧バージョン用のライセンスコード。
                LicenseKind.Version => "このライセンスコードは旧バージョン用です。2.0 をお使いいただくには、2.0 のライセンスのご購入が必要です。",
                _ => "",
            });
        }
        _msg.Text = msg;

        string sub;
        // Registered with WarnSoon gives a days-left reminder, showing 0 when DaysUntilCheckDue is
        // null; a trial with an older key gives a purchase note; anything else blanks the line,
        // which then collapses.
        if (ls.Kind == LicenseKind.Registered && ls.WarnSoon)
            sub = $"インターネットに接続されていない状態が続いています。あと{ls.DaysUntilCheckDue ?? 0}日以内に一度インターネットに接続して起動してください。";
        else if (ls.Kind == LicenseKind.Trial && ls.HasPreviousVersionKey)
            sub = "お持ちのライセンスは旧バージョン用です。お試し期間終了後も 2.0 をお使いいただくには、2.0 のライセンスのご購入が必要です。";
        else sub = "";
        _sub.Text = Ui.Ja(sub);
        _sub.Visibility = sub.Length > 0 && !_gateOnly ? Visibility.Visible : Visibility.Collapsed;

        // 登録フォームは、まだ有効な登録がない状態でだけ出す。
        bool showForm = _form is not null &&
                        (ls.Kind is LicenseKind.Trial or LicenseKind.TrialExpired
                        or LicenseKind.Unregistered or LicenseKind.Version);
        if (_form is not null) _form.Visibility = showForm ? Visibility.Visible : Visibility.Collapsed;
        // The enter button stands in when no form is shown, for example OfflineExpired on the
        // settings page, or any unregistered state in gate mode, where _form is null.
        _enter.Visibility = ls.Kind != LicenseKind.Registered && !showForm ? Visibility.Visible : Visibility.Collapsed;

        // ご登録名・ライセンス番号は、30日未確認か旧版キーで起動した時、
        // またはお試し中に旧版キーを持っている時だけ出す。
        var subIds = new List<string>();
        // In gate mode this list stays empty, so the ids block is always collapsed there.
        if (!_gateOnly && ls.Kind is LicenseKind.OfflineExpired or LicenseKind.Version)
        {
            if (!string.IsNullOrEmpty(ls.Licensee)) subIds.Add("ご登録名：" + ls.Licensee);
            if (!string.IsNullOrEmpty(ls.Lic)) subIds.Add("ライセンス番号：" + ls.Lic);
        }
        else if (!_gateOnly && ls.Kind == LicenseKind.Trial && ls.HasPreviousVersionKey)
        {
            if (!string.IsNullOrEmpty(ls.PreviousVersionLicensee)) subIds.Add("ご登録名：" + ls.PreviousVersionLicensee);
            if (!string.IsNullOrEmpty(ls.PreviousVersionLic)) subIds.Add("ライセンス番号：" + ls.PreviousVersionLic);
        }
        _ids.Text = string.Join("\n", subIds);
        _ids.Visibility = subIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        bool canBuy = LicenseDisplay.ShowsBuy(ls);
        _buy.Visibility = canBuy ? Visibility.Visible : Visibility.Collapsed;
        _buyNote.Visibility = canBuy ? Visibility.Visible : Visibility.Collapsed;

        // 登録済み案内（SuccessBox 相当）
        bool showRegistered = !_gateOnly && ls.Kind == LicenseKind.Registered;
        // When registered on the settings page, the success box replaces the message, so _msg is
        // hidden; an empty message from an unmatched kind is hidden too.
        _msg.Visibility = showRegistered || _msg.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (showRegistered)
        {
            var items = new List<string> { "ご登録名：" + ls.Licensee };
            if (!string.IsNullOrEmpty(ls.Lic)) items.Add("ライセンス番号：" + ls.Lic);
            items.Add("同時に3台まで使えます。");
            _registered.Content = Ui.SuccessBox("✓ ライセンス登録済み", items);
        }
        else
        {
            _registered.Content = null;
        }

        // The account button appears for Unregistered even in the gate, and otherwise only on the
        // settings page when registered or offline-expired.
        _account.Visibility = ls.Kind == LicenseKind.Unregistered || showRegistered || (!_gateOnly && ls.Kind == LicenseKind.OfflineExpired)
            ? Visibility.Visible : Visibility.Collapsed;

        // ライセンス確認は、登録済みか30日未確認の時だけ出す。
        _check.Visibility = !_gateOnly && ls.Kind is LicenseKind.Registered or LicenseKind.OfflineExpired
            ? Visibility.Visible : Visibility.Collapsed;
        // Reading _checking here keeps the button disabled if a Changed event reruns Update while
        // a check is still in progress.
        _check.IsEnabled = !_checking;

        // ご登録名の変更は、登録済みで未使用かつ期限内の時だけ出す。
        bool showName = !_gateOnly && ls.Kind == LicenseKind.Registered && !ls.NameChangeUsed
                        && ls.NameChangeDeadline is { } dl && DateTimeOffset.Now <= dl;
        if (showName)
        {
            // Rounds partial days up, so a deadline 2.3 days away shows 3; Max clamps to 0 because
            // Now is read again after the showName test and may pass the deadline in between.
            var daysLeft = Math.Max(0, (int)Math.Ceiling((ls.NameChangeDeadline!.Value - DateTimeOffset.Now).TotalDays));
            _name.Content = $"ご登録名の変更（残り{daysLeft}日）";
        }
        _name.Visibility = showName ? Visibility.Visible : Visibility.Collapsed;

        // ペアは両方出るときだけ分ける。登録名変更が出ない時は確認ボタンを 2 列に広げる。
        Grid.SetColumnSpan(_check, showName ? 1 : 2);
        _check.Margin = showName ? new Thickness(0, 0, 4, 0) : new Thickness(0);
        _name.Margin = new Thickness(4, 0, 0, 0);

        _result.Visibility = !_gateOnly && _result.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnEnter()
    {
        if (_vm.License is null) return;
        var win = new LicenseWindow(_vm.License) { Owner = Window.GetWindow(this) };
        // Only a true result, which LicenseWindow sets after a successful registration, clears the
        // old check result and refreshes state.
        if (win.ShowDialog() == true)
        {
            _result.Text = "";
            _vm.NotifyChanged();
            _ = _vm.CheckUpdateAsync();
        }
    }

    private void OnNameChange()
    {
        if (_vm.License is null) return;
        var win = new NameChangeWindow(_vm.License) { Owner = Window.GetWindow(this) };
        // The dialog result is not used here.
        win.ShowDialog();
    }

    private bool _checking;

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        // The _checking flag blocks overlapping refreshes from repeated clicks while the awaited
        // call is running.
        if (_vm.License is null || _checking) return;
        _checking = true;
        _check.IsEnabled = false;
        _result.Text = "確認しています...";
        _result.Visibility = Visibility.Visible;
        try
        {
            // The unreachable-server message wins, then a non-blank server message, then a plain
            // confirmation; a thrown exception is reported the same way as an unreachable server.
            var result = await _vm.License.RefreshAsync(CancellationToken.None);
            _result.Text = Ui.Ja(!result.Reached
                ? "ライセンスサーバーに接続できませんでした。手元のライセンスのまま使用できます。"
                : !string.IsNullOrWhiteSpace(result.Message)
                    ? result.Message!
                    : "ライセンスを確認しました。");
        }
        catch (Exception)
        {
            _result.Text = Ui.Ja("ライセンスサーバーに接続できませんでした。手元のライセンスのまま使用できます。");
        }
        finally
        {
            // Cleared before Update so that Update re-enables the check button and re-evaluates
            // whether the result line is shown.
            _checking = false;
            Update();
            _ = _vm.CheckUpdateAsync();
        }
    }

    /// <summary>
    /// Update touches controls, so it is queued onto the panel's dispatcher rather than run on
    /// whatever thread raised Changed; nothing is queued once the dispatcher is shutting down.
    /// </summary>
    private void BeginUpdate()
    {
        if (!Dispatcher.HasShutdownStarted)
        {
            _ = Dispatcher.BeginInvoke((Action)Update);
        }
    }
}
