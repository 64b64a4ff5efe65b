namespace Garrarix.Pdf.Decoding;

using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

/// <summary>
/// The CCITT Group 3/4 fax filter. The encoded input is buffered, and the decode runs as
/// the returned stream is read.
/// </summary>
/// <remarks>
/// Returning a <see cref="CcittDecodeStream"/> keeps the module's contract: the
/// decompression-ratio and output caps count what is actually read, and an abandoned read
/// stops the decoder rather than running it to completion.
/// </remarks>
internal sealed class CcittFaxFilter : IPdfStreamFilter
{
    /// <summary>
    /// Widest row accepted, so what a decoder sizes from <c>/Columns</c> stays bounded before
    /// a single byte of bitstream is read.
    /// </summary>
    public const int MaxColumns = 1 << 20;

    /// <summary>The process-wide instance; the type holds no state.</summary>
    public static CcittFaxFilter Instance { get; } = new();

    /// <summary>The accepted names (chapter 7.4.6).</summary>
    public IReadOnlyList<PdfName> Names { get; } = [PdfName.CCITTFaxDecode, PdfName.CCF];

    /// <summary>Wraps <paramref name="encoded"/> in a decoding stream.</summary>
    /// <exception cref="PdfParseException"><c>/Columns</c> is outside 1 to <see cref="MaxColumns"/>.</exception>
    /// <remarks>
    /// K is read without a sign restriction: a negative K names the two-dimensional scheme, and
    /// treating it as one-dimensional would mis-decode every fax-encoded image
    /// in such a file.
    /// </remarks>
    public Stream Decode(Stream encoded, PdfDictionary? decodeParameters)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        var options = CcittOptions.From(decodeParameters);
        byte[] source;
        // encoded is disposed once copied, so the decode stream works only on its own array.
        using (encoded)
        using (var buffer = new MemoryStream())
        {
            encoded.CopyTo(buffer);
            // ToArray yields a fresh array nothing else holds, which CcittBitReader needs because
            // it does not copy.
            source = buffer.ToArray();
        }
        return new CcittDecodeStream(source, options);
    }
}

/// <summary>
/// The resolved <c>DecodeParms</c> for <c>/CCITTFaxDecode</c> (ISO 32000-2:2020 Table 11).
/// </summary>
/// <remarks>
/// Resolved once up front so a bad <c>/Columns</c> is a single, early <see cref="PdfParseException"/>
/// and the decoder below it works on plain values.
/// </remarks>
internal readonly record struct CcittOptions(
    int K, int Columns, int Rows = 0,
    bool EndOfLine = false, bool EncodedByteAlign = false,
    bool EndOfBlock = true, bool BlackIs1 = false, int DamagedRowsBeforeError = 0)
{
    /// <summary>Bytes per decoded row: <see cref="Columns"/> rounded up to a whole byte.</summary>
    public int RowBytes => (Columns + 7) / 8;

    /// <summary>Resolves the options from a <c>DecodeParms</c> dictionary.</summary>
    public static CcittOptions From(PdfDictionary? parameters)
    {
        // A missing /Columns, or no DecodeParms at all, gives 1728.
        var columns = parameters?.GetInt(PdfName.Columns, 1728) ?? 1728;
        // The cap bounds a row at 131,072 bytes: 1,048,576 columns / 8.
        if (columns is < 1 or > CcittFaxFilter.MaxColumns)
            throw new PdfParseException(
                $"/CCITTFaxDecode /Columns {columns} is outside 1 to {CcittFaxFilter.MaxColumns}.",
                PdfErrorCode.InvalidFilterData);
        return new CcittOptions(
            K: parameters?.GetInt(PdfName.K) ?? 0,
            Columns: columns,
            Rows: Math.Max(0, parameters?.GetInt(PdfName.Rows) ?? 0),
            EndOfLine: Flag(parameters, PdfName.EndOfLine, false),
            EncodedByteAlign: Flag(parameters, PdfName.EncodedByteAlign, false),
            EndOfBlock: Flag(parameters, PdfName.EndOfBlock, true),
            BlackIs1: Flag(parameters, PdfName.BlackIs1, false),
            DamagedRowsBeforeError: Math.Max(0, parameters?.GetInt(PdfName.DamagedRowsBeforeError) ?? 0));
    }

    private static bool Flag(PdfDictionary? parameters, PdfName key, bool defaultValue) =>
        parameters?.Get(key) is PdfBoolean b ? b.Value : defaultValue;
}

