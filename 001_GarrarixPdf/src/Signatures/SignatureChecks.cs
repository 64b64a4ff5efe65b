using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

/// <summary>The verification checks the sealed and scanned paths share, so the two cannot quietly answer
/// differently about the same file: the Perms resolution, the placeholder's ByteRange, the caches the walk
/// builds from the catalogued entries, and the lock levels the modification analysis shares.</summary>
internal static class SignatureChecks
{
    /// <summary>Whether a signature dictionary is a document-timestamp token, whichever way it names itself:
    /// /Type /DocTimeStamp is the declared form, and /SubFilter /ETSI.RFC3161 the other.</summary>
    public static bool IsDocumentTimestamp(PdfDictionary signature) =>
        SignatureNames.DocTimeStamp.Equals(signature.GetName(PdfName.Type)) ||
        SignatureNames.Rfc3161.Equals(signature.GetName(SignatureNames.SubFilter));

    /// <summary>The signature /Perms /DocMDP names, or null when it names none of the entries. A reference
    /// is matched by object number, a direct dictionary by identity.</summary>
    public static SignatureEntry CertificationSignature(PdfFile file, List<SignatureEntry> entries)
    {
        // With no /Perms, or no /DocMDP in it, this is null and matches nothing.
        var certification = file.Catalog.GetDictionary(SignatureNames.Perms)?[SignatureNames.DocMdp];
        return certification switch
        {
            PdfReference r => entries.FirstOrDefault(e => e.SignatureNumber == r.Id.Number),
            PdfDictionary d => entries.FirstOrDefault(e => ReferenceEquals(e.Signature, d)),
            _ => null,
        };
    }

    /// <summary>The descriptive part of one signature's report; the ByteRange measurement needs the bytes
    /// and is left to the caller.</summary>
    public static PdfSignatureInfo Describe(SignatureEntry entry, bool isCertification) => new()
    {
        Field = entry.FieldName,
        // A document timestamp is never the certification, even when Perms /DocMDP names it.
        Kind = IsDocumentTimestamp(entry.Signature)
            ? PdfSignatureKind.DocumentTimestamp
            : isCertification && SignatureCos.DocMdpLevel(entry.Signature) is not null
                ? PdfSignatureKind.Certification
                : PdfSignatureKind.Approval,
        SubFilter = entry.Signature.GetName(SignatureNames.SubFilter)?.ToString(),
        SignerName = SignatureCos.Text(entry.Signature, SignatureNames.Name),
        SigningTime = PdfDates.Parse(entry.Signature.Get(SignatureNames.M)),
        Reason = SignatureCos.Text(entry.Signature, SignatureNames.Reason),
        Location = SignatureCos.Text(entry.Signature, SignatureNames.Location),
        DocMdpLevel = isCertification && !IsDocumentTimestamp(entry.Signature)
            ? SignatureCos.DocMdpLevel(entry.Signature) : null,
        Integrity = PdfSignatureIntegrity.Malformed,
    };

    public static PdfSignatureReport Locked(List<SignatureEntry> entries, SignatureEntry? certification, string hint) =>
        new(entries.Select(e => Describe(e, ReferenceEquals(e, certification)) with
        {
            // An encrypted file's strings cannot be read without its key: everything but the byte layout
            // is withheld, and the signature is reported as unsupported.
            Field = "", SignerName = null, SigningTime = null, Reason = null, Location = null,
            Integrity = PdfSignatureIntegrity.Unsupported,
            ByteRange = SignatureCos.ReadByteRange(e.Signature) ?? [],
        }).ToList())
        {
            // The caller's hint is appended to the fixed message.
            Diagnostics = ["Encrypted: The file is encrypted and was not opened; " + hint],
        };

    /// <summary>The layout both revision walks need: the end of the certification's revision with its
    /// DocMDP level, or null when it has no valid ByteRange or level; the revision end each signed field
    /// first appears in; and the revision end and level of every document-wide lock.</summary>
    public static (ValueTuple<long, int>? certification, Dictionary<string, long> revisions, List<ValueTuple<long, int>> documentLocks)
        Layout(List<SignatureEntry> entries, SignatureEntry? certification, long length)
    {
        var boundary = certification is null
            ? null
            : ValidRange(certification.Signature, length) is { } range && SignatureCos.DocMdpLevel(certification.Signature) is { } permission
                // The certification's revision ends where the second covered span of its ByteRange ends.
                ? ((long, int)?)(range[2] + range[3], permission)
                : null;
        var revisions = new Dictionary<string, long>(StringComparer.Ordinal);
        var documentLocks = new List<ValueTuple<long, int>>();
        foreach (var entry in entries)
        {
            // A signature without a valid ByteRange records no field revision and no lock.
            if (ValidRange(entry.Signature, length) is not { } hole)
            {
                continue;
            }
            // The revision end is the second span's end: [0, 100, 102, 50] gives 152.
            var end = hole[2] + hole[3];
            // Two signature fields can name one field between them, and the first revision to
            // seal it is the one recorded.
            revisions.TryAdd(entry.FieldName, end);
            // A lock that restricts the whole document applies from the end of its revision.
            if (WorkflowCos.AppliedLock(entry.Signature).Document is { } locked)
            {
                documentLocks.Add((end, (int)locked));
            }
        }
        return (boundary, revisions, documentLocks);
    }

