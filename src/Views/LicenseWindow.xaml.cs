/*
 * Hosts the registration form in a modal dialog with a close button, and closes it with a true
 * result once registration succeeds. Static helpers open the purchase and account pages with the
 * shell's default handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Nwsc.Core.License;

namespace Nwsc.App.Views;

public partial class LicenseWindow : Window
{
    internal const string BuyUrl = "https://license.vendor.example/nwsc/start";
    internal const string AccountUrl = "https://license.vendor.example/nwsc/account";
    private readonly RedeemForm _form;
    /// <summary>
    /// IsCancel makes Escape, as well as a click, close the dialog with a false result.
    /// </summary>
    private readonly Button _close = new()
    {
        Content = "閉じる",
        Padding = new Thickness(20, 6, 20, 6),
        IsCancel = true,
    };

    public LicenseWindow(LicenseManager license)
    {
        InitializeComponent();
        _form = new RedeemForm(license, false);
        _close.Margin = new Thickness(8, 0, 0, 0);
        _form.Buttons.HorizontalAlignment = HorizontalAlignment.Right;
        // Index 0 puts the close button before the form's own buttons in the right-aligned row.
        _form.Buttons.Children.Insert(0, _close);
        Root.Children.Add(_form);
        // 既存規約画面と同じ「自前タイトルバー＋土台」のフレームを使う。
        Content = null;
        Content = Ui.DialogFrame(Title, Root);
        _form.Registered += () => DialogResult = true;
        Loaded += (_, _) => _form.FocusCode();
        // While the form is busy, the window refuses to close and the close button is disabled, so
        // the dialog cannot end in the middle of a request.
        Closing += (_, e) =>
        {
            if (_form.IsBusy) e.Cancel = true;
        };
        _form.BusyChanged += busy => _close.IsEnabled = !busy;
    }

    internal static void OpenAccount()
    {
        OpenUrl(AccountUrl, "マイページ");
    }
    internal static void OpenBuy() => OpenUrl(BuyUrl, "購入画面");
    internal static void OpenUrl(string url, string what)
    {
        try
        {
            // UseShellExecute hands the URL to the shell's default handler instead of trying to
            // run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // On failure the URL is shown in a warning so it can be opened by hand; the box is
            // owned by the active window, else the main window, and has no owner when neither
            // exists.
            var owner = Application.Current?.Windows.OfType<Window>()
                            .FirstOrDefault(w => w.IsActive)
                        ?? Application.Current?.MainWindow;
            var title = Application.Current?.MainWindow?.Title ?? "";
            if (owner is not null)
                _ = MessageBox.Show(owner,
                    what + "を開けませんでした。\n" + url,
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                _ = MessageBox.Show(
                    what + "を開けませんでした。\n" + url,
                    title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
