/*
 * Shows reminder messages as Windows toasts and wraps the toolkit calls for toast-click activation
 * and for clearing notification registration.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Nwsc.Core.App.Reminder;

namespace Nwsc.App.Notifications;

/// <summary>Windows のトースト通知で定期チェックを知らせる。</summary>
public sealed class ToastNotifier : IReminderNotifier
{
    public void Show(string title, string message)
    {
        new ToastContentBuilder()
            .AddText(title)
            .AddText(message)
            .Show();
    }

    /// <summary>トーストのクリックで起動されたとき: 受け取りを登録し、あとは通常どおり起動する。</summary>
    public static void AcceptActivation()
    {
        // The handler ignores the activation arguments, so a click leads to a normal start.
        ToastNotificationManagerCompat.OnActivated += _ => { };
    }

    /// <summary>通知をオフにしたとき: 通知の登録と履歴を片付ける。</summary>
    public static void Uninstall()
    {
        ToastNotificationManagerCompat.Uninstall();
    }
}
