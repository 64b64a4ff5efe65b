/*
 * Checks PDF/A rules for digital signatures and for tagged structure. For signatures, each
 * dictionary that has /ByteRange and /Contents is examined: its byte range must cover the file
 * apart from the hex /Contents string, or end on an earlier revision's end that already holds the
 * signed object. Its /Contents is read with a BER ASN.1 reader to count signers and match the
 * signer to a certificate, and its reference dictionaries must carry no digest entries. For
 * structure, role-map chains are followed to find remapped standard types, circular mappings, and
 * used types that reach no standard type, remembering each resolved chain in a lookup shared
 * across calls. The logical structure check hands most tagged-content rules to PdfUaRules and then
 * checks each Figure's alternate text and each element's /Lang.
 */
using System.Formats.Asn1;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Conformance;

internal static partial class PdfARules
{
    /// <summary>
    /// Part 1 gets no signature checks at all; the clause number is picked by the standard from
    /// three candidates.
    /// </summary>
    private static void CheckSignatures(Checker check)
    {
        var standard = check.Standard;

        if (standard.Part == 1)
        {
            return;
        }

        var clause = standard.Clause("6.4.3", "6.4.3", "6.5");

        var run = check.Run;
        var length = run.File.Length;
        // The file bytes are fetched only once a signature is found, then reused for every later
        // signature in the same run.
        ReadOnlyMemory<byte>? data = null;

        run.VisitDictionaries((dictionary, id, _, _, _) =>
        {
            // A field that is not signed has none of these, and carries a 'Type' of its own kind.
            if (!dictionary.ContainsKey(ByteRangeKey) || !dictionary.ContainsKey(ContentsKey))
            {
                return;
            }

            var type = Cos.Text(dictionary.Get(PdfName.Type));

            // An absent /Type counts as a signature; any other explicit type such as a field's own
            // is skipped.
            if (type is not (null or "Sig" or "DocTimeStamp"))
            {
                return;
            }

            data ??= run.File.Data;
            CheckByteRange(check, clause, dictionary, data.Value.Span, length, id);

            var subFilter = Cos.Text(dictionary.Get(SubFilterKey));

            // rsa_sha1 fails outright, an ETSI.RFC3161 time stamp skips the PKCS#7 parse, and any
            // other or missing /SubFilter is parsed as PKCS#7 when /Contents resolves to a string.
            if (subFilter == "adbe.x509.rsa_sha1")
            {
                check.Fail("signature", clause, "A signature uses /SubFilter /adbe.x509.rsa_sha1; PDF/A needs a PKCS#7 (CMS) signature.", null, id);
            }
            else if (subFilter != "ETSI.RFC3161"
                && ValidationRun.SafeResolve(dictionary.Get(ContentsKey)) is PdfString contents)
            {
                CheckPkcs7(check, clause, contents.Bytes, id);
            }

            // Reference dictionaries are checked for every signature that passed the type filter,
            // whatever the /SubFilter outcome.
            CheckSignatureReferences(check, dictionary, id);
        });
    }

    private static void CheckByteRange(Checker check, string clause, PdfDictionary signature, ReadOnlySpan<byte> data, long length, PdfObjectId? id)
    {
        var array = signature.GetArray(ByteRangeKey);

        // The array must have exactly four entries, each resolving (through references) to an
        // integer; anything else leaves the range empty.
        long[] range = array is not null && array.Count == 4
            && array.All(v => ValidationRun.SafeResolve(v) is PdfInteger)
            ? [.. array.Select(v => ((PdfInteger)ValidationRun.SafeResolve(v)!).Value)]
            : [];

        if (range.Length != 4)
        {
            check.Fail("signature-byte-range", clause, "The /ByteRange of a signature is not four integers, so it cannot cover the whole file.", null, id);
            return;
        }

        // Example: a 10000-byte file with [0 840 8842 1158] passes when 8842 + 1158 = 10000,
        // data[840] is '<', data[8841] is '>' and bytes 841 to 8840 are all hex digits.
        var start = range[0];
        var gapStart = range[1];
        var gapEnd = range[2];
        var extra = range[3];

        // Two kinds: one signature over the document (PDF/A-2), or a chain of revisions (PDF/A-3/4). Each
        // one ends on a whole revision's own 'startxref', and the bytes a signature does not cover all
        // lie between two of those ends - its '/Contents', and any revision written after it.
        var covers = start == 0
            && gapStart > 0
            && gapEnd > gapStart + 1
            && extra >= 0
            && (gapEnd + extra == length || (EndsRevision(data, gapEnd + extra) && InsideRange(check.Run.File, data, id, gapEnd + extra)))
            && gapEnd <= data.Length
            && data[(int)gapStart] == (byte)'<' && data[(int)gapEnd - 1] == (byte)'>'
            && IsHexRun(data.Slice((int)gapStart + 1, (int)gapEnd - 1 - ((int)gapStart + 1)));

        if (!covers)
        {
            check.Fail("signature-byte-range", clause, "The /ByteRange of a signature does not cover the entire file except the /Contents hexadecimal string.", null, id);
        }
    }

