using System.Buffers;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// A field font of one byte a character: one of the standard fonts, or a simple font of the
/// form's resources whose codes are WinAnsi (or a symbolic standard font's own). A composite font
/// of the resources is a <see cref="CompositeFieldFont"/>.
/// </summary>
internal sealed class FieldFont : IFieldFont
{
    /// <summary>The typical extents of a font whose descriptor gives none, in 1000ths of text space.</summary>
    private const double TypicalAscent = 718, TypicalDescent = -207;

    // The font whose code table the text is written in: WinAnsi, or a symbolic font's own codes.
    private readonly PdfStandardFont _codes;
    private readonly PdfStandardFontMetrics? _metrics;
    // The font's own /Widths by code from _firstChar, when it has them; null measures by the metrics.
    private readonly double[]? _widths;
    private readonly int _firstChar;
    private readonly double _missingWidth;

    private FieldFont(string name, PdfObject fontObject, PdfStandardFont codes,
        PdfStandardFontMetrics? metrics, double[]? widths, int firstChar, double missingWidth,
        double ascent, double descent)
    {
        Name = name;
        FontObject = fontObject;
        _codes = codes;
        _metrics = metrics;
        _widths = widths;
        _firstChar = firstChar;
        _missingWidth = missingWidth;
        Ascent = ascent;
        Descent = descent;
    }

    public string Name { get; }

    public PdfObject FontObject { get; }

    public double Ascent { get; }

    public double Descent { get; }

    /// <summary>
    /// The standard font under <paramref name="name"/> in the resources, as the entry stands there
    /// (a reference stays a reference): the font already there
    /// when it is that standard font in its own encoding, else the font added under the name, or
    /// under the first free name after it ("Helv1", "Helv2", …) when another font holds it.
    /// </summary>
    public static FieldFont Standard(PdfDocument document, PdfDictionary resources, PdfStandardFont font, string name)
    {
        PdfDictionary? fonts = resources.GetDictionary(PdfName.Font);
        if (fonts is null)
        {
            fonts = new PdfDictionary();
            resources[PdfName.Font] = fonts;
        }
        PdfStandardFontMetrics metrics = PdfStandardFontMetrics.For(font);

        string key = name;
        for (int n = 1; fonts[FormCos.NameOf(key)] is { } entry; n++)
        {
            if (IsStandard(entry.Resolve() as PdfDictionary, font))
                return new FieldFont(key, entry, font, metrics, null, 0, 0, metrics.Ascent, metrics.Descent);
            key = name + n;
        }

        PdfReference reference = document.File.Objects.Add(font.CreateObject(document.ResourceWriter));
        fonts[FormCos.NameOf(key)] = reference;
        return new FieldFont(key, reference, font, metrics, null, 0, 0, metrics.Ascent, metrics.Descent);
    }

    /// <summary>
    /// The font a DA names in the resources; null when they hold no such font or not one this
    /// writes with: a composite font the reverse map cannot be built for, or a simple font in an
    /// encoding other than WinAnsi that is not a symbolic standard font.
    /// </summary>
    public static IFieldFont? Resolve(PdfDictionary? resources, string? name,
        Dictionary<PdfDictionary, CompositeFieldFont> composites, PdfDocument document)
    {
        if (resources is null || string.IsNullOrEmpty(name)
            || resources.GetDictionary(PdfName.Font)?[FormCos.NameOf(name)] is not { } entry
            || entry.Resolve() is not PdfDictionary font)
            return null;

        if (font.GetName(PdfName.Subtype)?.Equals(FontNames.Type0) == true)
        {
            // Built once a font dictionary, since the reverse map walks the whole encoding.
            if (!composites.TryGetValue(font, out CompositeFieldFont? composite))
            {
                composite = CompositeFieldFont.TryCreate(name, entry, font, document);
                if (composite is null)
                    return null;
                composites[font] = composite;
            }
            return composite;
        }

        PdfStandardFont? standard = StandardFont(font);
        bool winAnsi = font.GetName(FormNames.Encoding)?.ToString() == "WinAnsiEncoding";
        // A symbolic standard font is only read in its own codes, without an /Encoding.
        if (standard is { UsesWinAnsiEncoding: false } && font.Get(FormNames.Encoding) is null)
            return Simple(name, entry, font, standard, standard);
        if (standard is { UsesWinAnsiEncoding: true } && (winAnsi || font.Get(FormNames.Encoding) is null))
            return Simple(name, entry, font, standard, standard);
        // Any other simple font is written in WinAnsi only with its own widths to measure by.
        return winAnsi && font.GetArray(FormNames.Widths) is not null
            ? Simple(name, entry, font, PdfStandardFont.Helvetica, null)
            : null;
    }

