using System.Collections;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A read-only copy of a list that equals another such copy with the same items in the same order, so the
/// records that hold one compare by their items.
/// </summary>
internal sealed class ArrayEquatableList<T>(IEnumerable<T> items) : IReadOnlyList<T>, IEquatable<ArrayEquatableList<T>>
{
    private readonly T[] _items = [.. items];

    public T this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Equals(ArrayEquatableList<T>? other) => other is not null && _items.SequenceEqual(other._items);

    public override bool Equals(object? obj) => Equals(obj as ArrayEquatableList<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (T item in _items) hash.Add(item);
        return hash.ToHashCode();
    }
}
