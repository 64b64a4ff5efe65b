using System.Globalization;
using System.Text;
using Garrarix.Pdf.Fonts.Variations;

namespace Garrarix.Pdf.Fonts.Cff;

/// <summary>
/// Reads and writes the DICT data of a CFF or CFF2 table: operands followed by their
/// operator. A two-byte operator <c>12 x</c> is numbered <c>1200 + x</c>, so FontMatrix
/// (12 7) is 1207.
/// </summary>
internal static class CffDict
{
    /// <summary>The CFF2 vsindex operator, which picks the variation data a blend reads.</summary>
    private const int VsIndex = 22;

    /// <summary>The CFF2 blend operator, which turns default values and their deltas into values.</summary>
    private const int Blend = 23;

    /// <summary>
    /// Parses a DICT into its entries. A CFF2 blend is resolved where it stands, at
    /// <paramref name="coords"/> (the default instance when empty), with the regions of
    /// <paramref name="store"/>; its results become operands of the next operator.
    /// </summary>
    public static List<CffDictEntry> Parse(ReadOnlySpan<byte> data, ItemVariationStore? store = null, int[]? coords = null)
    {
        var entries = new List<CffDictEntry>();
        var operands = new List<double>();
        var vsindex = 0;
        var pos = 0;
        while (pos < data.Length)
        {
            int b0 = data[pos];
            if (b0 <= 21 || b0 is Blend or VsIndex or 24)
            {
                pos++;
                int op = b0;
                if (b0 == 12)
                {
                    if (pos >= data.Length)
                        throw new InvalidDataException("A CFF DICT ends inside an escaped operator.");
                    op = 1200 + data[pos++];
                }

                if (op == Blend)
                {
                    ApplyBlend(operands, store, vsindex, coords);
                    continue;
                }

                if (op == VsIndex && operands.Count > 0)
                    vsindex = (int)operands[^1];
                entries.Add(new CffDictEntry(op, [.. operands]));
                operands.Clear();
                continue;
            }

            operands.Add(ReadOperand(data, ref pos));
        }

        return entries;
    }

    /// <summary>
    /// Replaces the operands of a blend: n default values, n × k deltas and the count n
    /// become the n values at the location, each default plus its deltas weighted by the
    /// region scalars.
    /// </summary>
    private static void ApplyBlend(List<double> operands, ItemVariationStore? store, int vsindex, int[]? coords)
    {
        if (store is null)
            throw new InvalidDataException("A CFF2 DICT blends values without a variation store.");
        if (operands.Count < 1)
            throw new InvalidDataException("A CFF2 blend has no operand count.");
        var n = (int)operands[^1];
        operands.RemoveAt(operands.Count - 1);
        var k = store.RegionCount(vsindex);
        var total = (long)n * (k + 1);
        if (n < 0 || total > operands.Count)
            throw new InvalidDataException("A CFF2 blend has too few operands.");
        var first = operands.Count - (int)total;
        Span<double> scalars = k <= 64 ? stackalloc double[k] : new double[k];
        if (k > 0 && coords is { Length: > 0 })
            store.GetRegionScalars(vsindex, coords, scalars);
        for (var i = 0; i < n; i++)
        {
            var value = operands[first + i];
            for (var j = 0; j < k; j++)
                value += scalars[j] * operands[first + n + i * k + j];
            operands[first + i] = value;
        }

        operands.RemoveRange(first + n, n * k);
    }

    /// <summary>Reads one DICT operand: an integer in one of four sizes, or a BCD real.</summary>
    private static double ReadOperand(ReadOnlySpan<byte> data, ref int pos)
    {
        int b0 = data[pos++];
        switch (b0)
        {
            case >= 32 and <= 246:
                return b0 - 139;
            case >= 247 and <= 250:
                return (b0 - 247) * 256 + Next(data, ref pos) + 108;
            case >= 251 and <= 254:
                return -(b0 - 251) * 256 - Next(data, ref pos) - 108;
            case 28:
                return (short)((Next(data, ref pos) << 8) | Next(data, ref pos));
            case 29:
                return (Next(data, ref pos) << 24) | (Next(data, ref pos) << 16) | (Next(data, ref pos) << 8) | Next(data, ref pos);
            case 30:
                return ReadReal(data, ref pos);
            default:
                throw new InvalidDataException($"A CFF DICT holds the reserved byte {b0}.");
        }
    }

    private static int Next(ReadOnlySpan<byte> data, ref int pos) =>
        pos < data.Length ? data[pos++] : throw new InvalidDataException("A CFF DICT operand is truncated.");

