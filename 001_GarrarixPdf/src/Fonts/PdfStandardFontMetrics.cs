using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Fonts;

/// <summary>
/// Advance widths and global metrics of one of the 14 standard PDF fonts,
/// in the grid of 1000 font units.
/// </summary>
/// <remarks>
/// <para>The 14 fonts need not be embedded, so they are the only fonts whose
/// positions a reader has to be able to compute without the font file. Their
/// metrics are nevertheless shipped with the library -- they are the same for
/// everyone -- rather than referenced from each document, which would make
/// every PDF depend on the AFM files of whichever system produced it.</para>
/// </remarks>
public sealed class PdfStandardFontMetrics
{
    /// <summary>
    /// Sorted ascending, as the binary searches require; _widths[i] is the width of _keys[i].
    /// </summary>
    private readonly ushort[] _keys;
    private readonly ushort[] _widths;
    /// <summary>
    /// Keyed by the left character in the high 16 bits and the right in the low 16: 'A','V' gives
    /// 0x00410056.
    /// </summary>
    private readonly Dictionary<uint, short> _kerning;

    private PdfStandardFontMetrics(
        string fontName,
        int ascent,
        int descent,
        int capHeight,
        int xHeight,
        int stemV,
        double italicAngle,
        FontBoundingBox boundingBox,
        bool isFixedPitch,
        bool isSymbolic,
        ushort[] keys,
        ushort[] widths,
        Dictionary<uint, short> kerning)
    {
        FontName = fontName;
        Ascent = ascent;
        Descent = descent;
        CapHeight = capHeight;
        XHeight = xHeight;
        StemV = stemV;
        ItalicAngle = italicAngle;
        BoundingBox = boundingBox;
        IsFixedPitch = isFixedPitch;
        IsSymbolic = isSymbolic;
        _keys = keys;
        _widths = widths;
        _kerning = kerning;
    }

    /// <summary>The PostScript name, without any subset prefix.</summary>
    public string FontName { get; }

    /// <summary>Typographic ascent, in font units.</summary>
    public int Ascent { get; }

    /// <summary>Typographic descent; negative.</summary>
    public int Descent { get; }

    /// <summary>Height of the capital letters; 0 where the font lacks them.</summary>
    public int CapHeight { get; }

    /// <summary>Height of the lower case without ascenders; 0 where unknown.</summary>
    public int XHeight { get; }

    /// <summary>Thickness of the dominant vertical stems.</summary>
    public int StemV { get; }

    /// <summary>Counter-clockwise angle in degrees of the dominant stem.</summary>
    public double ItalicAngle { get; }

    /// <summary>The union of the glyph bounding boxes.</summary>
    public FontBoundingBox BoundingBox { get; }

    /// <summary>True where every glyph has the same advance width.</summary>
    public bool IsFixedPitch { get; }

    /// <summary>
    /// True for the two symbol fonts, whose glyphs are found by their position
    /// in a built-in encoding rather than by name.
    /// </summary>
    public bool IsSymbolic { get; }

    /// <summary>Number of glyphs the font defines.</summary>
    public int CharacterCount => _keys.Length;

    /// <summary>The metrics of a standard font.</summary>
    public static PdfStandardFontMetrics For(PdfStandardFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        return For(font.BaseFont);
    }

    /// <summary>The metrics of the standard font with the given PostScript name.</summary>
    /// <exception cref="ArgumentException">The name is not one of the 14.</exception>
    public static PdfStandardFontMetrics For(string fontName)
    {
        ArgumentNullException.ThrowIfNull(fontName);
        if (!All.Value.TryGetValue(fontName, out var metrics))
            throw new ArgumentException(
                $"'{fontName}' is not one of the 14 standard fonts.", nameof(fontName));
        return metrics;
    }

    /// <summary>True where the font defines the code's character.</summary>
    public bool HasCharacter(char character) =>
        Array.BinarySearch(_keys, (ushort)character) >= 0;

    /// <summary>
    /// The advance width of a character, in font units; zero where the font has none.
    /// </summary>
    public int GetWidth(char character)
    {
        // The character is looked up as its UTF-16 code unit, so each half of a surrogate pair is
        // measured separately.
        var i = Array.BinarySearch(_keys, (ushort)character);
        return i < 0 ? 0 : _widths[i];
    }

    /// <summary>The pair kerning between two characters, in font units; zero where none is set.</summary>
    public int GetKerning(char left, char right) =>
        _kerning.TryGetValue((uint)left << 16 | right, out var value) ? value : 0;

