using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// A page font as the interpreter needs it: a code reader, a width, a glyph's text and, where the
/// embedded program holds it, its outline.
/// <para>
/// An embedded TrueType or compact program is read into outlines in glyph space. Otherwise the
/// glyphs are drawn with a declared substitute, and the interpreter can tell which case holds.
/// </para>
/// </summary>
internal sealed class SceneFont
{
    /// <summary>
    /// The most entries one font's <c>/W</c> array may bring in, across all its runs, so that a
    /// hostile array cannot make the width table grow without bound.
    /// </summary>
    internal const int MaxCidWidthEntries = 131072;

    /// <summary>The largest character code a <c>/W</c> entry can name.</summary>
    private const int MaxCid = 65535;

    private readonly PdfFontDecoder? decoder;
    private readonly OpenTypeFont? program;
    private readonly double outlineScale;
    private readonly int[]? cidToGid;
    private readonly bool symbolicCmap;
    private readonly int firstChar;
    private readonly double[] simpleWidths = [];
    private readonly double missingWidth;
    private readonly double defaultWidth = 1000;
    private readonly Dictionary<int, double>? cidWidths;
    private readonly PdfStandardFontMetrics? standard;
    private readonly double type3Scale = 1;
    private readonly Dictionary<int, ScenePath?> outlines = [];

    public SubstituteFont Substitute { get; }

    /// <summary>True when the file's own program stood behind the glyphs; otherwise an installed one does.</summary>
    public bool HasOutlines => program is not null;

    /// <summary>True for a Type 3 font, whose glyphs are the file's own content streams.</summary>
    public bool IsType3 { get; }

    /// <summary>
    /// True when <paramref name="code"/> is the one-byte <i>space</i> code (32), the only code
    /// that takes word spacing (§9.3.3).
    /// </summary>
    public static bool IsWordSpace(int code, int length) => code == 32 && length == 1;

    /// <summary>The font as the interpreter receives it; a font it cannot read still yields one, drawn with its substitute.</summary>
    public static SceneFont Load(PdfDictionary font, List<string> warnings) => new(font, warnings);

