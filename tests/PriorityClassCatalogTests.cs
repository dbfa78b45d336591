using System;
using CoreAffinity;
using Xunit;

namespace CoreAffinity.Tests;

public class PriorityClassCatalogTests
{
    // ThreadPriorityManager boosts every kind with a nonzero value and treats 15 as time critical.
    [Fact]
    public void BoostsFollowTheKindAndTheFocusedThread()
    {
        var catalog = PriorityClassCatalog.FromIndex(2);

        Assert.Equal(15, catalog.A(CoreKind.NoneLegacy, focused: true));
        Assert.Equal(0, catalog.A(CoreKind.None, focused: true));
        Assert.Equal(0, catalog.A(CoreKind.BalancedLegacy, focused: false));
        Assert.True(catalog.A(CoreKind.NoneLegacy, false) > catalog.A(CoreKind.Balanced, false));
        Assert.True(catalog.A(CoreKind.Custom, false) > catalog.A(CoreKind.CustomLegacy, false));
        Assert.Throws<IndexOutOfRangeException>(() => PriorityClassCatalog.FromIndex(3));
    }
}
