/*
 * Runs the PDF/A checks on interactive forms, embedded files and the byte-level syntax of the
 * file, reporting each breach through the shared Checker. Fields walks the AcroForm field tree,
 * while CheckForms and CheckEmbeddedFiles look at catalog entries and at every file specification
 * the ValidationRun collected. The ClaimedPdfAPart overloads find which PDF/A part an attached
 * PDF's XMP metadata claims, either by parsing the attachment or by scanning its bytes.
 * CheckLexical bounds each object by the next known object or xref offset and tokenises it through
 * SkipToken, which also checks hexadecimal strings.
 */
using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// The structural PDF/A checks that need more than the catalog and the page tree: the
/// interactive forms, the embedded files and the lexical form of the syntax.
/// </summary>
internal static partial class PdfARules
{
    /// <summary>The fields of the interactive form with the number of the indirect object that holds each.</summary>
    internal static List<(PdfDictionary Field, PdfObjectId? Id)> Fields(ValidationRun run)
    {
        // Stays empty when the catalog has no /AcroForm dictionary or that dictionary has no
        // /Fields array.
        var result = new List<(PdfDictionary Field, PdfObjectId? Id)>();
        PdfArray? fields = run.Catalog.GetDictionary(Cos.AcroForm)?.GetArray(Cos.Fields);
        if (fields is null)
        {
            return result;
        }

        // Reference equality lets a dictionary reached twice, through a shared kid or a cycle in
        // /Kids, be listed only once and stops the walk from looping.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        void Walk(PdfObject value, int depth)
        {
            // Anything that does not resolve to a dictionary is skipped, and so is its whole
            // subtree, as is everything deeper than MaxWalkDepth.
            if (depth > MaxWalkDepth || ValidationRun.SafeResolve(value) is not PdfDictionary field || !seen.Add(field))
            {
                return;
            }

            // Pre-order: a field is added before its kids, so a parent always comes earlier in the
            // list than its descendants.
            result.Add((field, Cos.IdOf(value)));
            PdfArray? kids = field.GetArray(Cos.Kids);
            if (kids is not null)
            {
                foreach (PdfObject kid in kids)
                {
                    Walk(kid, depth + 1);
                }
            }
        }

        foreach (PdfObject item in fields)
        {
            Walk(item, 0);
        }

        return result;
    }

    private static void CheckForms(Checker check)
    {
        PdfAConformance standard = check.Standard;
        PdfDictionary catalog = check.Run.Catalog;
        PdfDictionary? form = catalog.GetDictionary(Cos.AcroForm);
        if (form is not null)
        {
            // Only a boolean true fails; a missing key, false or a value of another type passes.
            if (form.Get(Cos.NeedAppearances) is PdfBoolean need && need.Value)
            {
                check.Fail("need-appearances", standard.Clause("6.9", "6.4.1", "6.4.1"),
                    "The interactive form sets /NeedAppearances true.");
            }

            // Only parts above 1 forbid XFA; under part 1 the /XFA key is not looked at.
            if (standard.Part > 1 && form.ContainsKey(Cos.XFA))
            {
                check.Fail("xfa", standard.Clause("6.9", "6.4.2", "6.4.2"), "The interactive form has XFA (/XFA).");
            }
        }

        // The mere presence of the key fails, whatever its value, and it is reported under the
        // same "xfa" rule id.
        if (standard.Part > 1 && catalog.ContainsKey(Cos.NeedsRendering))
        {
            check.Fail("xfa", standard.Clause("6.9", "6.4.2", "6.4.2"), "The catalog has /NeedsRendering.");
        }
    }

