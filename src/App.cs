using System.Linq;
using System.Windows;
using Nwsc.App.ViewModels;
using Nwsc.Core.App;
using Nwsc.Core.App.Reminder;
using Nwsc.Core.License;
using Nwsc.App.Notifications;

namespace Nwsc.App;

/// <summary>アプリケーション起動。</summary>
public partial class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);

        // --remind: スケジュール実行される起動経路。トーストを発火して即終了する。
        if (e.Args.Contains("--remind", System.StringComparer.OrdinalIgnoreCase)) {
            // With no window opened on this path, the app must quit only through the explicit
            // Shutdown below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try {
                var store = new ReminderStore(ReminderStore.DefaultDirectory());
                ReminderRunner.Run(store, new ToastNotifier(), System.DateTimeOffset.Now);
            } catch {
                // 落とさず静かに終える（致命的ではない案内）
            }
            // Reached even when the reminder run throws, because that exception is swallowed
            // above.
            Shutdown();
            return;
        }

        // トーストをクリックして起動された場合の引数
        if (e.Args.Contains("-ToastActivated", System.StringComparer.OrdinalIgnoreCase)) {
            ToastNotifier.AcceptActivation();
        }

        // Set before any dialog so that closing the terms window, the only window at that point,
        // does not end the app on its own.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        LicenseManager? license = null;
        TermsGate? gate = null;

        // In demo network mode, license and gate stay null, and the main window then skips the
        // terms check.
        if (!DemoNetwork.IsEnabled(System.Environment.GetEnvironmentVariable)) {
            license = LicenseManager.CreateDefault(MainViewModel.AppVersion());

            var consent = new TermsConsentStore(TermsConsentStore.DefaultDirectory());
            gate = new TermsGate(license, consent);

            // 起動をブロックしないよう、初回のみ同意画面を表示（再同意はメインウィンドウ表示後の確認で扱う）
            if (consent.ReadVersion() == null) {
                var termsWin = new Views.TermsWindow(gate, null);
                var ok = termsWin.ShowDialog();
                // A null result (window closed) counts the same as refusal and exits before the
                // main window exists.
                if (ok != true) {
                    Shutdown();
                    return;
                }
            }
        }

        var vm = new MainViewModel(license);

        // 起動のたびにリマインド登録を同期する（起動を待たせないよう裏で実行）
        var reminder = vm.Reminder;
        if (reminder != null) {
            string? exe = System.Environment.ProcessPath;
            if (exe != null) {
                // Any failure in the sync is swallowed so that it cannot crash startup.
                System.Threading.Tasks.Task.Run(() => {
                    try { reminder.SyncOnStartup(exe); } catch { }
                });
            }
        }

        var window = new MainWindow(vm, gate);

        MainWindow = window;
        // Switched only after MainWindow is assigned, so closing that window is what ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }
}
