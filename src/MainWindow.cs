using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Nwsc.App.ViewModels;
using Nwsc.App.Views;
using Nwsc.Core.App;
using Nwsc.Core.License.Api;

namespace Nwsc.App;

/// <summary>メインウィンドウ（レイアウトは MainWindow.xaml）。</summary>
public partial class MainWindow : Window {
    private readonly MainViewModel _vm;
    private readonly TermsGate? _terms;
    /// <summary>
    /// Null until the first Refresh, so the first call always builds a page.
    /// </summary>
    private WizardStep? _shown;

    private readonly List<Border> _chips = new List<Border>();

    // ステップ楕円の表示名
    private static readonly (WizardStep Step, string Label)[] StepLabels
        = new (WizardStep Step, string Label)[] {
            (WizardStep.Welcome, "ようこそ"),
            (WizardStep.Target, "対象確認"),
            (WizardStep.Select, "項目選択"),
            (WizardStep.Run, "実行"),
            (WizardStep.Result, "結果"),
            (WizardStep.Guide, "対処方法"),
            (WizardStep.Save, "保存"),
        };
    private static readonly Brush CurrentBg = Brushes.White;
    /// <summary>
    /// Frozen brushes and effects are read-only and can be shared by every chip from one static
    /// instance.
    /// </summary>
    private static readonly Brush CurrentFg = Freeze(
        new SolidColorBrush(Color.FromRgb(0x0D, 0x5F, 0x40))); // #0D5F40
    private static readonly Brush OtherFg = Freeze(
        new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF))); // 85% 白
    private static readonly System.Windows.Media.Effects.DropShadowEffect ChipShadow =
        FreezeEffect(new System.Windows.Media.Effects.DropShadowEffect {
            Color = Colors.Black,
            Opacity = 0.18,
            BlurRadius = 6,
            ShadowDepth = 2,
        });

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
    private static System.Windows.Media.Effects.DropShadowEffect FreezeEffect(
        System.Windows.Media.Effects.DropShadowEffect e) { e.Freeze(); return e; }

    public MainWindow(MainViewModel vm, TermsGate? terms) {
        _vm = vm;
        _terms = terms;

        InitializeComponent();

        // アプリの版表示
        AppVersionText.Text = AppVersionLabel.For(MainViewModel.AppVersion());

        // 1080p の作業域に収める（社内スキャンで下段「保存」がはみ出さないように）
        Height = System.Math.Max(MinHeight, System.Math.Min(940, SystemParameters.WorkArea.Height * 0.90));
        Width = System.Math.Max(MinWidth, System.Math.Min(1100, SystemParameters.WorkArea.Width * 0.96));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        DataContext = _vm;
        BuildStepBar();

        // Changed may fire off the UI thread; it is marshalled to the dispatcher and ignored once
        // shutdown has begun.
        _vm.Changed += () => {
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.Invoke(new System.Action(Refresh));
        };
        Refresh();

        _vm.UpdateChanged += () => {
            if (!Dispatcher.HasShutdownStarted)
                Dispatcher.Invoke(new System.Action(RenderUpdateBar));
        };

        // Runs after the window is first drawn, and the update check waits until the terms check
        // passes.
        ContentRendered += async (_, _) => {
            _vm.StartupRefreshAsync();
            if (await CheckTermsAsync())
                _vm.CheckUpdateAsync();
        };
    }

    private async System.Threading.Tasks.Task<bool> CheckTermsAsync() {
        if (_terms is null)
            return true;
        TermsCheck check;
        try {
            // A failed check lets the app keep running rather than blocking it.
            check = await System.Threading.Tasks.Task.Run(() => _terms.CheckAsync(System.Threading.CancellationToken.None));
        }
        catch (System.Exception) {
            return true;
        }
        // The window may have closed while the check was awaited.
        if (Dispatcher.HasShutdownStarted || !IsLoaded)
            return false;
        if (check.Need != TermsNeed.MustAgree)
            return true;
        try {
            var win = new Views.TermsWindow(_terms, check) { Owner = this };
            if (win.ShowDialog() == true)
                return true;
            // 同意拒否: アプリ終了
            Application.Current.Shutdown();
        }
        catch (System.Exception) {
            Application.Current.Shutdown();
        }
        // False means shutdown was requested, so the caller skips the update check.
        return false;
    }

    /// <summary>更新案内バー（新版の案内があるときだけ表示）。</summary>
    private void RenderUpdateBar() {
        var n = _vm.Updates?.Current;
        // The bar is shown only for a notice whose URL passes IsAllowedAppUrl.
        if (n is null || !LicenseApiClient.IsAllowedAppUrl(n.Url)) {
            UpdateBar.Visibility = Visibility.Collapsed;
            UpdateBar.Child = null;
            return;
        }

        var (message, showClose) = UpdateBarText.For(n);

        var dock = new DockPanel { LastChildFill = true };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var update = new Button {
            Content = "ダウンロード",
            Style = (Style)FindResource("PrimaryButton"),
            MinWidth = 140,
            Height = 40,
        };
        var url = n.Url;
        update.Click += (_, _) => {
            // The captured URL is checked again at click time, and only an absolute URI is opened.
            if (!LicenseApiClient.IsAllowedAppUrl(url))
                return;
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri))
                return;
            try {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch {
            }
        };
        actions.Children.Add(update);

        if (showClose) {
            var latest = n.Latest;
            // Dismissal is keyed by Latest, so no close button is offered without it.
            if (latest is not null) {
                var close = new Button {
                    Content = "閉じる",
                    MinWidth = 100,
                    Height = 40,
                    Margin = new Thickness(10, 0, 0, 0),
                };
                close.Click += (_, _) => _vm.DismissUpdate(latest);
                actions.Children.Add(close);
            }
        }

        // The actions must be added before the text, because with LastChildFill the last child
        // takes the remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        dock.Children.Add(actions);

        dock.Children.Add(new TextBlock {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
            FontWeight = n.Required ? FontWeights.Bold : FontWeights.Normal,
            Foreground = n.Required ? Views.Ui.Hex("#6B4E00") : Views.Ui.Dark,
        });

        UpdateBar.Child = dock;
        UpdateBar.Background = n.Required ? Views.Ui.Hex("#FFF8E1") : Brushes.White;
        UpdateBar.BorderBrush = n.Required ? Views.Ui.Hex("#D9A400") : (Brush)FindResource("Brush.Accent");
        UpdateBar.Visibility = Visibility.Visible;
    }

    private void BuildStepBar() {
        // Chip i always corresponds to StepLabels[i].
        foreach (var (_, label) in StepLabels) {
            var tb = new TextBlock { FontSize = 14 };
            var chip = new Border {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 6, 4),
                Child = tb,
            };
            _chips.Add(chip);
            StepBar.Children.Add(chip);
        }
    }

    /// <summary>現在位置の楕円だけ濃緑文字 + 白地 + 影。済んだステップには ✓ を付ける。</summary>
    private void HighlightStep(WizardStep step) {
        for (var i = 0; i < StepLabels.Length; i++) {
            var isCurrent = StepLabels[i].Step == step;
            // This assumes StepLabels follows the numeric order of WizardStep. Example: if the
            // current step has value 3, chips 0 to 2 get a check mark.
            var isDone = i < (int)step;
            var chip = _chips[i];
            var tb = (TextBlock)chip.Child!;

            tb.Text = $"{(isDone ? "✓ " : "")}{i + 1}. {StepLabels[i].Label}";
            tb.FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Normal;
            tb.Foreground = isCurrent ? CurrentFg : OtherFg;
            chip.Background = isCurrent ? CurrentBg : Brushes.Transparent;
            chip.Effect = isCurrent ? ChipShadow : null;
        }
    }

    private void RefreshHeader() {
        // No license (demo mode) gives empty text, which hides the chip and removes the catalog
        // text's left gap.
        var chip = _vm.License is null ? "" : Nwsc.Core.License.LicenseDisplay.Chip(_vm.LicenseState);
        LicenseChipText.Text = chip;
        LicenseChip.Visibility = chip.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        BuyHeader.Visibility = _vm.License != null && Nwsc.Core.License.LicenseDisplay.ShowsBuy(_vm.LicenseState)
            ? Visibility.Visible
            : Visibility.Collapsed;
        CatalogText.Margin = new Thickness(chip.Length == 0 ? 0 : 14, 0, 0, 0);
        CatalogText.Text = $"定義ファイルのバージョン {_vm.LocalEdition}";
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
        _vm.Cancel();
        base.OnClosing(e);
    }

    private void OnBack(object sender, RoutedEventArgs e) {
        _vm.Back();
    }

    private void OnBuy(object sender, RoutedEventArgs e) {
        LicenseWindow.OpenBuy();
    }

    private void OnOpenTerms(object sender, RoutedEventArgs e) {
        if (!TermsOpener.OpenWeb()) {
            MessageBox.Show(this, "利用規約を開けませんでした。\nhttps://terms.example/terms/",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnNext(object sender, RoutedEventArgs e) {
        // On the last step, Next ends the app instead of advancing.
        if (_vm.Flow.Current == WizardStep.Save) {
            Application.Current.Shutdown();
            return;
        }

        if (_vm.Flow.Current == WizardStep.Select && _vm.CanGoNext && _vm.NeedsIpv6Consent) {
            var consent = new Views.Ipv6ConsentWindow(_vm.Probe) { Owner = this };
            consent.ShowDialog();
            // False still advances, just without agreeing to IPv6.
            if (consent.Answer is null)
                return; // 回答せずに閉じた場合は選択画面に留まる
            if (consent.Answer == true)
                _vm.AgreeIpv6();
            _vm.Next();
            return;
        }

        _vm.Next();
    }

    private void Refresh() {
        var step = _vm.Flow.Current;
        if (_shown != step) {
            // 実行画面を離れるとき、スキャン状態をリセットする
            if (_shown == WizardStep.Run)
                _vm.ResetScan();
            StepHost.Content = CreatePage(step);
            _shown = step;
        }

        HighlightStep(step);
        RefreshHeader();

        BackButton.IsEnabled = _vm.Flow.CanBack;
        var isLast = step == WizardStep.Save;
        NextButton.Content = isLast ? "終了" : "次へ";
        // On the last step the button stays enabled regardless of CanGoNext.
        NextButton.IsEnabled = isLast || _vm.CanGoNext;
    }

    // ステップ→ページ対応
    private UserControl CreatePage(WizardStep step) {
        return step switch {
            WizardStep.Welcome => new WelcomePage(_vm),
            WizardStep.Target => new TargetPage(_vm),
            WizardStep.Select => new SelectPage(_vm),
            WizardStep.Run => new RunningPage(_vm),
            WizardStep.Result => new ResultPage(_vm),
            WizardStep.Guide => new GuidePage(_vm),
            _ => new SavePage(_vm),
        };
    }
}
