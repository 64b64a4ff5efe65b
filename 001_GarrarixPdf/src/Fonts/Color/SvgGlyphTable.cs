using System.IO.Compression;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Color;

/// <summary>
/// The OpenType <c>SVG </c> table: a list of documents, each holding the SVG illustrations
/// of a range of glyphs.
/// </summary>
internal sealed class SvgGlyphTable
{
    /// <summary>The largest decompressed document accepted from a font.</summary>
    internal const int MaxDocumentBytes = 16_000_000;

    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _list;
    private readonly int _count;
    /// <summary>
    /// Decoded documents are keyed by offset and length. A null value records a document that
    /// failed to decode, so it throws again without being decoded again.
    /// </summary>
    private readonly Dictionary<(int Offset, int Length), string?> _documents = new();

    /// <summary>Opens the table from the entire <c>SVG </c> table of a font.</summary>
    public SvgGlyphTable(ReadOnlyMemory<byte> data)
    {
        _data = data;
        var span = data.Span;
        if (BigEndian.U16(span, 0) != 0)
            throw new InvalidDataException("The SVG table has an unknown version.");
        // This is the offset of the document list from the table start, and document offsets count
        // from this list.
        _list = BigEndian.Offset32(span, 2);
        _count = BigEndian.U16(span, _list);
        // The range list must end inside the table; every record may then be read without checking.
        if (_count > 0) BigEndian.U32(span, _list + 2 + 12 * _count - 4);
    }

    /// <summary>Returns the index of the document for an SVG glyph, or -1.</summary>
    public int Find(int glyph)
    {
        // The unsigned cast also sends negative glyphs outside the 16-bit glyph range.
        if (unchecked((uint)glyph) > 0xFFFF) return -1;
        var span = _data.Span;
        // The binary search requires records sorted by glyph range with no overlaps.
        int lo = 0, hi = _count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >>> 1, record = _list + 2 + 12 * mid;
            ushort first = BigEndian.U16(span, record), last = BigEndian.U16(span, record + 2);
            if (glyph < first) hi = mid - 1;
            else if (glyph > last) lo = mid + 1;
            else return mid;
        }
        return -1;
    }

    /// <summary>Returns the SVG document of a glyph, decompressing it when it is gzip-compressed.</summary>
    public string GetDocument(int index)
    {
        var span = _data.Span;
        // index must come from Find, because it is not range-checked here.
        int record = _list + 2 + 12 * index;
        var key = (Offset: BigEndian.Offset32(span, record + 4), Length: BigEndian.Offset32(span, record + 8));
        if (_documents.TryGetValue(key, out var document))
            return document ?? throw new InvalidDataException("The SVG document of the glyph is corrupt.");
        try
        {
            var decoded = Decode(key.Offset, key.Length);
            _documents[key] = decoded;       // several glyph ranges may share one document
            return decoded;
        }
        catch (InvalidDataException)
        {
            _documents[key] = null;
            throw;
        }
    }

    private string Decode(int offset, int length)
    {
        var span = _data.Span;
        // long keeps the offset plus the list position from overflowing int, and the check that
        // follows bounds the int cast below.
        long start = _list + (long)offset;
        if (length == 0 || start + length > span.Length)
            throw new InvalidDataException("An SVG document record points outside the SVG table.");
        var bytes = _data.Slice(unchecked((int)start), length);
        // 1F 8B is the gzip magic number.
        if (length > 2 && bytes.Span[0] == 0x1F && bytes.Span[1] == 0x8B) bytes = Gunzip(bytes);
        var utf8 = bytes.Span;
        // A UTF-8 byte order mark, three bytes long, is dropped.
        if (utf8.StartsWith("\uFEFF"u8)) utf8 = utf8[3..];
        // The size limit applies to uncompressed documents as well.
        if (utf8.Length > MaxDocumentBytes)
            throw new InvalidDataException($"An SVG glyph document is larger than {MaxDocumentBytes} bytes.");
        return System.Text.Encoding.UTF8.GetString(utf8);
    }

    private static ReadOnlyMemory<byte> Gunzip(ReadOnlyMemory<byte> compressed)
    {
        try
        {
            using var source = new MemoryStream(compressed.ToArray(), writable: false);
            using var gzip = new GZipStream(source, CompressionMode.Decompress);
            using var target = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = gzip.Read(buffer)) > 0)
            {
                // The limit is checked before writing, so a small compressed input cannot grow the
                // buffer past it.
                if (target.Length + read > MaxDocumentBytes)
                    throw new InvalidDataException(
                        $"An SVG glyph document decompresses to more than {MaxDocumentBytes} bytes.");
                target.Write(buffer, 0, read);
            }
            // GetBuffer is the decompressed document itself; copying it would double the memory it takes.
            return target.GetBuffer().AsMemory(0, (int)target.Length);
        }
        catch (IOException ex)
        {
            // The exception is rewrapped so the catch in GetDocument records the failure in the
            // cache.
            throw new InvalidDataException("The gzip compression of an SVG glyph document is corrupt.", ex);
        }
    }
}
