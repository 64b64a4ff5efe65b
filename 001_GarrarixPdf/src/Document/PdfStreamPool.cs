namespace Garrarix.Pdf.Document;

using System.Buffers.Binary;
using System.Runtime.InteropServices;

using Garrarix.Pdf.Objects;

/// <summary>
/// Remembers the streams already written out in this save, so a stream built again
/// with the same bytes is left as a reference instead of written out another time,
/// which would bring back one copy per time the code draws it.
/// </summary>
internal sealed class PdfStreamPool
{
    /// <summary>A code stream the formatter rewrote may sit in the pool, so this has to bound
    /// the comparing it makes with them; past it a stream loses only the chance of sharing,
    /// never a byte.</summary>
    internal const Int32 MaxCandidates = 16;

    /// <summary>
    /// The 64-bit FNV-1a offset basis and prime.
    /// </summary>
    const UInt64 FnvOffset = 14695981039346656037;
    const UInt64 FnvPrime = 1099511628211;

    /// <summary>
    /// Streams share a key when their length and hash agree; TryFind still compares the bytes and
    /// the dictionary before reusing one.
    /// </summary>
    readonly Dictionary<(Int32, UInt64), List<Entry>> _streams;
    readonly List<Entry> _pending;
    PdfFile _target;

    public PdfStreamPool(PdfFile target)
    {
        this._target = target;
        this._streams = [];
        this._pending = [];
    }

    // A stream under construction may still receive its data and its lengths later, and one
    // with a lazy dictionary yields a different dictionary each time it is read, which would
    // make the finished document an order depending thing with no saving to show for it. A
    // stream reached only through its own resources refers back to itself down another branch
    // of the document, and rewriting that keeps providing new references to look up.
    public static Boolean IsShareable(PdfStream stream)
    {
        if (stream.IsDeferred)
            return false;

        foreach ((PdfName key, PdfObject value) in stream.Dictionary)
        {
            // Length is skipped here just as in Key and SameDictionary, so a Length given as a
            // reference does not block sharing.
            if (Equals(key, PdfName.Length))
                continue;

            if (HasReference(value, depth: 0))
                return false;
        }

        return true;
    }

    public Boolean TryFind(PdfStream stream, out PdfReference reference)
    {
        if (this._streams.TryGetValue(Key(stream), out List<Entry> candidates))
        {
            foreach (Entry candidate in candidates)
            {
                // A settled entry no longer holds its stream, which is then read back
                // from the target instead.
                PdfStream source = candidate.Source
                    ?? (this._target.Objects.Contains(candidate.Reference.Id.Number)
                        ? this._target.Objects[candidate.Reference.Id.Number] as PdfStream
                        : null);

                if (source is { IsDeferred: false } && source.RawData.Span.SequenceEqual(stream.RawData.Span) &&
                    SameDictionary(source.Dictionary, stream.Dictionary))
                {
                    reference = candidate.Reference;
                    return true;
                }
            }
        }

        reference = null;
        return false;
    }

    public void Add(PdfStream source, PdfReference reference)
    {
        (Int32, UInt64) key = Key(source);

        if (!this._streams.TryGetValue(key, out List<Entry> candidates))
            this._streams[key] = candidates = [];

        // A full bucket keeps its first 16 entries; the new stream is still written out but never
        // offered for sharing.
        if (candidates.Count >= MaxCandidates)
            return;

        var entry = new Entry(reference) { Source = source };
        candidates.Add(entry);
        // Pending lists the entries whose Source is dropped in Settle.
        this._pending.Add(entry);
    }

    /// <summary>
    /// Ends the save. The pool gives up its hold on the streams it was handed, so they can be
    /// reclaimed when the write is done; later lookups read them back from the target.
    /// </summary>
    public void Settle()
    {
        foreach (Entry entry in this._pending)
            entry.Source = null;

        this._pending.Clear();
    }

