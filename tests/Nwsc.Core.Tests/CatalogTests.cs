/*
 * Tests the built-in check sets and the diff between two catalog editions.
 */
using Nwsc.Core.Catalog;

namespace Nwsc.Core.Tests;

public class CatalogTests
{
    [Fact]
    public void BuiltinSetsListIdsInOrderAndAdvancedHoldsStandard()
    {
        var c = CheckCatalog.Builtin();
        Assert.Equal(new[] { "upnp", "telnet", "admin-page", "ipv6-exposure" }, c.CheckIdsFor("standard"));
        // Advanced must contain every standard id, and an unknown set name gives an empty list.
        Assert.Subset(c.CheckIdsFor("advanced").ToHashSet(), c.CheckIdsFor("standard").ToHashSet());
        Assert.Empty(c.CheckIdsFor("nope"));
    }

    [Fact]
    public void DiffReportsAddedChangedAndRemovedChecks()
    {
        static string Json(int edition, string checks) =>
            $$"""{"edition":{{edition}},"app":2,"checks":[{{checks}}]}""";
        const string A = """{"id":"a","title":"A","plain":"p","actions":[]}""";
        const string B = """{"id":"b","title":"B","plain":"p","actions":[]}""";
        const string B2 = """{"id":"b","title":"B","plain":"q","actions":[]}""";
        const string C = """{"id":"c","title":"C","plain":"p","actions":[]}""";
        // B changed only in its plain text, C is new and A is gone. Lines lists changes, then
        // additions, then removals, and the headline shows both editions.
        var diff = CatalogDiff.Of(CheckCatalog.Parse(Json(1, A + "," + B)), CheckCatalog.Parse(Json(2, B2 + "," + C)));
        Assert.Contains("1 → 2", diff.Headline());
        Assert.Equal(new[] { "変更: B", "追加: C", "削除: A" }, diff.Lines());
    }
}
