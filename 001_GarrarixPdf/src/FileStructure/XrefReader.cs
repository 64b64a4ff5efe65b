/*
 * Builds a PDF's merged cross-reference table and live trailer by walking its cross-reference
 * sections from newest to oldest. Read starts at the given offset or at the one FindStartXref
 * finds in the file tail. It reads each section through ReadSectionAt, which parses either a
 * classic xref table with its trailer or a cross-reference stream, and follows /Prev until the
 * chain ends, loops or passes the section limit. For a table whose trailer names /XRefStm, the
 * stream's entries are merged before the table's own, and each section is merged before older
 * ones. The trailers collected on the way are then folded newest first by MergeTrailers.
 */
using System.Buffers;
using System.Buffers.Binary;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.FileStructure;

/// <summary>
/// Reads the locator chain (ISO 32000-2, 7.5.4-7.5.8): the newest section is found from the trailing
/// <c>startxref</c> (so linearized files use their latest view), its sections come from <c>/XRefStm</c>
/// and the <c>/Prev</c> chain, shadowed in that order: file position, stream, table.
/// </summary>
internal static class XrefReader
{
    /// <summary>How much of the tail to search for <c>startxref</c>.</summary>
    private const int StartXrefSearchWindow = 4096;
    /// <summary>
    /// Sections that start within this many bytes of the end of the file get the remaining length
    /// as their parse window; sections that start further back pass 0 instead.
    /// </summary>
    private const int TailSectionBytes = 256 * 1024; // a section within this reads in one window

    /// <param name="headerOffset">
    /// Bytes of garbage before the header. Section offsets are meant relative to the header, so
    /// discovery brackets tolerate the offsets that are actually absolute.
    /// </param>
    public static XrefData Read(IPdfWindowReader reader, int headerOffset) =>
        Read(reader, headerOffset, null);

    /// <summary>
    /// Reads the locator chain; the file's last section begins at <paramref name="startXref"/> when it
    /// is known, and at the trailing <c>startxref</c> otherwise.
    /// </summary>
    public static XrefData Read(IPdfWindowReader reader, int headerOffset, long? startXref)
    {
        // Repairs, limits and errors for the whole walk are reported through this shared context.
        var context = reader.Context;
        // The offset's search stays bounded (4 KB).
        startXref ??= FindStartXref(reader.Read(
            Math.Max(0, reader.Length - StartXrefSearchWindow), StartXrefSearchWindow).Span);

        // The table collects entries in newest-first order. The section list keeps each section's
        // file position and kind in the order visited, and the trailer list follows the same order
        // so MergeTrailers can let earlier ones win.
        var table = new PdfCrossReferenceTable();
        var sections = new List<PdfXrefSection>();
        var trailers = new List<PdfDictionary>();
        // Holds every offset already read, so a /Prev that points back into the chain ends the
        // walk instead of looping forever.
        var visited = new HashSet<long>();

        long? offset = startXref;
        while (offset is { } current)
        {
            // A repeated offset is a repair, not an error: the sections gathered so far are still
            // returned.
            if (!visited.Add(current))
            {
                context.Repair(PdfErrorCode.InvalidXref, "The /Prev chain loops; stopped following it.", current);
                break;
            }
            // Checked before reading, so at most MaxXrefSections sections are ever parsed;
            // reaching the next one after that throws.
            if (sections.Count >= context.Limits.MaxXrefSections)
            {
                throw new PdfLimitExceededException(
                    $"The file has more than {context.Limits.MaxXrefSections} cross-reference sections.",
                    nameof(context.Limits.MaxXrefSections), context.Limits.MaxXrefSections, current);
            }

            // The section is recorded at the offset as found in the file, even when ReadSectionAt
            // had to shift it by the header offset to parse it.
            var section = ReadSectionAt(reader, current, headerOffset);
            sections.Add(new PdfXrefSection(current, section.IsStream));
            trailers.Add(section.Trailer);

            // The hybrid stream is the newer of the pair, so it shadows its table.
            if (!section.IsStream && section.Trailer.TryGetInteger(PdfName.XRefStm, out var hybridOffset))
            {
                // Only table sections are checked for /XRefStm. A hybrid offset that is itself a
                // table is rejected below rather than followed.
                var hybrid = ReadSectionAt(reader, hybridOffset, headerOffset);
                if (!hybrid.IsStream)
                {
                    throw new PdfParseException("/XRefStm does not point to a cross-reference stream.",
                        PdfErrorCode.InvalidXref, hybridOffset);
                }
                Merge(table, hybrid.Entries);
            }

            // The hybrid stream's entries go in first, then the table's, then those of older
            // sections on later turns.
            Merge(table, section.Entries);
            // A trailer without an integer /Prev ends the loop.
            offset = section.Trailer.TryGetInteger(PdfName.Prev, out var previous) ? previous : null;
        }

        return new XrefData(table, MergeTrailers(trailers), sections);
    }