    /// <summary>Reads a real: nibbles 0-9 are digits, a is the point, b E, c E-, e the minus sign, f the end.</summary>
    private static double ReadReal(ReadOnlySpan<byte> data, ref int pos)
    {
        var text = new StringBuilder();
        while (true)
        {
            var b = Next(data, ref pos);
            foreach (var nibble in new[] { b >> 4, b & 0xF })
            {
                switch (nibble)
                {
                    case <= 9: text.Append((char)('0' + nibble)); break;
                    case 0xA: text.Append('.'); break;
                    case 0xB: text.Append('E'); break;
                    case 0xC: text.Append("E-"); break;
                    case 0xE: text.Append('-'); break;
                    case 0xF:
                        return double.TryParse(text.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                            ? value
                            : throw new InvalidDataException($"A CFF DICT holds the malformed real '{text}'.");
                    default: throw new InvalidDataException("A CFF DICT real holds the reserved nibble d.");
                }
            }
        }
    }

    /// <summary>The entry of operator <paramref name="op"/>, or null when the DICT lacks it.</summary>
    public static CffDictEntry? Find(IEnumerable<CffDictEntry> entries, int op)
    {
        foreach (var entry in entries)
        {
            if (entry.Operator == op)
                return entry;
        }

        return null;
    }

    /// <summary>Operand <paramref name="index"/> of operator <paramref name="op"/> as an integer, or <paramref name="fallback"/>.</summary>
    public static int GetInt(IEnumerable<CffDictEntry> entries, int op, int index, int fallback) =>
        Find(entries, op)?.Operands is { } operands && index < operands.Length ? (int)operands[index] : fallback;

    /// <summary>Operand <paramref name="index"/> of operator <paramref name="op"/>, or <paramref name="fallback"/>.</summary>
    public static double GetNumber(IEnumerable<CffDictEntry> entries, int op, int index, double fallback) =>
        Find(entries, op)?.Operands is { } operands && index < operands.Length ? operands[index] : fallback;

    /// <summary>
    /// Encodes entries as DICT data. The operands of the operators in <paramref name="fixedOps"/>
    /// take the five-byte integer form whatever their value, so a DICT measured with
    /// placeholder offsets keeps its size once the real ones are written.
    /// </summary>
    public static byte[] Encode(IEnumerable<CffDictEntry> entries, IReadOnlySet<int>? fixedOps = null)
    {
        using var output = new MemoryStream();
        foreach (var entry in entries)
        {
            var isFixed = fixedOps?.Contains(entry.Operator) == true;
            foreach (var operand in entry.Operands)
            {
                if (isFixed)
                    WriteInt32(output, (int)operand);
                else if (operand == Math.Floor(operand) && operand is >= int.MinValue and <= int.MaxValue)
                    WriteInteger(output, (int)operand);
                else
                    WriteReal(output, operand);
            }

            if (entry.Operator >= 1200)
            {
                output.WriteByte(12);
                output.WriteByte((byte)(entry.Operator - 1200));
            }
            else
            {
                output.WriteByte((byte)entry.Operator);
            }
        }

        return output.ToArray();
    }

    /// <summary>Writes an integer in its shortest form.</summary>
    private static void WriteInteger(Stream output, int value)
    {
        switch (value)
        {
            case >= -107 and <= 107:
                output.WriteByte((byte)(value + 139));
                break;
            case >= 108 and <= 1131:
                output.WriteByte((byte)(((value - 108) >> 8) + 247));
                output.WriteByte((byte)(value - 108));
                break;
            case >= -1131 and <= -108:
                output.WriteByte((byte)(((-value - 108) >> 8) + 251));
                output.WriteByte((byte)(-value - 108));
                break;
            case >= short.MinValue and <= short.MaxValue:
                output.WriteByte(28);
                output.WriteByte((byte)(value >> 8));
                output.WriteByte((byte)value);
                break;
            default:
                WriteInt32(output, value);
                break;
        }
    }

    private static void WriteInt32(Stream output, int value)
    {
        output.WriteByte(29);
        output.WriteByte((byte)(value >> 24));
        output.WriteByte((byte)(value >> 16));
        output.WriteByte((byte)(value >> 8));
        output.WriteByte((byte)value);
    }

    /// <summary>Writes a real as BCD nibbles from its shortest round-trip text.</summary>
    private static void WriteReal(Stream output, double value)
    {
        var text = value.ToString("R", CultureInfo.InvariantCulture).ToUpperInvariant();
        var nibbles = new List<int>();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is >= '0' and <= '9')
                nibbles.Add(c - '0');
            else if (c == '.')
                nibbles.Add(0xA);
            else if (c == '-')
                nibbles.Add(0xE);
            else if (c == 'E')
            {
                if (i + 1 < text.Length && text[i + 1] == '-')
                {
                    nibbles.Add(0xC);
                    i++;
                }
                else
                {
                    nibbles.Add(0xB);
                    if (i + 1 < text.Length && text[i + 1] == '+')
                        i++;
                }
            }
        }

        nibbles.Add(0xF);
        if (nibbles.Count % 2 == 1)
            nibbles.Add(0xF);
        output.WriteByte(30);
        for (var i = 0; i < nibbles.Count; i += 2)
            output.WriteByte((byte)((nibbles[i] << 4) | nibbles[i + 1]));
    }
}