    /// <summary>
    /// The constructor always sets Substitute, even when nothing else can be read, so every font
    /// can still be drawn. Each later stage that fails only adds a warning and leaves its fields at
    /// their defaults.
    /// </summary>
    private SceneFont(PdfDictionary font, List<string> warnings)
    {
        var baseFont = PdfObjects.Name(font, "BaseFont") ?? string.Empty;
        var plus = baseFont.IndexOf('+', StringComparison.Ordinal);
        // A subset tag is dropped only when the '+' is the seventh character, so "ABCDEF+Arial"
        // gives "Arial". A '+' anywhere else leaves the name whole.
        var name = plus == 6 ? baseFont[(plus + 1)..] : baseFont;               // a subset tag is six capitals and a +
        Substitute = SubstituteFor(name, PdfObjects.Dictionary(font, "FontDescriptor"));
        if (font is null)
        {
            return;                                                              // no dictionary: only the substitute stands
        }
        try
        {
            decoder = PdfFontDecoder.Load(font);
        }
        catch (Exception exception) when (PdfObjects.IsReadFailure(exception))
        {
            warnings.Add($"The font {baseFont} cannot be read: {exception.Message}");
        }

        var subtype = PdfObjects.Name(font, "Subtype");
        IsType3 = subtype == "Type3";
        PdfDictionary? descriptor;
        if (subtype == "Type0")
        {
            var descendant = PdfObjects.Array(font, "DescendantFonts") is { } descendants
                ? PdfObjects.Item(descendants, 0) as PdfDictionary : null;
            descriptor = PdfObjects.Dictionary(descendant, "FontDescriptor");
            var encoding = PdfObjects.Name(font, "Encoding");
            if (encoding == "Identity-V")
            {
                warnings.Add($"The font {baseFont} writes vertically; the canvas sets its text horizontally.");
            }
            else if (encoding != "Identity-H")
            {
                warnings.Add($"The font {baseFont} has an encoding CMap that the canvas does not read; its glyphs may be wrong.");
            }
            defaultWidth = PdfObjects.Number(descendant, "DW") ?? 1000;
            cidWidths = ReadCidWidths(PdfObjects.Array(descendant, "W"));
            if (PdfObjects.Stream(descendant, "CIDToGIDMap") is { } map && PdfObjects.Decode(map) is { } bytes)
            {
                cidToGid = new int[bytes.Length / 2];
                for (var i = 0; i < cidToGid.Length; i++)
                {
                    // Each entry is a big-endian 16-bit glyph id: the bytes 01 02 give 258. An odd
                    // trailing byte is dropped.
                    cidToGid[i] = bytes[2 * i] << 8 | bytes[2 * i + 1];
                }
            }
        }
        else
        {
            descriptor = PdfObjects.Dictionary(font, "FontDescriptor");
            firstChar = (int)(PdfObjects.Number(font, "FirstChar") ?? 0);
            simpleWidths = PdfObjects.Numbers(PdfObjects.Array(font, "Widths"));
            missingWidth = PdfObjects.Number(descriptor, "MissingWidth") ?? 0;
            if (IsType3)
            {
                var matrix = PdfObjects.Numbers(PdfObjects.Array(font, "FontMatrix"));
                if (matrix is { Length: 6 })
                {
                    // Only the horizontal scale is used. A matrix starting 0.001 gives 1, so Type
                    // 3 widths come out in the same thousandths as other fonts. A matrix that is
                    // not six numbers keeps 1.
                    type3Scale = matrix[0] * 1000;                               // Type 3 advances are in glyph space (§9.3.2)
                }
            }
            if (simpleWidths.Length == 0)
            {
                try
                {
                    // Standard metrics are used only when the font declares no /Widths. A name
                    // that maps to no known metrics leaves standard null.
                    standard = PdfStandardFontMetrics.For(StandardName(name));
                }
                catch (ArgumentException)
                {
                    standard = null;
                }
            }
        }

        var fontFile = PdfObjects.Stream(descriptor, "FontFile2") ?? PdfObjects.Stream(descriptor, "FontFile3");
        // A Type 3 font never takes a program, even if its descriptor names one. FontFile2 is
        // preferred over FontFile3.
        if (fontFile is not null && !IsType3)
        {
            if (PdfObjects.Decode(fontFile) is { } programBytes)
            {
                try
                {
                    program = OpenTypeFont.Load(programBytes, 0);
                    // Font units are scaled to a one-unit em. With 2048 units per em, a point at
                    // 1024 becomes 0.5.
                    outlineScale = 1.0 / program.UnitsPerEm;
                    // This applies only to simple fonts. If the program has a glyph at 0xF020
                    // (space in the symbolic range), later lookups go through 0xF000 plus the code
                    // instead of through Unicode.
                    symbolicCmap = subtype != "Type0" && program.GetGlyphId(SymbolicCid(32)) != 0;
                }
                catch (Exception exception) when (PdfObjects.IsReadFailure(exception))
                {
                    warnings.Add($"The embedded font {baseFont} cannot be read; an installed font stands in for it.");
                }
            }
        }
        else if (PdfObjects.Stream(descriptor, "FontFile") is not null)
        {
            warnings.Add($"The embedded Type 1 font {baseFont} is drawn with an installed font.");
        }
    }

    /// <summary>Reads one code and advances <paramref name="length"/> past it.</summary>
    public int ReadCode(ReadOnlySpan<byte> bytes, int position, out int length)
    {
        if (decoder is null)
        {
            length = 1;
            return bytes[position];
        }
        try
        {
            return decoder.ReadCode(bytes, position, out length);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The decoder throws this when a multi-byte code runs past the end of the string.
            length = 1;                                    // a truncated code at the end is read as one byte
            return bytes[position];
        }
    }

    /// <summary>The width of <paramref name="code"/>, in text space: glyph space, then, for a Type 3 font, through the FontMatrix.</summary>
    public double Width(int code)
    {
        return IsType3 ? GlyphSpaceWidth(code) * type3Scale : GlyphSpaceWidth(code);
    }

    /// <summary>The width of <paramref name="code"/> before any build-time matrix: a declared /Widths entry or the /W and /DW run, then the standard metrics, then the descriptor's default.</summary>
    private double GlyphSpaceWidth(int code)
    {
        if (cidWidths is not null)
        {
            var cid = Cid(code);
            return cidWidths.TryGetValue(cid, out var width) ? width : defaultWidth;
        }
        var index = code - firstChar;
        // The unsigned compare rejects negative and too-large indices in one step. With FirstChar
        // 32, code 31 gives index -1 and is rejected.
        if ((uint)index < (uint)simpleWidths.Length)
        {
            return simpleWidths[index];
        }
        if (standard is not null)
        {
            var text = Text(code);
            // Only a single UTF-16 unit can be looked up in the standard metrics.
            if (text is { Length: 1 })
            {
                return standard.GetWidth(text[0]);
            }
        }
        // With no /Widths and no positive MissingWidth, including a NaN one, the width is 500.
        // Otherwise it is MissingWidth, which may be 0.
        return simpleWidths.Length == 0 && !(missingWidth > 0) ? 500 : missingWidth;
    }