    /// <summary>Reads the <c>startxref</c> offset from the file tail; the last one in the search window wins.</summary>
    public static long FindStartXref(ReadOnlySpan<byte> span)
    {
        // A caller may pass the whole file, so only its last 4096 bytes are searched; a shorter
        // span is searched in full.
        var searchStart = Math.Max(0, span.Length - StartXrefSearchWindow);
        var found = span[searchStart..].LastIndexOf("startxref"u8);
        if (found < 0)
        {
            throw new PdfParseException("No startxref near the end of the file.", PdfErrorCode.MissingStartXref);
        }

        // Lexing resumes right after the keyword, measured from the start of the whole span. For
        // example, with searchStart 1000 and the keyword found at 50, the lexer starts at 1059.
        var lexer = new PdfLexer(span, searchStart + found + "startxref"u8.Length);
        // A negative or non-integer token after the keyword is rejected here; whether the offset
        // lies inside the file is checked later by ReadSection.
        if (lexer.Next() != PdfTokenKind.Integer || lexer.IntegerValue < 0)
        {
            throw new PdfParseException("startxref is not followed by an offset.",
                PdfErrorCode.MissingStartXref, searchStart + found);
        }
        return lexer.IntegerValue;
    }

    /// <summary>The newest section's keys win; section-only keys are excluded.</summary>
    public static PdfDictionary MergeTrailers(IReadOnlyList<PdfDictionary> trailers)
    {
        // Trailers arrive newest first, as Read collects them, so the first value seen for a key
        // is kept. For example, a /Root in both the newest and an older trailer takes the newest
        // one's value.
        var merged = new PdfDictionary();
        foreach (var trailer in trailers)
        {
            foreach (var (key, value) in trailer)
            {
                // Section-only keys such as /Prev or /W are dropped even from the newest trailer,
                // so the result describes only the document.
                if (!merged.ContainsKey(key) && Array.IndexOf(SectionKeys, key) < 0)
                {
                    merged.Add(key, value);
                }
            }
        }
        return merged;
    }

    // ---- Keys that belong to a cross-reference section rather than to the live trailer. ----
    private static readonly PdfName[] SectionKeys =
    [
        PdfName.Prev, PdfName.XRefStm, PdfName.Type, PdfName.W,
        PdfName.Index, PdfName.Length, PdfName.Filter, PdfName.DecodeParms, PdfName.DL,
    ];

