using Nwsc.Core.Catalog;

namespace Nwsc.Core.Tests;

public class CatalogTests
{
    [Fact]
    public void BuiltinSetsListIdsInOrderAndAdvancedHoldsStandard()
    {
        var c = CheckCatalog.Builtin();
        Assert.Equal(new[] { "upnp", "telnet", "admin-page", "ipv6-exposure" }, c.CheckIdsFor("standard"));
        Assert.Subset(c.CheckIdsFor("advanced").ToHashSet(), c.CheckIdsFor("standard").ToHashSet());
        Assert.Empty(c.CheckIdsFor("nope"));
    }
}
