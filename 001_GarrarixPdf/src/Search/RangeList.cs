using System.Collections;

namespace Garrarix.Pdf.Search;

/// <summary>
/// The read-only view a result set keeps of the list it was built from: the list is wrapped, not
/// copied, and the set hands out no way back to the list, so the set stays as built.
/// </summary>
internal sealed class RangeList<T> : IReadOnlyList<T>
{
    private readonly List<T> _items;

    public RangeList(List<T> items) => _items = items;

    public int Count => _items.Count;
    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
