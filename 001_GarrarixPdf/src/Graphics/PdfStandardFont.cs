using System.Buffers;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// One of the 14 standard fonts every PDF reader has.
///
/// <para>They are never embedded: the reader ships them.</para>
///
/// <para>They are instances, not a constructor: the type is one thing with 14
/// values, exposed as static members.</para>
///
/// <para>Their text is one byte per character.</para>
/// </summary>
public sealed class PdfStandardFont : PdfFont
{
    public static PdfStandardFont Helvetica { get; } = new("Helvetica", false);

    public static PdfStandardFont HelveticaBold { get; } = new("Helvetica-Bold", false);

    public static PdfStandardFont HelveticaOblique { get; } = new("Helvetica-Oblique", false);

    public static PdfStandardFont HelveticaBoldOblique { get; } = new("Helvetica-BoldOblique", false);

    public static PdfStandardFont TimesRoman { get; } = new("Times-Roman", false);

    public static PdfStandardFont TimesBold { get; } = new("Times-Bold", false);

    public static PdfStandardFont TimesItalic { get; } = new("Times-Italic", false);

    public static PdfStandardFont TimesBoldItalic { get; } = new("Times-BoldItalic", false);

    public static PdfStandardFont Courier { get; } = new("Courier", false);

    public static PdfStandardFont CourierBold { get; } = new("Courier-Bold", false);

    public static PdfStandardFont CourierOblique { get; } = new("Courier-Oblique", false);

    public static PdfStandardFont CourierBoldOblique { get; } = new("Courier-BoldOblique", false);

    public static PdfStandardFont Symbol { get; } = new("Symbol", true);

    public static PdfStandardFont ZapfDingbats { get; } = new("ZapfDingbats", true);

    /// <summary>
    /// True only for Symbol and ZapfDingbats. It switches off the WinAnsi mapping, the Encoding
    /// entry and decoding back to text.
    /// </summary>
    private readonly bool _symbolic;

    /// <param name="symbolic">
    /// <c>Symbol</c> and <c>ZapfDingbats</c> are symbolic. Their character codes
    /// are their own, not ASCII, and they have no WinAnsi table — the standard
    /// fonts' <c>Encoding</c> entry is written only for the text ones.
    /// </param>
    private PdfStandardFont(string baseFont, bool symbolic)
    {
        BaseFont = baseFont;
        _symbolic = symbolic;
    }

    /// <summary>The base-14 name, written as the font's <c>BaseFont</c> entry.</summary>
    public string BaseFont { get; }

    /// <summary>
    /// Whether text is in WinAnsiEncoding: printable ASCII and Latin-1, plus
    /// the characters Windows code page 1252 places at 0x80-0x9F, such as
    /// <c>’</c>, <c>–</c>, <c>€</c>, <c>™</c> and <c>•</c>.
    /// </summary>
    public bool UsesWinAnsiEncoding => !_symbolic;

    public override void Encode(ReadOnlySpan<char> text, IBufferWriter<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        // One byte per character, so text.Length bytes is exactly enough.
        Span<byte> span = destination.GetSpan(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // This throws on the first character the font cannot show. Advance has not run by
            // then, so the writer keeps none of the bytes written so far.
            span[i] = EncodeChar(text[i], nameof(text));
        }

        destination.Advance(text.Length);
    }

    /// <summary>Whether <paramref name="c"/> has a code in this font's encoding.</summary>
    public bool CanEncode(char c) => TryEncode(c, out _);

