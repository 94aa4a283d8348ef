namespace Nwsc.Core.Catalog;

/// <summary>定義ファイル更新の前後の違い（版番号と、追加・削除・変更された検査項目）。</summary>
public sealed class CatalogDiff
{
    private readonly int _from, _to;
    private readonly List<string> _lines = new();

    private CatalogDiff(int from, int to)
    {
        _from = from;
        _to = to;
    }

    public static CatalogDiff Of(CheckCatalog before, CheckCatalog after)
    {
        var d = new CatalogDiff(before.Edition, after.Edition);
        foreach (var c in after.Checks)
        {
            var old = before.Find(c.Id);
            if (old is null)
                d._lines.Add("追加: " + c.Title);
            else if (old.Title != c.Title || old.Plain != c.Plain || !old.Actions.SequenceEqual(c.Actions))
                d._lines.Add("変更: " + c.Title);
        }
        foreach (var c in before.Checks.Where(c => after.Find(c.Id) is null))
            d._lines.Add("削除: " + c.Title);
        if (d._lines.Count == 0)
            d._lines.Add("検査項目に変更はありません。");
        return d;
    }

    public string Headline() => $"定義ファイルを更新しました（バージョン {_from} → {_to}）";

    public IReadOnlyList<string> Lines() => _lines;
}
