using System.Buffers;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.FileStructure;

/// <summary>
/// Finds the objects whose bodies mention a name, reading the file's bytes rather than parsing it.
///
/// Objects that are already loaded count as mentioning it. Direct objects are read front to back in bounded
/// chunks; each one must start with its own <c>number gen obj</c> header and, measured by the lexer, end
/// before the next one begins. Objects inside an object stream are looked up through the stream's index.
/// </summary>
internal static class PdfNameLocator
{
    // The bytes each read owns; a read also takes OverlapBytes of the next chunk.
    private const int ChunkBytes = 1 << 20;

    // A name that begins near the end of a chunk is read on into these bytes, so it is matched whole.
    private const int OverlapBytes = 64;

    // The largest window a body is re-read into when it did not end inside its chunk.
    private const int MaxObjectHeadBytes = 16 * 1024 * 1024;

    /// <returns>Sorted object numbers, or <c>null</c> when the direct objects cannot be read reliably.</returns>
    public static List<int>? ObjectsMentioning(PdfFile file, string name)
    {
        var key = new byte[name.Length];
        for (var i = 0; i < name.Length; i++) key[i] = (byte)name[i];

        var found = new HashSet<int>();

        var direct = new List<(long Offset, int Number)>();
        var compressed = new Dictionary<int, HashSet<int>>();
        foreach (var number in file.CurrentNumbers())
        {
            // A loaded object is counted without reading its bytes, so it is never missed.
            if (file.IsLoaded(number)) { found.Add(number); continue; }
            if (!file.CrossReference.TryGetEntry(number, out var entry)) continue;

            if (entry.Type == PdfXrefEntryType.InUse)
                direct.Add((entry.Offset, number));
            else if (entry.Type == PdfXrefEntryType.Compressed)
            {
                if (!compressed.TryGetValue(entry.ObjectStreamNumber, out var set))
                    compressed[entry.ObjectStreamNumber] = set = [];
                set.Add(number);
            }
        }
        // Sorting by offset lets the chunks be walked front to back and gives Owner the ascending
        // starts its binary search needs.
        direct.Sort((a, b) => a.Offset.CompareTo(b.Offset));

        // Unreliable direct objects fail the whole call, while object stream failures only widen
        // the result.
        if (!ScanDirect(file, direct, key, found)) return null;

        foreach (var (stream, members) in compressed)
            ScanObjectStream(file, stream, members, key, found);

        var ordered = found.ToList();
        ordered.Sort();
        return ordered;
    }

