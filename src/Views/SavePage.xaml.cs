/*
 * Offers a save dialog for the scan report and a button that returns the wizard to its first step.
 * The chosen file extension selects the format passed to _vm.SaveReport, and the outcome is shown
 * in a status line under the button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Nwsc.App.ViewModels;
using Nwsc.Core.App;

namespace Nwsc.App.Views;

public partial class SavePage : UserControl
{
    private readonly MainViewModel _vm;
    private readonly TextBlock _status = Ui.Text("", 16);

    public SavePage(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();

        Root.Children.Add(Ui.Text("レポートを保存します", 22, true));
        Root.Children.Add(Ui.Text(
            "レポートはこのパソコンにファイルとして保存されるだけで、外部には送信されません。共有が必要な場合は、保存したファイルをご自身で渡してください。",
            15, false, Ui.Muted));

        var save = Ui.Primary("レポートを保存...");
        save.HorizontalAlignment = HorizontalAlignment.Left;
        save.Margin = new Thickness(0, 0, 0, 8);
        save.Click += OnSave;
        // This is checked once, at construction; the button does not re-enable if a report appears
        // later.
        save.IsEnabled = _vm.View is not null;

        Root.Children.Add(Ui.Card("レポート保存", true, save, _status));

        // 完了の案内と、最初からやり直すボタン。
        var restart = Ui.Secondary("再度診断する（最初から）");
        restart.HorizontalAlignment = HorizontalAlignment.Left;
        restart.Click += (_, _) => _vm.GoTo(WizardStep.Welcome);
        Root.Children.Add(Ui.Card("診断完了", false,
            Ui.Text("これで診断は完了です。レポートを保存したら、最初から再度診断する場合は下のボタンを、終わる場合は右下の「終了」を押してください。",
                15, false, Ui.Muted),
            restart));
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // The default name is stamped to the minute, so two saves in the same minute propose the
        // same name.
        var dlg = new SaveFileDialog
        {
            Title = "レポート保存先",
            Filter = "HTML レポート (*.html)|*.html|テキスト (*.txt)|*.txt",
            FilterIndex = 1,
            DefaultExt = ".html",
            AddExtension = true,
            FileName = $"nwsc-report-{DateTime.Now:yyyyMMdd-HHmm}",
        };
        // ShowDialog returns a nullable bool, so both cancel and a null result leave without
        // saving.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Only a .txt ending, in any letter case, selects text; any other name is saved as
            // HTML.
            var preferHtml = !dlg.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
            _vm.SaveReport(dlg.FileName, preferHtml);
            _status.Text = "保存しました: " + dlg.FileName;
        }
        catch (Exception ex)
        {
            // The error is shown in the status line and not rethrown, so the page stays usable for
            // another try.
            _status.Text = Ui.Ja("保存に失敗しました: " + ex.Message);
        }
    }
}
