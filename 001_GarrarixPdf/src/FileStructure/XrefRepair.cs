namespace Garrarix.Pdf.FileStructure;

using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

/// <summary>
/// Reconstructs a cross-reference table by scanning the file when it is missing, damaged,
/// or inconsistent — the same last-resort strategy every mature reader falls back to.
/// </summary>
/// <remarks>
/// <para>
/// The scan looks for <c>N G obj</c> headers and trailer dictionaries, without following
/// the cross-reference chain — that chain is precisely what cannot be trusted here.
/// Object streams found during the scan are opened without a resolver to learn which
/// compressed objects they contain; one that cannot be read that way yields no objects
/// here and is recorded, so <see cref="IndexObjectStreams"/> can open it again once the
/// store's resolver exists.
/// </para>
/// <para>
/// Where an object number occurs more than once, the occurrence that comes last in the
/// file wins. Trailer dictionaries and cross-reference streams that carry <c>/Root</c> are
/// merged, and the last catalog object found supplies <c>/Root</c> whenever the merged
/// trailer does not point at a catalog the scan found.
/// </para>
/// </remarks>
internal static class XrefRepair
{
    /// <summary>Rebuilds the table and trailer by scanning <paramref name="data"/>.</summary>
    public static XrefData Rebuild(
        ReadOnlyMemory<byte> data, PdfLimits limits, PdfStreamDecoder decoder, IPdfObjectResolver resolver) =>
        Rebuild(data, limits, decoder, resolver, out _);

    /// <summary>
    /// Rebuilds the table and trailer by scanning <paramref name="data"/>, returning in
    /// <paramref name="scan"/> what <see cref="IndexObjectStreams"/> needs later.
    /// </summary>
    /// <exception cref="PdfLimitExceededException">The scan found more objects than the limits allow.</exception>
    public static XrefData Rebuild(
        ReadOnlyMemory<byte> data, PdfLimits limits, PdfStreamDecoder decoder, IPdfObjectResolver resolver,
        out RepairScan scan)
    {
        // The same context goes into RepairScan, so the later object-stream pass runs with the
        // same limits and decoder.
        var context = new ParseContext(ParseMode.Lenient, limits, decoder);
        var parser = new ObjectParser(data, context, null, -1);
        var span = data.Span;
        var table = new PdfCrossReferenceTable();
        var headers = new Dictionary<int, (int Offset, int Generation)>();

        var position = 0;
        while (position < span.Length)
        {
            // Every "obj" is a candidate, including the tail of "endobj"; TryReadHeaderBefore
            // rejects that one because it needs whitespace directly before the keyword.
            var found = span[position..].IndexOf("obj"u8);
            if (found < 0)
                break;

            var keyword = position + found;
            // Moving past the keyword whether or not a header is read keeps every hit from being
            // examined twice.
            position = keyword + 3;
            if (TryReadHeaderBefore(span, keyword, out var start, out var number, out var generation)
                && number <= limits.MaxObjects)
            {
                // The scan runs forward, so a later header for the same number overwrites an
                // earlier one. Duplicates do not raise Count, so only distinct numbers count
                // against MaxRepairObjects.
                headers[number] = (start, generation);
                if (headers.Count > limits.MaxRepairObjects)
                    throw new PdfLimitExceededException(
                        $"The repair scan found more than {limits.MaxRepairObjects} objects.",
                        "MaxRepairObjects", limits.MaxRepairObjects, start);
            }
        }

        var positions = new Dictionary<int, int>(headers.Count);
        foreach (var (number, (offset, generation)) in headers)
        {
            table.Set(number, PdfXrefEntry.InUse(offset, generation));
            positions[number] = offset;
        }

        var trailers = FindTrailers(span, parser);
        var objectStreams = new List<(int StreamNumber, int StreamOffset)>();
        PdfDictionary? catalogTrailer = null;
        var catalogs = new HashSet<int>();
        // Dictionary enumeration order is not file order. Sorting by offset makes "last catalog"
        // mean last in the file and keeps cross-reference streams in file order.
        foreach (var (number, (offset, generation)) in headers.OrderBy(header => header.Value.Offset))
        {
            PdfObject value;
            try
            {
                value = parser.ParseIndirect(offset).Value;
            }
            catch (PdfParseException e) when (e is not PdfLimitExceededException)
            {
                continue;
            }

            var dictionary = value switch
            {
                PdfStream s => s.Dictionary,
                PdfDictionary d => d,
                _ => null,
            };
            var type = dictionary?.GetName(PdfName.Type);
            if (value is PdfStream stream && PdfName.ObjStm.Equals(type))
            {
                objectStreams.Add((number, offset));
                // With no resolver, a stream whose decoding needs one fails inside AddObjectStream
                // and adds nothing. Its number and offset are kept for IndexObjectStreams.
                AddObjectStream(table, positions, number, offset, stream, context, null);
            }
            else if (PdfName.XRef.Equals(type) && dictionary!.ContainsKey(PdfName.Root))
            {
                trailers.Add(dictionary);
            }
            else if (PdfName.Catalog.Equals(type))
            {
                catalogs.Add(number);
                // Each catalog replaces the previous one, so the last in file order supplies the
                // fallback /Root.
                catalogTrailer = new PdfDictionary
                {
                    [PdfName.Root] = new PdfReference(new PdfObjectId(number, generation), resolver),
                };
            }
        }

        // Cross-reference streams were appended after every keyword trailer. Reversing puts the
        // streams, latest first, ahead of the keyword trailers, latest first, and the catalog
        // trailer is added after all of them.
        trailers.Reverse();
        if (catalogTrailer != null)
            trailers.Add(catalogTrailer);
        var merged = XrefReader.MergeTrailers(trailers);
        if (catalogTrailer != null)
        {
            // The fallback replaces /Root when the merged value is not a reference, or points at a
            // number the scan did not find as a catalog.
            if (merged[PdfName.Root] is not PdfReference root || !catalogs.Contains(root.Id.Number))
                merged[PdfName.Root] = catalogTrailer[PdfName.Root];
        }
        // One past the highest number in the table: objects up to 41 give 42.
        merged[PdfName.Size] = PdfInteger.Of(table.MaxObjectNumber + 1);

        scan = new RepairScan(positions, objectStreams, context);
        // Rebind gives each top-level reference in the trailer the supplied resolver; nested
        // references are left as they are. No sections are returned because none were read.
        return new XrefData(table, Rebind(merged, resolver), Array.Empty<PdfXrefSection>());
    }

