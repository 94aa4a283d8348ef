using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Nwsc.App.ViewModels;
using Nwsc.Core.Report;

namespace Nwsc.App.Views;

/// <summary>「対処方法」ページ（Guide ステップ）。</summary>
public partial class GuidePage : UserControl {
    public GuidePage(MainViewModel vm) {
        InitializeComponent();

        Root.Children.Add(Ui.Text("対処方法", 22, bold: true));
        Root.Children.Add(Ui.Text(
            "以下は手順案内です。設定変更はご自身で行ってください（このソフトウェアは自動で修復しません）。",
            15, color: Ui.Muted));

        // 判定不明の項目は最後に並べる（それ以外は結果の順のまま）
        var actionable = (vm.View?.Checks ?? Enumerable.Empty<CheckView>())
            .Where(c => c.Signal is Signal.Caution or Signal.Danger or Signal.Unknown)
            .OrderBy(c => c.Signal == Signal.Unknown ? 1 : 0)
            .ToList();

        if (actionable.Count == 0) {
            Root.Children.Add(Ui.Card(null, true, new UIElement[] {
                Ui.Text("対処項目はありません。", 16, margin: new Thickness(0)),
            }));
            return;
        }

        foreach (var c in actionable) {
            var lines = new List<UIElement>
            {
                Ui.Text(c.Title, 16, bold: true, color: Ui.Dark, margin: new Thickness(0, 6, 0, 6)),
            };
            if (!string.IsNullOrWhiteSpace(c.Summary))
                lines.Add(Ui.Text($"対象: {c.Summary}", 15, margin: new Thickness(0, 0, 0, 6)));

            if (c.Actions.Count == 0)
                lines.Add(Ui.Text("この項目の対処方法は登録されていません。", 15, color: Ui.Muted));

            var i = 1;
            foreach (var a in c.Actions) {
                lines.Add(Ui.Text(
                    $"{i++}. {(a.Vendor == "generic" ? "" : $"({Nwsc.Core.Catalog.VendorNames.Display(a.Vendor)}) ")}{a.Text}",
                    15,
                    margin: new Thickness(12, 0, 0, 4)));
            }

            // The badge is placed first, ahead of the title.
            lines.Insert(0, Ui.Badge(c.Signal));
            // Only Danger cards are marked urgent, while the empty-result card above is
            // always urgent.
            Root.Children.Add(Ui.Card(null, c.Signal == Signal.Danger, lines.ToArray()));
        }
    }
}
