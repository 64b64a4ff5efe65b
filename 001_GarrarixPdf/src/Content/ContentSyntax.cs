/*
 * Turns numbers, integers, names, strings and operators into PDF content-stream bytes and appends
 * each one to an IBufferWriter. Every writer asks GetSpan for the worst-case size of its token,
 * fills the span, then calls Advance once with the bytes actually used. Each operand ends with a
 * space and each operator ends with a newline, so calls can follow one another without extra
 * separators. Numbers go through FormatNumber, which uses fixed-point integer math with at most
 * five decimals instead of double formatting.
 */
using System.Buffers;
using System.Buffers.Text;

namespace Garrarix.Pdf.Content;

internal static class ContentSyntax
{
    /// <summary>
    /// Limits numbers so that value * Scale, at most 1e17, still fits in a long.
    /// </summary>
    public const double MaxMagnitude = 1e12;
    public const int Decimals = 5;

    private const long Scale = 100000;

    /// <summary>
    /// Worst case is 20 bytes: a sign, 13 integer digits, a point and 5 decimals. WriteNumber adds
    /// one byte for the trailing space.
    /// </summary>
    public const int MaxNumberLength = 24;

    /// <summary>
    /// Rounds half away from zero to five decimals and drops trailing zeros. For example, 1.5
    /// scales to 150000, giving integer part 1 and fraction 50000, which shrinks to 5 with one
    /// decimal, so the output is "1.5". Tiny values such as -0.000001 round to 0 and print as "0",
    /// with no minus sign.
    /// </summary>
    public static int FormatNumber(double value, Span<byte> destination)
    {
        if (!double.IsFinite(value) || Math.Abs(value) > MaxMagnitude)
        {
            throw new ArgumentOutOfRangeException(nameof(value), value,
                $"Content-stream numbers must be finite and within ±{MaxMagnitude:0}.");
        }

        long scaled = (long)Math.Round(value * Scale, MidpointRounding.AwayFromZero);
        if (scaled == 0)
        {
            destination[0] = (byte)'0';
            return 1;
        }

        int index = 0;
        if (scaled < 0)
        {
            destination[index++] = (byte)'-';
            scaled = -scaled;
        }

        ulong integerPart = (ulong)scaled / Scale;
        ulong fraction = (ulong)scaled % Scale;

        Utf8Formatter.TryFormat(integerPart, destination[index..], out int written);
        index += written;

        if (fraction == 0)
            return index;

        int decimals = Decimals;
        // Removes trailing zeros: for -0.25, the fraction 25000 becomes 25 with 2 decimals.
        while (fraction % 10 == 0)
        {
            fraction /= 10;
            decimals--;
        }

        destination[index++] = (byte)'.';
        // Writes digits from the right and fills every decimal position, so leading zeros are
        // kept. A fraction of 1 with 5 decimals prints as "00001".
        for (int i = decimals - 1; i >= 0; --i)
        {
            destination[index + i] = (byte)('0' + (int)(fraction % 10));
            fraction /= 10;
        }

        return index + decimals;
    }

    public static void Validate(double value, string parameterName)
    {
        if (!double.IsFinite(value) || Math.Abs(value) > MaxMagnitude)
        {
            throw new ArgumentOutOfRangeException(parameterName, value,
                $"Content-stream numbers must be finite and within ±{MaxMagnitude:0}.");
        }
    }

    /// <summary>
    /// Turns NaN and infinities into 0 and clamps other values to ±MaxMagnitude, so FormatNumber
    /// never throws here.
    /// </summary>
    public static void WriteClampedNumber(IBufferWriter<byte> writer, double value)
    {
        double finite = double.IsFinite(value) ? Math.Clamp(value, -MaxMagnitude, MaxMagnitude) : 0;
        WriteNumber(writer, finite);
    }

    public static void WriteNumber(IBufferWriter<byte> writer, double value)
    {
        var destination = writer.GetSpan(MaxNumberLength + 1);
        int length = FormatNumber(value, destination);
        destination[length] = (byte)' ';
        writer.Advance(length + 1);
    }