    // True when the signed object is one the revision the signature covers has - so a field that
    // the chain later redefines is not checked as the signature's.
    private static bool InsideRange(PdfFile file, ReadOnlySpan<byte> data, PdfObjectId? id, long end)
    {
        if (id is not { } objectId)
        {
            return false;
        }

        // When the revision's own table cannot be read, the whole file's table is used instead.
        var table = RevisionTable(file, data, end) ?? file.CrossReference;

        if (!table.TryGetEntry(objectId.Number, out var entry))
        {
            return false;
        }

        // A compressed object lives inside an object stream, so the stream's own entry decides
        // where it lies.
        if (entry.Type == PdfXrefEntryType.Compressed
            && !table.TryGetEntry(entry.ObjectStreamNumber, out entry))
        {
            return false;
        }

        // Table offsets are relative to the header, and a negative header offset counts as zero;
        // with HeaderOffset 3 and Offset 500 the object is at 503, which must be before end.
        var absolute = entry.Offset + Math.Max(0, file.HeaderOffset);
        return entry.Type == PdfXrefEntryType.InUse && absolute >= 0 && absolute < end;
    }

    // The table of the revision that ends at the given offset, or null when it cannot be read.
    private static PdfCrossReferenceTable? RevisionTable(PdfFile file, ReadOnlySpan<byte> data, long end)
    {
        try
        {
            // Only the bytes before end are searched, so a startxref written by a later revision
            // cannot be found here.
            var startxref = XrefReader.FindStartXref(data[..(int)end]);
            return XrefReader.Read(file, Math.Max(0, file.HeaderOffset), startxref).Table;
        }
        catch (PdfParseException)
        {
            return null;
        }
    }

    private static bool EndsRevision(ReadOnlySpan<byte> data, long end)
    {
        // There must be room for "%%EOF" before end, and end must lie inside the data; the case of
        // end equal to the file length is handled by the caller's other branch.
        if (end < 5 || end >= data.Length)
        {
            return false;
        }

        // Past an end of the line only, and only such a line: a carriage return standing for an end
        // of line is one the next object's line may begin with.
        var position = (int)end;
        // At most two end-of-line bytes are stepped back over, so "%%EOF\r\n" with end after the
        // '\n' reaches the marker.
        for (var skipped = 0; skipped < 2 && position > 0 && data[position - 1] is (byte)'\n' or (byte)'\r'; skipped++)
        {
            position--;
        }

        if (position < 5 || !data[(position - 5)..position].SequenceEqual("%%EOF"u8))
        {
            return false;
        }

        var lineEnd = position;

        if (lineEnd < data.Length && data[lineEnd] == '\r')
        {
            lineEnd++;
        }

        if (lineEnd < data.Length && data[lineEnd] == '\n')
        {
            lineEnd++;
        }

        // End must sit exactly after the marker's line ending; if end falls after a '\r' that a
        // '\n' follows, lineEnd runs one past end and the check fails.
        return lineEnd == end;
    }

    /// <summary>
    /// Any non-hex byte, whitespace included, fails; an empty span passes.
    /// </summary>
    private static bool IsHexRun(ReadOnlySpan<byte> span)
    {
        foreach (var b in span)
        {
            if (!char.IsAsciiHexDigit((char)b))
            {
                return false;
            }
        }

        return true;
    }

    private static void CheckPkcs7(Checker check, string clause, ReadOnlySpan<byte> contents, PdfObjectId? id)
    {
        // The span is copied into a fresh array for the ASN.1 reader.
        var (signers, certificates, matched, error) = ReadSignedData([.. contents]);

        if (error is not null)
        {
            check.Fail("signature-pkcs7", clause, "The /Contents of a signature is not a PKCS#7 SignedData object: " + error, null, id);
            return;
        }

        // Zero signers fails here too, not only several.
        if (signers != 1)
        {
            check.Fail("signature-pkcs7", clause, $"The PKCS#7 object of a signature has {signers} signers; PDF/A needs exactly one.", null, id);
        }

        if (certificates == 0 || !matched)
        {
            check.Fail("signature-pkcs7", clause, "The PKCS#7 object of a signature does not include the signer's X.509 certificate.", null, id);
        }
    }