    /// <summary>§7.5.8.2, Table 18: each <c>/W</c> field as a big-endian integer, zeros the default.</summary>
    public static List<(int Number, PdfXrefEntry Entry)> ReadStreamEntries(
        PdfStream stream, ParseContext context, long offset)
    {
        var dictionary = stream.Dictionary;
        var widthArray = dictionary.GetArray(PdfName.W);
        // A stream's /W must have exactly three entries: type, second field and third field.
        if (widthArray is null || widthArray.Count != 3)
        {
            throw new PdfParseException("Cross-reference stream /W must hold three widths.", PdfErrorCode.InvalidXref, offset);
        }

        Span<int> widths = stackalloc int[3];
        for (var i = 0; i < 3; i++)
        {
            // Each width counts bytes, and at most 8 bytes fit the 64-bit value that ReadField
            // builds.
            if (widthArray.Get(i) is not PdfInteger { Value: >= 0 and <= 8 } width)
            {
                throw new PdfParseException("Cross-reference stream /W widths must be 0 to 8.",
                    PdfErrorCode.InvalidXref, offset);
            }
            widths[i] = (int)width.Value;
        }

        // For example, /W [1 2 1] gives 4-byte entries, while /W [0 0 0] would make entries
        // without data and is refused.
        var entryWidth = widths[0] + widths[1] + widths[2];
        if (entryWidth == 0)
        {
            throw new PdfParseException("Cross-reference stream entries have zero width.", PdfErrorCode.InvalidXref, offset);
        }
        var size = dictionary.TryGetInteger(PdfName.Size, out var sizeValue) ? sizeValue : -1;
        if (size < 0)
        {
            throw new PdfParseException("Cross-reference stream has no valid /Size.", PdfErrorCode.InvalidXref, offset);
        }

        // The default range is the whole of /Size (7.5.8.2).
        var ranges = new List<(long Start, long Count)>();
        // /Index is read as start/count pairs. A trailing unpaired value is skipped by the loop
        // bound.
        if (dictionary.GetArray(PdfName.Index) is { } index)
        {
            for (var i = 0; i + 1 < index.Count; i += 2)
            {
                if (index.Get(i) is not PdfInteger start || start.Value < 0 ||
                    index.Get(i + 1) is not PdfInteger count || count.Value < 0)
                {
                    throw new PdfParseException("Cross-reference stream /Index holds a non-integer or negative value.", PdfErrorCode.InvalidXref, offset);
                }
                ranges.Add((start.Value, count.Value));
            }
        }
        else
        {
            // Without /Index a single range covers objects 0 through /Size - 1.
            ranges.Add((0, size));
        }

        long declared = 0;
        // Each range is checked against the object limit, and the running total of counts is
        // checked as well, before any stream data is decoded.
        foreach (var (start, count) in ranges)
        {
            CheckObjectRange(start, count, context.Limits, offset);
            declared += count;
            if (declared > context.Limits.MaxObjects)
            {
                throw new PdfLimitExceededException(
                    $"A cross-reference stream declares more than {context.Limits.MaxObjects} entries.",
                    nameof(context.Limits.MaxObjects), context.Limits.MaxObjects, offset);
            }
        }

        var data = stream.ReadDecoded();
        // Capacity is the smallest of what the data can hold, what the ranges declare, and 65536.
        // For example, 400 decoded bytes at width 4 with 1000 declared objects gives 100.
        var entries = new List<(int, PdfXrefEntry)>((int)Math.Min(Math.Min(data.Length / entryWidth, declared), 1 << 16));
        var position = 0;

        foreach (var (start, count) in ranges)
        {
            for (long i = 0; i < count; i++)
            {
                // While declared objects remain, the data must cover every entry in full.
                if (position + entryWidth > data.Length)
                {
                    context.Repair(PdfErrorCode.InvalidXref,
                        "Cross-reference stream data is shorter than /Index declares.", offset);
                    return entries;
                }

                // With a zero-width type field every entry is type 1. Zero-width second or third
                // fields read as 0, because ReadField of an empty span returns 0.
                var type = widths[0] == 0 ? 1L : ReadField(data.AsSpan(position, widths[0]));
                var f2 = ReadField(data.AsSpan(position + widths[0], widths[1]));
                var f3 = ReadField(data.AsSpan(position + widths[0] + widths[1], widths[2]));
                position += entryWidth;
                // Numbers run on from each range's start, so /Index [10 2] yields objects 10 and
                // 11.
                var number = (int)(start + i);

                switch (type)
                {
                    case 0:
                        // For a free entry, the third field is the generation, capped at 65535.
                        entries.Add((number, PdfXrefEntry.Free((int)Math.Min(f3, ushort.MaxValue))));
                        break;
                    case 1:
                        // Beyond a generation's range, the entry is nonsense rather than a valid object.
                        if (f2 >= 0 && f3 is >= 0 and <= ushort.MaxValue)
                        {
                            // The second field is a byte offset, the third a generation. Entries
                            // outside these ranges are dropped rather than added.
                            entries.Add((number, PdfXrefEntry.InUse(f2, (int)f3)));
                        }
                        break;
                    case 2:
                        if (f2 is >= 0 and <= int.MaxValue && f3 is >= 0 and <= int.MaxValue)
                        {
                            // The second field is the object stream's number and the third the
                            // index within it; both must fit an int.
                            entries.Add((number, PdfXrefEntry.Compressed((int)f2, (int)f3)));
                        }
                        break;
                    default:
                        // Unknown types read as nulls (§7.5.8.3).
                        break;
                }
            }
        }
        return entries;
    }

