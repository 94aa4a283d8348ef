/*
 * Builds the WPF elements that the views share, in code rather than markup: text blocks, cards
 * with a coloured top strip, a dialog frame, layout grids, bordered lists, notice and success
 * boxes, and signal badges. The most-used brushes are parsed from hex strings and frozen once as
 * static fields. The notice, success and dialog builders parse new brushes on each call. Strings
 * given to Text or Ja go through JaText.BreakSentences, but LinedList, NoticeInline and the
 * DialogFrame title use their strings unchanged. Some helpers replace or adjust the Margin of the
 * elements passed to them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Nwsc.Core.Report;

namespace Nwsc.App.Views;

internal static class Ui
{
    public static readonly Brush Muted = Hex("#3A4A40");
    private static readonly Brush LineBrush = Hex("#D5E2DA");
    private static readonly Brush DarkBrush = Hex("#083524");
    private static readonly Brush GreenBrush = Hex("#0D5F40");
    private static readonly Brush AccentBrush = Hex("#117F4F");
    private static readonly Brush DangerBrush = Hex("#C62828");
    private static readonly Brush CautionBrush = Hex("#A35F00");
    /// <summary>
    /// SafeBrush is parsed from the same string as AccentBrush but is a separate instance.
    /// </summary>
    private static readonly Brush SafeBrush = Hex("#117F4F");
    private static readonly Brush UnknownBrush = Hex("#66726B");
    private static readonly Brush InfoBrush = Hex("#3949AB");

    public static Brush Dark => DarkBrush;

    public static string Ja(string s) =>
        Nwsc.Core.App.JaText.BreakSentences(s);

    /// <summary>
    /// Freezing makes the brush immutable, so one static instance can be shared by every element
    /// and read from any thread. Modifying a frozen brush throws.
    /// </summary>
    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// ColorConverter returns an object that is cast to Color. A string it cannot parse throws, and
    /// for the static fields that happens during type initialisation.
    /// </summary>
    internal static Brush Hex(string c) =>
        Freeze(new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)));

    /// <summary>
    /// The defaults give size 16, normal weight, wrapping, black text with an 8-unit bottom gap. A
    /// margin you pass replaces that whole default, not just its bottom.
    /// </summary>
    public static TextBlock Text(string s, double size = 16, bool bold = false, Brush? color = null,
        Thickness? margin = null)
    {
        return new TextBlock
        {
            Text = Nwsc.Core.App.JaText.BreakSentences(s),
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Foreground = color ?? Brushes.Black,
            Margin = margin ?? new Thickness(0, 0, 0, 8),
        };
    }

    /// <summary>
    /// Returns a white rounded border whose grid puts a 4-unit strip (row 0, auto height) above the
    /// padded content (row 1). A null title adds no heading, and children are appended after it in
    /// order. accent changes only the colour of the strip.
    /// </summary>
    public static Border Card(string? title, bool accent = false, params UIElement[] children)
    {
        var body = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        if (title != null)
            body.Children.Add(Text(title, 16, true, DarkBrush, new Thickness(0, 0, 0, 10)));
        foreach (var child in children)
            body.Children.Add(child);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());

        // The top radius of 11 is the outer radius of 12 less the 1-unit border, so the strip's
        // corners follow the inside of the rounded edge.
        var strip = new Border
        {
            Height = 4,
            Background = accent ? AccentBrush : GreenBrush,
            CornerRadius = new CornerRadius(11, 11, 0, 0),
        };
        Grid.SetRow(body, 1);
        grid.Children.Add(strip);
        grid.Children.Add(body);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = grid,
            Margin = new Thickness(0, 0, 0, 14),
        };
    }

    public static Grid DialogFrame(string title, UIElement body)
    {
        var header = new Border
        {
            Height = 56,
            Padding = new Thickness(24, 0, 24, 0),
            Child = new TextBlock
            {
                Text = title,
                Foreground = Brushes.White,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Application.Current is null outside a running application, TryFindResource gives null
        // for a missing key, and the as-cast gives null for a resource that is not a Brush. Each
        // of these cases falls back to DarkBrush.
        var headerBg = Application.Current?.TryFindResource("Brush.HeaderGradient") as Brush;
        header.Background = headerBg ?? DarkBrush;

        var page = Card(null, true, body);
        // Card adds a 14-unit bottom margin for stacking. It is cleared here because the card
        // fills the frame.
        page.Margin = new Thickness(0);
        var content = new Border
        {
            Background = Hex("#F2F6F3"),
            Padding = new Thickness(20),
            Child = page,
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(content, 1);
        grid.Children.Add(header);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Every button, including the first, gets an 8-unit left margin that replaces its own margin.
    /// The result is a right-aligned row with an 8-unit gap before each button.
    /// </summary>
    public static StackPanel ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        foreach (var b in buttons)
        {
            b.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>
    /// The two columns are equal stars. The inner margins of 7 each make a 14-unit gutter, and they
    /// overwrite the elements' existing margins.
    /// </summary>
    public static Grid TwoColumns(FrameworkElement left, FrameworkElement right)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition());
        left.Margin = new Thickness(0, 0, 7, 0);
        right.Margin = new Thickness(7, 0, 0, 0);
        left.VerticalAlignment = VerticalAlignment.Stretch;
        right.VerticalAlignment = VerticalAlignment.Stretch;
        Grid.SetColumn(right, 1);
        g.Children.Add(left);
        g.Children.Add(right);
        return g;
    }

    /// <summary>
    /// Fills two columns top to bottom, left column first. rows is the count divided by two,
    /// rounded up, with a minimum of 1. For 5 items rows is 3, so items 0 to 2 go in column 0 and
    /// items 3 and 4 fill rows 0 and 1 of column 1. An empty list gives one empty auto row. Half
    /// the gap is added to existing margins, on the right side in column 0 and the left side in
    /// column 1. Elements that are not FrameworkElements get no gap.
    /// </summary>
    public static Grid ColumnsDown(IReadOnlyList<UIElement> items, double gap = 16)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition());
        int rows = Math.Max((items.Count + 1) / 2, 1);
        for (int r = 0; r < rows; r++)
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            int col = i / rows;
            Grid.SetColumn(item, col);
            Grid.SetRow(item, i % rows);
            if (item is FrameworkElement fe)
            {
                var m = fe.Margin;
                fe.Margin = col == 0
                    ? new Thickness(m.Left, m.Top, m.Right + gap / 2, m.Bottom)
                    : new Thickness(m.Left + gap / 2, m.Top, m.Right, m.Bottom);
            }
            g.Children.Add(item);
        }
        return g;
    }

    /// <summary>
    /// Only the first row has a top border, and every row has a bottom border, so neighbouring rows
    /// share a single 1-unit line. An empty sequence returns an empty panel.
    /// </summary>
    public static StackPanel LinedList(IEnumerable<string> rows, double size = 14)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        bool first = true;
        foreach (var row in rows)
        {
            var border = new Border
            {
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(0, first ? 1 : 0, 0, 1),
                Padding = new Thickness(4, 2, 4, 2),
                Child = new TextBlock
                {
                    Text = row,
                    FontSize = size,
                    Foreground = Muted,
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            panel.Children.Add(border);
            first = false;
        }
        return panel;
    }

    /// <summary>
    /// Puts the bold title and the body in one TextBlock, joined by an ideographic space (U+3000).
    /// The body runs on after the title and wraps beneath it, whereas Notice stacks the two.
    /// </summary>
    public static Border NoticeInline(string title, string body)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = Hex("#4A3A10"),
        };
        tb.Inlines.Add(new Run(title)
        {
            FontWeight = FontWeights.Bold,
            FontSize = 14,
            Foreground = Hex("#6B4E00"),
        });
        tb.Inlines.Add("\u3000" + body);
        return new Border
        {
            Background = Hex("#FFF8E1"),
            BorderBrush = Hex("#F2D27A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 10, 18, 10),
            Margin = new Thickness(0, 0, 0, 14),
            Child = tb,
        };
    }

    /// <summary>
    /// Uses the same colours and frame as NoticeInline, but title and body are separate Text
    /// blocks, so both pass through BreakSentences.
    /// </summary>
    public static Border Notice(string title, string body)
    {
        return new Border
        {
            Background = Hex("#FFF8E1"),
            BorderBrush = Hex("#F2D27A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 0, 0, 14),
            Child = new StackPanel
            {
                Children =
                {
                    Text(title, 15, true, Hex("#6B4E00"), new Thickness(0, 0, 0, 6)),
                    Text(body, 13, false, Hex("#4A3A10"), new Thickness(0)),
                },
            },
        };
    }

    public static Border SuccessBox(string headline, IEnumerable<string> lines)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text(headline, 15, true, GreenBrush, new Thickness(0, 0, 0, 4)));
        foreach (var line in lines)
            panel.Children.Add(Text(line, 14, false, Muted, new Thickness(0, 0, 0, 4)));
        return new Border
        {
            Background = Hex("#E8F5EE"),
            BorderBrush = Hex("#9FD3B7"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 6),
            Margin = new Thickness(0, 0, 0, 10),
            Child = panel,
        };
    }

    /// <summary>
    /// Left alignment keeps the badge as wide as its label instead of stretching it.
    /// </summary>
    public static Border Badge(Signal s)
    {
        return new Border
        {
            Background = SignalBrush(s),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = Text(SignalLabel(s), 14, true, Brushes.White, new Thickness(0)),
        };
    }

    /// <summary>
    /// The style is applied only when a running application holds a Style under that key. Otherwise
    /// the button keeps the default WPF look.
    /// </summary>
    private static Button MakeButton(string text, string? styleKey)
    {
        var b = new Button { Content = text };
        if (styleKey != null && Application.Current?.TryFindResource(styleKey) is Style style)
            b.Style = style;
        return b;
    }

    public static Button Primary(string text) => MakeButton(text, "PrimaryButton");

    public static Button Secondary(string text) => MakeButton(text, null);

    /// <summary>
    /// Any value other than the four named cases, including an undefined cast, falls to
    /// UnknownBrush.
    /// </summary>
    public static Brush SignalBrush(Signal s) => s switch
    {
        Signal.Danger => DangerBrush,
        Signal.Caution => CautionBrush,
        Signal.Info => InfoBrush,
        Signal.Safe => SafeBrush,
        _ => UnknownBrush,
    };

    public static string SignalName(Signal s) => s switch
    {
        Signal.Danger => "危険",
        Signal.Caution => "注意",
        Signal.Info => "情報",
        Signal.Safe => "安全",
        _ => "不明",
    };

    /// <summary>
    /// Each case returns the SignalName word with a symbol in front of it.
    /// </summary>
    public static string SignalLabel(Signal s) => s switch
    {
        Signal.Danger => "✕ 危険",
        Signal.Caution => "▲ 注意",
        Signal.Info => "ⓘ 情報",
        Signal.Safe => "✓ 安全",
        _ => "？ 不明",
    };
}
