using System.Text;

namespace Nwsc.Core.App;

/// <summary>日本語の段落を読みやすく折り返す。</summary>
public static class JaText
{
    /// <summary>「。」のあとに続く文があれば改行を入れる（閉じ括弧や既存の改行の前には入れない）。</summary>
    public static string BreakSentences(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var b = new StringBuilder(s.Length + 8);
        for (var i = 0; i < s.Length; i++)
        {
            b.Append(s[i]);
            if (s[i] == '。' && i + 1 < s.Length && s[i + 1] is not ('」' or '）' or '\n' or '\r'))
                b.Append('\n');
        }
        return b.ToString();
    }
}

/// <summary>ヘッダーの版表示。</summary>
public static class AppVersionLabel
{
    public static string For(string version) => $"バージョン {version}";
}

/// <summary>検査の残り時間の目安。</summary>
public static class EtaText
{
    /// <summary>進み具合がまだ小さい・経過が短いうちは空文字（目安にならないため）。</summary>
    public static string Format(TimeSpan elapsed, double fraction)
    {
        if (fraction < 0.05 || fraction >= 1 || elapsed < TimeSpan.FromSeconds(5)) return "";
        var left = elapsed.TotalSeconds * (1 - fraction) / fraction;
        return left < 60 ? "残り1分未満" : $"残り約{(int)Math.Ceiling(left / 60)}分";
    }
}

/// <summary>IPv6 の外からの確認に同意を求める画面の表示。</summary>
public static class Ipv6ConsentGate
{
    /// <summary>送り元アドレス。読めなかったときは、外からの確認ができない旨の文。</summary>
    public static string SourceText(string? source) =>
        string.IsNullOrWhiteSpace(source)
            ? "読み取れませんでした（この回線では、外からの確認はできません）"
            : source.Trim();
}