    private static void CheckObjectRange(long start, long count, PdfLimits limits, long offset)
    {
        // start + count must not pass MaxObjects. For example, with a limit of 1000, "990 20"
        // throws while "990 10" passes.
        if (start + count > limits.MaxObjects)
        {
            throw new PdfLimitExceededException(
                $"The cross-reference data declares objects beyond {limits.MaxObjects}.",
                nameof(limits.MaxObjects), limits.MaxObjects, offset);
        }
    }

    /// <summary>A big-endian field; a value beyond <see langword="long"/> signals (-1).</summary>
    private static long ReadField(ReadOnlySpan<byte> bytes)
    {
        ulong value = 0;
        foreach (var b in bytes)
        {
            // Bytes shift in most significant first, so 0x01 0x02 gives 258.
            value = (value << 8) | b;
        }
        // Only an 8-byte field whose top bit is set can exceed long.MaxValue; it returns -1, which
        // the callers' range checks then see as negative.
        return value <= long.MaxValue ? (long)value : -1;
    }

    private static void Merge(PdfCrossReferenceTable table, List<(int Number, PdfXrefEntry Entry)> entries)
    {
        foreach (var (number, entry) in entries)
        {
            table.TryAdd(number, entry);
        }
    }

    private sealed record Section(List<(int Number, PdfXrefEntry Entry)> Entries, PdfDictionary Trailer, bool IsStream);

    /// <summary>An offset that misses usually holds the header before it; Adobe honors the shift.</summary>
    private static Section ReadSectionAt(IPdfWindowReader reader, long offset, int headerOffset)
    {
        // The first try uses the offset as written. Only a parse failure, with a nonzero header
        // offset and a shifted position still inside the file, triggers a second try.
        try
        {
            return ReadSection(reader, offset);
        }
        catch (PdfParseException) when (headerOffset > 0 && offset + headerOffset < reader.Length)
        {
            // If the shifted read also fails, its exception reaches the caller. The repair is
            // recorded only after the shifted read succeeds.
            var section = ReadSection(reader, offset + headerOffset);
            reader.Context.Repair(PdfErrorCode.InvalidXref,
                "Cross-reference offsets are relative to the header.", offset);
            return section;
        }
    }

    private static Section ReadSection(IPdfWindowReader reader, long offset)
    {
        // Bounds are checked on the absolute file position before any window is requested.
        if (offset < 0 || offset >= reader.Length)
        {
            throw new PdfParseException("Cross-reference offset is outside the file.",
                PdfErrorCode.InvalidXref, offset);
        }

        var available = reader.Length - offset;
        // The callback gets the offset's position within the parsed window as at, while offset
        // stays the file position used in error reports.
        return reader.ParseAt(offset,
            (parser, at) => ReadSection(parser, at, offset),
            available <= TailSectionBytes ? (int)available : 0);
    }

    private static Section ReadSection(ObjectParser parser, int at, long offset)
    {
        // at indexes the parser's window, not the file, so it is checked against the window
        // length.
        var span = parser.Data.Span;
        if (at >= span.Length)
        {
            throw new PdfParseException("Cross-reference offset is outside the file.",
                PdfErrorCode.InvalidXref, offset);
        }

        var lexer = new PdfLexer(span, at);
        var keyword = lexer.Next();

        // A section that opens with the xref keyword is a classic table. Anything else must begin
        // with the object number of an indirect stream object.
        if (lexer.IsKeyword("xref"u8))
        {
            return ReadTable(parser, ref lexer, offset);
        }

        if (keyword != PdfTokenKind.Integer)
        {
            throw new PdfParseException("Expected xref or a cross-reference stream.",
                PdfErrorCode.InvalidXref, offset);
        }

        // Parsing starts back at the integer just lexed, so the whole "N G obj" header is read.
        var indirect = parser.ParseIndirect(lexer.TokenStart);
        if (indirect.Value is not PdfStream stream)
        {
            throw new PdfParseException("The cross-reference object is not a stream.", PdfErrorCode.InvalidXref, offset);
        }
        // A missing or different /Type is recorded as a repair; the stream is still read as
        // cross-reference data.
        if (!PdfName.XRef.Equals(stream.Dictionary.GetName(PdfName.Type)))
        {
            parser.Context.Repair(PdfErrorCode.InvalidXref, "Cross-reference stream lacks /Type /XRef.", offset);
        }

        return new Section(ReadStreamEntries(stream, parser.Context, offset), stream.Dictionary, true);
    }

