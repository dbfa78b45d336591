/*
 * Checks that BoostSettings equality compares the priority level, the enabled flag and the thread
 * id list by reference, and that Clone gives a new object sharing that same list.
 */
using System.Collections.Generic;
using CoreAffinity;
using Xunit;

namespace CoreAffinity.Tests;

public class BoostSettingsTests
{
    [Fact]
    public void EqualityCoversLevelEnabledAndTheSameList()
    {
        var ids = new List<int> { 1, 2 };
        var a = new BoostSettings(2, true, ids);

        Assert.True(a == new BoostSettings(2, true, ids));
        Assert.Equal(a.GetHashCode(), new BoostSettings(2, true, ids).GetHashCode());
        Assert.True(a != new BoostSettings(3, true, ids));
        Assert.True(a != new BoostSettings(2, false, ids));
        Assert.False(a.Equals(null!));
    }

    [Fact]
    public void EqualIdsInDistinctListsAreUnequal()
    {
        var a = new BoostSettings(2, true, new List<int> { 1, 2 });
        var b = new BoostSettings(2, true, new List<int> { 1, 2 });

        // Equal contents are not enough: two separate lists holding the same ids make the settings
        // unequal.
        Assert.False(a.Equals(b));
    }

    [Fact]
    public void CloneSharesTheThreadIdList()
    {
        var ids = new List<int> { 7 };
        var original = new BoostSettings(1, true, ids);
        var clone = original.Clone();

        Assert.NotSame(original, clone);
        Assert.Equal(original, clone);
        Assert.Same(original.GetThreadIds(), clone.GetThreadIds());

        // Adding to the shared list shows through the clone and keeps both equal, while changing
        // only the clone's level breaks equality.
        ids.Add(8);
        Assert.Equal(new[] { 7, 8 }, clone.GetThreadIds());
        Assert.Equal(original, clone);

        clone.SetPriorityLevel(5);
        Assert.NotEqual(original, clone);
    }
}