    /// <summary>
    /// Reads a PKCS#7 SignedData object: its signers, its certificates, and whether any signer's
    /// issuer and serial number match a certificate. Tolerant of indefinite lengths and constructed
    /// encodings, because signing tools produce them.
    /// </summary>
    internal static (int Signers, int Certificates, bool Matched, string? Error) ReadSignedData(byte[] data)
    {
        try
        {
            var reader = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();

            if (reader.ReadObjectIdentifier() != SignedDataOid)
            {
                return (0, 0, false, "the content type is not signedData.");
            }

            var signed = reader.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();

            // The version, digestAlgorithms set and encapsulated content are read only to move
            // past them.
            signed.ReadInteger();
            signed.ReadSetOf();
            signed.ReadSequence();

            var issuersAndSerials = new List<(ReadOnlyMemory<byte> Issuer, ReadOnlyMemory<byte> Serial)>();

            // The certificates set is optional and tagged [0]; without it no certificate can
            // match.
            if (signed.HasData && signed.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
            {
                var certificates = signed.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));

                while (certificates.HasData)
                {
                    var tag = certificates.PeekTag();
                    // Each certificate is kept as its whole encoding so its issuer and serial can
                    // be read from it separately.
                    var certificate = certificates.ReadEncodedValue();

                    // Certificates in some other format (OtherCertificateFormat) are not X.509.
                    if (tag.HasSameClassAndValue(Asn1Tag.Sequence))
                    {
                        issuersAndSerials.Add(IssuerAndSerial(certificate));
                    }
                }
            }

            // Optional [1] revocation data sits between certificates and signerInfos and must be
            // skipped.
            if (signed.HasData && signed.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
            {
                signed.ReadEncodedValue(); // revocation information
            }

            // The signerInfos set is required; if it is missing the reader throws, and the message
            // becomes the returned error.
            var signers = signed.ReadSetOf();
            var count = 0;
            var matched = false;

            while (signers.HasData)
            {
                var signer = signers.ReadSequence();
                count++;
                signer.ReadInteger();

                // IssuerAndSerialNumber, or otherwise a [0] SubjectKeyIdentifier.
                if (signer.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                {
                    var issuerAndSerial = signer.ReadSequence();
                    var issuer = issuerAndSerial.ReadEncodedValue();
                    var serial = issuerAndSerial.ReadIntegerBytes();

                    // Issuers are compared as raw encoded Names, and serials ignoring leading zero
                    // bytes.
                    matched |= issuersAndSerials.Any(c => c.Issuer.Span.SequenceEqual(issuer.Span) && SameInteger(c.Serial.Span, serial.Span));
                }
                else
                {
                    signer.ReadEncodedValue();
                    matched |= issuersAndSerials.Count > 0; // a subject key identifier is taken on trust
                }
            }

            // The certificate count includes only SEQUENCE-tagged entries, so a set holding only
            // other formats counts as none.
            return (count, issuersAndSerials.Count, matched, null);
        }
        catch (Exception exception) when (exception is AsnContentException or ArgumentException or InvalidOperationException)
        {
            // Only these three exception kinds become an error result; any other propagates to the
            // caller.
            return (0, 0, false, exception.Message);
        }
    }

    private static (ReadOnlyMemory<byte> Issuer, ReadOnlyMemory<byte> Serial) IssuerAndSerial(ReadOnlyMemory<byte> certificate)
    {
        try
        {
            // The outer sequence is the Certificate, and the first sequence inside it is the
            // TBSCertificate.
            var tbs = new AsnReader(certificate, AsnEncodingRules.BER).ReadSequence().ReadSequence();

            // The explicit [0] version is optional, so the serial is either the first or the
            // second element.
            if (tbs.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
            {
                tbs.ReadEncodedValue(); // version
            }

            var serial = tbs.ReadIntegerBytes();
            tbs.ReadEncodedValue(); // signature algorithm
            var issuer = tbs.ReadEncodedValue();

            return (issuer, serial);
        }
        catch (AsnContentException)
        {
            // An unreadable certificate is still counted, but its empty issuer can never equal a
            // signer's encoded issuer, which always has at least a tag and a length.
            return (ReadOnlyMemory<byte>.Empty, ReadOnlyMemory<byte>.Empty);
        }
    }

    private static bool SameInteger(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Leading zero bytes are stripped but one byte is always kept, so 00 8F equals 8F and a
        // lone 00 equals 00.
        while (a.Length > 1 && a[0] == 0)
        {
            a = a[1..];
        }

        while (b.Length > 1 && b[0] == 0)
        {
            b = b[1..];
        }

        return a.SequenceEqual(b);
    }

    private static void CheckSignatureReferences(Checker check, PdfDictionary signature, PdfObjectId? id)
    {
        // A signature with no /Reference array has nothing to check.
        if (signature.GetArray(ReferenceKey) is not { } references)
        {
            return;
        }

        foreach (var entry in references)
        {
            // Entries that do not resolve to a dictionary are skipped; each offending dictionary
            // raises its own failure.
            if (ValidationRun.SafeResolve(entry) is PdfDictionary dictionary
                && (dictionary.ContainsKey(Cos.DigestLocation) || dictionary.ContainsKey(Cos.DigestMethod) || dictionary.ContainsKey(Cos.DigestValue)))
            {
                check.Fail("signature-reference", check.Standard.Clause("6.1.12", "6.1.12", "6.1.11"), "A signature reference dictionary has /DigestLocation, /DigestMethod or /DigestValue.", null, id);
            }
        }
    }

    private static void CheckRoleMap(Checker check)
    {
        var standard = check.Standard;

        // The check needs both a standard that requires tagging and a /StructTreeRoot in the
        // catalog.
        if (!standard.RequiresTagging || check.Run.Catalog.GetDictionary(Cos.StructTreeRoot) is not { } root)
        {
            return;
        }

        var clause = standard.Clause("6.8.3.4", "6.7.3.4", "6.7.3.4");
        // Part 1 is checked against Pdf14Types, later parts against PdfUaRules.Pdf17Types.
        var valid = standard.Part == 1 ? Pdf14Types : PdfUaRules.Pdf17Types;

        var roleMap = root.GetDictionary(Cos.RoleMap);
        // These lookups remember each type's result, so chains shared by several types are
        // followed only once.
        var circular = new HashSet<string>(StringComparer.Ordinal);
        var circles = new Dictionary<string, bool>(StringComparer.Ordinal);
        var maps = new Dictionary<string, string?>(StringComparer.Ordinal);

        // A missing role map becomes an empty loop, which is why roleMap can be asserted non-null
        // inside it.
        foreach (var entry in roleMap ?? new PdfDictionary())
        {
            var type = entry.Key.ToString();

            // Remapping a standard type is reported only for parts after 1.
            if (standard.Part > 1 && valid.Contains(type))
            {
                check.Fail("role-map", clause, $"The role map remaps the standard structure type {type} (to {Cos.Text(entry.Value) ?? "a non-name"}).");
            }

            if (MapsInCircle(type, roleMap!, valid, circles))
            {
                circular.Add(type);
            }
        }

        if (circular.Count > 0)
        {
            // At most eight circular types are named, sorted ordinally, in one failure.
            check.Fail("role-map", clause, "The role map has a circular mapping (" + string.Join(", ", circular.Order(StringComparer.Ordinal).Take(8)) + ").");
        }

        foreach (var type in StructureTypes(check.Run, root))
        {
            // Types already reported as circular are skipped so they are not reported a second
            // time.
            if (!valid.Contains(type) && !circular.Contains(type) && MapsToStandard(type, roleMap, valid, maps) is null)
            {
                check.Fail("role-map", clause, $"The structure type {type} is neither standard nor mapped to a standard type in the role map.");
            }
        }
    }

    private static void CheckLogicalStructure(Checker check)
    {
        var standard = check.Standard;

        if (!standard.RequiresTagging)
        {
            return;
        }

        var hierarchy = standard.Clause("6.8.3.3", "6.7.3.3", "6.7.3.3");
        var structure = PdfUaRules.StructureTree.Read(check.Run);
        var language = standard.Clause("6.8.4", "6.7.4", "6.7.4");

        PdfUaRules.CheckTaggedContent(
            check.Run,
            structure,
            (rule, message, page) => check.Fail(rule, rule == "language" ? language : hierarchy, message, page.Number, page.Id),
            false,
            false,
            null);
        PdfUaRules.CheckDictionaryLanguages(check.Run, structure, (message, id) => check.Fail("language", language, message, null, id));

        foreach (var element in structure.Elements)
        {
            // A Figure passes with either /Alt or /ActualText holding text.
            if (element.StandardType == "Figure" && !PdfUaRules.HasText(element.Dictionary, "Alt") && !PdfUaRules.HasText(element.Dictionary, "ActualText"))
            {
                check.Fail("figure-alt", hierarchy, "A Figure has no alternate description (/Alt) or replacement text (/ActualText). Give it one with .Alt(\"…\"), or mark decoration with .Artifact().", null, element.Id);
            }

            // An empty /Lang is not checked; only non-empty strings must be language tags.
            if (ValidationRun.SafeResolve(element.Dictionary.Get(Cos.Lang)) is PdfString lang && lang.ToText() is { Length: > 0 } text && !IsLanguageTag(text))
            {
                check.Fail("language", language, $"The /Lang '{text}' of a structure element is not a language identifier.", null, element.Id);
            }
        }
    }

    /// <summary>
    /// Follows the role map from type until it reaches a standard type, a type with no entry, a
    /// repeated type, or a remembered result. Every type visited is stored with that result, null
    /// when no standard type was reached. Example: A→B and B→P with P standard gives P, and stores
    /// P for both A and B; A→B→A stops at the repeat and stores null.
    /// </summary>
    internal static string? MapsToStandard(string type, PdfDictionary? roleMap, HashSet<string> standard, Dictionary<string, string?> known)
    {
        var visited = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal) { type };
        var current = type;
        string? target = null;

        while (true)
        {
            // A remembered result ends the walk at once, and that result is also given to the
            // types visited so far.
            if (known.TryGetValue(current, out var resolved))
            {
                target = resolved;
                break;
            }

            visited.Add(current);

            // A type with no entry, or whose entry is not a name, ends the walk with no standard
            // target.
            if (Cos.Text(roleMap?.Get(PdfName.Of(current))) is not { } next)
            {
                break;
            }

            if (standard.Contains(next))
            {
                target = next;
                break;
            }

            if (!seen.Add(next))
            {
                break;
            }

            current = next;
        }

        foreach (var item in visited)
        {
            known[item] = target;
        }

        return target;
    }

    // True when following the type through the role map leads into a circle. A type no circle
    // concerns comes out false.
    private static bool MapsInCircle(string type, PdfDictionary roleMap, HashSet<string> standard, Dictionary<string, bool> known)
    {
        var chain = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal) { type };
        var current = type;
        var circular = false;

        // Example: A→B and B→A gives chain [A, B]; the repeat of A marks both as circular. A→P
        // with P standard and no entry of its own ends false.
        while (true)
        {
            if (known.TryGetValue(current, out var resolved))
            {
                circular = resolved;
                break;
            }

            chain.Add(current);

            if (Cos.Text(roleMap.Get(PdfName.Of(current))) is not { } next)
            {
                break;
            }

            if (!seen.Add(next))
            {
                circular = true;
                break;
            }

            // A standard type without an entry of its own in the role map ends the chain.
            if (standard.Contains(next) && !roleMap.ContainsKey(PdfName.Of(next)))
            {
                break;
            }

            current = next;
        }

        foreach (var item in chain)
        {
            known[item] = circular;
        }

        return circular;
    }