    /// <summary>
    /// Adds the objects compressed in the object streams found while repairing a file, once
    /// those streams can be loaded through the store's resolver.
    /// </summary>
    /// <remarks>
    /// <see cref="Rebuild"/> runs before the store exists, so it can only open object streams
    /// that need no resolver. An entry is only replaced by an occurrence later in the file.
    /// </remarks>
    public static void IndexObjectStreams(
        PdfCrossReferenceTable table, RepairScan scan, Func<int, PdfStream> load, IPdfObjectResolver resolver)
    {
        foreach (var (streamNumber, streamOffset) in scan.ObjectStreams)
        {
            var stream = load(streamNumber);
            // A null from load skips that stream.
            if (stream != null)
                AddObjectStream(table, scan.Positions, streamNumber, streamOffset, stream, scan.Context, resolver);
        }
    }

    private static void AddObjectStream(
        PdfCrossReferenceTable table, Dictionary<int, int> positions,
        int streamNumber, int streamOffset, PdfStream stream, ParseContext context, IPdfObjectResolver? resolver)
    {
        try
        {
            var objectStream = ObjectStreamIndex.Load(stream, context, resolver);
            foreach (var (number, index) in objectStream.Objects())
            {
                // A stream listing its own number, or a number above MaxObjects, is ignored.
                if (number == streamNumber || number > context.Limits.MaxObjects)
                    continue;
                // The occurrence that comes last in the file wins.
                if (!positions.TryGetValue(number, out var existing) || existing < streamOffset)
                {
                    // A strictly later offset is required. When IndexObjectStreams reopens a
                    // stream Rebuild already read, the offsets are equal, so the entries it set
                    // stay as they are.
                    table.Set(number, PdfXrefEntry.Compressed(streamNumber, index));
                    positions[number] = streamOffset;
                }
            }
        }
        // An unreadable object stream yields no objects rather than aborting the rebuild:
        // direct occurrences found elsewhere by the scan are still worth keeping.
        catch (PdfParseException e) when (e is not PdfLimitExceededException) { }
    }