    // The length dominates comparing two streams, and the hash of the attributes tells most
    // of the rest apart before reading any of the data.
    static (Int32, UInt64) Key(PdfStream stream)
    {
        // Entries are hashed in the dictionary's own order, and SameDictionary compares them in
        // that order as well, so the same entries in a different order are never shared.
        UInt64 hash = Hash(FnvOffset, stream.RawData.Span);

        foreach ((PdfName key, PdfObject value) in stream.Dictionary)
            if (!Equals(key, PdfName.Length))
                hash = Hash(Hash(hash, key.Bytes), value);

        return (stream.RawData.Length, hash);
    }

    static UInt64 Hash(UInt64 hash, ReadOnlySpan<Byte> bytes)
    {
        // Eight bytes at a time rather than one, with the remaining bytes taken one by one.
        ReadOnlySpan<UInt64> words = MemoryMarshal.Cast<Byte, UInt64>(bytes);

        foreach (UInt64 word in words)
            hash = (hash ^ word) * FnvPrime;

        foreach (Byte b in bytes[(words.Length * sizeof(UInt64))..])
            hash = (hash ^ b) * FnvPrime;

        return hash;
    }

    static UInt64 Hash(UInt64 hash, PdfObject value)
    {
        // Mixing in the kind keeps the integer 1 and the boolean true from hashing alike.
        hash = (hash ^ (UInt64)value.Kind) * FnvPrime;

        switch (value)
        {
            case PdfName name: return Hash(hash, name.Bytes);
            case PdfString text: return Hash(hash, text.Bytes);
            case PdfInteger number: return (hash ^ (UInt64)number.Value) * FnvPrime;
            case PdfReal real: return (hash ^ (UInt64)BitConverter.DoubleToInt64Bits(real.Value)) * FnvPrime;
            case PdfBoolean flag: return (hash ^ (flag.Value ? 1UL : 0UL)) * FnvPrime;

            case PdfArray array:
                foreach (PdfObject item in array)
                    hash = Hash(hash, item);

                return hash;

            case PdfDictionary dictionary:
                foreach ((PdfName key, PdfObject inner) in dictionary)
                    hash = Hash(Hash(hash, key.Bytes), inner);

                return hash;

            // Other kinds add only their kind, and SameValue settles whether they match.
            default: return hash;
        }
    }

    // Looks for a reference anywhere in the value; nesting deeper than 32 levels counts as
    // holding one.
    static Boolean HasReference(PdfObject value, Int32 depth)
    {
        switch (value)
        {
            case PdfReference: return true;
            case PdfArray array when depth <= 32: return array.Any(item => HasReference(item, depth + 1));

            case PdfDictionary dictionary when depth <= 32:
                return dictionary.Any(entry => HasReference(entry.Value, depth + 1));

            default: return depth > 32;
        }
    }

    static Boolean SameDictionary(PdfDictionary first, PdfDictionary second)
    {
        List<KeyValuePair<PdfName, PdfObject>> firstKeys = [.. first.Where(entry => !Equals(entry.Key, PdfName.Length))];
        List<KeyValuePair<PdfName, PdfObject>> secondKeys = [.. second.Where(entry => !Equals(entry.Key, PdfName.Length))];

        // The counts leave out Length, matching the hash.
        if (firstKeys.Count != secondKeys.Count)
            return false;

        for (Int32 index = 0; index < firstKeys.Count; index++)
        {
            if (!Equals(firstKeys[index].Key, secondKeys[index].Key) ||
                !SameValue(firstKeys[index].Value, secondKeys[index].Value))
                return false;
        }

        return true;
    }

    // Arrays and dictionaries are compared item by item, reals by their value.
    static Boolean SameValue(PdfObject first, PdfObject second) => (first, second) switch
    {
        (PdfArray a, PdfArray b) => a.Count == b.Count && a.Zip(b).All(pair => SameValue(pair.First, pair.Second)),

        (PdfDictionary a, PdfDictionary b) => SameDictionary(a, b),
        (PdfReal a, PdfReal b) => a.Value.Equals(b.Value),

        _ => first.Equals(second)
    };

    sealed class Entry
    {
        public Entry(PdfReference reference) => this.Reference = reference;

        public PdfReference Reference { get; }

        public PdfStream Source { get; set; }
    }
}
