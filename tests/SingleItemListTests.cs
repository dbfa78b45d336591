/*
 * Checks that SingleItemList exposes one fixed item alike through IList<T>, IReadOnlyList<T> and
 * the non-generic IList, rejects every other index with IndexOutOfRangeException, refuses all
 * changes with NotSupportedException, and enumerates its item once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CoreAffinity;
using Xunit;

namespace CoreAffinity.Tests;

public class SingleItemListTests
{
    [Fact]
    public void HoldsExactlyOneItem()
    {
        var list = new SingleItemList<string>("x");
        IList<string> generic = list;
        IReadOnlyList<string> readOnly = list;
        IList plain = list;

        Assert.Equal(new[] { 1, 1, 1 }, new[] { generic.Count, readOnly.Count, plain.Count });
        Assert.Equal("x", generic[0]);
        Assert.Equal("x", readOnly[0]);
        Assert.Equal("x", plain[0]);
        Assert.Equal(0, generic.IndexOf("x"));
        // An absent value gives -1, the usual not-found result of IndexOf.
        Assert.Equal(-1, generic.IndexOf("y"));
        Assert.True(generic.Contains("x"));
    }

    [Fact]
    public void OtherIndexThrows()
    {
        var list = new SingleItemList<int>(5);

        // Index 1 is the first invalid index; every indexer throws IndexOutOfRangeException rather
        // than ArgumentOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => ((IList<int>)list)[1]);
        Assert.Throws<IndexOutOfRangeException>(() => ((IReadOnlyList<int>)list)[1]);
        Assert.Throws<IndexOutOfRangeException>(() => ((IList)list)[1]);
    }

    [Fact]
    public void MutatorsThrow()
    {
        var list = new SingleItemList<int>(5);
        IList<int> generic = list;
        IList plain = list;

        Assert.True(generic.IsReadOnly);
        Assert.Throws<NotSupportedException>(() => generic.Add(1));
        Assert.Throws<NotSupportedException>(() => generic.Insert(0, 1));
        Assert.Throws<NotSupportedException>(() => generic.Remove(5));
        Assert.Throws<NotSupportedException>(() => generic.RemoveAt(0));
        Assert.Throws<NotSupportedException>(() => generic.Clear());
        Assert.Throws<NotSupportedException>(() => generic[0] = 1);
        Assert.Throws<NotSupportedException>(() => plain.Add(1));
        Assert.Throws<NotSupportedException>(() => plain[0] = 1);
        // After every rejected change the single item is still 5.
        Assert.Equal(5, generic[0]);
    }

    [Fact]
    public void EnumerationYieldsTheItemOnce()
    {
        var list = new SingleItemList<int>(5);

        // The generic enumerator yields exactly one element.
        Assert.Equal(new[] { 5 }, (IEnumerable<int>)list);

        IEnumerator plain = ((IEnumerable)list).GetEnumerator();
        Assert.True(plain.MoveNext());
        Assert.Equal(5, plain.Current);
        Assert.False(plain.MoveNext());
        // Reset on the non-generic enumerator rewinds it, so the item can be read again.
        plain.Reset();
        Assert.True(plain.MoveNext());
    }
}