    /// <summary>What one signed revision permits a later revision to change, the tightest of the
    /// certification's level and the document-wide locks applied by then. Level 1 permits only validation
    /// data, level 2 form filling and signing, level 3 or no level annotations as well.</summary>
    public static PdfModificationClass Allowed(
        PdfSignatureKind kind,
        int? docMdp,
        long revision,
        (long revision, int level)? certification,
        List<(long revision, int level)> documentLocks)
    {
        // The certification's own revision uses its level directly, whatever the offsets.
        var level = kind == PdfSignatureKind.Certification
            ? docMdp
            // The certification locks the document only if it signed at or before this revision.
            : certification is var (certifiedAt, certifiedLevel) && certifiedAt <= revision
                ? certifiedLevel
                : null;
        // Every document-wide lock applied by this revision may tighten the level.
        foreach (var (at, permits) in documentLocks)
        {
            // A lower level is tighter, and no level yet means any lock applies. With a
            // certification at level 3 ending at 1000 and a lock at level 1 ending at 2000,
            // revision 2500 gets level 1.
            if (at <= revision && (level is null || permits < level))
            {
                level = permits;
            }
        }
        // No level, level 3, or any other value permits annotations.
        return level switch
        {
            1 => PdfModificationClass.ValidationData,
            2 => PdfModificationClass.FormFillingAndSigning,
            _ => PdfModificationClass.Annotations,
        };
    }

    /// <summary>The signature's ByteRange when it starts at the file's first byte, both covered spans lie
    /// within a file of the stated length, and the hole between them holds at least its two delimiters;
    /// null otherwise.</summary>
    public static long[]? ValidRange(PdfDictionary signature, long length)
    {
        if (SignatureCos.ReadByteRange(signature) is not { } range)
        {
            return null;
        }
        // The fourth span is checked against length - range[2] instead of summing the two, so a
        // huge value cannot overflow. The hole must be at least two bytes for its delimiters: [0,
        // 100, 102, 50] passes for a file of 152 bytes.
        return range[0] == 0 && range[1] > 0 && range[1] <= length && range[2] <= length
            && range[3] <= length - range[2] && range[2] > range[1] + 1
            ? range
            : null;
    }