    public static void WriteInteger(IBufferWriter<byte> writer, long value)
    {
        // 21 bytes fit long.MinValue, which is 20 characters, plus the trailing space.
        var destination = writer.GetSpan(21);
        Utf8Formatter.TryFormat(value, destination, out int length);
        destination[length] = (byte)' ';
        writer.Advance(length + 1);
    }

    public static void WriteOperator(IBufferWriter<byte> writer, ReadOnlySpan<byte> op)
    {
        var destination = writer.GetSpan(op.Length + 1);
        op.CopyTo(destination);
        destination[op.Length] = (byte)'\n';
        writer.Advance(op.Length + 1);
    }

    public static void WriteName(IBufferWriter<byte> writer, ReadOnlySpan<byte> name)
    {
        // Reserves the '/', up to three bytes per input byte for a #XX escape, and the trailing
        // space.
        var destination = writer.GetSpan(name.Length * 3 + 2);
        int index = 0;
        destination[index++] = (byte)'/';
        // Throws before Advance, so the '/' already placed in the span is never committed.
        if (name.Contains((byte)0))
            throw new ArgumentException("A PDF name cannot contain the byte 0x00.", nameof(name));

        foreach (byte c in name)
        {
            // '#' is escaped even though it is regular, because it introduces an escape. For
            // example, '#' becomes "#23" and a space becomes "#20".
            if (IsRegular(c) && c != (byte)'#')
            {
                destination[index++] = c;
            }
            else
            {
                destination[index++] = (byte)'#';
                destination[index++] = HexDigit(c >> 4);
                destination[index++] = HexDigit(c & 0xf);
            }
        }

        destination[index++] = (byte)' ';
        writer.Advance(index);
    }

    public static void WriteString(IBufferWriter<byte> writer, ReadOnlySpan<byte> bytes)
    {
        // The worst case is a three-digit octal escape, four bytes per input byte, plus the
        // parentheses and the trailing space.
        var destination = writer.GetSpan(bytes.Length * 4 + 3);
        int index = 0;
        destination[index++] = (byte)'(';
        foreach (byte b in bytes)
        {
            if (b >= 0x20 && b < 0x7f)
            {
                if (b == (byte)'(' || b == (byte)')' || b == (byte)'\\')
                {
                    destination[index++] = (byte)'\\';
                    destination[index++] = b;
                }
                else
                {
                    destination[index++] = b;
                }
            }
            else
            {
                // Bytes outside printable ASCII are written as three octal digits. For example,
                // 0x0A becomes \012 and 0xFF becomes \377.
                destination[index++] = (byte)'\\';
                destination[index++] = (byte)('0' + (b >> 6));
                destination[index++] = (byte)('0' + ((b >> 3) & 7));
                destination[index++] = (byte)('0' + (b & 7));
            }
        }

        destination[index++] = (byte)')';
        destination[index++] = (byte)' ';
        writer.Advance(index);
    }

    public static void WriteHexString(IBufferWriter<byte> writer, ReadOnlySpan<byte> bytes)
    {
        var destination = writer.GetSpan(bytes.Length * 2 + 3);
        int index = 0;
        destination[index++] = (byte)'<';
        foreach (byte b in bytes)
        {
            destination[index++] = HexDigit(b >> 4);
            destination[index++] = HexDigit(b & 15);
        }

        destination[index++] = (byte)'>';
        destination[index++] = (byte)' ';
        writer.Advance(index);
    }

    public static void WriteRaw(IBufferWriter<byte> writer, ReadOnlySpan<byte> bytes)
    {
        // Unlike the other writers, this appends no separator, so the caller must supply any
        // whitespace.
        writer.Write(bytes);
    }

    /// <summary>
    /// Excludes whitespace, control bytes, DEL and the delimiters % ( ) / &lt; &gt; [ ] { }.
    /// </summary>
    public static bool IsRegular(byte b) =>
        b > 32 && b < 127 &&
        b is not (37 or 40 or 41 or 47 or 60 or 62 or 91 or 93 or 123 or 125);

    private static byte HexDigit(int value) =>
        (byte)(value < 10 ? '0' + value : 'A' + value - 10);
}