    private static void CheckEmbeddedFiles(Checker check)
    {
        PdfAConformance standard = check.Standard;
        ValidationRun run = check.Run;
        // A missing /Names dictionary gives null, which the comparison with true turns into false.
        bool embedded = run.Catalog.GetDictionary(Cos.Names)?.ContainsKey(Cos.EmbeddedFiles) == true;
        // Part 1 forbids the name tree of embedded files, level 4f demands it, and every other
        // part and level is not checked here.
        if (standard.Part == 1)
        {
            if (embedded)
            {
                check.Fail("embedded-file", "6.1.11",
                    "PDF/A-1 does not allow embedded files (/EmbeddedFiles in the name dictionary).");
            }
        }
        else if (standard.Part == 4 && standard.Level == 'f' && !embedded)
        {
            check.Fail("embedded-file", "6.9",
                "A PDF/A-4f file must have embedded files (/EmbeddedFiles in the name dictionary).");
        }

        // Every collected file specification is checked below whatever the part, so under part 1
        // each one also fails on its own.
        HashSet<PdfDictionary> associated = run.AssociatedFileSpecs;
        foreach (FileSpecEntry entry in run.FileSpecifications)
        {
            CheckFileSpecification(check, entry.Spec, entry.Owner, associated.Contains(entry.Spec));
        }
    }

    /// <summary>
    /// Checks one file specification as an embedded file. Used for
    /// the document's file specifications and for the specifications of an embedded PDF
    /// attachment, which is itself a PDF/A file.
    /// </summary>
    internal static void CheckFileSpecification(ValidationRun run, PdfAConformance standard,
        PdfDictionary spec, PdfObjectId? id, bool associated)
        => CheckFileSpecification(new Checker(run, standard), spec, id, associated);

    private static void CheckFileSpecification(Checker check, PdfDictionary spec, PdfObjectId? id, bool associated)
    {
        PdfAConformance standard = check.Standard;
        ValidationRun run = check.Run;
        // Part 1 fails every specification that reaches here and skips all the later checks.
        if (standard.Part == 1)
        {
            check.Fail("embedded-file", "6.1.11", "A file specification embeds a file (/EF).", id: id);
            return;
        }

        string clause = standard.Clause("6.1.11", "6.8", "6.9");
        bool hasStandardFile = spec.ContainsKey(PdfName.F);
        bool hasUnicodeFile = spec.ContainsKey(Cos.UF);
        // Both /F and /UF must be present; a specification with only one of them fails once.
        if (!hasStandardFile || !hasUnicodeFile)
        {
            check.Fail("embedded-file-name", clause,
                "The file specification of an embedded file lacks /F or /UF.", id: id);
        }

        // Null when /EF is missing, has no /F entry, or that entry is not a stream; the
        // stream-dependent checks below then behave differently.
        PdfStream? file = spec.GetDictionary(Cos.EF)?.Get(PdfName.F) as PdfStream;
        if (standard.RequiresAssociatedFiles)
        {
            // Fails when there is no stream, no textual /Subtype, or a subtype IsMimeType rejects,
            // such as "text/plain; charset=x".
            if (file is null || Cos.Text(file.Dictionary.Get(PdfName.Subtype)) is not { } mime || !IsMimeType(mime))
            {
                check.Fail("embedded-file-mime", clause, "The embedded file has no MIME type (/Subtype).", id: id);
            }

            // Only checked when a stream exists, so a missing stream is reported once, by the MIME
            // check, and not also here.
            if (file is not null && file.Dictionary.GetDictionary(Cos.Params)?.Get(Cos.ModDate) is not PdfString)
            {
                check.Fail("embedded-file-moddate", clause,
                    "The embedded file has no modification date (/Params /ModDate).", id: id);
            }

            if (!spec.ContainsKey(Cos.AFRelationship))
            {
                check.Fail("embedded-file-relationship", clause,
                    "The file specification of an embedded file has no /AFRelationship.", id: id);
            }

            // Only part 3 requires that some /AF array names this specification.
            if (standard.Part == 3 && !associated)
            {
                check.Fail("embedded-file-associated", clause,
                    "The embedded file is not associated with the document or a part of it (no /AF array names it).",
                    id: id);
            }
        }

        if (!standard.AllowsAnyEmbeddedFile && file is not null)
        {
            int? attachmentPart = ClaimedPdfAPart(run, file);
            // Parts 1 and 2 are always accepted and part 4 only inside a part-4 document. A
            // PDF/A-2 document with an attachment claiming part 3 or 4 fails, as does one with no
            // claim at all (null).
            if (attachmentPart is not (1 or 2) && !(standard.Part == 4 && attachmentPart == 4))
            {
                check.Fail("embedded-file-pdfa", clause,
                    "The embedded file is not identified as a PDF/A-" +
                    (standard.Part == 4 ? "1, -2 or -4" : "1 or -2") + " file by the XMP metadata of its catalog.",
                    id: id);
            }
        }
    }

