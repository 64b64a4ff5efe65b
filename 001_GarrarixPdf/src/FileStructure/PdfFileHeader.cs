using System.Buffers;

namespace Garrarix.Pdf.FileStructure;

/// <summary>The version header of a PDF file: <c>%PDF-1.7</c>.</summary>
public static class PdfFileHeader
{
    /// <summary>The PDF specification requires the header within the first 1,024 bytes; a tolerant reader looks there too.</summary>
    public const int SearchWindow = 1024;

    /// <summary>The length of a generated header, the version line plus the binary marker line: <c>%PDF-1.7&#xA;%âãÏÓ&#xA;</c>.</summary>
    public const int Length = 15;

    /// <summary>The length of the version line of a generated header, its line feed included.</summary>
    private const int VersionLineLength = 9;

    private static ReadOnlySpan<byte> Magic => "%PDF-"u8;

    /// <summary>
    /// The binary-marker line of a written header: a comment of bytes with their high bits set, which declares the file
    /// non-ASCII so file-transfer tools leave it alone.
    /// </summary>
    private static ReadOnlySpan<byte> BinaryMarker => [(byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n'];

    /// <summary>Finds the header within the window a PDF specification allows for it.</summary>
    /// <remarks>The window extends by the magic's length so a header starting before byte 1,024 is inside it.</remarks>
    public static bool TryRead(ReadOnlySpan<byte> data, out PdfVersion version, out int offset)
    {
        // The window is 1,024 + 5 - 1 = 1,028 bytes, so magic starting at byte 1,023 still ends
        // inside it.
        var window = SearchWindow + Magic.Length - 1;
        var slice = data.Length > window ? data[..window] : data;
        var cursor = 0;

        // Only start positions below 1,024 are tried.
        while (cursor < SearchWindow)
        {
            var found = slice[cursor..].IndexOf(Magic);
            if (found < 0)
            {
                break;
            }

            var at = cursor + found;
            // The version is read from data rather than slice, so digits past the window count.
            // Magic at byte 1,023 has its version at byte 1,028.
            if (TryReadVersion(data[(at + Magic.Length)..], out version))
            {
                offset = at;
                return true;
            }

            // Searching resumes one byte later, so "%PDF-%PDF-1.7" still finds the second header.
            cursor = at + 1;
        }

        version = default;
        offset = -1;
        return false;
    }

    /// <summary>
    /// Writes the two-line header of ISO 32000-2 §7.5.2 into <paramref name="destination"/> and
    /// reports how many bytes that was — always <see cref="Length"/>, or <c>0</c> when there is no room or the version is
    /// not initialised.
    /// </summary>
    public static bool TryWrite(PdfVersion version, Span<byte> destination, out int bytesWritten)
    {
        if (destination.Length < Length || version.IsDefault)
        {
            bytesWritten = 0;
            return false;
        }

        Magic.CopyTo(destination);
        // Each part is written as one byte, which is a digit only for parts 0 through 9.
        destination[5] = (byte)('0' + version.Major);
        destination[6] = (byte)'.';
        destination[7] = (byte)('0' + version.Minor);
        destination[8] = (byte)'\n';
        // The marker fills bytes 9 through 14, ending at Length, which is 15.
        BinaryMarker.CopyTo(destination[VersionLineLength..]);
        bytesWritten = Length;
        return true;
    }

    /// <summary>Writes the header into <paramref name="writer"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="version"/> is not initialised.</exception>
    public static void Write(PdfVersion version, IBufferWriter<byte> writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // GetSpan guarantees at least Length bytes, so TryWrite can fail here only for an
        // uninitialised version.
        if (!TryWrite(version, writer.GetSpan(Length), out var written))
        {
            throw new ArgumentException("The version must be initialised.", nameof(version));
        }

        writer.Advance(written);
    }

    private static bool TryReadVersion(ReadOnlySpan<byte> rest, out PdfVersion version)
    {
        // digits '.' digits, exactly; more digits means something else followed the number.
        if (rest.Length >= 3 && IsDigit(rest[0]) && rest[0] != '0' && rest[1] == '.' && IsDigit(rest[2]) &&
            (rest.Length == 3 || !IsDigit(rest[3])))
        {
            version = new PdfVersion(rest[0] - '0', rest[2] - '0');
            return true;
        }

        version = default;
        return false;
    }

    private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';
}
