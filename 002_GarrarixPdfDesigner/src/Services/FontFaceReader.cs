using System.Buffers.Binary;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>One face of a font file, with the names and style the picker shows.</summary>
internal sealed record FontFaceName(string Family, string LegacyFamily, int Weight, bool Italic, FontCategory Category, int Index);

/// <summary>
/// Reads font faces out of a font file: every face in a collection (<c>ttcf</c>), not just the first.
/// </summary>
/// <remarks>
/// A <c>.ttc</c> contains several faces, and its first one is usually the companion Italic. Building the picker from that
/// one entry showed a single font.
/// </remarks>
internal static class FontFaceReader
{
    /// <summary>
    /// Caps the face count taken from a collection header. A corrupt count then needs at most 64 *
    /// 4 = 256 offset bytes.
    /// </summary>
    private const int MaxFaces = 64;
    /// <summary>
    /// numTables is 16-bit. Capping it keeps the directory read to at most 512 * 16 = 8192 bytes.
    /// </summary>
    private const int MaxTables = 512;
    /// <summary>
    /// Only the first 1 MiB of 'name' is read. Name skips any record or string that lies past what
    /// was read.
    /// </summary>
    private const int MaxNameTable = 1 << 20;

    /// <summary>Reads every face. A file that is not a font at all yields no faces rather than an exception.</summary>
    public static IReadOnlyList<FontFaceName> Read(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A MemoryStream is seekable, which ReadAt needs for Length and Position.
        using var stream = new MemoryStream(data, writable: false);
        return Read(stream);
    }

