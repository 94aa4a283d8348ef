/*
 * Lets the user pick which network adapter to scan and, optionally, which router vendors to try.
 * It gets the adapter list from the view model's scanner. If the list fails or is empty, it clears
 * the selection, shows the reason and builds nothing more. Otherwise it keeps or replaces the
 * selected adapter so that it is one in the current list. It then shows one radio button per
 * adapter next to a vendor checkbox panel, and both write back to the view model and raise change
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nwsc.App.ViewModels;
using Nwsc.Core.App;
using Nwsc.Core.Catalog;

namespace Nwsc.App.Views;

public partial class TargetPage : UserControl
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Shared detail text, rewritten by ShowDetail after each adapter change.
    /// </summary>
    private readonly TextBlock _detail = Ui.Text("", 16);

    public TargetPage(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        Root.Children.Add(Ui.Text("調べるネットワークを選びます", 22, true));
        Root.Children.Add(Ui.Text(
            "ご自宅など、ご自身が管理しているネットワークに接続した状態で実行してください。"
            + "会社・店舗・公共Wi-Fiなどの共用ネットワークでは、所有者以外の機器が含まれる場合があります。"
            + "許可のないネットワークは調べないでください。",
            15, false, Ui.Muted));

        IReadOnlyList<AdapterChoice> adapters;
        try
        {
            adapters = _vm.Scan.ListAdapters();
        }
        catch (Exception ex)
        {
            // 一覧取得の失敗は理由を表示する（推測で補わない）。
            _vm.SelectedAdapter = null;
            Root.Children.Add(Ui.Text("ネットワーク情報を取得できませんでした: " + ex.Message, 14, true, Brushes.Firebrick));
            // Returning here leaves out the adapter card and the vendor picker, so only the
            // heading, the notice and the error are shown.
            return;
        }
        if (adapters.Count == 0)
        {
            Root.Children.Add(Ui.Text("利用できるネットワークが検出されませんでした。LANやWi-Fiに接続してから、再度実行してください。", 14, true, Brushes.Firebrick));
            _vm.SelectedAdapter = null; // 無いネットワークを何かに推測して次へ進ませない
            return;
        }
        // ネットワーク切替後は、古い選択候補を現在値にコピーしない。現在の妥当な候補だけを採る。
        if (_vm.SelectedAdapter == null || !adapters.Contains(_vm.SelectedAdapter))
        {
            // Prefers the chosen adapter as it is listed now, then the first adapter with a gateway;
            // adapters is non-empty here, so adapters[0] exists.
            _vm.SelectedAdapter = adapters.FirstOrDefault(a => a.Name == _vm.SelectedAdapter?.Name)
                ?? adapters.FirstOrDefault(a => !string.IsNullOrEmpty(a.Gateway)) ?? adapters[0];
        }
        // Non-null here after the branch above; the name decides which radio button starts
        // checked.
        string current = _vm.SelectedAdapter.Name;
        var rows = new List<UIElement>();
        foreach (AdapterChoice a in adapters)
        {
            // Also attaches the handler after IsChecked is set, so the initial check does not run
            // it. Each handler captures its own adapter.
            rows.Add(new RadioButton
            {
                GroupName = "adapter",
                FontSize = 15,
                Content = new TextBlock
                {
                    Text = $"{a.Name}  {a.IpAddress}/{a.PrefixLength}"
                        + (string.IsNullOrEmpty(a.Gateway) ? "" : $"  (ゲートウェイ {a.Gateway})"),
                    TextWrapping = TextWrapping.Wrap,
                },
                IsChecked = a.Name == current,
                Margin = new Thickness(0, 2, 0, 2),
            }.Also(rb => rb.Checked += (_, _) => { _vm.SelectedAdapter = a; ShowDetail(); _vm.NotifyChanged(); }));
        }
        rows.Add(Ui.Text("現在のネットワーク", 16, true, null, new Thickness(0, 12, 0, 4)));
        rows.Add(_detail);
        Root.Children.Add(Ui.TwoColumns(
            Ui.Card("ネットワーク", true, rows.ToArray()),
            VendorPicker()));
        // Fills the detail for the initially selected adapter.
        ShowDetail();
        Loaded += (_, _) => _vm.NotifyChanged();
    }

    private Border VendorPicker()
    {
        var body = new List<UIElement>
        {
            Ui.Text("管理画面に実際にログインを試す「初期ID/パスワード検査」（検査範囲「上級者」）で使います。"
                    + "選ばなくても、機器から自動推定したメーカーは試します。", 14, false, Ui.Muted),
        };
        // Matching ignores case, so a stored "x" preselects the box for "X".
        var set = new HashSet<string>(_vm.SelectedDeviceVendors, StringComparer.OrdinalIgnoreCase);
        var boxes = new List<CheckBox>();
        foreach (string v in _vm.AvailableVendors)
        {
            var cb = new CheckBox
            {
                Content = VendorNames.Display(v),
                Tag = v,
                IsChecked = set.Contains(v),
                FontSize = 15,
                Margin = new Thickness(0, 2, 0, 2),
            };
            cb.Checked += OnBoxChanged;
            cb.Unchecked += OnBoxChanged;
            boxes.Add(cb);
        }
        body.Add(Ui.ColumnsDown(boxes, 16));
        body.Add(Ui.Text(
            "この検査で実際にログインを試せるのは Basic認証タイプ の管理画面だけです。"
            + "最近のフォーム型ログイン機種は対象外で、従来どおり「初期パスワードの確認」の案内のみ行います。",
            14, false, Ui.Muted, new Thickness(0, 12, 0, 4)));
        body.Add(Ui.Text(
            "別サブネット（二重ルーターの内側など）の機器は対象外です。必要な場合は各セグメントに接続して再度実行してください。",
            14, false, Ui.Muted, new Thickness(0)));
        return Ui.Card("ルーターメーカー（わかる場合は選択）", false, body.ToArray());

        // Rebuilds the list from every box each time and keeps only tags still in
        // AvailableVendors. Example: with boxes A,B,C, checking C and then A stores [A, C].
        void OnBoxChanged(object s, RoutedEventArgs e)
        {
            // チェックした順ではなく、一覧の並び順で持つ
            _vm.SelectedDeviceVendors = boxes
                .Where(c => c.IsChecked == true && c.Tag is string t && _vm.AvailableVendors.Contains(t))
                .Select(c => (string)c.Tag!).ToList();
            _vm.NotifyChanged();
        }
    }

    private void ShowDetail()
    {
        // Only a null gateway shows the placeholder text.
        _detail.Text = _vm.SelectedAdapter is { } a
            ? $"アダプタ名: {a.Name}\nIPアドレス: {a.IpAddress}\nサブネット: /{a.PrefixLength}\nゲートウェイ: {a.Gateway ?? "(なし)"}"
            : "";
    }
}

internal static class Ext
{
    /// <summary>
    /// Runs the action on the value and returns that same value, so a control can be created and
    /// wired in one expression.
    /// </summary>
    public static T Also<T>(this T v, Action<T> a) { a(v); return v; }
}