    /// <summary>
    /// Replaces every character the font has no code for with
    /// <paramref name="replacement"/>, a surrogate pair being one character.
    /// </summary>
    /// <remarks>
    /// Asking first keeps the measured width, the drawn text and a selectable
    /// text layer the same string, since <see cref="Encode"/> rejects a
    /// character the font has no code for.
    /// </remarks>
    public string ReplaceUnencodable(string text, char replacement = '?')
    {
        ArgumentNullException.ThrowIfNull(text);

        // The replacement is checked up front, so the result is always fully encodable.
        if (!CanEncode(replacement))
        {
            throw new ArgumentException(
                $"{BaseFont} cannot show the replacement U+{(ushort)replacement:X4} either.",
                nameof(replacement));
        }

        // Most text is fine, so the common case allocates nothing.
        var firstBad = -1;
        // The scan stops at the first bad character. Text with none is returned as the same
        // instance.
        for (var i = 0; i < text.Length; i++)
        {
            if (!TryEncode(text[i], out _))
            {
                firstBad = i;
                break;
            }
        }
        if (firstBad < 0)
        {
            return text;
        }

        var builder = new System.Text.StringBuilder(text.Length);
        builder.Append(text, 0, firstBad);
        for (var i = firstBad; i < text.Length; i++)
        {
            var c = text[i];
            if (TryEncode(c, out _))
            {
                builder.Append(c);
                continue;
            }
            builder.Append(replacement);
            // A pair the font cannot show, such as "a😀b", becomes one replacement, giving "a?b". A
            // lone surrogate is replaced on its own.
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                i++;
            }
        }
        return builder.ToString();
    }

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        var font = new PdfDictionary
        {
            { PdfName.Type, PdfName.Font },
            { PdfName.Subtype, GraphicsNames.Type1 },
            { GraphicsNames.BaseFont, PdfName.Of(BaseFont) },
        };
        // Symbolic fonts keep their built-in encoding, so no Encoding entry is written for them.
        if (!_symbolic)
        {
            font.Add(GraphicsNames.Encoding, GraphicsNames.WinAnsiEncoding);
        }
        return font;
    }

    internal override string? DecodeCodes(ReadOnlySpan<byte> codes)
    {
        // Symbolic codes have no Unicode meaning here, so no text is recovered.
        if (_symbolic)
        {
            return null;
        }

        var chars = new char[codes.Length];
        for (var i = 0; i < codes.Length; i++)
        {
            // A control code or an unassigned 0x80-0x9F code fails the whole run. The caller never
            // gets part of the text.
            if ((chars[i] = WinAnsiChar(codes[i])) == '\0')
            {
                return null;
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// The widths and ink boxes of the standard fonts, supplied from elsewhere;
    /// without a source no glyph metrics are reported.
    /// </summary>
    internal static Func<PdfStandardFont, byte, (double Width, PdfRectangle Ink)>? MetricsSource { get; set; }

    internal override bool TryGetGlyphMetrics(
        ReadOnlySpan<byte> codes, out double width, out PdfRectangle ink, out int length)
    {
        width = 0;
        ink = default;
        // Always one byte per glyph, even when no metrics are reported.
        length = 1;
        if (!codes.IsEmpty && MetricsSource is { } source)
        {
            (width, ink) = source(this, codes[0]);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Symbolic codes come back as the same number. Text codes with no character come back as '\0'.
    /// </summary>
    internal char CodeChar(byte code) => _symbolic ? (char)code : WinAnsiChar(code);

    private static char WinAnsiChar(byte code)
    {
        // Controls and DEL share the '\0' marker with the unassigned table entries.
        if (code < 0x20 || code == 0x7F)
        {
            return '\0';
        }
        // For example, 0x92 reads WinAnsiHigh[0x12]. 0x41 and 0xE9 are their own characters.
        return code >= 0x80 && code < 0xA0 ? WinAnsiHigh[code - 0x80] : (char)code;
    }

    /// <summary>
    /// Windows code page 1252 from 0x80 to 0x9F, where it differs from Latin-1;
    /// <c>'\0'</c> marks an unassigned code.
    /// </summary>
    private static readonly char[] WinAnsiHigh =
    [
        '€', '\0', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\0', 'Ž', '\0',
        '\0', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\0', 'ž', 'Ÿ',
    ];

    /// <summary>The codes of the characters in <see cref="WinAnsiHigh"/>.</summary>
    private static readonly Dictionary<char, byte> WinAnsiReverse = BuildReverse();

    /// <summary>
    /// parameterName makes the exception name the caller's argument, not this helper's.
    /// </summary>
    private byte EncodeChar(char c, string parameterName)
    {
        if (TryEncode(c, out var code))
        {
            return code;
        }

        throw new ArgumentException(
            _symbolic
                ? $"{BaseFont} takes its own character codes, U+0000 to U+00FF; got U+{(ushort)c:X4}."
                : $"U+{(ushort)c:X4} '{c}' is not in WinAnsiEncoding, so {BaseFont} cannot show it. " +
                  "Embed a font that has the character.",
            parameterName);
    }

    /// <remarks>
    /// 0x20-0x7E and 0xA0-0xFF are ASCII and Latin-1 unchanged; only the
    /// 0x80-0x9F codes differ from Unicode, through windows-1252.
    /// </remarks>
    private bool TryEncode(char c, out byte code)
    {
        // Symbolic fonts take any code 0x00-0xFF as given, controls included. When this returns
        // false, code holds a truncated value that callers discard.
        if (_symbolic)
        {
            code = (byte)c;
            return c <= 0xFF;
        }

        // The C1 controls U+0080-U+009F fall outside both ranges and are not keys of
        // WinAnsiReverse, so they are rejected.
        if ((c >= 0x20 && c <= 0x7E) || c >= 0xA0 && c <= 0xFF)
        {
            code = (byte)c;
            return true;
        }
        return WinAnsiReverse.TryGetValue(c, out code);
    }

    private static Dictionary<char, byte> BuildReverse()
    {
        // Static initialisers run in declaration order. WinAnsiReverse must stay below
        // WinAnsiHigh, or this loop reads a null array.
        var result = new Dictionary<char, byte>();
        for (var i = 0; i < WinAnsiHigh.Length; i++)
        {
            // Skipping the '\0' markers keeps U+0000 out of the map.
            if (WinAnsiHigh[i] != '\0')
            {
                result[WinAnsiHigh[i]] = (byte)(0x80 + i);
            }
        }
        return result;
    }
}