    private static List<PdfDictionary> FindTrailers(ReadOnlySpan<byte> span, ObjectParser parser)
    {
        var trailers = new List<PdfDictionary>();
        var position = 0;
        while (position < span.Length)
        {
            // Any occurrence of the bytes is tried, including ones inside other content. Parse
            // failures are ignored, and only dictionaries with /Root are kept.
            var found = span[position..].IndexOf("trailer"u8);
            if (found < 0)
                break;

            position += found + "trailer"u8.Length;
            // Lexing starts right after the keyword, so only a value that follows it directly is
            // read.
            var lexer = new PdfLexer(span, position);
            try
            {
                if (parser.ParseValue(ref lexer) is PdfDictionary trailer && trailer.ContainsKey(PdfName.Root))
                    trailers.Add(trailer);
            }
            catch (PdfParseException e) when (e is not PdfLimitExceededException) { }
        }
        return trailers;
    }

    private static PdfDictionary Rebind(PdfDictionary trailer, IPdfObjectResolver resolver)
    {
        var result = new PdfDictionary();
        foreach (var (key, value) in trailer)
            result.Add(key, value is PdfReference reference ? new PdfReference(reference.Id, resolver) : value);
        return result;
    }

    private static bool TryReadHeaderBefore(ReadOnlySpan<byte> span, int keyword,
        out int start, out int number, out int generation)
    {
        start = number = generation = 0;
        var after = keyword + 3;
        // The byte after "obj" must end the token, so "object" is not taken as a header.
        if (after < span.Length && !PdfLexer.IsWhitespace(span[after]) && !PdfLexer.IsDelimiter(span[after]))
            return false;
        var i = keyword - 1;
        // At least one whitespace byte must precede "obj" and separate the two numbers. The caps
        // are five digits for the generation and ten for the number. Reading into long keeps ten
        // digits from overflowing.
        if (!SkipWhitespaceBack(span, ref i) || !ReadDigitsBack(span, ref i, maxDigits: 5, out var gen)
            || !SkipWhitespaceBack(span, ref i) || !ReadDigitsBack(span, ref i, maxDigits: 10, out var num))
            return false;
        // Require a token boundary so "12obj" and similar fused tokens are not read as headers.
        if (i >= 0 && !PdfLexer.IsWhitespace(span[i]) && !PdfLexer.IsDelimiter(span[i]))
            return false;
        // Numbers past int, such as 9999999999, and generations above 65535 are rejected.
        if (num is < 0 or > int.MaxValue || gen is < 0 or > ushort.MaxValue)
            return false;
        // The recorded offset is the first digit of the object number.
        start = i + 1;
        number = (int)num;
        generation = (int)gen;
        return true;
    }

    private static bool SkipWhitespaceBack(ReadOnlySpan<byte> span, ref int i)
    {
        var start = i;
        while (i >= 0 && PdfLexer.IsWhitespace(span[i]))
            i--;
        // True only when at least one whitespace byte was skipped.
        return i < start;
    }

    private static bool ReadDigitsBack(ReadOnlySpan<byte> span, ref int i, int maxDigits, out long value)
    {
        var end = i;
        // Stops after maxDigits. A longer run leaves i on a digit, which then fails the following
        // whitespace or boundary check.
        while (i >= 0 && end - i < maxDigits && span[i] is >= (byte)'0' and <= (byte)'9')
            i--;
        value = 0;
        // No digit read means no number.
        if (i == end)
            return false;
        foreach (var b in span[(i + 1)..(end + 1)])
            value = value * 10 + (b - '0');
        return true;
    }

    /// <summary>What the parser must bring back to the reader once a repair has been performed.</summary>
    internal sealed record RepairScan(
        Dictionary<int, int> Positions, List<(int StreamNumber, int StreamOffset)> ObjectStreams,
        ParseContext Context);
}
