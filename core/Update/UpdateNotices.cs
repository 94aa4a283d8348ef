/*
 * Holds the app update notice being shown and keeps in a file the single optional version the user
 * closed.
 */
namespace Nwsc.Core.Update;

/// <summary>定義ファイル更新の確認結果の種類。</summary>
public enum FetchDecision { Saved, AlreadyLatest, NoTrustKeys, InvalidKey, InvalidManifest, NotAllowed, RateLimited, Unreachable, Unverified }

/// <summary>定義ファイル更新の確認結果。Saved のとき Path に検証済みの定義ファイルがある（保存に失敗したときは null）。</summary>
public sealed record FetchResult(FetchDecision Decision, int? Edition, string? Path, string? KeyId, string? Message, bool Verified);

/// <summary>アプリの新版の案内。Required は今の版が使えなくなるとき。</summary>
public sealed record UpdateNotice(string? Latest, string Url, bool Required);

/// <summary>表示中の更新案内。閉じた任意更新の版は次からも出さない（必須の更新は閉じられない）。</summary>
public sealed class UpdateNotices(string directory)
{
    private readonly string _file = Path.Combine(directory, "update-dismissed.txt");
    private UpdateNotice? _notice;

    /// <summary>
    /// An optional notice is hidden only while its version equals the trimmed saved text. Required
    /// notices and notices without a version always show.
    /// </summary>
    public UpdateNotice? Current =>
        _notice is { Required: false, Latest: { } v } && v == Dismissed() ? null : _notice;

    public void Set(UpdateNotice? notice) => _notice = notice;

    public void Dismiss(string latest)
    {
        Directory.CreateDirectory(directory);
        // Overwrites the file, so closing a newer version forgets the older one.
        File.WriteAllText(_file, latest);
    }

    private string? Dismissed() => File.Exists(_file) ? File.ReadAllText(_file).Trim() : null;
}
