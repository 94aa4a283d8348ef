/*
 * Opens the web terms page through the shell's default handler, returning false on any exception
 * instead of throwing.
 */
using System.Diagnostics;

namespace Nwsc.App.Views;

/// <summary>Web利用規約を既定のブラウザで開く。</summary>
internal static class TermsOpener
{
    public static bool OpenWeb()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://terms.example/terms/") { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