    private static Section ReadTable(ObjectParser parser, ref PdfLexer lexer, long offset)
    {
        var context = parser.Context;
        var entries = new List<(int, PdfXrefEntry)>();

        // Subsections repeat until the trailer keyword. Each one is a "first count" header
        // followed by count entries.
        while (true)
        {
            var keyword = lexer.Next();
            if (lexer.IsKeyword("trailer"u8))
            {
                // The trailer dictionary is parsed from just after the keyword, and its position
                // is reported if it is not a dictionary.
                var trailerAt = lexer.Position;
                if (parser.ParseValue(ref lexer) is not PdfDictionary trailer)
                {
                    throw new PdfParseException("The trailer is not a dictionary.", PdfErrorCode.InvalidTrailer, trailerAt);
                }
                return new Section(entries, trailer, false);
            }

            if (keyword != PdfTokenKind.Integer)
            {
                throw new PdfParseException("Expected a cross-reference subsection or trailer.",
                    PdfErrorCode.InvalidXref, lexer.TokenStart);
            }

            var first = lexer.IntegerValue;
            if (lexer.Next() != PdfTokenKind.Integer || first < 0 || lexer.IntegerValue < 0)
            {
                throw new PdfParseException("Malformed cross-reference subsection header.", PdfErrorCode.InvalidXref, lexer.TokenStart);
            }

            var count = lexer.IntegerValue;
            CheckObjectRange(first, count, context.Limits, lexer.TokenStart);

            // At least six bytes per remaining entry: a header-sized count over a tiny file is lies, not work.
            // Checked before reading, so a false count cannot grind through the tail.
            var available = (lexer.Data.Length - lexer.Position) / 6 + 1;
            if (count > available)
            {
                throw new PdfParseException("Cross-reference subsection is longer than the file.",
                    PdfErrorCode.InvalidXref, lexer.TokenStart);
            }

            for (long i = 0; i < count; i++)
            {
                var entryAt = lexer.Position;
                if (lexer.Next() != PdfTokenKind.Integer)
                {
                    throw new PdfParseException("Malformed cross-reference entry.", PdfErrorCode.InvalidXref, entryAt);
                }
                // This field is a byte offset for an n entry. For an f entry it is only read, and
                // the free entry stores just the generation.
                var fieldOne = lexer.IntegerValue;

                if (lexer.Next() != PdfTokenKind.Integer || lexer.IntegerValue is < 0 or > ushort.MaxValue)
                {
                    throw new PdfParseException("Malformed cross-reference entry.", PdfErrorCode.InvalidXref, entryAt);
                }
                var generation = (int)lexer.IntegerValue;

                // The token kind is ignored here; IsKeyword alone decides whether the entry is n,
                // f or invalid.
                lexer.Next();
                var free = lexer.IsKeyword("f"u8);
                if (!free && !lexer.IsKeyword("n"u8))
                {
                    throw new PdfParseException("Cross-reference entry type must be n or f.", PdfErrorCode.InvalidXref, entryAt);
                }

                // Object 0 is the list's head, never an object: "0000000000 65535 f" is that free head,
                // so the completed subsection begins at 0.
                if (first == 1 && i == 0 && free && fieldOne == 0 && generation == ushort.MaxValue)
                {
                    context.Repair(PdfErrorCode.InvalidXref,
                        "Cross-reference subsection starts at 1 but holds object 0.", entryAt);
                    // Changing first shifts every later entry of this subsection down by one as
                    // well, not only the head.
                    first = 0;
                }

                entries.Add(((int)(first + i),
                    free ? PdfXrefEntry.Free(generation) : PdfXrefEntry.InUse(fieldOne, generation)));
            }
        }
    }
}
