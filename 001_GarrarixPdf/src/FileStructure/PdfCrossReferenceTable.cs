using System.Collections;

namespace Garrarix.Pdf.FileStructure;

/// <summary>
/// Where one object is, as recorded by the file's cross-reference tables — either at an offset in the file, or
/// compressed inside an object stream.
/// </summary>
public readonly record struct PdfXrefEntry(
    PdfXrefEntryType Type,
    long Offset,
    int Generation,
    int ObjectStreamNumber,
    int IndexInStream)
{
    /// <summary>A free entry: the object does not exist.</summary>
    public static PdfXrefEntry Free(int generation) => new(PdfXrefEntryType.Free, 0, generation, 0, 0);

    /// <summary>An object found at a byte offset of the file.</summary>
    public static PdfXrefEntry InUse(long offset, int generation) => new(PdfXrefEntryType.InUse, offset, generation, 0, 0);

    /// <summary>An object stored inside an object stream.</summary>
    public static PdfXrefEntry Compressed(int objectStreamNumber, int index) => new(PdfXrefEntryType.Compressed, 0, 0, objectStreamNumber, index);
}

/// <summary>One section of a file's cross-reference data.</summary>
public readonly record struct PdfXrefSection(long Offset, bool IsStream);

/// <summary>
/// The merged cross-reference data of a whole file: one index from object number to where that object is.
/// </summary>
public sealed class PdfCrossReferenceTable
{
    /// <summary>
    /// The key is the object number alone, so there is one entry per number whatever its
    /// generation.
    /// </summary>
    private readonly Dictionary<int, PdfXrefEntry> _entries = [];

    /// <summary>The number of distinct object numbers recorded.</summary>
    public int Count => _entries.Count;

    /// <summary>The object numbers recorded, in ascending order.</summary>
    public IEnumerable<int> ObjectNumbers => _entries.Keys.Order();

    /// <summary>The largest object number recorded, or -1.</summary>
    public int MaxObjectNumber => _entries.Count == 0 ? -1 : _entries.Keys.Max();

    /// <summary>Looks up the entry for an object number.</summary>
    public bool TryGetEntry(int number, out PdfXrefEntry entry) => _entries.TryGetValue(number, out entry);

    /// <summary>
    /// On a duplicate number the existing entry is kept and false is returned. Which section is
    /// added first therefore decides which one wins.
    /// </summary>
    internal bool TryAdd(int number, PdfXrefEntry entry) => _entries.TryAdd(number, entry);

    /// <summary>
    /// This replaces any existing entry unconditionally.
    /// </summary>
    internal void Set(int number, PdfXrefEntry entry) => _entries[number] = entry;
}
