using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// Reads just enough of a PDF/A embedded file to know its XMP metadata: the last cross-reference
/// section and the few objects it points at. It is not a document model — it never follows the
/// page tree, resources or fonts — so it is cheap, and a file that cannot be read this far cannot
/// be read at all, which leaves the validator to report it under <c>6.2</c>.
/// </summary>
internal sealed class EmbeddedPdfMetadata : IPdfObjectResolver, IPdfWindowReader
{
    internal const int MaxResolvedObjects = 64;
    internal const long MaxDecodedBytes = 64L * 1024 * 1024;

    private readonly ReadOnlyMemory<byte> _data;
    private readonly ParseContext _context;
    private readonly ObjectParser _parser;
    private readonly Dictionary<PdfObjectId, PdfObject> _cache = new();
    private readonly HashSet<int> _resolving = new();
    private readonly Dictionary<int, ObjectStreamIndex?> _objectStreams = new();
    private PdfCrossReferenceTable _table = new();
    private int _resolved;

    private EmbeddedPdfMetadata(ReadOnlyMemory<byte> data, PdfLimits limits)
    {
        _data = data;
        // The caller's limit can only be lowered here: a caller allowing 256 MiB gets 64 MiB, and
        // a caller allowing 1 MiB keeps 1 MiB.
        limits = limits with { MaxDecodedBytesPerFile = Math.Min(limits.MaxDecodedBytesPerFile, MaxDecodedBytes) };
        _context = new ParseContext(ParseMode.Lenient, limits, new PdfStreamDecoder(limits));
        _parser = new ObjectParser(data, _context, this);
    }

    ParseContext IPdfWindowReader.Context => _context;

    long IPdfWindowReader.Length => _data.Length;

    /// <summary>
    /// Reads the metadata of an embedded file. Returns <see langword="false"/> when it cannot read
    /// far enough for <paramref name="metadata"/> to be meaningful; an absent or oversized stream is
    /// not a failure — that is an <c>XmpMissing</c> finding, not a <c>CosSyntaxError</c>.
    /// </summary>
    public static bool TryRead(ReadOnlyMemory<byte> data, PdfLimits limits, int maxMetadataBytes, out byte[]? metadata)
    {
        metadata = null;
        try
        {
            EmbeddedPdfMetadata source = new EmbeddedPdfMetadata(data, limits);
            XrefData xref = XrefReader.Read(source, 0);
            // The table has to be in place before the trailer's Root is read, because the trailer
            // holds references that Resolve looks up in it.
            source._table = xref.Table;
            if (xref.Trailer.Get(PdfName.Root) is not PdfDictionary root)
                return false;

            // Encrypted metadata is opaque until the file has been opened, which cannot be reported
            // as conformant — and the trailer is how an encrypted file says so.
            if (xref.Trailer.ContainsKey(PdfName.Encrypt))
                return true;

            if (root.Get(PdfName.Metadata) is PdfStream stream)
            {
                byte[] xmp = stream.ReadDecoded();
                // A stream exactly maxMetadataBytes long is kept. A longer one is dropped, but the
                // read still succeeds.
                metadata = xmp.Length <= maxMetadataBytes ? xmp : null;
            }

            return true;
        }
        catch (Exception exception) when (exception is PdfParseException or InvalidOperationException or ArgumentException or IOException or InvalidDataException)
        {
            metadata = null;
            return false;
        }
    }

    public PdfObject Resolve(PdfObjectId id)
    {
        if (_cache.TryGetValue(id, out PdfObject? resolved))
            return resolved;

        // Missing, free and generation-mismatched entries all read as null.
        if (!_table.TryGetEntry(id.Number, out PdfXrefEntry entry)
            || entry.Type == PdfXrefEntryType.Free
            || entry.Generation != id.Generation)
        {
            return PdfNull.Instance;
        }

        // A repeated object number is a cyclic reference; the value it would resolve to is used
        // before it exists, so it reads as null rather than looping.
        if (!_resolving.Add(id.Number))
            return PdfNull.Instance;

        try
        {
            // Only cache misses count toward the limit, so the 65th distinct object read throws,
            // however often earlier objects are reused.
            if (++_resolved > MaxResolvedObjects)
            {
                throw new PdfLimitExceededException(
                    $"Reading the metadata of an embedded file needs more than {MaxResolvedObjects} objects.",
                    "MaxResolvedObjects",
                    MaxResolvedObjects,
                    -1);
            }

            PdfObject result = entry.Type == PdfXrefEntryType.InUse
                ? ReadDirect(id, entry.Offset)
                : ReadCompressed(id.Number, entry);
            _cache[id] = result;
            return result;
        }
        finally
        {
            // This runs in finally so that a read that throws does not leave the number marked,
            // which would make later lookups of it read as null.
            _resolving.Remove(id.Number);
        }
    }

    ReadOnlyMemory<byte> IPdfWindowReader.Read(long offset, int count)
    {
        // An offset past the end gives an empty window, and a negative one reads from the start.
        int start = (int)Math.Clamp(offset, 0, _data.Length);
        return _data.Slice(start, Math.Min(count, _data.Length - start));
    }

    T IPdfWindowReader.ParseAt<T>(long offset, Func<ObjectParser, int, T> parse, int initialBytes)
        => parse(_parser, (int)Math.Clamp(offset, 0, _data.Length));

    private PdfObject ReadDirect(PdfObjectId id, long offset)
    {
        if (offset < 0 || offset >= _data.Length)
            return PdfNull.Instance;

        IndirectObject indirect = _parser.ParseIndirect((int)offset);
        // An offset that leads to a different object yields null instead of the wrong value.
        return indirect.Id == id ? indirect.Value : PdfNull.Instance;
    }

    private PdfObject ReadCompressed(int number, PdfXrefEntry entry)
    {
        if (!_objectStreams.TryGetValue(entry.ObjectStreamNumber, out ObjectStreamIndex? streamIndex))
        {
            // Object streams are looked up with generation 0. A holder that is not a stream is
            // cached as null, so it is resolved only once.
            PdfObject holder = Resolve(new PdfObjectId(entry.ObjectStreamNumber, 0));
            streamIndex = holder is PdfStream stream ? ObjectStreamIndex.Load(stream, _context, this) : null;
            _objectStreams[entry.ObjectStreamNumber] = streamIndex;
        }

        return streamIndex?.Get(number, entry.IndexInStream) ?? PdfNull.Instance;
    }
}