    /// <summary>The text a code stands for: the decoder's, else the printable ASCII character of the code.</summary>
    public string? Text(int code)
    {
        try
        {
            return decoder?.GetText(code) ?? (code is >= 32 and < 127 ? ((char)code).ToString() : null);
        }
        catch (Exception exception) when (PdfObjects.IsReadFailure(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// The glyph's outline in text space without the font size, one unit a text unit, or null where
    /// the program offers none. Computed once per code.
    /// </summary>
    public ScenePath? Outline(int code)
    {
        if (program is null)
        {
            return null;
        }
        // A null outline is cached as well, so a code without a glyph is not looked up again.
        if (outlines.TryGetValue(code, out var cached))
        {
            return cached;
        }
        ScenePath? outline = null;
        try
        {
            var glyph = GlyphId(code);
            // Glyph 0 is .notdef, and it is never drawn.
            if (glyph > 0)
            {
                outline = Convert(program.GetGlyphOutline(glyph), outlineScale);
            }
        }
        catch (InvalidDataException)
        {
            outline = null;                                // no outline is no glyph, and the run is drawn no less
        }
        outlines[code] = outline;
        return outline;
    }

    /// <summary>The glyph a character code stands for, by the font's own program: the code as a character id, else its Unicode.</summary>
    private int GlyphId(int code)
    {
        if (cidWidths is not null || decoder?.IsComposite == true)
        {
            // A composite font's program is consulted by character id, through the
            // CIDToGIDMap of a CIDFontType2.
            var cid = Cid(code);
            // Without a map, the CID is the glyph id. A CID beyond the map gives 0, which draws
            // nothing.
            return cidToGid is null ? cid : (uint)cid < (uint)cidToGid.Length ? cidToGid[cid] : 0;
        }
        if (symbolicCmap)
        {
            return program!.GetGlyphId(SymbolicCid(code));
        }
        // The font's own cmap answers by Unicode; failing that, the code itself is taken as the glyph id.
        var text = Text(code);
        if (text is { Length: > 0 })
        {
            var character = char.ConvertToUtf32(text, 0);
            var glyph = program!.GetGlyphId(character);
            if (glyph > 0)
            {
                return glyph;
            }
        }
        // When neither Unicode nor the cmap finds a glyph, the code itself is used as the glyph
        // id.
        return code;
    }

    /// <summary>Under Identity-H and Identity-V the code is the character id.</summary>
    private static int Cid(int code) => code;

    /// <summary>A symbolic font's cmap keys its glyphs at 0xF000 plus the code.</summary>
    private static int SymbolicCid(int code) => 0xF000 + code;

    /// <summary>Font units to glyph space; the interpreter folds this into the font size.</summary>
    private static ScenePath Convert(PdfPath outline, double scale)
    {
        var path = new ScenePath();
        var pointsRead = outline.Points;
        var next = 0;
        foreach (var verb in outline.Verbs)
        {
            switch (verb)
            {
                case PdfPathVerb.MoveTo:
                    // Points are consumed by verb: one for MoveTo and LineTo, three for CurveTo,
                    // none for Close.
                    path.MoveTo(Scale(pointsRead[next++], scale));
                    break;
                case PdfPathVerb.LineTo:
                    path.LineTo(Scale(pointsRead[next++], scale));
                    break;
                case PdfPathVerb.CurveTo:
                    path.CubicTo(Scale(pointsRead[next], scale),
                        Scale(pointsRead[next + 1], scale), Scale(pointsRead[next + 2], scale));
                    next += 3;
                    break;
                case PdfPathVerb.Close:
                    path.Close();
                    break;
            }
        }
        return path;
    }

    private static Avalonia.Point Scale(PdfPoint point, double scale) => new(point.X * scale, point.Y * scale);

    /// <summary>
    /// Reads a Type 0 font's /W into widths by character id; a CID it does not name takes /DW.
    /// A NaN code reads as -1 and an infinite one is clamped, codes outside 0 to 65535 are passed
    /// over, and at most <see cref="MaxCidWidthEntries"/> entries are read. A width is never clamped.
    /// </summary>
    internal static Dictionary<int, double> ReadCidWidths(PdfArray? array)
    {
        // The clamp keeps the cast to long in range. NaN becomes -1, and anything past 65535
        // becomes 65536; both are then skipped as out of range.
        static long ToCid(double value) => double.IsNaN(value)
            ? -1
            : (long)Math.Clamp(value, -1, (double)MaxCid + 1);

        var widths = new Dictionary<int, double>();
        if (array is null)
        {
            return widths;
        }

        // Each entry of a c [w1 w2 …] run uses up budget, even when its CID is skipped. A range
        // only uses budget for the CIDs it writes.
        var budget = MaxCidWidthEntries;
        for (var i = 0; i < array.Count && budget > 0;)
        {
            var first = PdfObjects.Number(PdfObjects.Item(array, i));
            if (first is null)
            {
                i++;                                                            // a pair off its grammar is skipped one entry at a time
                continue;
            }
            var start = ToCid(first.Value);
            var next = PdfObjects.Item(array, i + 1);
            // The two /W forms are "c [w1 w2 …]", where widths run from c upward, and "cfirst
            // clast w".
            if (next is PdfArray run)
            {
                for (var j = 0; j < run.Count && budget > 0; j++, budget--)
                {
                    var cid = start + j;
                    if (cid is < 0 or > MaxCid)
                    {
                        continue;                                               // out of range: this entry is passed over
                    }
                    if (PdfObjects.Number(PdfObjects.Item(run, j)) is { } width)
                    {
                        // When the same CID appears more than once, the later entry wins.
                        widths[(int)cid] = width;
                    }
                }
                i += 2;
            }
            else
            {
                // If the end or the width is not a number, all three entries are still stepped
                // over.
                if (PdfObjects.Number(next) is { } end && PdfObjects.Number(PdfObjects.Item(array, i + 2)) is { } rangeWidth)
                {
                    var last = ToCid(end);
                    // The range is cut to 0..65535. "10 12 500" sets CIDs 10, 11 and 12 to 500. If
                    // last is below start, nothing is set.
                    for (var cid = Math.Max(start, 0L); cid <= Math.Min(last, MaxCid) && budget > 0; cid++, budget--)
                    {
                        widths[(int)cid] = rangeWidth;
                    }
                }
                i += 3;
            }
        }
        return widths;
    }

    /// <summary>The standard-14 file that stands in for a substitute of this kind.</summary>
    private static string StandardName(string name)
    {
        var substitute = SubstituteFor(name, null);
        // Times uses -Roman and -Italic, while Courier and Helvetica use -Oblique. Plain Courier
        // and plain Helvetica take no suffix, and Symbol ignores the suffix.
        var suffix = substitute.Bold
            ? substitute.Italic ? substitute.Family == SubstituteFamily.Serif ? "-BoldItalic" : "-BoldOblique" : "-Bold"
            : substitute.Italic ? substitute.Family == SubstituteFamily.Serif ? "-Italic" : "-Oblique"
            : substitute.Family == SubstituteFamily.Serif ? "-Roman" : string.Empty;
        return substitute.Family switch
        {
            SubstituteFamily.Serif => "Times" + suffix,
            SubstituteFamily.Mono => "Courier" + suffix,
            SubstituteFamily.Symbol => name.Contains("Dingbats", StringComparison.OrdinalIgnoreCase)
                ? "ZapfDingbats" : "Symbol",
            _ => "Helvetica" + suffix,
        };
    }

    /// <summary>
    /// Reads a font's intent from its name and descriptor flags; every font the canvas draws is one
    /// of four declared substitutes regardless, and the designer says so.
    /// </summary>
    internal static SubstituteFont SubstituteFor(string name, PdfDictionary? descriptor)
    {
        // Descriptor flag bit 0 is FixedPitch, bit 1 is Serif and bit 6 is Italic. A FontWeight of
        // 600 or more counts as bold.
        var flags = (int)(PdfObjects.Number(descriptor, "Flags") ?? 0);
        var bold = name.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Black", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Heavy", StringComparison.OrdinalIgnoreCase)
            || (PdfObjects.Number(descriptor, "FontWeight") ?? 400) >= 600;
        var italic = name.Contains("Italic", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase)
            || (flags & 1 << 6) != 0;
        // The order matters: Symbol wins over Mono, and Mono wins over Serif. "Serif" in a name
        // counts only without "Sans", but the Serif flag alone still gives Serif.
        var family =
            name.Contains("Symbol", StringComparison.OrdinalIgnoreCase) || name.Contains("Dingbats", StringComparison.OrdinalIgnoreCase) ? SubstituteFamily.Symbol
            : name.Contains("Courier", StringComparison.OrdinalIgnoreCase) || name.Contains("Mono", StringComparison.OrdinalIgnoreCase) || (flags & 1 << 0) != 0 ? SubstituteFamily.Mono
            : name.Contains("Times", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Serif", StringComparison.OrdinalIgnoreCase) && !name.Contains("Sans", StringComparison.OrdinalIgnoreCase) || (flags & 1 << 1) != 0 ? SubstituteFamily.Serif
            : SubstituteFamily.Sans;
        return new SubstituteFont(family, bold, italic);
    }
}