    /// <summary>
    /// The advance of a string, in points at the given size. Optionally applies pair
    /// kerning, which most producing applications omit.
    /// </summary>
    public double MeasureText(ReadOnlySpan<char> text, double fontSize, bool kerning = false)
    {
        // Summed as long: widths are up to 65535 units, so an int could overflow after about 32768
        // characters.
        long total = 0;
        for (var i = 0; i < text.Length; i++)
        {
            total += GetWidth(text[i]);
            // A pair is only added between a character and the next one, so the last character
            // adds none.
            if (kerning && i + 1 < text.Length)
                total += GetKerning(text[i], text[i + 1]);
        }
        // Converts font units to points: 2500 units at 12 points gives 30 points.
        return total * fontSize / 1000;
    }

    /// <summary>
    /// Loaded once, on first use, by whichever thread asks first.
    /// </summary>
    private static readonly Lazy<Dictionary<string, PdfStandardFontMetrics>> All = new(Load);

    private static Dictionary<string, PdfStandardFontMetrics> Load()
    {
        // This name must match the logical name of the embedded resource, or every lookup throws.
        using var stream = typeof(PdfStandardFontMetrics).Assembly.GetManifestResourceStream(
            "Garrarix.Pdf.Fonts.Standard14.bin")
            ?? throw new InvalidOperationException("The standard font metrics resource is missing.");
        using var deflate = new ZLibStream(stream, CompressionMode.Decompress);
        using var buffer = new MemoryStream();
        deflate.CopyTo(buffer);
        var data = buffer.ToArray().AsSpan();

        // Six-byte header: a tag plus a format byte; any other format is refused rather than
        // misread.
        if (!data.StartsWith("AWS14\x01"u8))
            throw new InvalidOperationException("The standard font metrics resource has an unknown format.");

        var result = new Dictionary<string, PdfStandardFontMetrics>(StringComparer.Ordinal);
        // Reading starts just past the six-byte header.
        var pos = 6;
        // Every field is a big-endian 16-bit value that advances the shared position; unsigned
        // fields are cast from it.
        short I16(Span<byte> d) { var v = BinaryPrimitives.ReadInt16BigEndian(d[pos..]); pos += 2; return v; }

        // The font count is a single byte, so at most 255 fonts.
        var count = data[pos++];
        for (var i = 0; i < count; i++)
        {
            var nameLength = data[pos++];
            var name = Encoding.ASCII.GetString(data.Slice(pos, nameLength));
            pos += nameLength;

            var ascent = I16(data);
            var descent = I16(data);
            var capHeight = I16(data);
            var xHeight = I16(data);
            var stemV = I16(data);
            // Stored in tenths of a degree: -120 gives -12.0.
            var italicAngle = I16(data) / 10d;
            // C# evaluates arguments left to right, so the four values are read in stored order:
            // xmin, ymin, xmax, ymax.
            var boundingBox = new FontBoundingBox(I16(data), I16(data), I16(data), I16(data));
            var flags = data[pos++];
            // Cast to ushort so counts above 32767 do not turn negative.
            var glyphCount = (ushort)I16(data);

            var keys = new ushort[glyphCount];
            var widths = new ushort[glyphCount];
            for (var j = 0; j < glyphCount; j++)
            {
                keys[j] = (ushort)I16(data);
                widths[j] = (ushort)I16(data);
            }

            var kerningCount = (ushort)I16(data);
            var kerning = new Dictionary<uint, short>(kerningCount);
            for (var j = 0; j < kerningCount; j++)
            {
                var left = (ushort)I16(data);
                var right = (ushort)I16(data);
                // Same packing as GetKerning; a repeated pair keeps the last value read.
                kerning[(uint)left << 16 | right] = I16(data);
            }

            // Flag bit 0 marks fixed pitch and bit 1 symbolic; a repeated name replaces the
            // earlier entry.
            result[name] = new PdfStandardFontMetrics(
                name, ascent, descent, capHeight, xHeight, stemV, italicAngle, boundingBox,
                (flags & 1) != 0, (flags & 2) != 0, keys, widths, kerning);
        }
        return result;
    }
}

/// <summary>Convenience methods over a standard font's built-in metrics.</summary>
public static class PdfStandardFontExtensions
{
    /// <summary>The metrics of a standard font.</summary>
    public static PdfStandardFontMetrics GetMetrics(this PdfStandardFont font) =>
        PdfStandardFontMetrics.For(font);

    /// <summary>The advance of a string in a standard font, in points.</summary>
    public static double MeasureText(this PdfStandardFont font, string text,
        double fontSize, bool kerning = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        return PdfStandardFontMetrics.For(font).MeasureText(text.AsSpan(), fontSize, kerning);
    }
}
