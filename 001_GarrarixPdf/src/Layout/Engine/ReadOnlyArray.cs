namespace Garrarix.Pdf.Layout.Engine;

/// <summary>An array seen as a read-only list, so that a list built once is shared without being copied again.</summary>
internal sealed class ReadOnlyArray<T>(T[] items) : IReadOnlyList<T>
{
    private readonly T[] _items = items;

    /// <summary>The number of items.</summary>
    public int Count => _items.Length;

    /// <summary>The item at <paramref name="index"/>.</summary>
    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
}