    /// <summary>
    /// Walks the structure tree from the root's /K with an explicit stack instead of recursion, and
    /// collects every /S name it finds.
    /// </summary>
    private static HashSet<string> StructureTypes(ValidationRun run, PdfDictionary root)
    {
        var types = new HashSet<string>(StringComparer.Ordinal);
        // Dictionaries are tracked by reference identity, so one reached from several parents or
        // through a cycle is processed once; the walk stops after one million.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(PdfObject? Node, int Depth)>();
        stack.Push((root[Cos.K], 0));

        while (stack.Count > 0 && visited.Count < 1_000_000)
        {
            var (node, depth) = stack.Pop();

            // Nodes deeper than MaxWalkDepth are noted on the run and not expanded.
            if (depth > MaxWalkDepth)
            {
                run.NoteTooDeep((node as PdfReference)?.Id);
                continue;
            }

            // /K may be an array, a single object, or absent; all three become a list of children.
            var children = ValidationRun.SafeResolve(node) is PdfArray array ? array.ToList() : node is null ? [] : [node];

            foreach (var child in children)
            {
                if (ValidationRun.SafeResolve(child) is not PdfDictionary element || !visited.Add(element))
                {
                    continue;
                }

                var type = Cos.Text(element.Get(PdfName.Type));

                // Marked-content and object references are leaves that carry no structure type.
                if (type is "MCR" or "OBJR")
                {
                    continue;
                }

                if (Cos.Text(element.Get(Cos.S)) is { } s)
                {
                    types.Add(s);
                }

                // Each element's own /K is pushed one level deeper, whether or not it had an /S.
                stack.Push((element[Cos.K], depth + 1));
            }
        }

        return types;
    }
}