    /// <summary>The hole's contents as bytes, when the bytes between the ByteRange's covered spans are a
    /// hex string in angle brackets.</summary>
    public static bool TryReadHole(ReadOnlySpan<byte> data, long[] range, out byte[] contents)
    {
        contents = [];
        // The range is expected to have passed ValidRange against this data's length, which keeps
        // the gap at least two bytes so its first and last bytes exist.
        var gap = data.Slice((int)range[1], (int)(range[2] - range[1]));
        // An odd number of hex digits is rejected here, before conversion.
        if (gap[0] != (byte)'<' || gap[^1] != (byte)'>' || (gap.Length - 2) % 2 != 0)
        {
            return false;
        }
        try
        {
            // Convert.FromHexString throws on any non-hex character, whitespace included, so such
            // a hole reads as no contents.
            contents = Convert.FromHexString(Encoding.ASCII.GetString(gap[1..^1]));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Whether /Contents is byte for byte what the ByteRange's hole holds, so the CMS verified
    /// is the one the dictionary reports.</summary>
    public static bool SameContents(PdfDictionary signature, byte[] contents)
    {
        // Anything that does not resolve to a string counts as different contents.
        var reported = signature.Get(SignatureNames.Contents)?.Resolve() as PdfString;
        return reported is not null && reported.Bytes.SequenceEqual(contents);
    }

    /// <summary>What one signature's field workflow asks for and the revision does not honour: the fields
    /// it is to be signed after, the field lock it is to apply, and the document-wide lock it is to apply at
    /// least as tightly.</summary>
    public static List<string> WorkflowProblems(SignatureEntry entry, long revision, PdfFieldLock? applied,
        DocMdp? appliedDocument, ModificationAnalyzer analyzer, ReadOnlyMemory<byte> data,
        Dictionary<string, long> revisions)
    {
        var problems = new List<string>();
        if (!analyzer.WorkflowAt(data, revision).TryGetValue(entry.FieldName, out var workflow))
        {
            return problems;
        }
        foreach (var after in workflow.After)
        {
            if (!revisions.TryGetValue(after, out var sealedBefore))
            {
                problems.Add($"SigningOrder: The field is to be signed after \"{after}\", which is not signed.");
            }
            else if (sealedBefore >= revision)
            {
                problems.Add($"SigningOrder: The field was signed before \"{after}\", which it is to follow.");
            }
        }
        var wanted = workflow.Lock;
        var lockedDocument = workflow.LockDocument;
        // && binds tighter than ||. The check fails when the field lock differs in action or
        // fields, or when the document lock is missing or looser. A higher number permits more, so
        // asking 1 and applying 2 is a problem.
        if (wanted is not null && !(applied is not null && applied.Action == wanted.Action &&
            applied.Fields.SequenceEqual(wanted.Fields)) ||
            lockedDocument is { } overall && (appliedDocument is null || (int)appliedDocument > (int)overall))
        {
            problems.Add("FieldLock: The signature does not apply the lock its field asks for (/Lock).");
        }
        return problems;
    }

    /// <summary>The sorted file offsets of the objects the catalog's document security store reaches; an
    /// object inside an object stream counts at its container's offset.</summary>
    public static List<long> DssOffsets(PdfFile file)
    {
        // The set removes repeated object numbers. Offsets may still repeat when several objects
        // share one object stream.
        var references = new HashSet<int>();
        ModificationAnalyzer.CollectReferences(file.Catalog[SignatureNames.Dss], references, 0);
        List<long> offsets = [];
        foreach (var number in references)
        {
            if (!file.CrossReference.TryGetEntry(number, out var entry))
            {
                continue;
            }
            // Free entries and entries missing from the cross-reference table contribute no
            // offset.
            if (entry.Type == PdfXrefEntryType.Compressed)
            {
                if (file.CrossReference.TryGetEntry(entry.ObjectStreamNumber, out var container))
                {
                    offsets.Add(container.Offset);
                }
            }
            else if (entry.Type == PdfXrefEntryType.InUse)
            {
                offsets.Add(entry.Offset);
            }
        }
        offsets.Sort();
        return offsets;
    }
}

/// <summary>A document timestamp's revision: the length of the file it covers, its time, whether its
/// authority is trusted, and whether validation data was written after a given revision.</summary>
internal sealed class DocumentTimestampRevision(
    ReadOnlyMemory<byte> data, long length, DateTimeOffset time, bool trusted, ValidationBudget budget,
    PdfOpenOptions openOptions)
{
    private List<long>? _dssOffsets;

    /// <summary>The length of the file the timestamp covers.</summary>
    public long Length { get; } = length;

    /// <summary>The timestamp's time, and whether its authority is trusted.</summary>
    public DateTimeOffset Time { get; } = time;
    public bool Trusted { get; } = trusted;

    /// <summary>Whether the file this timestamp covers extends past the given revision and holds document
    /// security store objects at or after it. The offsets are read once and kept.</summary>
    public bool CoversDssWrittenAfter(long revision)
    {
        // A timestamp whose covered file ends at or before the revision cannot cover anything
        // written after it.
        if (Length <= revision)
        {
            return false;
        }
        // The budget is consulted only before the first scan. Once the empty list is cached, every
        // later question answers false.
        if (_dssOffsets is null && !budget.AdmitRevision(Length))
        {
            // Cap reached: this token is not scanned, and answers no question about a revision of it.
            _dssOffsets = [];
        }
        if (_dssOffsets is null)
        {
            try
            {
                // The timestamp covers a prefix of the file, opened on its own.
                using var file = PdfFile.Open(data.Slice(0, (int)Length), openOptions);
                _dssOffsets = SignatureChecks.DssOffsets(file);
            }
            catch (FormatException)
            {
                // A prefix that does not parse is treated as holding no store objects, and that
                // result is kept.
                _dssOffsets = [];
            }
        }
        // The revision is an end offset, so an object starting exactly there was written after it.
        return _dssOffsets.Any(o => o >= revision);
    }
}

internal sealed record SignatureEntry(string FieldName, PdfDictionary Field, PdfDictionary Signature, int? SignatureNumber);

/// <summary>Where a signature placeholder's ByteRange and Contents sit, and how many signature bytes the
/// Contents reserves.</summary>
internal readonly record struct SignaturePlaceholder(
    int ByteRangeStart, int ByteRangeLength, int ContentsStart, int ContentsEnd)
{
    /// <summary>
    /// Two bytes of the span are the angle-bracket delimiters and each signature byte takes two hex
    /// digits, so a span of 8194 reserves (8194 - 2) / 2 = 4096 bytes.
    /// </summary>
    public int Capacity => (ContentsEnd - ContentsStart - 2) / 2;
}
