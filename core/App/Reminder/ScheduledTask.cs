using System.Diagnostics;

namespace Nwsc.Core.App.Reminder;

/// <summary>タスクスケジューラーの 1 日 1 回の予定（schtasks.exe で登録・削除）。</summary>
public sealed class ScheduledTask(string command = "schtasks.exe")
{
    private const string Name = "Nwsc Reminder";

    /// <summary>毎日 "exe" --remind を起動する予定を登録する（あれば置き換える）。</summary>
    public void Register(string exe) =>
        Run("/Create", "/F", "/SC", "DAILY", "/ST", "12:00", "/TN", Name, "/TR", $"\"{exe}\" --remind");

    public void Remove() => Run("/Delete", "/F", "/TN", Name);

    private void Run(params string[] args)
    {
        var psi = new ProcessStartInfo(command, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd() + err.Result;
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            throw new InvalidOperationException(output.Trim());
        }
    }
}