    // A MIME type of the form type/subtype, made of letters, digits and + - . _ only.
    internal static bool IsMimeType(string mime)
    {
        // Exactly one slash, neither first nor last: "application/pdf" passes, while "text/",
        // "/pdf", "a/b/c" and the empty string all fail.
        int slash = mime.IndexOf('/');
        return slash > 0 && slash < mime.Length - 1 && mime.IndexOf('/', slash + 1) < 0
            && mime.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.' or '/' or '_');
    }

    /// <summary>The PDF/A part the metadata of an embedded PDF claims, or <c>null</c> when it is not a PDF or has none.</summary>
    internal static int? ClaimedPdfAPart(ValidationRun run, PdfStream file)
        => ClaimedPdfAPart(run.Decode(file), file.Decoder.Limits);

    // The PDF/A part an embedded file's metadata claims. The catalog metadata is read when the
    // attachment can be parsed; otherwise its bytes are searched for XMP packets.
    internal static int? ClaimedPdfAPart(byte[] data, PdfLimits limits)
    {
        // Anything shorter than 8 bytes or not starting with the PDF header is not taken for a
        // PDF, so it claims no part.
        if (data.Length < 8 || !data.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
        {
            return null;
        }

        // When the attachment parses, its catalog metadata decides: no packet means no claim, and
        // the raw byte scan is not tried as a fallback.
        if (EmbeddedPdfMetadata.TryRead(data, limits, MaxAttachmentXmpBytes, out byte[]? packet))
        {
            return packet is null ? null : PartOf(packet);
        }

        return ClaimedPdfAPart(data);
    }

    /// <summary>
    /// Reads the pdfaid "part" property; after trimming, NumberStyles.None accepts plain digits
    /// only, so " 2 " gives 2 but "+2" or "2a" give null.
    /// </summary>
    private static int? PartOf(byte[] packet)
        => XmpPacket.TryParse(packet)?.Get("http://www.aiim.org/pdfa/ns/id/", "part")?.Trim() is { } part
           && int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;

    /// <summary>The PDF/A part an attachment claims for itself, read from its XMP metadata.</summary>
    internal static int? ClaimedPdfAPart(ReadOnlySpan<byte> data)
    {
        // At most MaxAttachmentXmpPackets packets are looked at; the last one that yields a part
        // wins, so packets claiming 1 and then 2 give 2.
        int? part = null;
        int at = 0;
        for (int n = 0; n < MaxAttachmentXmpPackets; n++)
        {
            int start = data[at..].IndexOf("<?xpacket begin"u8);
            if (start < 0)
            {
                break;
            }

            start += at;
            ReadOnlySpan<byte> remainder = data[start..];
            int end = remainder.IndexOf("<?xpacket end"u8);
            // The closing "?>" is searched from the end marker onwards; without an end marker or a
            // closing "?>" the scan stops.
            int close = end < 0 ? -1 : remainder[end..].IndexOf("?>"u8);
            if (close < 0)
            {
                break;
            }

            // The length covers the bytes from the begin marker through the closing "?>", and the
            // next search starts right after them.
            int length = end + close + 2;
            at = start + length;
            // A packet that is too large or never mentions pdfaid is passed over without parsing,
            // but still counts towards the packet limit.
            if (length > MaxAttachmentXmpBytes || remainder[..length].IndexOf("pdfaid"u8) < 0)
            {
                continue;
            }

            if (PartOf(remainder[..length].ToArray()) is { } value)
            {
                part = value;
            }
        }

        return part;
    }

    /// <summary>
    /// The checks of the file as bytes: the syntax of every indirect object, every stream,
    /// every trailer and the contents of the object streams.
    /// </summary>
    private static void CheckLexical(Checker check)
    {
        ValidationRun run = check.Run;
        PdfFile file = run.File;
        ReadOnlySpan<byte> data = file.Data.Span;
        // Cross-reference offsets are counted from the header, so shift turns them into positions
        // in Data; a negative header offset is treated as zero.
        int shift = Math.Max(0, file.HeaderOffset);

        var inObjectStreams = new SortedSet<int>();
        // The sorted offsets of all in-use objects and all xref sections, which NextStart uses to
        // stop each scan before the next known item begins.
        var starts = new List<long>(run.Reachable.Count + file.XrefSections.Count + 1);
        foreach (int number in file.CrossReference.ObjectNumbers)
        {
            if (file.CrossReference.TryGetEntry(number, out PdfXrefEntry entry)
                && entry.Type == PdfXrefEntryType.InUse)
            {
                starts.Add(entry.Offset + shift);
            }
        }

        starts.AddRange(file.XrefSections.Select(s => s.Offset + shift));
        starts.Sort();

        var checkedOffsets = new HashSet<long>();
        // Only objects reached from the document are checked byte by byte, not every in-use entry.
        foreach ((PdfObjectId id, PdfObject value) in run.Reachable)
        {
            if (!file.CrossReference.TryGetEntry(id.Number, out PdfXrefEntry entry))
            {
                continue;
            }

            // Compressed objects have no bytes of their own in the file; their object stream is
            // noted so its decoded content is tokenised at the end.
            if (entry.Type == PdfXrefEntryType.Compressed)
            {
                inObjectStreams.Add(entry.ObjectStreamNumber);
                continue;
            }

            long offset = entry.Offset + shift;
            // Entries outside the data and entries sharing an offset already checked are skipped,
            // so each byte range is checked at most once.
            if (entry.Type != PdfXrefEntryType.InUse || offset < 0 || offset >= data.Length
                || !checkedOffsets.Add(offset))
            {
                continue;
            }

            long limit = NextStart(starts, offset, data.Length);
            // The slice ends at the next start but still begins at zero, so positions stay
            // absolute and the scan cannot run into the following object.
            CheckObjectBytes(check, data[..(int)limit], (int)offset, id, value as PdfStream);
        }

        var checkedTrailers = new HashSet<long>();
        // Xref streams are objects and were handled above; only classic tables have a trailer
        // keyword to look for.
        foreach (PdfXrefSection section in file.XrefSections.Where(s => !s.IsStream))
        {
            long offset = section.Offset + shift;
            if (offset < 0 || offset >= data.Length || !checkedTrailers.Add(offset))
            {
                continue;
            }

            int limit = (int)NextStart(starts, offset, data.Length);
            int trailer = data[(int)offset..limit].IndexOf("trailer"u8);
            if (trailer < 0)
            {
                continue;
            }

            // Adds the seven bytes of "trailer" and tokenises the trailer dictionary up to
            // startxref, so its hexadecimal strings are checked; failures carry no object id.
            int at = (int)offset + trailer + 7;
            string keyword = string.Empty;
            var body = data[..limit];
            while (at < body.Length && keyword != "startxref")
            {
                at = SkipToken(check, body, at, null, out keyword);
            }
        }

        // The SortedSet visits each object stream once, in ascending number, however many of its
        // objects were reachable.
        foreach (int number in inObjectStreams)
        {
            if (!file.CrossReference.TryGetEntry(number, out PdfXrefEntry entry)
                || entry.Type != PdfXrefEntryType.InUse)
            {
                continue;
            }

            if (ValidationRun.SafeResolve(file.Resolve(new PdfObjectId(number, entry.Generation))) is not PdfStream stream)
            {
                continue;
            }

            var id = new PdfObjectId(number, entry.Generation);
            int position = 0;
            ReadOnlySpan<byte> decoded = run.Decode(stream);
            while (position < decoded.Length)
            {
                position = SkipToken(check, decoded, position, id, out _);
            }
        }
    }

    private static void CheckObjectBytes(Checker check, ReadOnlySpan<byte> data, int at, PdfObjectId id,
        PdfStream? stream)
    {
        string obj = check.Standard.Clause("6.1.8", "6.1.9", "6.1.8");
        // A null header means the offset does not start an "n g obj" header, so nothing at that
        // offset is checked.
        string? header = ReadObjectHeader(data, at, out int pos);
        if (header is null)
        {
            return;
        }

        if (header != string.Empty)
        {
            check.Fail("object-syntax", obj, $"The header of an indirect object {header}.", id: id);
        }

        string keyword = string.Empty;
        int position = pos;
        // Scans up to whichever of stream or endobj comes first, or up to the end of the slice.
        while (position < data.Length && keyword is not ("stream" or "endobj"))
        {
            position = SkipToken(check, data, position, id, out keyword);
        }

        // A stream keyword inside an object whose value is not a PdfStream leaves the keyword as
        // "stream", so the endobj check below is skipped.
        if (keyword == "stream" && stream is not null)
        {
            position = CheckStreamBytes(check, data, position, id, stream);
            if (position < 0)
            {
                return;
            }

            while (position < data.Length && keyword != "endobj")
            {
                position = SkipToken(check, data, position, id, out keyword);
            }
        }

        if (keyword != "endobj")
        {
            return;
        }

        // Position is just past "endobj", so subtracting its six bytes gives its first byte.
        int end = position - 6;
        bool boundedBefore = end > 0 && (data[end - 1] == '\n' || data[end - 1] == '\r');
        // Reaching the end of the slice, which is the next object's start or the file's end,
        // counts as a proper end after endobj. "\nendobj\n" passes, " endobj\n" fails.
        bool boundedAfter = position >= data.Length || data[position] == '\n' || data[position] == '\r';
        if (!boundedBefore || !boundedAfter)
        {
            check.Fail("object-syntax", obj,
                "The endobj keyword of an indirect object is not preceded and followed by an end-of-line.",
                id: id);
        }
    }

    /// <summary>Reads "number generation obj" and returns a problem description, empty when the header is sound.</summary>
    private static string? ReadObjectHeader(ReadOnlySpan<byte> data, int at, out int bodyStart)
    {
        bodyStart = at;
        int pos = at;
        // Null is returned for anything that is not digits, white space, digits, white space, obj,
        // so such offsets get no header report.
        if (!Digits(data, ref pos))
        {
            return null;
        }

        int first = Whitespace(data, ref pos);
        if (!Digits(data, ref pos))
        {
            return null;
        }

        int second = Whitespace(data, ref pos);
        if (!data[pos..].StartsWith("obj"u8))
        {
            return null;
        }

        pos += 3;
        bodyStart = pos;
        // "12 0 obj\n" is sound; "12  0 obj\n" reports the separators, and only once they are
        // right is the end-of-line after obj checked.
        if (first != 1 || second != 1)
        {
            return "does not separate the object number, generation number and obj keyword by single white-space characters";
        }

        if (pos >= data.Length || data[pos] is not ((byte)'\n' or (byte)'\r'))
        {
            return "does not end the obj keyword with an end-of-line";
        }

        return string.Empty;
    }

    /// <summary>Checks the stream delimiters and the /Length of a stream, returns the offset of the next keyword, or -1.</summary>
    private static int CheckStreamBytes(Checker check, ReadOnlySpan<byte> data, int pos, PdfObjectId id,
        PdfStream stream)
    {
        string obj = check.Standard.Clause("6.1.7", "6.1.7.1", "6.1.6.1");
        // For part 4 the missing end-of-line around the stream data is tolerated and not reported.
        bool allowMissingEol = check.Standard.Part < 4;
        int content;
        if (pos + 1 < data.Length && data[pos] == '\r' && data[pos + 1] == '\n')
        {
            content = pos + 2;
        }
        else if (pos < data.Length && data[pos] == '\n')
        {
            content = pos + 1;
        }
        else
        {
            if (allowMissingEol)
            {
                check.Fail("stream-syntax", obj, "The stream keyword is not followed by CR LF or LF.", id: id);
            }

            // A lone CR is skipped as if it were the end-of-line; otherwise the data is taken to
            // start right after the keyword.
            content = pos < data.Length && data[pos] == '\r' ? pos + 1 : pos;
        }

        double? declared = Cos.Number(stream.Dictionary.Get(PdfName.Length));
        // /Length is used only when it is a non-negative whole number that fits in the slice.
        if (declared is { } length && length >= 0 && length == Math.Floor(length) && content + length <= data.Length)
        {
            ReadOnlySpan<byte> after = data[(content + (int)length)..];
            // CR LF is tried before a single CR or LF; when the declared length lands on an
            // end-of-line followed by endstream, the stream passes without any report.
            foreach (int widthLength in new[] { 2, 1 })
            {
                bool eol = widthLength == 2
                    ? after.StartsWith("\r\n"u8)
                    : after.Length > 0 && after[0] is (byte)'\n' or (byte)'\r';
                if (eol && after.Length >= widthLength + 9 && after[widthLength..].StartsWith("endstream"u8))
                {
                    return content + (int)length + widthLength + 9;
                }
            }
        }

        // Fallback when /Length did not fit: the first endstream after the data start is taken as
        // the end, and -1 means none exists within the slice.
        int closing = data[content..].IndexOf("endstream"u8);
        if (closing < 0)
        {
            return -1;
        }

        int end = content + closing;
        int widthBefore = 0;
        // Counts the end-of-line before endstream, never reaching back past the start of the data:
        // CR LF counts 2, a lone LF or CR counts 1.
        if (end > content && data[end - 1] == '\n')
        {
            widthBefore = end - 1 > content && data[end - 2] == '\r' ? 2 : 1;
        }
        else if (end > content && data[end - 1] == '\r')
        {
            widthBefore = 1;
        }

        if (widthBefore == 0)
        {
            if (allowMissingEol)
            {
                check.Fail("stream-syntax", obj, "The endstream keyword is not preceded by an end-of-line.", id: id);
            }
        }
        else
        {
            // With an end-of-line present the data length is measurable, so the mismatch is
            // reported with it. Data at 200, LF at 205 and endstream at 206 give 5 bytes.
            check.Fail("stream-syntax", obj,
                $"The /Length of a stream ({declared?.ToString(CultureInfo.InvariantCulture) ?? "missing"}) does not " +
                $"match the {end - widthBefore - content} bytes between the stream keyword and the end-of-line " +
                "before endstream.", id: id);
        }

        return end + 9;
    }

    private static long NextStart(List<long> starts, long offset, int length)
    {
        // Finds the first start after offset. With starts 10, 50, 90 and offset 50 it searches 51,
        // gets complement 2 and returns 90, so an object's own start never bounds it.
        int index = starts.BinarySearch(offset + 1);
        index = index < 0 ? ~index : index;
        return index < starts.Count ? Math.Min(starts[index], length) : length;
    }

    /// <summary>
    /// Reads one token from the bytes, returning the offset after it. Comments and literal
    /// strings are skipped whole; hexadecimal strings are checked.
    /// </summary>
    private static int SkipToken(Checker check, ReadOnlySpan<byte> data, int pos, PdfObjectId? id, out string keyword)
    {
        keyword = string.Empty;
        // Leading white space is skipped; at the end of the data the keyword stays empty.
        while (pos < data.Length && IsWhite(data[pos]))
        {
            pos++;
        }

        if (pos >= data.Length)
        {
            return pos;
        }

        switch (data[pos])
        {
            case (byte)'%':
                // A comment runs to the next CR or LF, which is left for the following call to
                // skip.
                while (pos < data.Length && data[pos] is not ((byte)'\n' or (byte)'\r'))
                {
                    pos++;
                }

                return pos;
            case (byte)'(':
                return SkipLiteralString(data, pos);
            case (byte)'<':
                // "<<" opens a dictionary and is simply passed; a single "<" starts a hexadecimal
                // string, which is checked.
                return data[(pos + 1)..].StartsWith("<"u8) ? pos + 2 : CheckHexString(check, data, pos, id);
            case (byte)'>' or (byte)')' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}':
                // ">>" is consumed as one token; every other delimiter is consumed as a single
                // byte.
                return data[pos] == '>' && pos + 1 < data.Length && data[pos + 1] == '>' ? pos + 2 : pos + 1;
            case (byte)'/':
                // A name is read like a bare token after its slash, so a name spelled like a
                // keyword yields that keyword.
                pos++;
                break;
        }

        int start = pos;
        while (pos < data.Length && !IsWhite(data[pos]) && !IsDelimiterByte(data[pos]))
        {
            pos++;
        }

        // Only a slash followed at once by white space or a delimiter reads nothing here; one byte
        // is consumed so the callers' loops always advance.
        if (pos == start)
        {
            return pos + 1;
        }

        ReadOnlySpan<byte> token = data[start..pos];
        // Only stream, endobj and startxref are reported; callers use them to find where a section
        // of the object or trailer ends.
        if (token.SequenceEqual("stream"u8))
        {
            keyword = "stream";
        }
        else if (token.SequenceEqual("endobj"u8))
        {
            keyword = "endobj";
        }
        else if (token.SequenceEqual("startxref"u8))
        {
            keyword = "startxref";
        }

        return pos;
    }

