using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// An embedded Type 1 font program (FontFile): its cleartext part with the built-in encoding and the font
/// matrix, and its eexec-encrypted part with the subroutines and the named charstrings, decrypted
/// (Adobe Type 1 Font Format, chapters 7 and 8).
/// </summary>
internal sealed class Type1FontProgram : NamedGlyphProgram
{
    private const ushort EexecKey = 55665;
    private const ushort CharStringKey = 4330;

    private readonly string?[] _names;
    private readonly List<byte[]> _charStrings;
    private readonly List<byte[]?> _subrs;
    private readonly Dictionary<string, int> _byName;
    private readonly Dictionary<int, string> _encoding;
    private readonly double?[] _widths;
    private readonly bool _standardEncoding;

    private Type1FontProgram(List<string> names, List<byte[]> charStrings, List<byte[]?> subrs, Dictionary<int, string> encoding, bool standardEncoding, double scale)
    {
        _standardEncoding = standardEncoding;
        _names = [.. names];
        _charStrings = charStrings;
        _subrs = subrs;
        _encoding = encoding;
        Scale = scale;
        _byName = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < names.Count; i++)
            _byName.TryAdd(names[i], i);
        _widths = new double?[names.Count];
    }

    /// <inheritdoc />
    public override int GlyphCount => _names.Length;

    /// <inheritdoc />
    public override IReadOnlyList<string?> Names => _names;

    /// <summary>The font matrix's scale against the usual 1/1000, by which outlines are scaled.</summary>
    public double Scale { get; }

    /// <summary>
    /// Reads a program; null when it is not a Type 1 program. <paramref name="length1"/> is the length of the
    /// cleartext part, as the stream dictionary gives it; a PFB segmented file is read by its own segments.
    /// </summary>
    public static Type1FontProgram? TryLoad(byte[] data, int length1)
    {
        try
        {
            var (clear, encrypted) = Split(data, length1);
            string text = Encoding.Latin1.GetString(clear);
            if (!text.Contains("/CharStrings", StringComparison.Ordinal) && !text.StartsWith("%!", StringComparison.Ordinal))
                return null;

            byte[] plain = Decrypt(IsHex(encrypted) ? FromHex(encrypted) : encrypted, EexecKey, 4);
            int lenIV = Integer(Encoding.Latin1.GetString(plain), "/lenIV") ?? 4;
            var subrs = ReadSubrs(plain, lenIV);
            var (names, charStrings) = ReadCharStrings(plain, lenIV);
            if (names.Count == 0)
                return null;

            // .notdef takes glyph 0, as the glyph names of every other format have it.
            int notdef = names.IndexOf(".notdef");
            if (notdef > 0)
            {
                (names[0], names[notdef]) = (names[notdef], names[0]);
                (charStrings[0], charStrings[notdef]) = (charStrings[notdef], charStrings[0]);
            }

            return new Type1FontProgram(names, charStrings, subrs, ReadEncoding(text),
                System.Text.RegularExpressions.Regex.IsMatch(text, @"/Encoding\s+StandardEncoding"), ReadScale(text));
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public override int GlyphForName(string name) => _byName.TryGetValue(name, out int glyph) ? glyph : -1;

    /// <inheritdoc />
    /// <remarks>A font built on StandardEncoding picks the glyph whose name stands for the code's text there.</remarks>
    public override int BuiltInGlyph(int code) =>
        _encoding.TryGetValue(code, out string? name) ? GlyphForName(name)
        : _standardEncoding ? GlyphForText(Encodings.GlyphList.Decode(Encodings.BaseEncoding.Standard, code) ?? string.Empty)
        : -1;

    /// <summary>The advance width of a glyph, from its charstring's <c>hsbw</c> or <c>sbw</c>.</summary>
    public override double? Width(int glyph)
    {
        if ((uint)glyph >= (uint)_names.Length)
            return null;
        return _widths[glyph] ??= ReadWidth(_charStrings[glyph]) is { } width ? width * Scale : null;
    }

    /// <summary>The decrypted charstring of a glyph.</summary>
    public byte[] CharString(int glyph) => _charStrings[glyph];

    /// <summary>The decrypted subroutine of a number; null when the font has none of it.</summary>
    public byte[]? Subr(int index) => (uint)index < (uint)_subrs.Count ? _subrs[index] : null;

    /// <summary>The outline of a glyph, as <see cref="Type1OutlineReader.Outline"/> gives it.</summary>
    public List<double> Outline(int glyph) => new Type1OutlineReader(this).Outline(glyph);

    private static (byte[] Clear, byte[] Encrypted) Split(byte[] data, int length1)
    {
        // A PFB file: segments of type 1 (ASCII) and 2 (binary), each with a little-endian length.
        if (data.Length > 6 && data[0] == 0x80)
        {
            using var clear = new MemoryStream();
            using var encrypted = new MemoryStream();
            int at = 0;
            while (at + 2 <= data.Length && data[at] == 0x80 && data[at + 1] is 1 or 2)
            {
                int type = data[at + 1];
                int length = BitConverter.ToInt32(data, at + 2);
                (type == 1 && encrypted.Length == 0 ? clear : encrypted).Write(data, at + 6, Math.Min(length, data.Length - at - 6));
                at += 6 + length;
            }

            return (clear.ToArray(), encrypted.ToArray());
        }

        // Without a usable Length1, the cleartext ends after the eexec operator.
        if (length1 <= 0 || length1 > data.Length)
        {
            int eexec = Encoding.Latin1.GetString(data).IndexOf("eexec", StringComparison.Ordinal);
            if (eexec < 0)
                throw new FormatException("The program has no encrypted part.");
            length1 = eexec + 5;
            while (length1 < data.Length && data[length1] is (byte)'\r' or (byte)'\n' or (byte)' ' or (byte)'\t')
                length1++;
        }

        return (data[..length1], data[length1..]);
    }

    private static bool IsHex(byte[] data) =>
        data.Length >= 4 && data.Take(4).All(b => Uri.IsHexDigit((char)b));

    private static byte[] FromHex(byte[] data)
    {
        var digits = data.Where(b => Uri.IsHexDigit((char)b)).ToArray();
        var result = new byte[digits.Length / 2];
        for (int i = 0; i < result.Length; i++)
            result[i] = (byte)(Convert.ToInt32(((char)digits[2 * i]).ToString(), 16) << 4 | Convert.ToInt32(((char)digits[2 * i + 1]).ToString(), 16));
        return result;
    }

    /// <summary>Decrypts eexec or charstring data and drops its first <paramref name="skip"/> bytes.</summary>
    private static byte[] Decrypt(ReadOnlySpan<byte> data, ushort key, int skip)
    {
        var plain = new byte[Math.Max(0, data.Length - skip)];
        ushort r = key;
        for (int i = 0; i < data.Length; i++)
        {
            byte cipher = data[i];
            byte value = (byte)(cipher ^ (r >> 8));
            r = (ushort)((cipher + r) * 52845 + 22719);
            if (i >= skip)
                plain[i - skip] = value;
        }

        return plain;
    }

    private static int? Integer(string text, string key)
    {
        int at = text.IndexOf(key, StringComparison.Ordinal);
        if (at < 0)
            return null;
        var token = text[(at + key.Length)..].TrimStart().Split([' ', '\r', '\n', '\t'], 2)[0];
        return int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
    }

    private static List<byte[]?> ReadSubrs(byte[] plain, int lenIV)
    {
        var subrs = new List<byte[]?>();
        string text = Encoding.Latin1.GetString(plain);
        int at = text.IndexOf("/Subrs", StringComparison.Ordinal);
        if (at < 0)
            return subrs;
        int count = Integer(text[at..], "/Subrs") ?? 0;
        for (int i = 0; i < count; i++)
            subrs.Add(null);
        at = text.IndexOf("dup", at, StringComparison.Ordinal);
        while (at >= 0)
        {
            // dup <index> <length> RD <binary> NP
            var parts = text[(at + 3)..].TrimStart().Split([' ', '\r', '\n', '\t'], 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int length))
                break;
            int start = BinaryStart(text, at + 3, parts[1]);
            if (start < 0 || start + length > plain.Length || (uint)index >= (uint)subrs.Count)
                break;
            subrs[index] = Decrypt(plain.AsSpan(start, length), CharStringKey, lenIV);
            at = text.IndexOf("dup", start + length, StringComparison.Ordinal);
            if (at > text.IndexOf("/CharStrings", StringComparison.Ordinal) && text.Contains("/CharStrings", StringComparison.Ordinal))
                break;
        }

        return subrs;
    }

    private static (List<string> Names, List<byte[]> CharStrings) ReadCharStrings(byte[] plain, int lenIV)
    {
        var names = new List<string>();
        var charStrings = new List<byte[]>();
        string text = Encoding.Latin1.GetString(plain);
        int at = text.IndexOf("/CharStrings", StringComparison.Ordinal);
        if (at < 0)
            return (names, charStrings);
        at = text.IndexOf("begin", at, StringComparison.Ordinal);
        while (at >= 0)
        {
            // /<name> <length> RD <binary> ND
            int slash = text.IndexOf('/', at);
            if (slash < 0)
                break;
            var parts = text[(slash + 1)..].Split([' ', '\r', '\n', '\t'], 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int length))
                break;
            int start = BinaryStart(text, slash + 1 + parts[0].Length, parts[1]);
            if (start < 0 || start + length > plain.Length)
                break;
            names.Add(parts[0]);
            charStrings.Add(Decrypt(plain.AsSpan(start, length), CharStringKey, lenIV));
            at = start + length;
            // The dictionary ends with "end"; the next name must come before it.
            int end = text.IndexOf("end", at, StringComparison.Ordinal);
            int next = text.IndexOf('/', at);
            if (next < 0 || end >= 0 && end < next)
                break;
        }

        return (names, charStrings);
    }

    /// <summary>Where the binary data starts: one space after the RD (or -|) that follows the length.</summary>
    private static int BinaryStart(string text, int from, string length)
    {
        int at = text.IndexOf(length, from, StringComparison.Ordinal);
        if (at < 0)
            return -1;
        at += length.Length;
        while (at < text.Length && text[at] == ' ')
            at++;
        int space = text.IndexOf(' ', at);
        return space < 0 ? -1 : space + 1;
    }

    private static Dictionary<int, string> ReadEncoding(string text)
    {
        var encoding = new Dictionary<int, string>();
        int at = text.IndexOf("/Encoding", StringComparison.Ordinal);
        if (at < 0)
            return encoding;
        // dup <code> /<name> put
        int end = text.IndexOf("readonly def", at, StringComparison.Ordinal);
        string section = end < 0 ? text[at..] : text[at..end];
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(section, @"dup\s+(\d+)\s*/([^\s/\[\]{}()<>]+)\s+put"))
            encoding[int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)] = match.Groups[2].Value;
        return encoding;
    }

    private static double ReadScale(string text)
    {
        int at = text.IndexOf("/FontMatrix", StringComparison.Ordinal);
        if (at < 0)
            return 1.0;
        int open = text.IndexOfAny(['[', '{'], at);
        var first = open < 0 ? null : text[(open + 1)..].TrimStart().Split([' ', ']', '}'], 2)[0];
        return double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out double a) && a != 0 ? a / 0.001 : 1.0;
    }

    /// <summary>The width a charstring sets with hsbw (sbx wx) or sbw (sbx sby wx wy), before anything else.</summary>
    private static double? ReadWidth(byte[] charString)
    {
        var stack = new List<double>();
        for (int i = 0; i < charString.Length;)
        {
            int b = charString[i];
            if (b >= 32)
            {
                if (b <= 246) { stack.Add(b - 139); i++; }
                else if (b <= 250) { stack.Add((b - 247) * 256 + charString[i + 1] + 108); i += 2; }
                else if (b <= 254) { stack.Add(-(b - 251) * 256 - charString[i + 1] - 108); i += 2; }
                else { stack.Add(BitConverter.ToInt32([charString[i + 4], charString[i + 3], charString[i + 2], charString[i + 1]])); i += 5; }
                continue;
            }

            if (b == 13 && stack.Count >= 2)
                return stack[1];
            if (b == 12 && i + 1 < charString.Length && charString[i + 1] == 7 && stack.Count >= 3)
                return stack[2];
            return null;
        }

        return null;
    }
}
