using System.Collections.Concurrent;
using System.Text;

namespace Garrarix.Pdf.Objects;

/// <summary>
/// A name object (<c>/Type</c>). Names are interned: every name with the same bytes is the same
/// instance, so names compare cheaply and can key dictionaries.
/// </summary>
public sealed class PdfName : PdfObject, IEquatable<PdfName>, IComparable<PdfName>
{
    /// <summary>The interned names, keyed by their bytes read as Latin-1, which maps bytes to chars one to one.</summary>
    private static readonly ConcurrentDictionary<string, PdfName> Interned = new(StringComparer.Ordinal);

    private readonly byte[] _bytes;

    private PdfName(byte[] bytes, string value)
    {
        _bytes = bytes;
        Value = value;
    }

    /// <summary>The name as text: its bytes read as UTF-8, or as Latin-1 where they are not UTF-8.</summary>
    public string Value { get; }

    /// <summary>The name's bytes, without the slash and with <c>#xx</c> escapes expanded.</summary>
    public ReadOnlySpan<byte> Bytes => _bytes;

    /// <inheritdoc />
    public override PdfObjectKind Kind => PdfObjectKind.Name;

    /// <summary>The name spelled <paramref name="value"/>, encoded as UTF-8.</summary>
    public static PdfName Of(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Plain ASCII names (nearly all of them) key the table as they are.
        if (Ascii.IsValid(value))
            return Interned.TryGetValue(value, out var known) ? known : Of(Encoding.ASCII.GetBytes(value));
        return Of(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>The name with the bytes <paramref name="bytes"/>.</summary>
    public static PdfName Of(ReadOnlySpan<byte> bytes)
    {
        var key = Encoding.Latin1.GetString(bytes);
        if (Interned.TryGetValue(key, out var known))
            return known;
        var copy = bytes.ToArray();
        string value;
        try
        {
            value = new UTF8Encoding(false, true).GetString(copy);
        }
        catch (DecoderFallbackException)
        {
            value = key;
        }
        return Interned.GetOrAdd(key, new PdfName(copy, value));
    }

    /// <inheritdoc />
    public bool Equals(PdfName? other) =>
        ReferenceEquals(this, other) || (other is not null && _bytes.AsSpan().SequenceEqual(other._bytes));

    /// <summary>Whether the name's bytes are <paramref name="bytes"/>.</summary>
    public bool Equals(ReadOnlySpan<byte> bytes) => _bytes.AsSpan().SequenceEqual(bytes);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is PdfName other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.AddBytes(_bytes);
        return hash.ToHashCode();
    }

    /// <summary>Orders names by their bytes.</summary>
    public int CompareTo(PdfName? other) => other is null ? 1 : _bytes.AsSpan().SequenceCompareTo(other._bytes);

    /// <summary>Whether two names are the same.</summary>
    public static bool operator ==(PdfName? left, PdfName? right) => left is null ? right is null : left.Equals(right);

    /// <summary>Whether two names differ.</summary>
    public static bool operator !=(PdfName? left, PdfName? right) => !(left == right);

    /// <summary>The name as text, without the slash.</summary>
    public override string ToString() => Value;

    /// <summary>The name <c>/A85</c>.</summary>
    public static readonly PdfName A85 = Of("A85");

    /// <summary>The name <c>/AHx</c>.</summary>
    public static readonly PdfName AHx = Of("AHx");

    /// <summary>The name <c>/ASCII85Decode</c>.</summary>
    public static readonly PdfName ASCII85Decode = Of("ASCII85Decode");

    /// <summary>The name <c>/ASCIIHexDecode</c>.</summary>
    public static readonly PdfName ASCIIHexDecode = Of("ASCIIHexDecode");

    /// <summary>The name <c>/BitsPerComponent</c>.</summary>
    public static readonly PdfName BitsPerComponent = Of("BitsPerComponent");

    /// <summary>The name <c>/BlackIs1</c>.</summary>
    public static readonly PdfName BlackIs1 = Of("BlackIs1");

    /// <summary>The name <c>/CCF</c>.</summary>
    public static readonly PdfName CCF = Of("CCF");

    /// <summary>The name <c>/CCITTFaxDecode</c>.</summary>
    public static readonly PdfName CCITTFaxDecode = Of("CCITTFaxDecode");

    /// <summary>The name <c>/Catalog</c>.</summary>
    public static readonly PdfName Catalog = Of("Catalog");

    /// <summary>The name <c>/Colors</c>.</summary>
    public static readonly PdfName Colors = Of("Colors");

    /// <summary>The name <c>/Columns</c>.</summary>
    public static readonly PdfName Columns = Of("Columns");

    /// <summary>The name <c>/Contents</c>.</summary>
    public static readonly PdfName Contents = Of("Contents");

    /// <summary>The name <c>/Count</c>.</summary>
    public static readonly PdfName Count = Of("Count");

    /// <summary>The name <c>/Crypt</c>.</summary>
    public static readonly PdfName Crypt = Of("Crypt");

    /// <summary>The name <c>/DCT</c>.</summary>
    public static readonly PdfName DCT = Of("DCT");

    /// <summary>The name <c>/DCTDecode</c>.</summary>
    public static readonly PdfName DCTDecode = Of("DCTDecode");

    /// <summary>The name <c>/DL</c>.</summary>
    public static readonly PdfName DL = Of("DL");

    /// <summary>The name <c>/DamagedRowsBeforeError</c>.</summary>
    public static readonly PdfName DamagedRowsBeforeError = Of("DamagedRowsBeforeError");

    /// <summary>The name <c>/DecodeParms</c>.</summary>
    public static readonly PdfName DecodeParms = Of("DecodeParms");

    /// <summary>The name <c>/EarlyChange</c>.</summary>
    public static readonly PdfName EarlyChange = Of("EarlyChange");

    /// <summary>The name <c>/EncodedByteAlign</c>.</summary>
    public static readonly PdfName EncodedByteAlign = Of("EncodedByteAlign");

    /// <summary>The name <c>/Encrypt</c>.</summary>
    public static readonly PdfName Encrypt = Of("Encrypt");

    /// <summary>The name <c>/EndOfBlock</c>.</summary>
    public static readonly PdfName EndOfBlock = Of("EndOfBlock");

    /// <summary>The name <c>/EndOfLine</c>.</summary>
    public static readonly PdfName EndOfLine = Of("EndOfLine");

    /// <summary>The name <c>/F</c>.</summary>
    public static readonly PdfName F = Of("F");

    /// <summary>The name <c>/Filter</c>.</summary>
    public static readonly PdfName Filter = Of("Filter");

    /// <summary>The name <c>/First</c>.</summary>
    public static readonly PdfName First = Of("First");

    /// <summary>The name <c>/FlateDecode</c>.</summary>
    public static readonly PdfName FlateDecode = Of("FlateDecode");

    /// <summary>The name <c>/Font</c>.</summary>
    public static readonly PdfName Font = Of("Font");

    /// <summary>The name <c>/ID</c>.</summary>
    public static readonly PdfName ID = Of("ID");

    /// <summary>The name <c>/Index</c>.</summary>
    public static readonly PdfName Index = Of("Index");

    /// <summary>The name <c>/Info</c>.</summary>
    public static readonly PdfName Info = Of("Info");

    /// <summary>The name <c>/K</c>.</summary>
    public static readonly PdfName K = Of("K");

    /// <summary>The name <c>/Kids</c>.</summary>
    public static readonly PdfName Kids = Of("Kids");

    /// <summary>The name <c>/LZW</c>.</summary>
    public static readonly PdfName LZW = Of("LZW");

    /// <summary>The name <c>/LZWDecode</c>.</summary>
    public static readonly PdfName LZWDecode = Of("LZWDecode");

    /// <summary>The name <c>/Length</c>.</summary>
    public static readonly PdfName Length = Of("Length");

    /// <summary>The name <c>/MediaBox</c>.</summary>
    public static readonly PdfName MediaBox = Of("MediaBox");

    /// <summary>The name <c>/Metadata</c>.</summary>
    public static readonly PdfName Metadata = Of("Metadata");

    /// <summary>The name <c>/N</c>.</summary>
    public static readonly PdfName N = Of("N");

    /// <summary>The name <c>/ObjStm</c>.</summary>
    public static readonly PdfName ObjStm = Of("ObjStm");

    /// <summary>The name <c>/Page</c>.</summary>
    public static readonly PdfName Page = Of("Page");

    /// <summary>The name <c>/Pages</c>.</summary>
    public static readonly PdfName Pages = Of("Pages");

    /// <summary>The name <c>/Parent</c>.</summary>
    public static readonly PdfName Parent = Of("Parent");

    /// <summary>The name <c>/Predictor</c>.</summary>
    public static readonly PdfName Predictor = Of("Predictor");

    /// <summary>The name <c>/Prev</c>.</summary>
    public static readonly PdfName Prev = Of("Prev");

    /// <summary>The name <c>/RL</c>.</summary>
    public static readonly PdfName RL = Of("RL");

    /// <summary>The name <c>/Resources</c>.</summary>
    public static readonly PdfName Resources = Of("Resources");

    /// <summary>The name <c>/Root</c>.</summary>
    public static readonly PdfName Root = Of("Root");

    /// <summary>The name <c>/Rows</c>.</summary>
    public static readonly PdfName Rows = Of("Rows");

    /// <summary>The name <c>/RunLengthDecode</c>.</summary>
    public static readonly PdfName RunLengthDecode = Of("RunLengthDecode");

    /// <summary>The name <c>/Size</c>.</summary>
    public static readonly PdfName Size = Of("Size");

    /// <summary>The name <c>/Subtype</c>.</summary>
    public static readonly PdfName Subtype = Of("Subtype");

    /// <summary>The name <c>/Type</c>.</summary>
    public static readonly PdfName Type = Of("Type");

    /// <summary>The name <c>/Version</c>.</summary>
    public static readonly PdfName Version = Of("Version");

    /// <summary>The name <c>/W</c>.</summary>
    public static readonly PdfName W = Of("W");

    /// <summary>The name <c>/XObject</c>.</summary>
    public static readonly PdfName XObject = Of("XObject");

    /// <summary>The name <c>/XRef</c>.</summary>
    public static readonly PdfName XRef = Of("XRef");

    /// <summary>The name <c>/XRefStm</c>.</summary>
    public static readonly PdfName XRefStm = Of("XRefStm");

}
