/*
 * Builds the page for choosing the check scope ("standard" or "advanced"). It stacks a license
 * panel, a heading, a warning notice, one card per scope and a consent card. It first moves the
 * view model's selection to a set the license allows, and only then builds the controls from it.
 * Scope radio buttons and the consent box write back to the view model. The local functions Sync
 * and Refresh decide, from the current selection and license, whether the consent card and its
 * hint are shown. While the page is loaded, view-model change notifications re-run Sync through
 * the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Nwsc.App.ViewModels;

namespace Nwsc.App.Views;

public partial class SelectPage : UserControl
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Order matters: each card lists only the checks missing from the entry before it. The layout
    /// further down reads exactly two cards.
    /// </summary>
    private static readonly (string key, string label)[] Sets =
    {
        ("standard", "通常"),
        ("advanced", "上級者"),
    };
    private static readonly Brush Idle = new SolidColorBrush(Color.FromRgb(0xD5, 0xE2, 0xDA));
    private static readonly Brush Selected = new SolidColorBrush(Color.FromRgb(0x11, 0x7F, 0x4F));
    private static readonly Brush SelectedBg = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xEE));
    /// <summary>
    /// Any key other than "standard" falls through to the second text.
    /// </summary>
    private static string Blurb(string key) => key switch
    {
        "standard" => "まずはこれ。受動検査で基本を確認",
        _ => "通常に加えて能動検査（同意制）",
    };

    private static TextBlock OneParagraph(string s, double size, bool bold, Brush? fg, Thickness margin)
    {
        TextBlock tb = Ui.Text(s, size, bold, fg, margin);
        tb.Text = s;
        return tb;
    }

    public SelectPage(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        Root.Children.Add(Ui.Text("検査範囲を選択", 22, true));
        Root.Children.Add(OneParagraph(
            "「通常」と「上級者」のどちらかを選択します。上級者は通常の内容をすべて含みます。",
            15, false, Ui.Muted, new Thickness(0, 0, 0, 12)));
        // 「検査を始めると遮断が起きうる」ことを、選択画面の見出し/一覧/注釈より強い第一信号にする。
        Root.Children.Add(Ui.NoticeInline(
            "検査を開始する前に",
            "検査では、ネットワーク機器の状態を確認する通信を行います。"
            + "同じネットワークにある他の PC のセキュリティソフトが、それを攻撃と誤認し"
            + "「ポートスキャン」などの警告を出したり、この PC からの通信を一時的に遮断したり"
            + "することがあります。故障ではありません。他の PC を使っている方に、あらかじめ"
            + "お伝えください。遮断が続く場合は、お使いのセキュリティソフトの説明に沿って解除してください。"));

        // ライセンスで使えない範囲を選んでいる場合は既定に戻す
        if (!_vm.IsSetAllowed(_vm.SelectedSet))
        {
            // Falls back to the first set the entitlement allows, or to "standard" if that list is
            // empty. This runs before the cards are built, so each radio button's initial
            // IsChecked reflects the corrected value.
            _vm.SelectedSet = _vm.Entitlement.AllowedSets.FirstOrDefault() ?? "standard";
        }

        TextBlock checkText = new() { Text = "能動試行に同意する（機器に初期ID・パスワードでのログインや、パスワードなしで共有フォルダーを開けるかを実際に試します）", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold };
        // Starts checked only when the stored consent and the license both allow it, and is
        // disabled when the license forbids trials.
        var consent = new CheckBox { FontSize = 16, Style = (Style)Application.Current.FindResource("ConsentCheckBox"), HorizontalAlignment = HorizontalAlignment.Stretch, Content = checkText, IsChecked = _vm.ActiveConsent && _vm.Entitlement.ActiveTrialAllowed, IsEnabled = _vm.Entitlement.ActiveTrialAllowed, Margin = new Thickness(0, 0, 0, 0) };
        var consentHint = OneParagraph("能動検査には同意が必要です。同意すると「次へ」に進めます。", 14, true, Brushes.Firebrick, new Thickness(0, 6, 0, 0));
        // The hint appears only when all three hold: advanced is selected, effective consent is
        // false, and the license permits the trial.
        void Refresh()
        {
            // 能動試行への同意は、上級者でしか意味を持たないので上級者のときだけ出す（通常では操作対象にしない）。
            consentHint.Visibility = _vm.SelectedSet == "advanced"
                && !_vm.EffectiveConsent && _vm.Entitlement.ActiveTrialAllowed
                ? Visibility.Visible : Visibility.Collapsed;
        }
        // Stores the consent first, then updates the hint, then notifies listeners, so each step
        // reads the new value.
        consent.Checked += (_, _) => { _vm.ActiveConsent = true; Refresh(); _vm.NotifyChanged(); };
        consent.Unchecked += (_, _) => { _vm.ActiveConsent = false; Refresh(); _vm.NotifyChanged(); };

        TextBlock consentNote = OneParagraph(
            _vm.Entitlement.ActiveTrialAllowed
                ? "能動試行は上級者向けです。ご自身の管理する機器に対してのみ、同意のうえで実施してください。既定はオフです。"
                : "現在のライセンスでは能動試行は利用できません。",
            14, false, Ui.Muted, new Thickness(0, 4, 0, 0));
        var consentPanel = Ui.Card("能動試行への同意", false, consent, consentNote, consentHint);
        // The whole consent card is shown only for the advanced scope, and only when the license
        // state can start a scan.
        void Sync()
        {
            consentPanel.Visibility = _vm.SelectedSet == "advanced" && _vm.LicenseState.CanStartScan
                ? Visibility.Visible : Visibility.Collapsed;
        }
        // Sets the initial visibility before any events fire.
        Sync();
        Refresh();
        // 表示中だけ変更通知を購読する。
        void OnChanged()
        {
            // Queues Sync on the page's dispatcher rather than running it inline, and posts
            // nothing once dispatcher shutdown has begun.
            if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(Sync));
        }
        // Pairing subscribe-on-Loaded with unsubscribe-on-Unloaded stops the view model from
        // calling into the page after it leaves the tree.
        Loaded += (_, _) => _vm.Changed += OnChanged;
        Unloaded += (_, _) => _vm.Changed -= OnChanged;

        // 範囲カード
        var cardRefs = new List<(string key, Border card)>();
        // Holds the previous set's ids; it is empty for the first card, so that card lists all of
        // its own checks.
        var prev = new HashSet<string>();
        var prevLabel = "";
        foreach ((string key, string label) in Sets)
        {
            bool allowed = _vm.IsSetAllowed(key);
            IReadOnlyList<string> selfIds = _vm.CheckIdsFor(key);
            // Example: standard has A,B and advanced has A,B,C,D. The advanced card lists only
            // C,D, but its label still counts all 4.
            IReadOnlyList<string> delta =
                prev.Count > 0 ? selfIds.Where(id => !prev.Contains(id)).ToList() : selfIds;
            var body = new StackPanel();
            var rb = new RadioButton
            {
                GroupName = "set",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Content = $"{label}（{selfIds.Count} 項目）",
                IsChecked = key == _vm.SelectedSet,
                IsEnabled = allowed,
            };
            body.Children.Add(rb);
            body.Children.Add(new TextBlock
            {
                Text = Blurb(key), FontSize = 15, Foreground = Ui.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 2, 0, 6),
            });
            if (!allowed)
            {
                body.Children.Add(Ui.Text("現在のライセンスでは選べません", 14, true, Brushes.Firebrick, new Thickness(24, 0, 0, 8)));
            }
            if (prev.Count > 0)
            {
                body.Children.Add(Ui.Text(prevLabel + "の全項目に加えて：", 15, true, null, new Thickness(0, 0, 0, 4)));
            }
            // Each id is shown as its catalog title; an id with no matching check is shown as is.
            body.Children.Add(Ui.LinedList(
                delta.Select(id => _vm.Catalog.Checks.FirstOrDefault(c => c.Id == id)?.Title ?? id),
                14));
            if (key == "advanced")
            {
                body.Children.Add(Ui.Text(
                    "※ 同意のうえで行う能動検査を含みます。（初期ID・パスワードでのログイン試行など）",
                    14, false, Ui.Muted, new Thickness(0, 6, 0, 0)));
            }
            var card = new Border
            {
                Child = body,
                Padding = new Thickness(16, 12, 16, 12),
                BorderThickness = new Thickness(2),
                BorderBrush = Idle,
                CornerRadius = new CornerRadius(12),
                Cursor = allowed ? Cursors.Hand : Cursors.Arrow,
                Background = Brushes.White,
            };
            // A click anywhere on an allowed card checks its radio button, and the Checked handler
            // does the rest.
            card.MouseLeftButtonUp += (_, _) => { if (allowed) rb.IsChecked = true; };
            cardRefs.Add((key, card));
            // This runs after the loop has finished, so cardRefs holds every card by then and all
            // of them are recoloured.
            rb.Checked += (_, _) =>
            {
                _vm.SelectedSet = key;
                Sync();
                foreach ((string k, Border b) in cardRefs)
                {
                    b.BorderBrush = k == key ? Selected : Idle;
                    b.Background = k == key ? SelectedBg : Brushes.White;
                }
                Refresh();
                _vm.NotifyChanged();
            };
            // Updated after the card is built, so the next card compares against this set.
            prev = selfIds.ToHashSet();
            prevLabel = label;
        }
        // 現在値で着色
        foreach ((string k, Border b) in cardRefs)
        {
            // IsChecked was set in the initializer before Checked was attached, so no handler has
            // coloured the selected card yet.
            if (k == _vm.SelectedSet)
            {
                b.BorderBrush = Selected;
                b.Background = SelectedBg;
            }
        }

        // 状態の表示は選択より先（ライセンスを済ませるのが先のため）
        Root.Children.Insert(0, new LicensePanel(_vm, true));
        // Assumes Sets produced exactly two cards.
        Root.Children.Add(Ui.TwoColumns(cardRefs[0].card, cardRefs[1].card));
        Root.Children.Add(consentPanel);
        // 選択が変わると実行できる種類数も変わるので、表示は選択の変更に追従させる。
        Loaded += (_, _) => _vm.NotifyChanged();
    }
}
