/*
 * Builds the byte images of the pieces of a linearized PDF: cross-reference streams and classic
 * tables, the linearization dictionary, the first-page trailer and the hint stream. Each builder
 * writes into an ArrayBufferWriter and returns its own byte array, so a caller can join the pieces
 * and add up their lengths to get offsets. Padded gives the linearization dictionary and
 * first-page trailer a reserved size, so values known only later can be written in without moving
 * anything. RemapReferences renumbers references into the output numbering, and
 * SerializeLinearized applies it together with the security handler to each object.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Writing;

internal sealed partial class PdfFileWriter
{
    /// <summary>
    /// Packs each row as a type byte, then Value big-endian in offsetWidth bytes, then Extra in
    /// generationWidth bytes, and deflates the result; with offsetWidth 3 and generationWidth 1,
    /// ten rows take 50 bytes before compression. rows must not be empty, because Enumerable.Max
    /// throws on an empty sequence.
    /// </summary>
    private byte[] XrefStreamObject(int number, int size, int firstNumber, List<(byte Type, long Value, int Extra)> rows,
        int offsetWidth, PdfDictionary extra)
    {
        int generationWidth = BytesFor(rows.Max(static row => row.Extra));
        int width = 1 + offsetWidth + generationWidth;
        byte[] data = new byte[rows.Count * width];
        for (int i = 0; i < rows.Count; i++)
        {
            Span<byte> row = data.AsSpan(i * width, width);
            row[0] = rows[i].Type;
            WriteBigEndian(row.Slice(1, offsetWidth), rows[i].Value);
            WriteBigEndian(row.Slice(1 + offsetWidth, generationWidth), rows[i].Extra);
        }

        var dictionary = new PdfDictionary
        {
            { PdfName.Type, PdfName.XRef },
            { PdfName.Size, PdfInteger.Of(size) }
        };

        // An Index array is only required when the section does not begin at object zero and run
        // without a gap – a full table starting at zero leaves it out.
        if (firstNumber != 0 || rows.Count != size)
        {
            // The Index pair is the first object number and the number of rows, for example [12 5]
            // for objects 12 to 16.
            dictionary.Add(PdfName.Index, new PdfArray([PdfInteger.Of(firstNumber), PdfInteger.Of(rows.Count)]));
        }

        dictionary.Add(PdfName.W, new PdfArray([PdfInteger.Of(1), PdfInteger.Of(offsetWidth), PdfInteger.Of(generationWidth)]));

        foreach (KeyValuePair<PdfName, PdfObject> entry in extra)
        {
            dictionary.Add(entry.Key, entry.Value);
        }
        // Filter is added last because the row data is always passed through Deflate below.
        dictionary.Add(PdfName.Filter, PdfName.FlateDecode);

        var writer = new ArrayBufferWriter<byte>();
        WriteObjectHeader(writer, number, 0);
        PdfObjectWriter.WriteStream(writer, dictionary, Deflate(data, _options.CompressionLevel));
        writer.Write("\nendobj\n"u8);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Writes one object under its output number with generation 0, renaming its references through
    /// remap and encrypting it unless it is excluded below.
    /// </summary>
    private byte[] SerializeLinearized(PdfObjectId sourceId, PdfObject value, int number, Func<PdfObject, PdfObject> remap)
    {
        var writer = new ArrayBufferWriter<byte>();
        var id = new PdfObjectId(number, 0);

        // The source's own encryption dictionary, and an object marked -1, are written without encryption.
        PdfSecurityHandler? crypt = sourceId.Number == -1 || (sourceId.Number > 0 && sourceId.Number == _sourceEncryptNumber)
            ? null : _crypt;
        WriteObjectHeader(writer, number, 0);
        if (value is PdfStream stream)
        {
            // A negative source number or a pending edit marks the object as new, so its stream is
            // treated as changed and not as copied from the source file.
            bool isNew = sourceId.Number < 0 || _file.TryGetEdit(sourceId.Number, out _);
            bool changed = isNew || _file.IsChanged(sourceId.Number);
            bool fromSource = !isNew && _file.SourceOf(sourceId.Number) is not null;
            WriteStream(writer, stream, changed, crypt, id, fromSource, sourceId, v => (PdfDictionary)remap(v));
        }
        else
        {
            PdfObject body = remap(value);
            // Encryption is keyed by the output id rather than sourceId, because readers decrypt
            // using the number the object carries in the written file.
            PdfObjectWriter.Write(writer, crypt is null ? body : crypt.EncryptValue(body, id));
        }
        writer.Write("\nendobj\n"u8);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Returns a renumbered copy in which every reference found in numbers points to its new number
    /// with generation 0, and any other reference becomes null. Arrays and dictionaries are rebuilt
    /// and all other values are shared unchanged. The depth limit also stops self-containing
    /// structures, which would otherwise recurse without end.
    /// </summary>
    private static PdfObject RemapReferences(PdfObject value, Dictionary<PdfObjectId, int> numbers, int depth)
    {
        if (depth > 256) throw new InvalidOperationException("Arrays and dictionaries nest deeper than 256 levels, or contain themselves.");
        switch (value)
        {
            case PdfReference reference:
                return numbers.TryGetValue(reference.Id, out int remapped) ? new PdfReference(new PdfObjectId(remapped, 0), null) : PdfNull.Instance;
            case PdfArray array:
            {
                var children = new PdfObject[array.Count];
                for (int i = 0; i < children.Length; i++) children[i] = RemapReferences(array[i], numbers, depth + 1);
                return new PdfArray(children);
            }
            case PdfDictionary dictionary:
            {
                var copy = new PdfDictionary();
                foreach (KeyValuePair<PdfName, PdfObject> entry in dictionary) copy.Add(entry.Key, RemapReferences(entry.Value, numbers, depth + 1));
                return copy;
            }
            default:
                return value;
        }
    }

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>
    /// Fills one 20-byte classic xref entry at position at and moves at forward by 20; offset 1234
    /// gives "0000001234 00000 n\r\n".
    /// </summary>
    private static void WriteEntry(byte[] entries, ref int at, long offset)
    {
        Span<byte> entry = entries.AsSpan(at, 20);
        offset.TryFormat(entry[..10], out _, "D10", CultureInfo.InvariantCulture);
        "00000 n\r\n"u8.CopyTo(entry[11..]);
        entry[10] = (byte)' ';
        at = at + 20;
    }

    // Every linearized section reserves a fixed amount of space and is padded out to it, so the
    // offsets of everything can fix up the numbers it embeds such as /L or /Prev afterwards, without
    // the layout moving.
    private static byte[] LinearizationDictionary(int number, long length, long hintOffset, long hintLength, int firstPage, long firstPageEnd, int pages, long mainEntries, int reserved)
        => Padded(string.Create(CultureInfo.InvariantCulture, $"{number} 0 obj\n<</Linearized 1 /L {length} /H [{hintOffset} {hintLength}] /O {firstPage} /E {firstPageEnd} /N {pages} /T {mainEntries}>>"), "\nendobj\n", reserved);

    /// <summary>
    /// Copies the trailer except Size and Prev, then sets Size and points Prev at the main
    /// cross-reference offset, padded to the reserved length.
    /// </summary>
    private static byte[] FirstPageTrailer(PdfDictionary trailer, int size, long mainXref, int reserved)
    {
        var dictionary = new PdfDictionary();
        foreach (KeyValuePair<PdfName, PdfObject> entry in trailer)
        {
            if (!PdfName.Size.Equals(entry.Key) && !PdfName.Prev.Equals(entry.Key)) dictionary.Add(entry.Key, entry.Value);
        }
        dictionary.Add(PdfName.Size, PdfInteger.Of(size));
        dictionary.Add(PdfName.Prev, PdfInteger.Of(mainXref));

        var writer = new ArrayBufferWriter<byte>();
        writer.Write("trailer\n"u8);
        PdfObjectWriter.Write(writer, dictionary);
        // Latin1 maps each byte to one char and back, so the serialized dictionary bytes survive
        // the string round trip unchanged.
        return Padded(Encoding.Latin1.GetString(writer.WrittenSpan), "\nstartxref\n0\n%%EOF\n", reserved);
    }

    /// <summary>
    /// Places spaces between body and tail to reach reserved characters, for example reserved 100,
    /// body 70 and tail 8 give 22 spaces. If body and tail are already longer, no padding is added
    /// and the result exceeds reserved. Latin1 makes the byte count equal the character count.
    /// </summary>
    private static byte[] Padded(string body, string tail, int reserved)
    {
        int padding = Math.Max(0, reserved - body.Length - tail.Length);
        return Encoding.Latin1.GetBytes(body + new string(' ', padding) + tail);
    }

    /// <summary>
    /// Writes head, the free entry for object 0, and then one in-use entry for each object at
    /// consecutive offsets from start; bodies of 120 and 80 bytes from start 500 give entries at
    /// 500 and 620.
    /// </summary>
    private static byte[] MainCrossReference(byte[] head, List<byte[]> objects, long start, int count, long firstXrefOffset)
    {
        var writer = new ArrayBufferWriter<byte>();
        writer.Write(head);
        writer.Write("0000000000 65535 f\r\n"u8);
        long offset = start;
        // One buffer is reused for every entry, and at is reset each time so WriteEntry always
        // fills it from the beginning.
        var entries = new byte[20];
        foreach (byte[] body in objects)
        {
            // The generation number is always zero for an object this writer emits, so only the byte
            // offset of each 20-byte entry moves.
            int at = 0;
            WriteEntry(entries, ref at, offset);
            writer.Write(entries);
            offset += body.Length;
        }
        writer.Write("trailer\n"u8);
        PdfObjectWriter.Write(writer, new PdfDictionary { { PdfName.Size, PdfInteger.Of(count) } });
        WriteStartXref(writer, firstXrefOffset);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Emits the page offset hint table, then the shared object hint table, then an outline entry
    /// if there is one, as big-endian bit fields. Each per-page array is flushed to a byte boundary
    /// before the next one begins.
    /// </summary>
    private byte[] BuildHintStream(LinearGraph graph, LinearLayout layout, Dictionary<PdfObjectId, int> numbers,
        int hintNumber, List<byte[]> part6, List<byte[]> back, long part6Free, long backFree)
    {
        int pages = layout.Pages.Count;
        var groups = new long[pages];
        var groupCounts = new int[pages];

        // The first page's shared group is part 6; every later page's group is the run of its own
        // content objects in the main section, owned exclusively by it.
        groupCounts[0] = part6.Count;
        groups[0] = part6.Sum(static b => (long)b.Length);
        // back is read from its start in page order, so its first entries must be the objects of
        // pages two onward, using up the PageObjectCounts of those pages.
        int at = 0;
        for (int i = 1; i < pages; i++)
        {
            groupCounts[i] = layout.PageObjectCounts[i];
            for (int c = 0; c < layout.PageObjectCounts[i]; c++) groups[i] += back[at++].Length;
        }

        // Shared object identifiers are indexes into this list: the part 6 objects first, then the
        // Part8 objects, which follow the Part7 entries in back.
        var shared = new List<long>(part6.Count + layout.Part8.Count);
        shared.AddRange(part6.Select(static b => (long)b.Length));
        shared.AddRange(back.Skip(layout.Part7.Count).Take(layout.Part8.Count).Select(static b => (long)b.Length));

        int minObjects = groupCounts.Min(), maxObjects = groupCounts.Max();
        long minLength = groups.Min(), maxLength = groups.Max();
        int maxIdentifiers = layout.SharedOfPage.Max(static s => s.Count);

        var bits = new BitWriter();
        // Widths are the bits needed for the spread, so object counts from 3 to 10 give a
        // difference of 7 and 3 bits. Equal values give 0 bits, and every per-page item is then
        // written with zero width.
        int differenceObjectBits = BitCount(maxObjects - minObjects), differenceLengthBits = BitCount(maxLength - minLength);
        int identifierBits = BitCount(maxIdentifiers), sharedBits = BitCount(shared.Count);

        bits.Write(minObjects, 32);
        bits.Write(part6Free, 32);
        bits.Write(differenceObjectBits, 16);
        bits.Write(minLength, 32);
        bits.Write(differenceLengthBits, 16);
        bits.Write(0, 32);
        bits.Write(0, 16);
        bits.Write(minLength, 32);
        bits.Write(differenceLengthBits, 16);
        bits.Write(identifierBits, 16);
        bits.Write(sharedBits, 16);
        bits.Write(0, 16);
        bits.Write(4, 16);
        for (int i = 0; i < pages; i++) bits.Write(groupCounts[i] - minObjects, differenceObjectBits);
        bits.Flush();
        for (int i = 0; i < pages; i++) bits.Write(groups[i] - minLength, differenceLengthBits);
        bits.Flush();
        for (int i = 0; i < pages; i++) bits.Write(layout.SharedOfPage[i].Count, identifierBits);
        bits.Flush();
        for (int i = 0; i < pages; i++)
        {
            foreach (int identifier in layout.SharedOfPage[i]) bits.Write(identifier, sharedBits);
        }
        bits.Flush();
        for (int i = 0; i < pages; i++) bits.Write(groups[i] - minLength, differenceLengthBits);
        bits.Flush();

        // The position after the page table has been flushed becomes the S entry, which locates
        // the shared object table in the stream.
        int itemSOffset = bits.Length;

        long minShared = shared.Min(), maxShared = shared.Max();
        int differenceSharedBits = BitCount(maxShared - minShared);
        // With no Part8 objects, both the first shared object number and its offset are written as
        // 0.
        int firstShared = layout.Part8.Count > 0 ? numbers[layout.Part8[0]] : 0;
        // The shared section starts after all Part7 bodies, measured from backFree.
        long offsetSharedSection = layout.Part8.Count > 0 ? backFree + back.Take(layout.Part7.Count).Sum(static b => (long)b.Length) : 0;

        bits.Write(firstShared, 32);
        bits.Write(offsetSharedSection, 32);
        bits.Write(part6.Count, 32);
        bits.Write(shared.Count, 32);
        bits.Write(0, 16);
        bits.Write(minShared, 32);
        bits.Write(differenceSharedBits, 16);
        foreach (long length in shared) bits.Write(length - minShared, differenceSharedBits);
        bits.Flush();
        // One zero bit per shared object fills the signature-present flags.
        foreach (long _ in shared) bits.Write(0, 1);
        bits.Flush();

        var dictionary = new PdfDictionary
        {
            { PdfName.Of("S"), PdfInteger.Of(itemSOffset) }
        };
        // The outline entry starts at the current stream position. first and count index bodies in
        // part 6 or in back, and graph.OutlinesId must have an entry in numbers.
        if (layout.Outlines is { } o)
        {
            dictionary.Add(PdfName.Of("O"), PdfInteger.Of(bits.Length));
            var (part, first, count) = o;
            long outlineOffset, outlineLength;
            if (part == 6)
            {
                outlineOffset = part6Free + part6.Take(first).Sum(static b => (long)b.Length);
                outlineLength = part6.Skip(first).Take(count).Sum(static b => (long)b.Length);
            }
            else
            {
                outlineOffset = backFree + back.Take(first).Sum(static b => (long)b.Length);
                outlineLength = back.Skip(first).Take(count).Sum(static b => (long)b.Length);
            }
            bits.Write(numbers[graph.OutlinesId!.Value], 32);
            bits.Write(outlineOffset, 32);
            bits.Write(count, 32);
            bits.Write(outlineLength, 32);
        }
        var encoded = bits.ToArray();
        var id = new PdfObjectId(hintNumber, 0);
        // Only the raw hint bytes are encrypted, under the hint object's own number. The
        // dictionary has no Filter, so the bits are stored uncompressed.
        if (_crypt is not null)
        {
            encoded = _crypt.EncryptStreamData(dictionary, id, encoded);
        }

        var writer = new ArrayBufferWriter<byte>();
        WriteObjectHeader(writer, hintNumber, 0);
        PdfObjectWriter.WriteStream(writer, dictionary, encoded);
        writer.Write("\nendobj\n"u8);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Counts the bits needed to hold value: 5 gives 3, 8 gives 4, and 0 or a negative value gives
    /// 0.
    /// </summary>
    private static int BitCount(long value)
    {
        int count = 0;
        for (; value > 0; value >>= 1) count++;
        return count;
    }

    /// <summary>
    /// Names of entries that belong to a trailer or cross-reference stream itself.
    /// </summary>
    private static readonly PdfName[] SectionKeys =
        [PdfName.Size, PdfName.Prev, PdfName.XRefStm, PdfName.Type, PdfName.W, PdfName.Index, PdfName.Length, PdfName.Filter, PdfName.DecodeParms, PdfName.DL];

    // PDF 1.7 Appendix F.
    private static readonly PdfName LinearizedKey = PdfName.Of("Linearized");
    private static readonly PdfName ExtendsKey = PdfName.Of("Extends");
    private static readonly PdfName HintsKey = PdfName.Of("H");
    private static readonly PdfName EmbeddedFileType = PdfName.Of("EmbeddedFile");

    // The inheritable page attributes.
    private static readonly PdfName[] InheritableKeys = [PdfName.Resources, PdfName.MediaBox, PdfName.Of("CropBox"), PdfName.Of("Rotate")];
    private static readonly PdfName ThumbKey = PdfName.Of("Thumb");
    private static readonly PdfName OutlinesKey = PdfName.Of("Outlines");

    private static readonly PdfName PageModeKey = PdfName.Of("PageMode");

    // The document-level catalog entries that PDF 1.7 Appendix F places with the catalog.
    private static readonly PdfName[] OpenDocumentKeys =
        [PdfName.Of("ViewerPreferences"), PageModeKey, PdfName.Of("Threads"), PdfName.Of("OpenAction"), PdfName.Of("AcroForm")];

    /// <summary>
    /// Records a reference's object number before resolving it, so a caller can collect every
    /// object a value reaches. Direct values pass through and are not recorded, and the HashSet
    /// drops repeated numbers.
    /// </summary>
    internal static PdfObject ResolveRecording(PdfObject value, HashSet<int> numbers)
    {
        if (value is PdfReference reference)
        {
            numbers.Add(reference.Id.Number);
            return reference.Resolve();
        }
        return value;
    }

    private sealed partial record PlannedObject(int Number, int Generation, PdfObject Value, ObjectSource Source, bool Changed,
        bool Cold = false, bool ObjectStream = false);
}
