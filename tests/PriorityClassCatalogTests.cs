/*
 * Checks the boosts that PriorityClassCatalog.FromIndex(2) gives for each CoreKind with and
 * without focus, and that index 3 is out of range.
 */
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

        // Only the legacy none kind gets the time-critical 15 here; plain None gets 0 even when
        // focused.
        Assert.Equal(15, catalog.GetBoost(CoreKind.NoneLegacy, focused: true));
        Assert.Equal(0, catalog.GetBoost(CoreKind.None, focused: true));
        Assert.Equal(0, catalog.GetBoost(CoreKind.BalancedLegacy, focused: false));
        Assert.True(catalog.GetBoost(CoreKind.NoneLegacy, false) > catalog.GetBoost(CoreKind.Balanced, false));
        Assert.True(catalog.GetBoost(CoreKind.Custom, false) > catalog.GetBoost(CoreKind.CustomLegacy, false));
        Assert.Throws<IndexOutOfRangeException>(() => PriorityClassCatalog.FromIndex(3));
    }
}