    /// <summary>
    /// The code point of the first character the font has no code for, line breaks aside.
    /// </summary>
    public int? FirstMissing(ReadOnlySpan<char> text)
    {
        for (int i = 0; i < text.Length; i += FormCos.CodePointLength(text, i))
        {
            int codePoint = FormCos.CodePointAt(text, i);
            if (codePoint is '\n' or '\r')
                continue;
            if (codePoint > 0xFFFF || !_codes.CanEncode((char)codePoint))
                return codePoint;
        }

        return null;
    }

    public double Measure(ReadOnlySpan<char> text, double size)
    {
        double total = 0;
        if (_widths is null)
        {
            // A character with no code has no glyph and adds nothing.
            foreach (char c in text)
                total += _codes.CanEncode(c) ? _metrics!.GetWidth(c) : 0;
        }
        else
        {
            foreach (byte code in Encode(text))
            {
                int index = code - _firstChar;
                total += index >= 0 && index < _widths.Length ? _widths[index] : _missingWidth;
            }
        }

        // Widths are in 1000ths of text space: 2500 at size 12 gives 30.
        return total * size / 1000;
    }

    public void WriteText(ContentWriter content, ReadOnlySpan<char> text) => content.String(Encode(text));

    /// <summary>The codes of the text; a character with no code is written as a question mark.</summary>
    private byte[] Encode(ReadOnlySpan<char> text)
    {
        string shown = _codes.ReplaceUnencodable(text.ToString());
        ArrayBufferWriter<byte> codes = new(Math.Max(shown.Length, 1));
        _codes.Encode(shown, codes);
        return codes.WrittenSpan.ToArray();
    }

    /// <summary>
    /// A simple font of the resources, measured by its /Widths when it has them, else by the
    /// standard font's metrics; its extents from its descriptor, else the standard font's or
    /// typical ones.
    /// </summary>
    private static FieldFont Simple(string name, PdfObject entry, PdfDictionary font,
        PdfStandardFont codes, PdfStandardFont? standard)
    {
        PdfStandardFontMetrics? metrics = standard is null ? null : PdfStandardFontMetrics.For(standard);
        double[]? widths = null;
        int firstChar = 0;
        double missingWidth = 0;
        PdfDictionary? descriptor = font.GetDictionary(FormNames.FontDescriptor);
        if (font.GetArray(FormNames.Widths) is { } array)
        {
            firstChar = (int)FormCos.Number(font.Get(FormNames.FirstChar));
            missingWidth = Math.Max(FormCos.Number(descriptor?.Get(FormNames.MissingWidth)), 0);
            widths = new double[array.Count];
            for (int i = 0; i < array.Count; i++)
                widths[i] = Math.Max(FormCos.Number(array[i], missingWidth), 0);
        }

        double ascent = metrics?.Ascent ?? TypicalAscent, descent = metrics?.Descent ?? TypicalDescent;
        double a = FormCos.Number(descriptor?.Get(FormNames.Ascent));
        double d = FormCos.Number(descriptor?.Get(FormNames.Descent));
        // Only sane extents are taken, as for a composite font.
        if (a > 0 && d <= 0 && a - d > 100 && a - d < 3000)
            (ascent, descent) = (a, d);

        return new FieldFont(name, entry, codes, metrics, widths, firstChar, missingWidth, ascent, descent);
    }

    /// <summary>The standard font a Type1 font names as its BaseFont, subset prefix aside.</summary>
    private static PdfStandardFont? StandardFont(PdfDictionary font)
    {
        if (font.GetName(PdfName.Subtype)?.ToString() != "Type1" ||
            font.GetName(FormNames.BaseFont)?.ToString() is not { } baseFont)
            return null;
        // "ABCDEF+Helvetica" names Helvetica.
        int plus = baseFont.IndexOf('+');
        if (plus == 6)
            baseFont = baseFont[(plus + 1)..];
        return All.FirstOrDefault(f => f.BaseFont == baseFont);
    }

    /// <summary>Whether the font dictionary is that standard font in its own encoding.</summary>
    private static bool IsStandard(PdfDictionary? font, PdfStandardFont standard)
    {
        if (font is null || StandardFont(font) != standard)
            return false;
        string? encoding = font.GetName(FormNames.Encoding)?.ToString();
        return standard.UsesWinAnsiEncoding
            ? encoding is null or "WinAnsiEncoding"
            : font.Get(FormNames.Encoding) is null;
    }

    private static readonly PdfStandardFont[] All =
    [
        PdfStandardFont.Helvetica, PdfStandardFont.HelveticaBold, PdfStandardFont.HelveticaOblique,
        PdfStandardFont.HelveticaBoldOblique, PdfStandardFont.TimesRoman, PdfStandardFont.TimesBold,
        PdfStandardFont.TimesItalic, PdfStandardFont.TimesBoldItalic, PdfStandardFont.Courier,
        PdfStandardFont.CourierBold, PdfStandardFont.CourierOblique, PdfStandardFont.CourierBoldOblique,
        PdfStandardFont.Symbol, PdfStandardFont.ZapfDingbats
    ];
}
