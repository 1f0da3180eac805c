/*
 * Copies the items once into a private array. Equality is by element sequence, and the hash is
 * built from the same elements in order, so two arrays holding equal items in the same order are
 * equal and hash alike.
 */
using System.Collections;

namespace GalbeTor.Geometry;

/// <summary>A read-only list that compares by content, so that records holding it compare by value.</summary>
public sealed class EquatableArray<T> : IReadOnlyList<T>, IEquatable<EquatableArray<T>>
{
    private readonly T[] _items;

    public EquatableArray(IEnumerable<T> items) => _items = items.ToArray();

    public int Count => _items.Length;
    public T this[int index] => _items[index];

    /// <summary>
    /// SequenceEqual also requires equal lengths, and a null other is never equal.
    /// </summary>
    public bool Equals(EquatableArray<T>? other) => other is not null && _items.SequenceEqual(other._items);
    public override bool Equals(object? obj) => obj is EquatableArray<T> other && Equals(other);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
