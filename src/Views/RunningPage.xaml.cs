/*
 * Builds the scan progress screen in code and drives it from the scan's progress reports. The
 * header shows a step count, a time estimate and a cancel button, followed by a bar, a "now
 * checking" line, a row list that starts with device discovery, a collapsible log and a hidden
 * failure panel. On Loaded it starts the clock and timer and awaits _vm.RunScanAsync with two
 * reporters: text lines go to the log, and ScanStep values go to OnStep. OnStep writes the shared
 * fields _done, _total, _currentId, _detail and _barFraction, which UpdateHeader and UpdateEta
 * read; the one-second timer also calls UpdateEta. When the scan ends it either fills the bar or
 * swaps to the failure panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using Nwsc.App.ViewModels;
using Nwsc.Core.App;
using Nwsc.Core.Engine;

namespace Nwsc.App.Views;

public partial class RunningPage : UserControl
{
    // 機器の検索（検査に先立って常に走る）の項目ID。
    private const string Discovery = "discovery";
    private readonly MainViewModel _vm;

    /// <summary>
    /// The brushes are static and shared by every instance, so they are frozen through Frozen to
    /// make them immutable.
    /// </summary>
    private static readonly Brush DoneBrush = Frozen("#117F4F");
    private static readonly Brush NowBrush = Frozen("#A35F00");
    private static readonly Brush WaitBrush = Frozen("#5A6660");
    private static readonly Brush TitleBrush = Frozen("#083524");
    private static readonly Brush BodyBrush = Frozen("#13221A");
    private static readonly Brush NoteBrush = Frozen("#56625B");

    private readonly TextBlock _title = Ui.Text("検査しています", 19, true, TitleBrush, new Thickness(0));
    private readonly TextBlock _count = new() { FontSize = 15, Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Bottom };
    private readonly ProgressBar _bar = new()
    {
        IsIndeterminate = false,
        Minimum = 0,
        Maximum = 1,
        Value = 0,
        Height = 18,
        Margin = new Thickness(0, 10, 0, 10),
    };
    private readonly TextBlock _now = new() { FontSize = 14, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _log = new()
    {
        IsReadOnly = true,
        Height = 200,
        FontSize = 14,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalContentAlignment = VerticalAlignment.Top,
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly Button _cancel = Ui.Secondary("中断");
    private readonly StackPanel _fail = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _error = Ui.Text("", 14, true, Brushes.Firebrick);
    /// <summary>
    /// _rowViews holds the row Grids given to the list layout, while _rows keeps the parts OnStep
    /// restyles; both are filled together in AddRow, in scan order.
    /// </summary>
    private readonly List<UIElement> _rowViews = [];
    private readonly Border _progressCard;
    private readonly Border _listCard;
    private readonly TextBlock _note;

    /// <summary>
    /// OnStep depends on this list's order matching the order the scan reports steps.
    /// </summary>
    private readonly List<(string Id, string Title, TextBlock State, TextBlock TitleText)> _rows = [];

    // 残り時間の目安だけに使う。約1秒毎に再描画する。
    private readonly Stopwatch _clock = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    // 横棒のうち機器の検索が占める割合。
    private const double DiscoveryBarWeight = 0.8;

    /// <summary>
    /// These fields are written by OnStep and read by UpdateHeader and UpdateEta, including on
    /// timer ticks between steps.
    /// </summary>
    private int _done;
    private int _total;
    private double _barFraction;
    private string? _detail;
    private string? _currentId;

    public RunningPage(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();

        // チェック項目のIDから表示名を引く表。
        var names = new Dictionary<string, string>();
        // TryAdd keeps the first title when the catalog repeats an ID, instead of throwing.
        foreach (var c in _vm.Catalog.Checks) names.TryAdd(c.Id, c.Title);

        // 機器の検索を先頭に置く。
        AddRow(Discovery, "同一ネットワーク上の機器検出");
        // An ID with no catalog title is shown as the raw ID.
        foreach (var id in ScanService.StepCheckIds(_vm.CheckIdsFor(_vm.SelectedSet), _vm.Ipv6Consented))
            AddRow(id, names.TryGetValue(id, out var t) ? t : id);
        // This is only the starting count for the header; each ScanStep replaces it with s.Total.
        _total = _rows.Count;

        // 進捗を上のカードに、その下に項目の状態一覧を置き、詳細は折りたたみに畳む。
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(_title);
        _count.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_count, 1);
        header.Children.Add(_count);
        _cancel.Width = 120;
        _cancel.Height = 44;
        _cancel.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(_cancel, 2);
        header.Children.Add(_cancel);

        _progressCard = Ui.Card(null, true, header, _bar, _now);
        Root.Children.Add(_progressCard);
        _note = Ui.Text("残り時間は、ここまでにかかった時間からの目安です。機器数や応答速度で前後します。",
            13, false, NoteBrush, new Thickness(0, 0, 0, 14));
        Root.Children.Add(_note);
        _listCard = Ui.Card(null, false, Ui.ColumnsDown(_rowViews, 24));
        Root.Children.Add(_listCard);

        _cancel.Click += (_, _) =>
        {
            _cancel.IsEnabled = false;     // 二重要求防止
            _vm.Cancel();
        };

        // 詳細ログは見たい時だけ展開する折りたたみに置く。
        var logBox = new Expander { Header = "詳細を表示", IsExpanded = false, Content = _log, Margin = new Thickness(0, 0, 0, 14) };
        logBox.Expanded += (_, _) => logBox.Header = "詳細を非表示";
        logBox.Collapsed += (_, _) => logBox.Header = "詳細を表示";
        Root.Children.Add(logBox);

        _fail.Children.Add(_error);
        var backStack = new StackPanel { Orientation = Orientation.Horizontal };
        var backNet = Ui.Secondary("ネットワーク選択に戻る");
        backNet.Padding = new Thickness(14, 6, 14, 6);
        backNet.Margin = new Thickness(0, 0, 8, 0);
        backNet.Click += (_, _) => _vm.GoTo(WizardStep.Target);
        var backSel = Ui.Secondary("検査選択に戻る");
        backSel.Padding = new Thickness(14, 6, 14, 6);
        backSel.Click += (_, _) => _vm.GoTo(WizardStep.Select);
        backStack.Children.Add(backNet);
        backStack.Children.Add(backSel);
        _fail.Children.Add(backStack);
        Root.Children.Add(_fail);

        UpdateHeader();

        _timer.Tick += (_, _) => UpdateEta();
        Unloaded += (_, _) => StopClock();

        Loaded += async (_, _) =>
        {
            // Both Progress objects are created here on the UI thread, so their callbacks are
            // posted back to it and can touch controls directly.
            var progress = new Progress<string>(s => { _log.AppendText(s + Environment.NewLine); _log.ScrollToEnd(); });
            var steps = new Progress<ScanStep>(OnStep);

            _clock.Restart();
            _timer.Start();
            // The finally block stops the timer even if the scan throws; in that case the rest of
            // this handler is skipped.
            try { await _vm.RunScanAsync(progress, steps); }
            finally { StopClock(); }

            // If the page was unloaded while the scan ran, the controls are no longer updated.
            if (!IsLoaded) return;
            // 成功した時は横棒を満タンにして終える。
            if (_vm.ScanError is null) _bar.Value = 1;
            // On failure, the progress card, list and note are hidden, and the message is passed
            // through Ui.Ja first; the log expander stays visible.
            if (_vm.ScanError is not null)
            {
                _progressCard.Visibility = Visibility.Collapsed;
                _listCard.Visibility = Visibility.Collapsed;
                _note.Visibility = Visibility.Collapsed;
                _title.Text = "検査を完了できませんでした";
                _error.Text = Ui.Ja(_vm.ScanError);
                _fail.Visibility = Visibility.Visible;
            }
        };
    }

    /// <summary>凍結済みの単色Brushを返す。</summary>
    private static Brush Frozen(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>一覧の1項目ぶん: 左に状態（待ち／▶ 実行中／済み）、右に項目名の1行。</summary>
    private void AddRow(string id, string title)
    {
        // The fixed width keeps every title aligned in the same column, whatever the state text.
        var state = new TextBlock { Width = 76, FontSize = 14, FontWeight = FontWeights.Bold, Text = "待ち", Foreground = WaitBrush };
        var name = new TextBlock { FontSize = 14, Text = title, Foreground = WaitBrush, TextWrapping = TextWrapping.Wrap };
        var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(state);
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        _rowViews.Add(row);
        _rows.Add((id, title, state, name));
    }

    private void OnStep(ScanStep s)
    {
        _done = s.Done;
        _total = s.Total;
        _currentId = s.CheckId;
        _detail = s.Detail;
        // 横棒は戻さない。
        var fraction = BarFraction(s);
        // Taking the maximum means a step with a lower fraction never moves the bar backwards.
        _barFraction = Math.Max(_barFraction, fraction);
        _bar.Value = _barFraction;

        bool active = false;
        // Rows before the current ID become done, that row becomes running, and the rest are
        // waiting. For rows [discovery, a, b, c] with current b, this gives done, done, running,
        // waiting. If the ID matches no row, active never turns true and every row is marked done.
        foreach (var (id, _, state, title) in _rows)
        {
            if (id == _currentId) { active = true; state.Text = "▶ 実行中"; state.Foreground = NowBrush; title.Foreground = TitleBrush; title.FontWeight = FontWeights.Bold; }
            else if (!active) { state.Text = "済み"; state.Foreground = DoneBrush; title.Foreground = BodyBrush; title.FontWeight = FontWeights.Normal; }
            else { state.Text = "待ち"; state.Foreground = WaitBrush; title.Foreground = WaitBrush; title.FontWeight = FontWeights.Normal; }
        }
        // 全項目を終えた報告（CheckIdがnull）では全行を済みにする。
        if (_currentId is null && _done >= _total)
            foreach (var (_, _, state, title) in _rows)
            {
                state.Text = "済み"; state.Foreground = DoneBrush;
                title.Foreground = BodyBrush; title.FontWeight = FontWeights.Normal;
            }

        UpdateHeader();
    }

    /// <summary>検査の進み具合を横棒の割合に直す。機器の検索は<see cref="DiscoveryBarWeight"/>までを
    /// 占め、残りを検査項目で分ける。</summary>
    private static double BarFraction(ScanStep s)
    {
        // Discovery fills only the first 0.8 of the bar; for example, a reported Fraction of 0.5
        // gives 0.4.
        if (s.CheckId == Discovery) return DiscoveryBarWeight * Math.Clamp(s.Fraction, 0, 1);
        // Discovery counts as one step, so the checks share the remaining 0.2 over Total-1 steps.
        // For Total=5 and Done=3, this gives 0.8 + 0.2 × (2/4) = 0.9. A Total of 1 or less, or a
        // Done at or past Total, gives a full bar.
        var denom = s.Total - 1;
        if (denom <= 0 || s.Done >= s.Total) return 1;
        return DiscoveryBarWeight
             + (1 - DiscoveryBarWeight) * Math.Clamp((s.Done - 1) / (double)denom, 0, 1);
    }

    /// <summary>「いま調べていること」の行。項目数と残り時間を出すのは<see cref="UpdateEta"/>の役割。</summary>
    private void UpdateHeader()
    {
        // An unmatched ID yields a default tuple with a null Title, which falls back to the
        // preparing text below.
        var nowTitle = _currentId is null ? null : _rows.FirstOrDefault(r => r.Id == _currentId).Title;
        // The line is rebuilt from scratch on each call so that the old title and detail do not
        // pile up.
        _now.Inlines.Clear();
        _now.Inlines.Add("いま調べていること：");
        _now.Inlines.Add(new Run(nowTitle ?? "準備しています") { FontWeight = FontWeights.Bold, Foreground = TitleBrush });
        // 今の項目の詳細があれば名前の後ろへ添える。
        if (!string.IsNullOrEmpty(_detail)) _now.Inlines.Add("\u3000" + _detail);
        UpdateEta();
    }

    /// <summary>現在何項目目かと、目安の残り時間を見出し横へ表す。</summary>
    private void UpdateEta()
    {
        _count.Inlines.Clear();
        // Done is clamped so the count never exceeds the total.
        var done = Math.Min(_done, _total);
        _count.Inlines.Add(new Run(done.ToString()) { FontSize = 22, FontWeight = FontWeights.Bold, Foreground = TitleBrush });
        // The estimate uses elapsed time and the bar fraction, not the step count.
        var eta = EtaText.Format(_clock.Elapsed, _barFraction);
        // An empty estimate drops the separator, so only the count is shown.
        _count.Inlines.Add($" / {_total} 項目" + (eta.Length > 0 ? "\u3000・\u3000" + eta : ""));
    }

    /// <summary>検査の終了・中断・Unloadedのいずれでも、経過時間の計測とタイマーを止める。</summary>
    private void StopClock()
    {
        _timer.Stop();
        _clock.Stop();
    }
}