    private static int SkipLiteralString(ReadOnlySpan<byte> data, int pos)
    {
        // Counts nested parentheses so "(a(b)c)" ends at its last parenthesis; an unterminated
        // string consumes the rest of the data.
        int depth = 0;
        while (pos < data.Length)
        {
            byte b = data[pos];
            if (b == '(')
            {
                depth++;
            }
            else if (b == ')' && --depth == 0)
            {
                return pos + 1;
            }
            else if (b == '\\')
            {
                // A backslash skips the byte after it, so an escaped parenthesis does not change
                // the depth.
                pos++;
            }

            pos++;
        }

        return pos;
    }

    /// <summary>Takes a hexadecimal string, reports stray characters and odd digit counts, returns the position after it.</summary>
    private static int CheckHexString(Checker check, ReadOnlySpan<byte> data, int pos, PdfObjectId? id)
    {
        PdfAConformance standard = check.Standard;
        int digits = 0;
        bool bad = false;
        // Skips the opening "<"; white space between digits is allowed and uncounted.
        pos++;
        while (pos < data.Length && data[pos] != '>')
        {
            if (char.IsAsciiHexDigit((char)data[pos]))
            {
                digits++;
            }
            else if (!IsWhite(data[pos]))
            {
                bad = true;
            }

            pos++;
        }

        // Stray characters take precedence in the message. "<4E6>" fails for its three digits,
        // while "<4E 61>" passes.
        if (bad || digits % 2 != 0)
        {
            check.Fail("hex-string", standard.Clause("6.1.6", "6.1.6", "6.1.5"),
                bad
                    ? "A hexadecimal string holds characters other than hexadecimal digits and white space."
                    : "A hexadecimal string has an odd number of digits.", id: id);
        }

        return pos + 1;
    }

    private static bool Digits(ReadOnlySpan<byte> data, ref int pos)
    {
        int start = pos;
        while (pos < data.Length && char.IsAsciiDigit((char)data[pos]))
        {
            pos++;
        }

        return pos > start;
    }

    private static int Whitespace(ReadOnlySpan<byte> data, ref int pos)
    {
        int start = pos;
        while (pos < data.Length && IsWhite(data[pos]))
        {
            pos++;
        }

        return pos - start;
    }

    /// <summary>
    /// The byte values SkipToken and ReadObjectHeader treat as white space between tokens.
    /// </summary>
    private static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    /// <summary>
    /// The byte values that end a bare token or name in SkipToken.
    /// </summary>
    private static bool IsDelimiterByte(byte b) => b is 37 or 40 or 41 or 47 or 60 or 62 or 91 or 93 or 123 or 125;
}
