/*
 * Builds the diagnosis result screen in code from the view model's report view, appending each
 * element to Root in a fixed order: five count tiles, a firmware notice card, collapsible check
 * cards grouped by signal, then either a device inventory card or, in advanced mode, a plain
 * device list, and finally an optional reminder panel. The firmware card is added whenever a view
 * exists. The advanced flag only adds raw data lines and the fallback device list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nwsc.App.ViewModels;
using Nwsc.Core.Report;

namespace Nwsc.App.Views;

public partial class ResultPage
{
    public ResultPage(MainViewModel vm)
    {
        InitializeComponent();
        var view = vm.View;
        // With no view, only the message is shown and the constructor returns early, so the
        // reminder panel is skipped too.
        if (view is null) { Root.Children.Add(Ui.Text("結果がありません。")); return; }
        // A plain case-sensitive comparison, so only the exact value "advanced" turns on the extra
        // detail.
        var adv = vm.SelectedSet == "advanced";

        Root.Children.Add(Ui.Text("診断結果", 22, true, Ui.Dark));
        // Five equal-width columns, one per signal tile added below.
        var tiles = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5, Margin = new(0, 0, 0, 12) };
        var line = Ui.Hex("#D5E2DA");
        var ink = Ui.Hex("#13221A");
        // Local helper that closes over tiles, line and ink. Each tile is a 6-pixel coloured bar
        // in column 0 beside the label and count in column 1. The last flag drops the right margin
        // so the row ends flush.
        void Tile(Signal s, int n, bool last = false)
        {
            var num = new TextBlock { Foreground = ink, Inlines =
            {
                new System.Windows.Documents.Run(n.ToString()) { FontSize = 30, FontWeight = FontWeights.Bold },
                new System.Windows.Documents.Run(" 件") { FontSize = 15 },
            } };
            var inner = new StackPanel { Margin = new(14, 10, 14, 10) };
            inner.Children.Add(Ui.Text(Ui.SignalLabel(s), 15, true, Ui.SignalBrush(s), new(0, 0, 0, 2)));
            inner.Children.Add(num);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new() { Width = new(6) });
            grid.ColumnDefinitions.Add(new());
            // Only the left corners are rounded so the bar follows the card's rounded left edge
            // inside its 1-pixel border.
            var bar = new Border { Background = Ui.SignalBrush(s), CornerRadius = new(11, 0, 0, 11) };
            Grid.SetColumn(inner, 1);
            grid.Children.Add(bar);
            grid.Children.Add(inner);
            tiles.Children.Add(new Border { Background = Brushes.White, BorderBrush = line, BorderThickness = new(1), CornerRadius = new(12), Margin = new(0, 0, last ? 0 : 8, 0), Child = grid });
        }
        // Tile order puts Safe before Unknown, while the sections below list Unknown before Safe.
        Tile(Signal.Danger, view.Summary.Danger);
        Tile(Signal.Caution, view.Summary.Caution);
        Tile(Signal.Info, view.Summary.Info);
        Tile(Signal.Safe, view.Summary.Safe);
        Tile(Signal.Unknown, view.Summary.Unknown, last: true);
        Root.Children.Add(tiles);
        Root.Children.Add(FirmwareCard(view.Firmware));

        // Sections follow this fixed order. A check whose Signal is none of these five is not
        // shown in any section.
        foreach (var sig in new[] { Signal.Danger, Signal.Caution, Signal.Info, Signal.Unknown, Signal.Safe })
        {
            // Where keeps the original order of view.Checks within each group.
            var rows = view.Checks.Where(c => c.Signal == sig).ToList();
            // Groups with no checks get no heading.
            if (rows.Count == 0) continue;
            var heading = new Border
            {
                BorderBrush = Ui.SignalBrush(sig),
                BorderThickness = new(0, 0, 0, 2),
                Margin = new(0, 16, 0, 8),
                Padding = new(0, 0, 0, 4),
                Child = Ui.Text($"{Ui.SignalLabel(sig)}（{rows.Count} 件）", 18, true, Ui.SignalBrush(sig), new(0))
            };
            Root.Children.Add(heading);

            foreach (var c in rows)
            {
                var header = new StackPanel { Orientation = Orientation.Horizontal };
                var badge = Ui.Badge(c.Signal);
                badge.Margin = new(0, 0, 10, 0);
                badge.VerticalAlignment = VerticalAlignment.Center;
                header.Children.Add(badge);
                header.Children.Add(new TextBlock
                {
                    Text = c.Title,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Foreground = Ui.Dark,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 640,
                    VerticalAlignment = VerticalAlignment.Center,
                });

                var body = new StackPanel { Margin = new(12, 6, 0, 6) };
                // Each body line appears only when it has text. UnknownReason is tested only for
                // null, so an empty reason still shows its label.
                if (!string.IsNullOrWhiteSpace(c.Plain))
                    body.Children.Add(Ui.Text(c.Plain, 16, false, ink));
                if (!string.IsNullOrWhiteSpace(c.Summary))
                    body.Children.Add(Ui.Text("結果: " + c.Summary, 15, false, ink));
                if (c.UnknownReason is not null)
                    body.Children.Add(Ui.Text("判定できなかった理由: " + c.UnknownReason, 15, false, Ui.Muted));
                if (!string.IsNullOrWhiteSpace(c.Detail))
                    body.Children.Add(Ui.Text(c.Detail, 14, false, Ui.Muted));
                // Raw pairs appear only in advanced mode with a non-empty Raw, joined in
                // enumeration order. For example, entries a=1 and b=2 render as "詳細データ: a=1, b=2".
                if (adv && c.Raw is { Count: > 0 })
                    body.Children.Add(Ui.Text("詳細データ: " + string.Join(", ", c.Raw.Select(kv => kv.Key + "=" + kv.Value)), 13, false, Ui.Muted));
                // Danger and Caution cards start expanded, and all other signals start collapsed.
                var card = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = line,
                    BorderThickness = new(1),
                    CornerRadius = new(12),
                    Padding = new(14, 10, 14, 10),
                    Margin = new(0, 0, 0, 8),
                    Child = new Expander
                    {
                        Header = header,
                        Content = body,
                        IsExpanded = c.Signal is Signal.Danger or Signal.Caution,
                    },
                };
                Root.Children.Add(card);
            }
        }

        // The inventory takes precedence. Without it, the device list appears only in advanced
        // mode, so the basic mode then shows neither.
        if (view.ShowsInventory)
        {
            Root.Children.Add(InventoryCard(view.Inventory, ink));
        }
        else if (adv)
        {
            var devRows = new List<UIElement>();
            if (view.Devices.Count == 0)
                devRows.Add(Ui.Text("機器は検出されませんでした。", 15, false, ink));
            // A missing Mac or Vendor prints "-", a missing Model prints nothing, and ports are
            // comma-joined. For example, ports 80 and 443 give "80,443", and no ports give "-".
            foreach (var d in view.Devices)
                devRows.Add(Ui.Text($"{d.Ip}  {d.Mac ?? "-"}  {d.Vendor ?? "-"} {d.Model ?? ""}  {d.Kind}  ポート: {(d.OpenPorts.Count == 0 ? "-" : string.Join(",", d.OpenPorts))}", 13, false, Ui.Muted, new(0, 0, 0, 2)));
            var dev = Ui.Card("検出した機器", true, devRows.ToArray());
            dev.Margin = new(0, 16, 0, 0);
            Root.Children.Add(dev);
        }

        // Added last, and only when a reminder is set.
        if (vm.Reminder is { } reminder)
            Root.Children.Add(new ReminderPanel(reminder));
    }

    /// <summary>
    /// Renders one block per device row inside a titled card. A single message replaces the rows
    /// when the list is empty.
    /// </summary>
    static Border InventoryCard(IReadOnlyList<DeviceRow> rows, Brush ink)
    {
        var children = new List<UIElement>();
        if (rows.Count == 0)
            children.Add(Ui.Text("機器は検出されませんでした。", 15, false, ink));
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var header = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, Foreground = Ui.Dark };
            // The worst signal's label is prefixed only when the row has one.
            if (r.Worst is { } worst)
                header.Inlines.Add(new System.Windows.Documents.Run(Ui.SignalLabel(worst) + "　") { FontWeight = FontWeights.Bold, Foreground = Ui.SignalBrush(worst) });
            // When the name is itself the category, only the name is shown. Otherwise a muted
            // category precedes the bold name.
            if (r.NameIsCategory)
                header.Inlines.Add(new System.Windows.Documents.Run(r.Name) { FontWeight = FontWeights.Bold });
            else
            {
                header.Inlines.Add(new System.Windows.Documents.Run(r.CategoryName + "　") { Foreground = Ui.Muted });
                header.Inlines.Add(new System.Windows.Documents.Run(r.Name) { FontWeight = FontWeights.Bold });
            }

            // Every row except the first gets 8 pixels of top spacing.
            var block = new StackPanel { Margin = new(0, i == 0 ? 0 : 8, 0, 0) };
            block.Children.Add(header);
            if (r.Address.Length > 0)
                block.Children.Add(Ui.Text(r.Address, 13, false, Ui.Muted, new(0, 2, 0, 0)));
            if (r.Note is { } note)
                block.Children.Add(Ui.Text(note, 13, false, Ui.Muted, new(0, 2, 0, 0)));
            // ShowsNoProblem replaces the findings with one no-problem line. Otherwise each
            // finding gets its own line, and an empty Findings list adds none.
            var problems = r.ShowsNoProblem ? ["問題は検出されませんでした。"] : r.Findings;
            foreach (var problem in problems)
                block.Children.Add(Ui.Text(problem, 14, false, ink, new(12, 2, 0, 0)));
            // A thin divider separates rows, with none after the last.
            if (i < rows.Count - 1)
                block.Children.Add(new Border { Height = 1, Background = Ui.Hex("#E3ECE6"), Margin = new(0, 8, 0, 0) });
            children.Add(block);
        }
        // The title is derived from the row count via InventoryRows.CardTitle.
        var card = Ui.Card(InventoryRows.CardTitle(rows.Count), true, children.ToArray());
        card.Margin = new(0, 16, 0, 0);
        return card;
    }

    /// <summary>
    /// Builds an amber card with a fixed heading and lead text, then a section per target, then
    /// fallback guidance when the model was not identified. It uses the same bar-and-content grid
    /// layout as the tiles.
    /// </summary>
    static Border FirmwareCard(FirmwareNotice fw)
    {
        var amber = Ui.Hex("#4A3A10");
        var body = new StackPanel();
        body.Children.Add(Ui.Text("ルーター・Wi-Fi のファームウェアを最新にしてください", 17, true, Ui.Hex("#6B4E00"), new(0, 0, 0, 6)));
        body.Children.Add(Ui.Text(string.Join("\n", FirmwareNotice.Lead), 14, false, amber, new(0, 0, 0, 4)));
        foreach (var target in fw.Targets)
        {
            body.Children.Add(Ui.Text(FirmwareNotice.Model(target), 15, true, amber, new(0, 8, 0, 2)));
            // The link line is skipped for targets without guides.
            if (target.Links.Count > 0)
                body.Children.Add(Links("メーカー更新案内：", target.Links));
            // The gateway note is added at most once per target, however many of its guides are
            // flagged Gateway.
            if (target.Links.Any(g => g.Gateway))
                body.Children.Add(Ui.Text("ホームゲートウェイは、ご契約の地域（NTT 東日本・NTT 西日本）のページをご覧ください。", 14, false, amber, new(0)));
            body.Children.Add(Ui.Text(FirmwareNotice.Search(target), 13, false, Ui.Muted, new(0, 2, 0, 0)));
        }
        // This runs independently of the target loop, so fallback guidance can follow any targets
        // already listed.
        if (!fw.Identified)
        {
            body.Children.Add(Ui.Text("機種を読み取れませんでした。", 15, true, amber, new(0, 8, 0, 2)));
            body.Children.Add(Ui.Text("ルーター本体のラベルでメーカー名と機種名を確認し、下のページを開くか、「メーカー名 機種名 ファームウェア」で検索してください。", 14, false, amber, new(0)));
            if (fw.AllGuides.Count > 0)
                body.Children.Add(Links("主なメーカー更新案内：", fw.AllGuides));
        }
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(6) });
        grid.ColumnDefinitions.Add(new());
        var bar = new Border { Background = Ui.Hex("#E0A800"), CornerRadius = new(11, 0, 0, 11) };
        var inner = new Border { Padding = new(16, 12, 16, 12), Child = body };
        Grid.SetColumn(inner, 1);
        grid.Children.Add(bar);
        grid.Children.Add(inner);
        return new Border
        {
            Background = Ui.Hex("#FFF8E1"),
            BorderBrush = Ui.Hex("#F2D27A"),
            BorderThickness = new(1),
            CornerRadius = new(12),
            Margin = new(0, 0, 0, 12),
            Child = grid,
        };
    }

    /// <summary>
    /// Writes the label, then one hyperlink per guide separated by full-width bars. For example,
    /// three guides A, B and C give "label A｜B｜C". An empty sequence leaves just the label.
    /// </summary>
    static TextBlock Links(string label, IEnumerable<Nwsc.Core.Catalog.FirmwareGuide> guides)
    {
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = Ui.Hex("#4A3A10"),
            Margin = new(0, 4, 0, 0),
        };
        block.Inlines.Add(label);
        var first = true;
        foreach (var guide in guides)
        {
            // The first flag keeps a separator from appearing before the first link.
            if (!first) block.Inlines.Add("｜");
            first = false;
            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(guide.Name))
            {
                ToolTip = guide.Url,
            };
            // Each handler captures its own loop's guide, because a foreach variable is fresh per
            // iteration. The URL goes to LicenseWindow.OpenUrl together with a title built from
            // the guide name.
            link.Click += (_, _) => LicenseWindow.OpenUrl(guide.Url, guide.Name + "のページ");
            block.Inlines.Add(link);
        }
        return block;
    }
}
