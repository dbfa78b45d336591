/*
 * Presents one captured value as an immutable list of length one through every generic and
 * non-generic list and collection interface. Reads answer straight from the item: every Count is
 * 1, index 0 is the only valid index, and lookups use the default equality comparer. Each member
 * that would add, remove, insert, clear or replace throws NotSupportedException, and both
 * IsReadOnly flags report true. Enumeration goes through a nested enumerator that yields the item
 * exactly once.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CoreAffinity
{
  internal sealed class SingleItemList<T>(T item) : IList, ICollection, IEnumerable<T>, IReadOnlyList<T>, IReadOnlyCollection<T>, IEnumerable, IList<T>, ICollection<T>
  {
    IEnumerator IEnumerable.GetEnumerator()
    {
      return new SingleItemEnumerator(item);
    }

    int ICollection.Count
    {
      get
      {
        return 1;
      }
    }

    bool ICollection.IsSynchronized
    {
      get
      {
        return false;
      }
    }

    object ICollection.SyncRoot
    {
      get
      {
        // The list itself serves as the lock object, and IsSynchronized reports false, so callers
        // must take that lock themselves.
        return this;
      }
    }

    void ICollection.CopyTo(Array array, int i)
    {
      // Writes the single item at position i; any range or type checking comes from
      // Array.SetValue.
      array.SetValue(item, i);
    }

    object? IList.this[int i]
    {
      get
      {
        // Any index other than 0 throws IndexOutOfRangeException rather than
        // ArgumentOutOfRangeException, and the setter always throws.
        switch (i)
        {
          case 0:
            return item;
          default:
            throw new IndexOutOfRangeException();
        }
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    bool IList.IsFixedSize
    {
      get
      {
        return true;
      }
    }

    bool IList.IsReadOnly
    {
      get
      {
        return true;
      }
    }

    int IList.Add(object? value)
    {
      throw new NotSupportedException();
    }

    void IList.Clear()
    {
      throw new NotSupportedException();
    }

    bool IList.Contains(object? value)
    {
      // The cast to T throws InvalidCastException when value is an object of some other type.
      return EqualityComparer<T>.Default.Equals(item, (T)value);
    }

    int IList.IndexOf(object value)
    {
      // Returns 0 when value equals the item under the default comparer, otherwise -1, since 0 is
      // the only position.
      if (!EqualityComparer<T>.Default.Equals(item, (T)value))
      {
        return -1;
      }
      return 0;
    }

    void IList.Insert(int i, object? value)
    {
      throw new NotSupportedException();
    }

    void IList.Remove(object? value)
    {
      throw new NotSupportedException();
    }

    void IList.RemoveAt(int i)
    {
      throw new NotSupportedException();
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      return new SingleItemEnumerator(item);
    }

    int IReadOnlyCollection<T>.Count
    {
      get
      {
        return 1;
      }
    }

    T IReadOnlyList<T>.this[int i]
    {
      get
      {
        switch (i)
        {
          case 0:
            return item;
          default:
            throw new IndexOutOfRangeException();
        }
      }
    }

    int ICollection<T>.Count
    {
      get
      {
        return 1;
      }
    }

    bool ICollection<T>.IsReadOnly
    {
      get
      {
        return true;
      }
    }

    void ICollection<T>.Add(T i)
    {
      throw new NotSupportedException();
    }

    void ICollection<T>.Clear()
    {
      throw new NotSupportedException();
    }

    bool ICollection<T>.Contains(T i)
    {
      return EqualityComparer<T>.Default.Equals(item, i);
    }

    void ICollection<T>.CopyTo(T[] array, int i)
    {
      // Writes only array[i], so the array must have at least i + 1 elements or the store throws.
      array[i] = item;
    }

    bool ICollection<T>.Remove(T i)
    {
      throw new NotSupportedException();
    }

    T IList<T>.this[int i]
    {
      get
      {
        switch (i)
        {
          case 0:
            return item;
          default:
            throw new IndexOutOfRangeException();
        }
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    int IList<T>.IndexOf(T i)
    {
      if (!EqualityComparer<T>.Default.Equals(item, i))
      {
        return -1;
      }
      return 0;
    }

    void IList<T>.Insert(int i, T j)
    {
      throw new NotSupportedException();
    }

    void IList<T>.RemoveAt(int i)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Yields the stored item once: the first MoveNext returns true and later calls return false
    /// until Reset re-arms it. Each GetEnumerator call creates a fresh instance, so separate
    /// enumerations do not affect each other.
    /// </summary>
    private sealed class SingleItemEnumerator : IEnumerator, IEnumerator<T>
    {
      public SingleItemEnumerator(T item)
      {
        this.item = item;
      }

      /// <summary>
      /// Returns the item whether or not MoveNext has run, so reading Current before the first move
      /// or after the end does not throw.
      /// </summary>
      object IEnumerator.Current
      {
        get
        {
          return this.item;
        }
      }

      T IEnumerator<T>.Current
      {
        get
        {
          return this.item;
        }
      }

      bool IEnumerator.MoveNext()
      {
        if (this.hasMoved)
        {
          return false;
        }
        return this.hasMoved = true;
      }

      void IEnumerator.Reset()
      {
        this.hasMoved = false;
      }

      /// <summary>
      /// The enumerator holds no resources, so there is nothing to release.
      /// </summary>
      void IDisposable.Dispose()
      {
      }

      private readonly T item;

      private bool hasMoved;
    }
  }
}