    /// <summary>Reads every face from a seekable stream, holding only the tables it needs in memory.</summary>
    public static IReadOnlyList<FontFaceName> Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        try
        {
            // Twelve bytes cover both the sfnt header and the 'ttcf' header with its face count at
            // 8. A shorter file yields no faces.
            var header = ReadAt(stream, 0, 12);
            if (header is null)
            {
                return Array.Empty<FontFaceName>();
            }
            if (BinaryPrimitives.ReadUInt32BigEndian(header) != 0x74746366 /* ttcf */ )
            {
                // Anything not tagged 'ttcf' is tried as one face at offset 0 with index 0.
                // ReadFace rejects unknown sfnt versions.
                var solo = ReadFace(stream, 0, 0);
                return solo is null ? Array.Empty<FontFaceName>() : [solo];
            }

            // Faces beyond the 64th are not listed.
            var count = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8)), (uint)MaxFaces);
            // If the offset array runs past the end, the whole collection yields nothing.
            var offsets = ReadAt(stream, 12, count * 4);
            if (offsets is null)
            {
                return Array.Empty<FontFaceName>();
            }

            var faces = new List<FontFaceName>(count);
            for (var index = 0; index < count; index++)
            {
                // Index is the position in the collection. It is kept even when earlier faces were
                // skipped.
                var face = ReadFace(stream, BinaryPrimitives.ReadUInt32BigEndian(offsets.AsSpan(index * 4)), index);
                if (face is not null)
                {
                    faces.Add(face);
                }
            }
            return faces;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // A file renamed to .ttf that is not actually a font must not crash the designer.
            return Array.Empty<FontFaceName>();
        }
    }

    /// <summary>
    /// Checks run from strongest to weakest hint. An empty panose (no usable OS/2) gives kind 0,
    /// and familyClass -1 matches no case, so only fixedPitch and the name decide.
    /// </summary>
    internal static FontCategory Classify(string family, int familyClass, ReadOnlySpan<byte> panose, bool fixedPitch)
    {
        var kind = panose.Length >= 4 ? panose[0] : 0; // PANOSE byte 0 is the family kind; 2 is "Latin Text".

        // In Latin Text PANOSE, byte 3 is proportion, and 9 means monospaced.
        if (fixedPitch || kind == 2 && panose[3] == 9)
        {
            return FontCategory.Monospace;
        }

        switch (kind)
        {
            case 3:
                return FontCategory.Handwriting;
            case 4 or 5:
                return FontCategory.Display;
        }

        // The OS/2 family class is a coarse, usually fairly accurate hint.
        switch (familyClass)
        {
            case >= 1 and <= 7:
                return FontCategory.Serif;
            case 8:
                return FontCategory.SansSerif;
            case 10:
                return FontCategory.Handwriting;
            case 9 or 12:
                return FontCategory.Display;
        }

        // Latin Text: byte 1 is the serif style. 2..10 are the serif variants, 11..15 the sans ones.
        if (kind == 2 && panose.Length >= 2)
        {
            // Serif styles 0 and 1 fall through to the name guess.
            if (panose[1] >= 11)
            {
                return FontCategory.SansSerif;
            }
            if (panose[1] >= 2)
            {
                return FontCategory.Serif;
            }
        }

        return GuessFromName(family);
    }

    // A guess from the family name, for the fonts that fill PANOSE with "Any" and set no class.
    internal static FontCategory GuessFromName(string family)
    {
        // Invariant upper-casing makes the matches independent of the current culture.
        var name = family.ToUpperInvariant();

        // Monospace is tested first, so a name containing both MONO and SERIF counts as monospace.
        if (name.Contains("MONO", StringComparison.Ordinal) || name.Contains("CODE", StringComparison.Ordinal) || name.Contains("CONSOL", StringComparison.Ordinal) || name.Contains("COURIER", StringComparison.Ordinal))
        {
            return FontCategory.Monospace;
        }
        if (name.Contains("SCRIPT", StringComparison.Ordinal) || name.Contains("HAND", StringComparison.Ordinal))
        {
            return FontCategory.Handwriting;
        }
        // The SANS check keeps a name such as "Foo Sans Serif" out of Serif.
        if ((name.Contains("SERIF", StringComparison.Ordinal) || name.Contains("TIMES", StringComparison.Ordinal) || name.Contains("GEORGIA", StringComparison.Ordinal) || name.Contains("GARAMOND", StringComparison.Ordinal) || name.Contains("CAMBRIA", StringComparison.Ordinal)) && !name.Contains("SANS", StringComparison.Ordinal))
        {
            return FontCategory.Serif;
        }
        return FontCategory.SansSerif;
    }

    /// <summary>
    /// Returns null for any face without a known sfnt version or a non-blank family name.
    /// </summary>
    private static FontFaceName? ReadFace(Stream stream, long offset, int index)
    {
        var header = ReadAt(stream, offset, 12);
        if (header is null)
        {
            return null;
        }

        var magic = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (magic is not (0x00010000 or 0x4F54544F /* OTTO */ or 0x74727565 /* true */ ))
        {
            return null;
        }

        // numTables sits at 4. Each directory record is 16 bytes: tag, checksum, offset, length.
        var tableCount = Math.Min((int)BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)), MaxTables);
        var directory = ReadAt(stream, offset + 12, tableCount * 16);
        if (directory is null)
        {
            return null;
        }

        // Only the offsets, not the tables. A CJK font can have a 30+ MB 'cmap' that the picker does not need.
        var name = default((long Offset, int Length));
        var os2 = default((long Offset, int Length));
        var post = default((long Offset, int Length));
        var head = default((long Offset, int Length));

        for (var tableIndex = 0; tableIndex < tableCount; tableIndex++)
        {
            var entry = (ReadOnlySpan<byte>)directory.AsSpan(tableIndex * 16, 16);
            // Table offsets are used as file positions without adding the face offset, also inside
            // a collection.
            var tableOffset = BinaryPrimitives.ReadUInt32BigEndian(entry.Slice(8));
            var length = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(entry.Slice(12)), int.MaxValue);
            var location = ((long)tableOffset, length);

            // If a tag appears twice, the later record wins.
            switch (BinaryPrimitives.ReadUInt32BigEndian(entry))
            {
                case 0x6E616D65: // name
                    name = location;
                    break;
                case 0x4F532F32: // OS/2
                    os2 = location;
                    break;
                case 0x706F7374: // post
                    post = location;
                    break;
                case 0x68656164: // head
                    head = location;
                    break;
            }
        }

        if (name.Length == 0)
        {
            return null;
        }
        var nameTable = ReadAt(stream, name.Offset, Math.Min(name.Length, MaxNameTable));
        if (nameTable is null)
        {
            return null;
        }

        var legacy = Name(nameTable, 1); // Family
        // Typographic Family (16) is preferred, with Family (1) as the fallback.
        var family = Name(nameTable, 16) ?? legacy; // Typographic Family
        if (string.IsNullOrWhiteSpace(family))
        {
            return null;
        }
        family = family.Trim();
        // A blank legacy name falls back to the family.
        legacy = string.IsNullOrWhiteSpace(legacy) ? family : legacy!.Trim();

        // Defaults are the OpenType ones: 400 regular, not bold, not italic, no class.
        var weight = 400;
        var italic = false;
        var bold = false;
        var familyClass = -1;
        var panose = Array.Empty<byte>();
        var fromOs2 = false;

        // Sixty-four bytes reach fsSelection at 62. A shorter OS/2 table keeps the defaults and
        // lets 'head' supply the style.
        if (os2.Length >= 64)
        {
            var table = ReadAt(stream, os2.Offset, 64);
            if (table is not null)
            {
                weight = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(4));
                // Only the high byte of sFamilyClass, the class, is read.
                familyClass = table[30];
                panose = table[32..42];
                var selection = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(62));
                italic = (selection & 0x0201) != 0; // ITALIC or OBLIQUE
                bold = (selection & 0x0020) != 0;   // BOLD
                fromOs2 = true;
            }
        }

        // Without OS/2 the style comes from 'head', whose macStyle has bit 0 for bold and bit 1 for italic.
        if (!fromOs2 && head.Length >= 54)
        {
            // Fifty-four bytes is the whole 'head' table, and macStyle sits at 44.
            var table = ReadAt(stream, head.Offset, 54);
            if (table is not null)
            {
                var macStyle = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(44));
                bold = (macStyle & 0x0001) != 0;
                italic = (macStyle & 0x0002) != 0;
            }
        }

        // The range is 1..1000, and old fonts stored 1..9, which are scaled to hundreds.
        weight = weight is >= 1 and <= 9 ? weight * 100 : weight is >= 1 and <= 1000 ? weight : 400;
        // A bold flag lifts a lighter weight, so bold 400 becomes 700 while bold 600 stays 600.
        // Earlier, 5 became 500 and 0 or 1200 became 400.
        if (bold && weight < 600)
        {
            weight = 700;
        }

        var fixedPitch = false;
        // isFixedPitch is the 32-bit value at 12. Any non-zero value means fixed pitch.
        if (post.Length >= 16)
        {
            var table = ReadAt(stream, post.Offset, 16);
            fixedPitch = table is not null && BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(12)) != 0;
        }

        return new FontFaceName(family, legacy, weight, italic, Classify(family, familyClass, panose, fixedPitch), index);
    }

    /// <summary>
    /// Returns the best-ranked string for the name ID. On equal rank the first record found wins.
    /// </summary>
    private static string? Name(byte[] table, int id)
    {
        if (table.Length < 6)
        {
            return null;
        }

        var count = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(2));
        var storage = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(4));

        string? result = null;
        var bestRank = 0;

        for (var index = 0; index < count; index++)
        {
            const int Header = 6;
            const int Record = 12;

            var position = Header + index * Record;
            // Record scanning stops at a record that lies past the bytes that were read.
            if (position + Record > table.Length)
            {
                break;
            }

            var record = (ReadOnlySpan<byte>)table.AsSpan(position, Record);
            if (BinaryPrimitives.ReadUInt16BigEndian(record.Slice(6)) != id)
            {
                continue;
            }

            var platform = BinaryPrimitives.ReadUInt16BigEndian(record);
            var specific = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(2));
            var language = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(4));

            // Western languages first, then any Unicode string, then Mac Roman as the last resort.
            var rank = platform switch
            {
                3 when (specific == 1 || specific == 10) && language == 0x0409 => 4,
                3 when specific == 1 || specific == 10 => 3,
                0 => 3,
                1 when specific == 0 && language == 0 => 2,
                _ => 0,
            };
            if (rank <= bestRank)
            {
                continue;
            }

            var length = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(8));
            // String offsets are relative to the storage area. An out-of-range string is skipped
            // without raising bestRank, so a later record of the same rank can still win.
            var offset = storage + BinaryPrimitives.ReadUInt16BigEndian(record.Slice(10));
            if (offset + length > table.Length)
            {
                continue;
            }

            var raw = table.AsSpan(offset, length);
            result = platform == 1
                ? System.Text.Encoding.Latin1.GetString(raw)
                : System.Text.Encoding.BigEndianUnicode.GetString(raw);
            bestRank = rank;
        }

        return result;
    }

    private static byte[]? ReadAt(Stream stream, long offset, int length)
    {
        // Out-of-range or negative requests give null instead of throwing.
        if (length < 0 || offset < 0 || offset + length > stream.Length)
        {
            return null;
        }

        stream.Position = offset;
        var buffer = new byte[length];
        // A stream shorter than its Length throws here, and Read turns that into no faces.
        stream.ReadExactly(buffer);
        return buffer;
    }
}