    private static bool ScanDirect(PdfFile file, List<(long Offset, int Number)> direct, byte[] key,
        HashSet<int> found)
    {
        if (direct.Count == 0) return true; // nothing direct to scan

        var starts = direct.Select(d => d.Offset).ToArray();
        var fileLength = file.Length;
        // An offset outside the file makes the whole answer unreliable.
        if (starts[0] < 0 || starts[^1] >= fileLength) return false;

        var buffer = ArrayPool<byte>.Shared.Rent(ChunkBytes + OverlapBytes);
        try
        {
            long position = 0;
            var next = 0;
            while (position < fileLength)
            {
                var read = file.ReadSourceInto(position,
                    buffer.AsSpan(0, (int)Math.Min(ChunkBytes + OverlapBytes, fileLength - position)));
                if (read <= 0) return false;
                var window = buffer.AsSpan(0, read);

                // Only the first ChunkBytes of a read are owned; the overlap is lookahead. Only
                // the read that reaches the end of the file owns everything, e.g. a 1,500,000-byte
                // file owns 1,048,576 bytes, then the remaining 451,424.
                var ownedThrough = position + read >= fileLength ? read : Math.Min(ChunkBytes, read);

                while (next < direct.Count && direct[next].Offset < position + ownedThrough)
                {
                    // Each object must begin with its own header where the xref places it.
                    var at = direct[next].Offset - position;
                    if (!HeaderAt(window[(int)at..], direct[next].Number)) return false;

                    // And it must end before the next object begins, or before the end of the file.
                    var end = next + 1 < direct.Count ? direct[next + 1].Offset : fileLength;
                    if (!EndsBefore(file, window[(int)at..], direct[next].Offset, end - direct[next].Offset))
                        return false;
                    next++;
                }

                var limit = ownedThrough;
                var at0 = 0;
                // Only solidi in the owned part are searched, so each is counted once, while
                // NameEquals may read the name on into the overlap.
                while (at0 < limit)
                {
                    var hit = window[at0..limit].IndexOf((byte)'/');
                    if (hit < 0) break;
                    at0 = at0 + hit + 1;

                    if (!NameEquals(window[at0..], key)) continue;

                    // The solidus itself is what is located, one byte before at0. A name before
                    // the first object has no owner and is dropped.
                    var owner = Owner(starts, position + at0 - 1);
                    if (owner >= 0) found.Add(direct[owner].Number);
                }

                position += ownedThrough;
            }

            // True only once every direct object's header and extent were checked.
            return next == direct.Count;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    // Whether the object the bytes begin ends before <paramref name="limit"/> — an object of its own, not a
    // spelling that extends into the next one.
    private static bool EndsBefore(PdfFile file, ReadOnlySpan<byte> inChunk, long start, long limit)
    {
        var measured = Measure(inChunk, limit);
        if (measured != Extent.Incomplete) return measured == Extent.Inside;

        // The chunk did not hold enough of the body: read it again from the source in windows that double
        // in size, up to the limit or MaxObjectHeadBytes.
        var latest = (int)Math.Min(limit, MaxObjectHeadBytes);
        var size = Math.Min(latest, 64 * 1024);
        bool result;

        while (true)
        {
            var from = ArrayPool<byte>.Shared.Rent(size);
            try
            {
                var read = file.ReadSourceInto(start, from.AsSpan(0, size));
                if (read <= 0) { result = false; break; }

                measured = Measure(from.AsSpan(0, read), limit);
                // A short read means the source ended; a window already at latest cannot grow.
                // Either way an incomplete body counts as not inside.
                if (measured != Extent.Incomplete || read < size || size == latest) { result = measured == Extent.Inside; break; }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(from);
            }

            // Doubling from 64 KiB reaches the 16 MiB cap after nine reads; the long multiply
            // keeps size*2 from overflowing int.
            size = (int)Math.Min(size * 2L, latest);
        }

        return result;
    }

    private enum Extent { Inside, Overlaps, Incomplete }

    // Skips the three header tokens, then follows array and dictionary nesting with the lexer until it
    // closes. When the bytes run out first, the body overlaps the limit if the bytes reached it, and is
    // incomplete otherwise.
    private static Extent Measure(ReadOnlySpan<byte> bytes, long limit)
    {
        // When the bytes reach the limit, the lexer is cut there and running out means the body
        // crosses into the next object. Otherwise more bytes could still close it.
        var room = bytes.Length >= limit;
        var lexer = new PdfLexer(room ? bytes[..(int)limit] : bytes);
        var reaches = room ? Extent.Overlaps : Extent.Incomplete;

        for (var i = 0; i < 3; i++)
            if (lexer.Next() == PdfTokenKind.EndOfInput) return reaches;

        // Only the first value after the header is followed, so stream data after a dictionary is
        // never measured.
        var depth = 0;
        do
        {
            var token = lexer.Next();
            if (token == PdfTokenKind.EndOfInput || !lexer.IsTerminated) return reaches;

            depth += token switch
            {
                PdfTokenKind.ArrayStart or PdfTokenKind.DictionaryStart => 1,
                PdfTokenKind.ArrayEnd or PdfTokenKind.DictionaryEnd => -1,
                _ => 0,
            };
        } while (depth > 0);

        return Extent.Inside;
    }

    private static void ScanObjectStream(PdfFile file, int streamNumber, HashSet<int> members,
        byte[] key, HashSet<int> found)
    {
        // A stream that cannot be read counts all its members as mentioning the name, and so does a member
        // whose body cannot be found in it.
        ObjectStreamIndex? index;
        try { index = file.ObjectStreamIndexOf(streamNumber); }
        catch (Exception ex) when (ex is PdfParseException or FormatException or InvalidDataException
                                    or NotSupportedException)
        {
            found.UnionWith(members);
            return;
        }

        if (index is null) { found.UnionWith(members); return; }

        foreach (var number in members)
        {
            // A missing entry or body is counted as mentioning, as for an unreadable stream.
            if (!file.CrossReference.TryGetEntry(number, out var entry)
                || !index.TryGetBody(number, entry.IndexInStream, out var body)
                || Mentions(body.Span, key)) found.Add(number);
        }
    }

    private static bool Mentions(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> key)
    {
        var at = 0;
        while (at < bytes.Length)
        {
            var hit = bytes[at..].IndexOf((byte)'/');
            if (hit < 0) return false;
            at += hit + 1;
            if (NameEquals(bytes[at..], key)) return true;
        }

        return false;
    }

    // The index of the last body starting at or before <paramref name="position"/>, or -1 before the first.
    private static int Owner(long[] starts, long position)
    {
        var index = Array.BinarySearch(starts, position);
        if (index >= 0)
        {
            while (index + 1 < starts.Length && starts[index + 1] == position) index++;
            return index;
        }

        // A miss gives the complement of the next larger start, e.g. starts [10, 50, 90] and
        // position 60 give ~2, so 1; position 5 gives -1.
        return ~index - 1;
    }

    // A name as the reader reads it: the bytes after its solidus, up to the first delimiter, with any `#xx`
    // escape decoded — a name written with escapes is the same name.
    internal static bool NameEquals(ReadOnlySpan<byte> after, ReadOnlySpan<byte> key)
    {
        var i = 0;
        var k = 0;
        while (i < after.Length && !PdfLexer.IsWhitespace(after[i]) && !PdfLexer.IsDelimiter(after[i]))
        {
            var b = after[i];
            // A solidus followed by A#42 spells the same name as AB. A '#' without two hex digits
            // is taken literally.
            if (b == (byte)'#' && i + 2 < after.Length && IsHex(after[i + 1]) && IsHex(after[i + 2]))
            {
                b = (byte)((Hex(after[i + 1]) << 4) | Hex(after[i + 2]));
                i += 3;
            }
            else
            {
                i++;
            }

            if (k >= key.Length || b != key[k]) return false;
            k++;
        }

        // The name must end exactly where the key does, so key "F" does not match "/Font".
        return k == key.Length;
    }

    // `number gen obj`, skipping whitespace between the tokens.
    private static bool HeaderAt(ReadOnlySpan<byte> bytes, int number)
    {
        var p = 0;
        if (!ReadInteger(bytes, ref p, out var n) || n != number
            || !SkipWhitespace(bytes, ref p, required: true)
            || !ReadInteger(bytes, ref p, out _))
            return false;
        SkipWhitespace(bytes, ref p, required: false);

        return bytes[p..].StartsWith("obj"u8);
    }

    private static bool ReadInteger(ReadOnlySpan<byte> bytes, ref int p, out long value)
    {
        value = 0;
        var start = p;
        // At most ten digits keep value within long. A longer run leaves a digit where whitespace
        // or "obj" is required, so the header is rejected.
        while (p < bytes.Length && bytes[p] is >= (byte)'0' and <= (byte)'9' && p - start < 10)
        {
            value = value * 10 + (bytes[p] - '0');
            p++;
        }

        return p > start;
    }

    private static bool SkipWhitespace(ReadOnlySpan<byte> bytes, ref int p, bool required)
    {
        var start = p;
        while (p < bytes.Length && PdfLexer.IsWhitespace(bytes[p])) p++;
        return !required || p > start;
    }

    private static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9'
        or >= (byte)'A' and <= (byte)'F' or >= (byte)'a' and <= (byte)'f';

    /// <summary>
    /// Only called after IsHex. OR-ing 0x20 lowercases A to F.
    /// </summary>
    private static int Hex(byte b) => b <= (byte)'9' ? b - '0' : (b | 0x20) - 'a' + 10;
}
