using Nwsc.Core.Update;

namespace Nwsc.Core.App;

/// <summary>更新案内バーの文と、閉じるボタンの有無。</summary>
public static class UpdateBarText
{
    public static (string Message, bool ShowClose) For(UpdateNotice n)
    {
        var version = n.Latest is { } v ? $"（バージョン {v}）" : "";
        return n.Required
            ? ($"お使いのバージョンは使えなくなりました。新しいバージョン{version}をダウンロードして更新してください。", false)
            : ($"新しいバージョン{version}を公開しました。", true);
    }
}
