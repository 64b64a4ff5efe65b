using System.IO.Compression;
using System.Text;

namespace Garrarix.Pdf.Extract.Encodings;

/// <summary>
/// The Adobe Glyph List: the glyph names PostScript named those shapes by, which is
/// what a simple font's Differences entries say. Each name stands for the character a
/// reader should output, and names with no Unicode of their own reach it by one of the
/// conventions the Adobe Glyph List Specification defines.
///
/// The tables ship as a compressed resource and are loaded once per process, on first
/// use, and shared across every document it reads.
/// </summary>
internal static class GlyphList
{
    /// <summary>
    /// What a byte stands for under a base encoding, or null where the encoding leaves
    /// it undefined (and for a byte that takes names, which carry their own).
    /// </summary>
    public static string? Decode(BaseEncoding encoding, int code) =>
        code is >= 0 and <= 255 ? Data.Value.Encodings[(int)encoding * 256 + code] : null;

    /// <summary>
    /// The text a glyph name stands for, by the Adobe Glyph List rules: the
    /// <c>uniXXXX</c> form (one or more groups of four digits), the <c>uXXXX</c> to
    /// <c>uXXXXXX</c> form, sequences of names joined by underscore, and everything else
    /// by table. Null when the name is unknown, so the caller can fall back to the
    /// character code and record the gap.
    ///
    /// A name after a dot is interpreted as the part before it, the ligature underscore
    /// is honoured, and names unknown to the table are not guessed at: a wrong guess is
    /// worse than <c>.notdef</c> because it looks right.
    /// </summary>
    public static string? ToUnicode(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // The table is tried first, so a listed name containing a dot or underscore keeps its own
        // value.
        if (Data.Value.Names.TryGetValue(name, out var text))
        {
            return text;
        }

        // A suffix after the first dot names a variant of the glyph before it.
        var dot = name.IndexOf('.', StringComparison.Ordinal);
        // A leading dot, as in .notdef, gives null; a name with no dot goes on to the ligature and
        // uni forms.
        switch (dot)
        {
            case > 0:
                // Only the first dot counts: a.sc.alt is read as a.
                return ToUnicode(name[..dot]);
            case 0:
                return null;
        }

        if (name.Contains('_', StringComparison.Ordinal))
        {
            var joined = new StringBuilder();
            // Every part must be known, or the whole name gives null; an empty part from a doubled
            // or leading underscore counts as unknown.
            foreach (var part in name.Split('_'))
            {
                if (ToUnicode(part) is not { } partText)
                {
                    return null;
                }

                joined.Append(partText);
            }

            return joined.ToString();
        }

        // Only names without a dot or underscore reach the uni forms.
        return FromUniName(name);
    }

    /// <summary>
    /// True for a name the Adobe Glyph List holds, other than an <c>a</c> followed only
    /// by digits.
    /// </summary>
    public static bool IsAdobeGlyphName(string? name) =>
        !string.IsNullOrEmpty(name)
        && Data.Value.Names.ContainsKey(name)
        && (name.Length <= 1 || name[0] != 'a'
            || name.AsSpan(1).IndexOfAnyExceptInRange('0', '9') >= 0);

    /// <summary>
    /// <c>uniXXXX</c>, and four to six digits after a <c>u</c>, of value below the
    /// Unicode limit and outside the surrogate block.
    /// </summary>
    private static string? FromUniName(string name)
    {
        // Lengths 7, 11, 15 and so on: uni0041 gives A, uni00410042 gives AB. Each group is one
        // UTF-16 unit, so one surrogate group refuses the whole name.
        if (name.Length >= 7 && name.StartsWith("uni", StringComparison.Ordinal)
            && (name.Length - 3) % 4 == 0)
        {
            var text = new StringBuilder();
            for (var i = 3; i < name.Length; i += 4)
            {
                if (!TryHex(name.AsSpan(i, 4), out var code))
                {
                    return null;
                }

                if (code is >= 0xD800 and <= 0xDFFF)
                {
                    return null;
                }

                text.Append((char)code);
            }

            return text.ToString();
        }

        // Four to six digits: u0041 gives A, while u1F600 lies beyond the Basic Multilingual Plane
        // and comes back as a surrogate pair.
        if (name.Length is >= 5 and <= 7 && name[0] == 'u'
            && TryHex(name.AsSpan(1), out var codePoint)
            && codePoint is <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF))
        {
            return char.ConvertFromUtf32(codePoint);
        }

        return null;
    }

    // Uppercase only, as the glyph list conventions write hexadecimal.
    private static bool TryHex(ReadOnlySpan<char> digits, out int value)
    {
        foreach (var c in digits)
        {
            // Lowercase digits are refused, so uni00e9 gives null.
            if (c is not ((>= '0' and <= '9') or (>= 'A' and <= 'F')))
            {
                value = 0;
                return false;
            }
        }

        // At most six digits, so the value cannot overflow an int.
        return int.TryParse(digits,
            System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    // ------------------------------------------------------------------
    // the resource: zlib-compressed, big-endian throughout
    //
    // magic "AWGL", version (1), name count (uint16), then that many entries of
    // name length (uint8), name (ASCII), text length in UTF-16 units (uint8), text
    // (UTF-16, may be empty: several names stand for nothing), followed by 1280
    // encoding entries of a UTF-16 unit (uint16, 0 = undefined or name-based),
    // 256 per encoding in the order BaseEncoding numbers them.
    // ------------------------------------------------------------------

    private static readonly Lazy<Tables> Data = new(Load);

    private static Tables Load()
    {
        // Lazy caches an exception thrown here, so a missing or malformed resource fails every
        // later lookup the same way.
        using var resource = typeof(GlyphList).Assembly
            .GetManifestResourceStream("Garrarix.Pdf.Extract.Glyphs.bin")
            ?? throw new InvalidOperationException("The glyph table resource is missing.");
        using var zlib = new ZLibStream(resource, CompressionMode.Decompress);
        using var payload = new MemoryStream();
        zlib.CopyTo(payload);
        var data = payload.ToArray();

        if (data.Length < 7 || !data.AsSpan(0, 4).SequenceEqual("AWGL"u8) || data[4] != 1)
        {
            throw new InvalidOperationException("The glyph table resource has an unknown format.");
        }

        // The name count is a big-endian uint16.
        var count = data[5] << 8 | data[6];
        var names = new Dictionary<string, string>(count, StringComparer.Ordinal);
        var position = 7;
        for (var i = 0; i < count; i++)
        {
            var nameLength = data[position++];
            var name = Encoding.ASCII.GetString(data, position, nameLength);
            position += nameLength;

            var textUnits = data[position++];
            var units = new char[textUnits];
            for (var k = 0; k < textUnits; k++)
            {
                // One big-endian UTF-16 unit.
                units[k] = (char)(data[position] << 8 | data[position + 1]);
                position += 2;
            }

            // A repeated name keeps its last entry.
            names[name] = new string(units);
        }

        // Five encodings of 256 codes each; Decode indexes them as encoding times 256 plus code.
        var encodings = new string?[1280];
        for (var code = 0; code < encodings.Length; code++)
        {
            var value = data[position] << 8 | data[position + 1];
            position += 2;
            // Zero marks an undefined code, so U+0000 cannot be mapped, and each code maps to a
            // single UTF-16 unit.
            encodings[code] = value == 0 ? null : ((char)value).ToString();
        }

        return new Tables(names, encodings);
    }

    private sealed record Tables(Dictionary<string, string> Names, string?[] Encodings);
}
