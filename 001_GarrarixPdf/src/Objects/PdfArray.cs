using System.Collections;

namespace Garrarix.Pdf.Objects;

/// <summary>An array object: an ordered list of objects. Every change moves its <see cref="Stamp"/>.</summary>
public sealed class PdfArray : PdfObject, IList<PdfObject>, IReadOnlyList<PdfObject>
{
    private readonly List<PdfObject> _items;

    /// <summary>An empty array.</summary>
    public PdfArray() => _items = [];

    /// <summary>An array of <paramref name="items"/>.</summary>
    public PdfArray(IEnumerable<PdfObject> items) => _items = [.. items];

    /// <summary>An array of <paramref name="items"/>.</summary>
    public PdfArray(params PdfObject[] items) => _items = [.. items];

    /// <inheritdoc />
    public override PdfObjectKind Kind => PdfObjectKind.Array;

    /// <summary>The edit tick of the last change, or 0 for an array never changed since it was made.</summary>
    public long Stamp { get; private set; }

    /// <summary>The number of elements.</summary>
    public int Count => _items.Count;

    bool ICollection<PdfObject>.IsReadOnly => false;

    /// <summary>The element at <paramref name="index"/> as stored; a reference stays a reference.</summary>
    public PdfObject this[int index]
    {
        get => _items[index];
        set
        {
            _items[index] = value ?? PdfNull.Instance;
            Touch();
        }
    }

    /// <summary>The element at <paramref name="index"/> resolved, or null when the index is out of range.</summary>
    public PdfObject? Get(int index) => index >= 0 && index < _items.Count ? _items[index].Resolve() : null;

    /// <summary>Adds an element.</summary>
    public void Add(PdfObject item)
    {
        _items.Add(item ?? PdfNull.Instance);
        Touch();
    }

    /// <summary>Adds elements.</summary>
    public void AddRange(IEnumerable<PdfObject> items)
    {
        _items.AddRange(items);
        Touch();
    }

    /// <summary>Inserts an element.</summary>
    public void Insert(int index, PdfObject item)
    {
        _items.Insert(index, item ?? PdfNull.Instance);
        Touch();
    }

    /// <summary>Removes the element at <paramref name="index"/>.</summary>
    public void RemoveAt(int index)
    {
        _items.RemoveAt(index);
        Touch();
    }

    /// <summary>Removes the first element equal to <paramref name="item"/>.</summary>
    public bool Remove(PdfObject item)
    {
        if (!_items.Remove(item))
            return false;
        Touch();
        return true;
    }

    /// <summary>Removes every element.</summary>
    public void Clear()
    {
        _items.Clear();
        Touch();
    }

    /// <summary>Whether an element equals <paramref name="item"/>.</summary>
    public bool Contains(PdfObject item) => _items.Contains(item);

    /// <summary>The index of the first element equal to <paramref name="item"/>, or -1.</summary>
    public int IndexOf(PdfObject item) => _items.IndexOf(item);

    /// <inheritdoc />
    public void CopyTo(PdfObject[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

    /// <summary>Enumerates the elements as stored.</summary>
    public List<PdfObject>.Enumerator GetEnumerator() => _items.GetEnumerator();

    IEnumerator<PdfObject> IEnumerable<PdfObject>.GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    private void Touch() => Stamp = PdfEditStamp.Next();

    /// <inheritdoc />
    public override string ToString() => "[" + string.Join(" ", _items) + "]";
}
