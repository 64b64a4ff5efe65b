using System.Collections;

namespace Garrarix.Pdf.Objects;

/// <summary>
/// A dictionary object: names mapped to objects, kept in the order they were added. Every change
/// moves its <see cref="Stamp"/>. The typed getters resolve references and answer null for an
/// absent entry or one of another type.
/// </summary>
public sealed class PdfDictionary : PdfObject, IEnumerable<KeyValuePair<PdfName, PdfObject>>
{
    private readonly OrderedDictionary<PdfName, PdfObject> _entries;

    /// <summary>An empty dictionary.</summary>
    public PdfDictionary() => _entries = [];

    /// <summary>A dictionary holding <paramref name="entries"/>.</summary>
    public PdfDictionary(IEnumerable<KeyValuePair<PdfName, PdfObject>> entries)
    {
        _entries = [];
        foreach (var (key, value) in entries)
            _entries[key] = value;
    }

    /// <inheritdoc />
    public override PdfObjectKind Kind => PdfObjectKind.Dictionary;

    /// <summary>The edit tick of the last change, or 0 for a dictionary never changed since it was made.</summary>
    public long Stamp { get; private set; }

    /// <summary>The number of entries.</summary>
    public int Count => _entries.Count;

    /// <summary>The keys, in order.</summary>
    public IEnumerable<PdfName> Keys => _entries.Keys;

    /// <summary>The values as stored, in order.</summary>
    public IEnumerable<PdfObject> Values => _entries.Values;

    /// <summary>
    /// The value stored under <paramref name="key"/>, unresolved, or null when there is none.
    /// Setting null removes the entry.
    /// </summary>
    public PdfObject? this[PdfName key]
    {
        get => _entries.TryGetValue(key, out var value) ? value : null;
        set
        {
            if (value is null)
                Remove(key);
            else
            {
                _entries[key] = value;
                Touch();
            }
        }
    }

    /// <summary>Sets <paramref name="key"/> to <paramref name="value"/>, replacing any earlier value.</summary>
    public void Add(PdfName key, PdfObject value) => this[key] = value;

    /// <summary>Sets <paramref name="key"/> to <paramref name="value"/>; null removes the entry.</summary>
    public void Set(PdfName key, PdfObject? value) => this[key] = value;

    /// <summary>Removes the entry; false when there was none.</summary>
    public bool Remove(PdfName key)
    {
        if (!_entries.Remove(key))
            return false;
        Touch();
        return true;
    }

    /// <summary>Removes every entry.</summary>
    public void Clear()
    {
        _entries.Clear();
        Touch();
    }

    /// <summary>Whether the dictionary has an entry for <paramref name="key"/>.</summary>
    public bool ContainsKey(PdfName key) => _entries.ContainsKey(key);

    /// <summary>The stored, unresolved value of <paramref name="key"/>.</summary>
    public bool TryGetValue(PdfName key, out PdfObject value) => _entries.TryGetValue(key, out value!);

    /// <summary>The value of <paramref name="key"/> resolved, or null when it is absent or null.</summary>
    public PdfObject? Get(PdfName key)
    {
        var value = this[key]?.Resolve();
        return value is PdfNull ? null : value;
    }

    /// <summary>The value of <paramref name="key"/> as a dictionary (a stream's dictionary does not count).</summary>
    public PdfDictionary? GetDictionary(PdfName key) => Get(key) as PdfDictionary;

    /// <summary>The value of <paramref name="key"/> as an array.</summary>
    public PdfArray? GetArray(PdfName key) => Get(key) as PdfArray;

    /// <summary>The value of <paramref name="key"/> as a name.</summary>
    public PdfName? GetName(PdfName key) => Get(key) as PdfName;

    /// <summary>The value of <paramref name="key"/> as a stream.</summary>
    public PdfStream? GetStream(PdfName key) => Get(key) as PdfStream;

    /// <summary>The value of <paramref name="key"/> as a string.</summary>
    public PdfString? GetString(PdfName key) => Get(key) as PdfString;

    /// <summary>The integer value of <paramref name="key"/>, or <paramref name="fallback"/> when it has none that fits.</summary>
    public int GetInt(PdfName key, int fallback = 0) =>
        Get(key) is PdfInteger integer && integer.Value is >= int.MinValue and <= int.MaxValue ? (int)integer.Value : fallback;

    /// <summary>The integer value of <paramref name="key"/>.</summary>
    public bool TryGetInteger(PdfName key, out long value)
    {
        if (Get(key) is PdfInteger integer)
        {
            value = integer.Value;
            return true;
        }
        value = 0;
        return false;
    }

    /// <summary>A new dictionary with the same entries; the values themselves are shared, not copied.</summary>
    public PdfDictionary Clone() => new(_entries);

    /// <summary>Enumerates the entries as stored, in order.</summary>
    public IEnumerator<KeyValuePair<PdfName, PdfObject>> GetEnumerator() => _entries.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal void Touch() => Stamp = PdfEditStamp.Next();

    /// <inheritdoc />
    public override string ToString() => "<<" + string.Join(" ", _entries.Select(entry => "/" + entry.Key + " " + entry.Value)) + ">>";
}
