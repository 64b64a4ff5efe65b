using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Fonts.Cff;

/// <summary>
/// Reads and writes CFF DICT data (Adobe Technical Note #5176, section 4): operands before
/// their operator, two-byte operators escaped by 12 and numbered from 1200 here.
/// </summary>
internal static class CffDict
{
    /// <summary>The entries of a DICT, in the order written.</summary>
    /// <exception cref="InvalidDataException">The DICT is damaged.</exception>
    public static List<CffDictEntry> Parse(ReadOnlySpan<byte> data)
    {
        var entries = new List<CffDictEntry>();
        var operands = new List<double>();
        for (var i = 0; i < data.Length;)
        {
            int b0 = data[i];
            if (b0 <= 21 || b0 is 22 or 23 or 24)
            {
                int op = b0;
                i++;
                if (b0 == 12)
                {
                    if (i >= data.Length) throw Damaged();
                    op = 1200 + data[i++];
                }
                entries.Add(new CffDictEntry(op, [.. operands]));
                operands.Clear();
                continue;
            }
            if (operands.Count >= 513)
            {
                throw Damaged();
            }
            switch (b0)
            {
                case 28:
                    if (i + 3 > data.Length) throw Damaged();
                    operands.Add((short)(data[i + 1] << 8 | data[i + 2]));
                    i += 3;
                    break;
                case 29:
                    if (i + 5 > data.Length) throw Damaged();
                    operands.Add(data[i + 1] << 24 | data[i + 2] << 16 | data[i + 3] << 8 | data[i + 4]);
                    i += 5;
                    break;
                case 30:
                    operands.Add(Real(data, ref i));
                    break;
                case >= 32 and <= 246:
                    operands.Add(b0 - 139);
                    i++;
                    break;
                case >= 247 and <= 250:
                    if (i + 2 > data.Length) throw Damaged();
                    operands.Add((b0 - 247) * 256 + data[i + 1] + 108);
                    i += 2;
                    break;
                case >= 251 and <= 254:
                    if (i + 2 > data.Length) throw Damaged();
                    operands.Add(-(b0 - 251) * 256 - data[i + 1] - 108);
                    i += 2;
                    break;
                default:
                    throw Damaged();
            }
        }
        return entries;
    }

    /// <summary>
    /// Writes entries as DICT data. The operands of the operators in <paramref name="fixedOps"/>
    /// take five bytes each whatever their value, so offsets can be filled in after the size of
    /// the DICT is known.
    /// </summary>
    public static byte[] Encode(IEnumerable<CffDictEntry> entries, ISet<int>? fixedOps = null)
    {
        var output = new List<byte>();
        foreach (var entry in entries)
        {
            var fixedWidth = fixedOps?.Contains(entry.Operator) == true;
            foreach (var operand in entry.Operands)
            {
                if (fixedWidth || (operand == Math.Floor(operand) && Math.Abs(operand) <= int.MaxValue))
                {
                    Integer(output, (int)operand, fixedWidth);
                }
                else
                {
                    Real(output, operand);
                }
            }
            if (entry.Operator >= 1200)
            {
                output.Add(12);
                output.Add((byte)(entry.Operator - 1200));
            }
            else
            {
                output.Add((byte)entry.Operator);
            }
        }
        return [.. output];
    }

    /// <summary>The last entry for an operator, or <see langword="null"/>.</summary>
    public static CffDictEntry? Find(IReadOnlyList<CffDictEntry> entries, int op)
    {
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            if (entries[i].Operator == op) return entries[i];
        }
        return null;
    }

    /// <summary>An operand of an operator as an integer, or <paramref name="fallback"/> where it is absent.</summary>
    public static int GetInt(IReadOnlyList<CffDictEntry> entries, int op, int index, int fallback) =>
        Find(entries, op) is { } entry && index < entry.Operands.Length ? (int)entry.Operands[index] : fallback;

    private static void Integer(List<byte> output, int value, bool fixedWidth)
    {
        if (!fixedWidth && value is >= -107 and <= 107)
        {
            output.Add((byte)(value + 139));
        }
        else if (!fixedWidth && value is >= 108 and <= 1131)
        {
            value -= 108;
            output.Add((byte)((value >> 8) + 247));
            output.Add((byte)value);
        }
        else if (!fixedWidth && value is >= -1131 and <= -108)
        {
            value = -value - 108;
            output.Add((byte)((value >> 8) + 251));
            output.Add((byte)value);
        }
        else if (!fixedWidth && value is >= short.MinValue and <= short.MaxValue)
        {
            output.Add(28);
            output.Add((byte)(value >> 8));
            output.Add((byte)value);
        }
        else
        {
            output.Add(29);
            output.Add((byte)(value >> 24));
            output.Add((byte)(value >> 16));
            output.Add((byte)(value >> 8));
            output.Add((byte)value);
        }
    }

    /// <summary>A real number as packed decimal nibbles: digits, a point, an exponent and a sign.</summary>
    private static void Real(List<byte> output, double value)
    {
        var text = value.ToString("R", CultureInfo.InvariantCulture).ToUpperInvariant();
        var nibbles = new List<int>();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            switch (c)
            {
                case >= '0' and <= '9': nibbles.Add(c - '0'); break;
                case '.': nibbles.Add(0xA); break;
                case '-': nibbles.Add(0xE); break;
                case 'E':
                    if (i + 1 < text.Length && text[i + 1] == '-') { nibbles.Add(0xC); i++; }
                    else { nibbles.Add(0xB); if (i + 1 < text.Length && text[i + 1] == '+') i++; }
                    break;
            }
        }
        nibbles.Add(0xF);
        if (nibbles.Count % 2 == 1) nibbles.Add(0xF);
        output.Add(30);
        for (var i = 0; i < nibbles.Count; i += 2)
        {
            output.Add((byte)(nibbles[i] << 4 | nibbles[i + 1]));
        }
    }

    private static double Real(ReadOnlySpan<byte> data, ref int i)
    {
        var text = new StringBuilder();
        i++;
        while (true)
        {
            if (i >= data.Length) throw Damaged();
            var b = data[i++];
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
                            ? value : 0;
                }
            }
        }
    }

    private static InvalidDataException Damaged() => new("A CFF DICT is damaged.");
}