/// <summary>
/// Reads a bitstream most-significant-bit first within each byte.
/// </summary>
/// <remarks>
/// Internal because nothing outside the decoders has a use for it.
/// </remarks>
internal struct CcittBitReader
{
    private readonly byte[] _data;

    /// <summary>Next bit to read, counted from the start of the data.</summary>
    public long Position { readonly get; set; }

    /// <summary>Creates a reader over <paramref name="data"/> without copying it — pass a buffer the caller will not change.</summary>
    public CcittBitReader(byte[] data) => _data = data;

    /// <summary>Total readable bits.</summary>
    public readonly long Length => _data.Length * 8L;

    /// <summary>True once every byte has been read.</summary>
    public readonly bool AtEnd => Position >= Length;

    /// <summary>True when fewer than 24 bits remain, where running out is routine.</summary>
    public readonly bool NearEnd => Position + 24L > Length;

    /// <summary>Reads the next <paramref name="count"/> bits (at most 25) without moving; past the end the bits read as zero.</summary>
    /// <remarks>
    /// Past the end is the normal way for a valid stream to finish: the last code or the
    /// last few bits may not have their bytes behind them.
    /// </remarks>
    public readonly int Peek(int count)
    {
        var start = Position >> 3;
        var word = 0u;
        for (var i = 0; i < 4; i++)
        {
            word <<= 8;
            if (start + i < _data.Length)
                word |= _data[start + i];
        }
        // The four bytes hold 32 bits from the current byte on; the shift drops the bits
        // after the wanted ones and the mask those already read.
        var shift = 32 - (int)(Position & 7) - count;
        // count stops at 25 because up to 7 bits of the first byte are already read: 7 + 25 = 32.
        // With bit offset 3 and count 5, the shift of 24 keeps the top 8 bits and the mask 0x1F
        // keeps the last 5.
        return (int)(word >>> shift) & ((1 << count) - 1);
    }

    /// <summary>Steps past bits already examined.</summary>
    public void Skip(int count) => Position += count;

    /// <summary>Reads the next bit.</summary>
    public int ReadBit()
    {
        var value = Peek(1);
        Position++;
        return value;
    }

    /// <summary>Skips to the next byte boundary — a no-op when already on one.</summary>
    public void Align() => Position = (Position + 7) & ~7L;

    /// <summary>
    /// Steps past an end-of-line code (eleven zero bits and the one) when one is next,
    /// leaving the position untouched when there is none.
    /// </summary>
    public bool TrySkipEol()
    {
        if (Peek(11) != 0)
            return false;
        // The eleven zeros can belong to a longer run, so only the run ending is the code.
        var i = Position + 11;
        // Surplus zeros (fill) before the one are consumed as part of the code.
        while (i < Length && Bit(i) == 0)
            i++;
        // Zeros running to the very end are not a code, and the position stays where it was.
        if (i >= Length)
            return false;
        // Lands just past the terminating one bit.
        Position = i + 1;
        return true;
    }

    /// <summary>
    /// Steps to the next end-of-line code, returning false with the position untouched
    /// when there is none.
    /// </summary>
    public bool SeekToNextEol()
    {
        var zeros = 0;
        for (var i = Position; i < Length; i++)
        {
            if (Bit(i) == 0)
                zeros++;
            else
            {
                if (zeros >= 11)
                {
                    // Points at the last eleven zeros before the one, so a following TrySkipEol
                    // takes exactly the code. Surplus zeros in front are passed over.
                    Position = i - 11;
                    return true;
                }
                zeros = 0;
            }
        }
        return false;
    }

    /// <summary>True when nothing but zero bits remain (padding to the end of the byte the stream stopped in).</summary>
    public readonly bool RestIsZero()
    {
        if (AtEnd)
            return true;
        var index = (int)(Position >> 3);
        // At bit offset 3, remaining is 4 and tail is 0x1F, masking the current bit and the four
        // after it.
        var remaining = 7 - (int)(Position & 7);
        var tail = (byte)(0xFF >> (7 - remaining));
        if ((_data[index] & tail) != 0)
            return false;
        return _data.AsSpan(index + 1).IndexOfAnyExcept((byte)0) < 0;
    }

    /// <summary>
    /// No bounds check: callers keep the position below Length.
    /// </summary>
    private readonly int Bit(long position)
    {
        var shift = 7 - (int)(position & 7);
        return (_data[position >> 3] >> shift) & 1;
    }
}
