using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Fonts.Subsetting;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Fonts;

/// <summary>An OpenType font embedded in the document and shown with its own glyphs.</summary>
/// <remarks>
/// Text is shaped with <see cref="Shaper"/> and written as a Type 0 font with a CIDFontType0C (CFF outlines) or a CIDFontType2 (TrueType outlines) CIDFont. Each shaped cluster gets a 2-byte code; a ToUnicode map lets search and copy give back the original text.
/// </remarks>
public sealed partial class PdfEmbeddedFont : PdfFont
{
    /// <summary>The font.</summary>
    public OpenTypeFont Font { get; }

    /// <summary>The shaper that turns text into glyphs.</summary>
    public ITextShaper Shaper { get; }

    /// <summary>Shaping options used by <see cref="Encode"/> and by <see cref="Shape(string,TextShapingOptions)"/> unless another is given, in <see cref="IsVertical"/> flow.</summary>
    public TextShapingOptions ShapingOptions { get; }

    /// <summary>Whether the font is subset or embedded whole; subsetting is skipped when the font's licence forbids it (<see cref="FontEmbeddingPermissions.NoSubsetting"/>).</summary>
    public bool Subset { get; }

    /// <summary>Whether a subset keeps the font's hinting instructions.</summary>
    public bool KeepHinting { get; }

    /// <summary>Whether the font is embedded for vertical writing (the Type 0 font's encoding is Identity-V).</summary>
    public bool IsVertical { get; }

    internal int SharedId { get; init; }
    internal SharedFonts? SharedOwner { get; init; }

    const int MaxCodes = 0xFFFF;

    readonly object _gate = new();
    readonly Dictionary<(int Glyph, string Text, int Shift), int> _codes = new();
    readonly List<(int Glyph, string Text, int Shift)> _slots;                  // code order; slot 0 is .notdef
    readonly Dictionary<int, string> _fullFontText = new();                     // Glyph → Text, when the font is embedded whole
    readonly List<(int Glyph, string Text, int Shift)> _fullFontExtras = new(); // further codes for glyphs that turn up in other texts
    readonly Dictionary<int, PdfPath?> _outlines = new();                       // per glyph; null when the outline can't be read
    readonly bool _glyphCopies;
    bool _written;

    /// <summary>Creates the font; throws for a font with bitmap glyphs only and, unless <see cref="PdfEmbeddedFontOptions.IgnoreEmbeddingRestrictions"/> is set, for a font whose licence forbids embedding its outlines.</summary>
    public PdfEmbeddedFont(OpenTypeFont font, PdfEmbeddedFontOptions? options = null)
    {
        // Slot 0 is held for .notdef with empty text, so code 0 never stands for a shaped glyph.
        _slots = new List<(int, string, int)>(1) { (0, string.Empty, 0) };
        ArgumentNullException.ThrowIfNull(font);
        options ??= PdfEmbeddedFontOptions.Default;
        if (font.OutlineFormat == FontOutlineFormat.Bitmap)
        {
            throw new ArgumentException($"{font.PostScriptName} has only bitmap glyphs (sbix, CBDT or EBDT); show it with {nameof(PdfColorFont)}.", nameof(font));
        }
        FontEmbeddingPermissions permissions = font.EmbeddingPermissions;
        if (!options.IgnoreEmbeddingRestrictions)
        {
            // https://learn.microsoft.com/en-us/typography/opentype/spec/os2#fstype
            if (permissions.HasFlag(FontEmbeddingPermissions.BitmapOnly))
            {
                throw new InvalidOperationException($"The licence of {font.PostScriptName} allows embedding its bitmaps only, and the font is embedded as outlines.");
            }
            // The mask equals Restricted only when neither PreviewAndPrint nor Editable is also
            // set, so a less restrictive bit beside Restricted allows embedding.
            if ((permissions & (FontEmbeddingPermissions.Restricted | FontEmbeddingPermissions.PreviewAndPrint | FontEmbeddingPermissions.Editable))
                == FontEmbeddingPermissions.Restricted)
            {
                throw new InvalidOperationException($"The licence of {font.PostScriptName} does not allow embedding (restricted licence). Use another font, or set {nameof(PdfEmbeddedFontOptions.IgnoreEmbeddingRestrictions)} if you hold the rights.");
            }
        }
        Font = font;
        Shaper = options.Shaper ?? OpenTypeShaper.Instance;
        IsVertical = options.Vertical;
        ShapingOptions = WithDirection(options.Shaping ?? TextShapingOptions.Default);
        // The licence overrides the option: a font whose licence forbids subsetting is embedded
        // whole.
        Subset = options.Subset && !permissions.HasFlag(FontEmbeddingPermissions.NoSubsetting);
        KeepHinting = options.KeepHinting;
        // Extra codes for one glyph copy its outlines into further glyphs, which the licence has
        // to allow.
        _glyphCopies = AllowsGlyphCopies(permissions);
    }

    /// <summary>
    /// The source text of each glyph of <paramref name="shaped"/>: the first glyph of a cluster
    /// gets the cluster's characters, the other glyphs of it an empty string.
    /// </summary>
    internal static string[] ClusterTexts(ShapedText shaped)
    {
        var texts = new string[shaped.Count];
        for (int i = 0; i < texts.Length; i++)
        {
            texts[i] = shaped.GetClusterText(i);
        }

        return texts;
    }

    /// <summary>Whether the licence allows copying a glyph's outlines into further glyphs of the embedded font.</summary>
    internal static bool AllowsGlyphCopies(FontEmbeddingPermissions permissions) =>
        !permissions.HasFlag(FontEmbeddingPermissions.NoSubsetting)
            && (permissions.HasFlag(FontEmbeddingPermissions.Editable)
                || (permissions & (FontEmbeddingPermissions.Restricted | FontEmbeddingPermissions.PreviewAndPrint)) == 0);

    /// <summary>The number of codes given out so far, .notdef included.</summary>
    public int CodeCount
    {
        get
        {
            lock (_gate)
            {
                // In a whole-font embed the count is the glyphs met plus the extra codes plus one
                // for .notdef.
                return Subset ? _slots.Count : _fullFontText.Count + _fullFontExtras.Count + 1;
            }
        }
    }

    /// <summary>Codes are two bytes each, written as hex strings.</summary>
    internal protected override bool UsesHexStrings => true;

    /// <summary>Shapes text with the <see cref="Shaper"/> in <see cref="IsVertical"/> flow.</summary>
    public ShapedText Shape(string text, TextShapingOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The flow is forced to IsVertical even when the options given say otherwise.
        return Shaper.Shape(Font, text.AsSpan(), WithDirection(options ?? ShapingOptions));
    }

    /// <summary>Keeps the shaping flow in line with <see cref="IsVertical"/>.</summary>
    TextShapingOptions WithDirection(TextShapingOptions options) =>
        options.Vertical == IsVertical ? options : options with { Vertical = IsVertical };

    /// <summary>The advance of shaped text in text space units.</summary>
    public double MeasureText(string text, double fontSize, TextShapingOptions? options = null) =>
        Shape(text, options).GetWidth(fontSize);

    /// <summary>Writes the code string of the text.</summary>
    public override void Encode(ReadOnlySpan<char> text, IBufferWriter<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ShapedText shaped = Shaper.Shape(Font, text, ShapingOptions);
        // One span for the whole string, two bytes per glyph.
        Span<byte> span = destination.GetSpan(2 * shaped.Count);
        // each cluster's own text, so the code maps back to what the glyph stands for
        string[] clusterTexts = ClusterTexts(shaped);
        for (int i = 0; i < shaped.Count; i++)
        {
            int code = GetCode(shaped[i].GlyphId, clusterTexts[i]);
            // High byte first, as Identity-H/V two-byte codes are read: code 0x0123 becomes 0x01
            // 0x23.
            span[2 * i] = (byte)(code >> 8);
            span[(2 * i) + 1] = (byte)code;
        }
        destination.Advance(2 * shaped.Count);
    }

    /// <summary>The code of a glyph with the text that the glyph represents; the same glyph with a different text gets another code.</summary>
    public int GetCode(int glyphId, string text) => GetCode(glyphId, text, 0);

    /// <summary>The code of a glyph with its text and horizontal shift; the shift counts in vertical writing only.</summary>
    internal int GetCode(int glyphId, string text, int shift)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The unsigned compare also rejects negative glyph ids.
        if ((uint)glyphId >= (uint)Font.GlyphCount)
        {
            throw new ArgumentOutOfRangeException(nameof(glyphId), glyphId, $"The font has {Font.GlyphCount} glyphs.");
        }
        lock (_gate)
        {
            if (!IsVertical)
            {
                // The shift only moves vertical placement, so horizontal text with different
                // shifts shares one code.
                shift = 0;
            }
            if (!Subset)
            {
                return FullFontCode(glyphId, text, shift);
            }
            if (_codes.TryGetValue((glyphId, text, shift), out int code))
            {
                return code;
            }
            // Only new codes are refused after writing; codes already given stay usable because
            // the written font holds them.
            EnsureOpen();
            // 0xFFFF codes, 0 to 0xFFFE, .notdef included, so every code fits in the two bytes
            // Encode writes.
            if (_slots.Count >= MaxCodes)
            {
                throw new InvalidOperationException("The font has used all 65 535 character codes; split the text over several PdfEmbeddedFont instances.");
            }
            // The code is the slot index; _slots and _codes grow together so _slots[code] is the
            // key.
            code = _slots.Count;
            _slots.Add((glyphId, text, shift));
            _codes.Add((glyphId, text, shift), code);
            return code;
        }
    }

    /// <summary>In a whole-font embed the code is the glyph index; a glyph met with another text or a shift gets a further code past the font's glyphs, where the licence allows copying and codes remain.</summary>
    int FullFontCode(int glyphId, string text, int shift)
    {
        // The first text met with a glyph owns its glyph-index code; later texts or shifts need an
        // extra code.
        if (_fullFontText.TryGetValue(glyphId, out string? knownText))
        {
            if (shift == 0 && knownText == text)
            {
                return glyphId;
            }
        }
        else if (shift == 0)
        {
            EnsureOpen();
            _fullFontText[glyphId] = text;
            return glyphId;
        }
        if (_codes.TryGetValue((glyphId, text, shift), out int copied))
        {
            return copied;
        }
        // Without copy rights, or once another code would pass 0xFFFE, the glyph index is reused.
        // Extraction then gives back the first text recorded for that glyph.
        if (!_glyphCopies || Font.GlyphCount + _fullFontExtras.Count >= MaxCodes)
        {
            // A glyph first met with a shift still records its text, so its glyph-index code
            // decodes.
            if (!_fullFontText.ContainsKey(glyphId))
            {
                EnsureOpen();
                _fullFontText[glyphId] = text;
            }
            return glyphId;
        }
        EnsureOpen();
        // Extra codes start right after the font's last glyph. With 500 glyphs the first extra
        // code is 500, matching the order Write lists them in.
        copied = Font.GlyphCount + _fullFontExtras.Count;
        _fullFontExtras.Add((glyphId, text, shift));
        _codes.Add((glyphId, text, shift), copied);
        return copied;
    }

    /// <summary>The glyph a code stands for, -1 for a code this instance never gave out.</summary>
    int GlyphOf(int code)
    {
        if (Subset)
        {
            return code < _slots.Count ? _slots[code].Glyph : -1;
        }
        int extra = code - Font.GlyphCount;
        // A code below the glyph count is the glyph itself; above it, an index into the extra
        // codes.
        return extra < 0 ? code : extra < _fullFontExtras.Count ? _fullFontExtras[extra].Glyph : -1;
    }

    /// <summary>Opens the instance for further codes after the font has been written.</summary>
    internal void Reopen()
    {
        lock (_gate)
        {
            _written = false;
        }
    }

    void EnsureOpen()
    {
        if (_written)
        {
            throw new InvalidOperationException("The font has already been written to the document; text that needs new glyphs needs a new " + nameof(PdfEmbeddedFont) + '.');
        }
    }

    /// <summary>Puts the clusters of a code string in reading order; text without right-to-left characters is joined as it is.</summary>
    static internal string ReadingOrder(List<string> clusters)
    {
        string run = string.Concat(clusters);
        bool hasDirectional = false;
        foreach (Rune rune in run.EnumerateRunes())
        {
            // Only strong right-to-left classes cause reordering; text without them is returned
            // joined.
            hasDirectional |= UnicodeProperties.GetBidiClass(rune.Value) is BidiClass.RightToLeft or BidiClass.Arabic;
        }
        if (!hasDirectional)
        {
            return run;
        }
        byte[] levels = new byte[run.Length];
        // Levels are resolved per UTF-16 unit of the joined text.
        int paragraphLevel = BidiAlgorithm.ResolveLevels(run.AsSpan(), levels, TextDirection.Auto);
        // Empty clusters are dropped so each remaining cluster has a first char; they add no
        // length, so the offsets into levels stay right.
        clusters.RemoveAll(static cluster => cluster.Length == 0);
        var marked = new char[clusters.Count];
        var markedLevels = new byte[clusters.Count];
        // o is the cluster's offset into the joined text; each cluster takes the level of its
        // first unit.
        for (int i = 0, o = 0; i < clusters.Count; o += clusters[i++].Length)
        {
            // marked holds one char per cluster, so a cluster starting with a surrogate pair gets
            // a plain letter instead of half a pair.
            marked[i] = char.IsSurrogate(clusters[i][0]) ? 'A' : clusters[i][0];
            markedLevels[i] = levels[o];
        }
        int[] order = new int[clusters.Count];
        BidiAlgorithm.GetVisualOrder(marked, markedLevels, paragraphLevel, order);
        var text = new StringBuilder(run.Length);
        foreach (int i in order)
        {
            text.Append(clusters[i]);
        }
        return text.ToString();
    }

    /// <summary>The text as it is when it holds no surrogates; otherwise rebuilt from its runes, with single surrogates replaced by replacement characters.</summary>
    static internal string WellFormed(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsSurrogate(text[i]))
            {
                // EnumerateRunes yields U+FFFD for each lone surrogate, so the rebuilt text is
                // well formed.
                return string.Concat(text.EnumerateRunes());
            }
        }
        return text;
    }

    internal override bool TryGetGlyphOutline(ReadOnlySpan<byte> codes, out PdfPath outline, out double width, out int length)
    {
        outline = PdfPath.Empty;
        width = 0;
        // Length is set before the early returns so a caller still steps over two bytes when no
        // glyph is given.
        length = 2;
        // Vertical glyphs are served by TryGetVerticalGlyph instead.
        if (IsVertical || codes.Length < 2)
        {
            return false;
        }
        int code = (codes[0] << 8) | codes[1];
        lock (_gate)
        {
            int glyph = GlyphOf(code);
            // Rejects -1 from GlyphOf as well as codes past the font's glyphs.
            if ((uint)glyph >= (uint)Font.GlyphCount)
            {
                return false;
            }
            width = CodeWidth(glyph);
            PdfPath? glyphOutline = CachedOutline(glyph);
            outline = glyphOutline ?? PdfPath.Empty;
            return glyphOutline is not null;
        }
    }

    internal override int GlyphIdOf(ReadOnlySpan<byte> code)
    {
        if (code.Length != 2)
        {
            return -1;
        }
        lock (_gate)
        {
            int glyph = GlyphOf((code[0] << 8) | code[1]);
            return (uint)glyph < (uint)Font.GlyphCount ? glyph : -1;
        }
    }

    internal override bool IsVerticalWriting => IsVertical;

    internal override bool TryGetVerticalGlyph(ReadOnlySpan<byte> codes, out PdfPath outline, out double displacement, out PdfPoint position, out PdfRectangle ink, out int length)
    {
        outline = null!;
        displacement = 0;
        position = PdfPoint.Origin;
        ink = default;
        length = 2;
        if (!IsVertical || codes.Length < 2)
        {
            return false;
        }
        int code = (codes[0] << 8) | codes[1];
        lock (_gate)
        {
            int glyph;
            int shift;
            if (Subset)
            {
                if (code >= _slots.Count)
                {
                    return false;
                }
                (glyph, _, shift) = _slots[code];
            }
            else
            {
                int extra = code - Font.GlyphCount;
                (glyph, shift) = extra < 0 ? (code, 0) : extra < _fullFontExtras.Count ? (_fullFontExtras[extra].Glyph, _fullFontExtras[extra].Shift) : (-1, 0);
            }
            if ((uint)glyph >= (uint)Font.GlyphCount)
            {
                return false;
            }
            double scale = 1000.0 / Font.UnitsPerEm;
            // Negative because vertical advances run downwards in glyph space.
            displacement = -CodeHeight(glyph);
            // The vertical origin sits at half the advance less the shift, the same value /W2
            // writes. Advance 1000 at 2048 units per em with no shift gives 244.141.
            position = new PdfPoint(Math.Round((Font.GetAdvanceWidth(glyph) / 2.0 - shift) * scale, 3), CodeOrigin(glyph));
            FontBoundingBox bounds = Font.OutlineFormat == FontOutlineFormat.Bitmap ? Font.BoundingBox : Font.GetGlyphBounds(glyph);
            ink = GlyphSpace(bounds, Font.UnitsPerEm);
            outline = CachedOutline(glyph);
            return true;
        }
    }

    /// <summary>The glyph's outline in 1000-unit glyph space, read once per glyph; null when the outline can't be read.</summary>
    PdfPath? CachedOutline(int glyph)
    {
        if (!_outlines.TryGetValue(glyph, out PdfPath? outline))
        {
            try
            {
                double scale = 1000.0 / Font.UnitsPerEm;
                outline = GlyphPaths.Read(Font, glyph, null).Transform(new PdfMatrix(scale, 0, 0, scale, 0, 0));
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IndexOutOfRangeException or ArgumentException or OverflowException)
            {
                outline = null;
            }
            // Failures are cached as null too, so an unreadable glyph is parsed once. Callers hold
            // _gate, as the dictionary is not thread-safe.
            _outlines[glyph] = outline;
        }
        return outline;
    }

    /// <summary>The glyph's width and ink box in 1000-unit glyph space; false in <see cref="IsVertical"/> flow.</summary>
    internal override bool TryGetGlyphMetrics(ReadOnlySpan<byte> codes, out double width, out PdfRectangle ink, out int length)
    {
        width = 0;
        ink = default;
        length = 2;
        if (IsVertical || codes.Length < 2)
        {
            return false;
        }
        int code = (codes[0] << 8) | codes[1];
        lock (_gate)
        {
            int glyph = GlyphOf(code);
            if ((uint)glyph >= (uint)Font.GlyphCount)
            {
                return false;
            }
            width = CodeWidth(glyph);
            FontBoundingBox bounds = Font.OutlineFormat == FontOutlineFormat.Bitmap ? Font.BoundingBox : Font.GetGlyphBounds(glyph);
            ink = GlyphSpace(bounds, Font.UnitsPerEm);
            return true;
        }
    }

    /// <summary>A bounding box in 1000-unit glyph space; an empty box gives <c>default</c>.</summary>
    internal static PdfRectangle GlyphSpace(FontBoundingBox box, int unitsPerEm)
    {
        double scale = 1000.0 / unitsPerEm;
        return box.IsEmpty ? default : new PdfRectangle(box.XMin * scale, box.YMin * scale, box.XMax * scale, box.YMax * scale);
    }

    /// <summary>The text the code string stands for, in reading order (<see cref="ReadingOrder(List{string})"/>); null when a code is not one this instance gave out.</summary>
    internal override string? DecodeCodes(ReadOnlySpan<byte> codes)
    {
        // Codes are two bytes each; an odd length cannot be a code string.
        if (codes.Length % 2 != 0)
        {
            return null;
        }
        var clusters = new List<string>(codes.Length / 2);
        lock (_gate)
        {
            for (int i = 0; i < codes.Length; i += 2)
            {
                int code = (codes[i] << 8) | codes[i + 1];
                int extra = code - Font.GlyphCount;
                string? text = Subset
                    ? code < _slots.Count ? _slots[code].Text : null
                    : extra < 0 ? _fullFontText.GetValueOrDefault(code) : extra < _fullFontExtras.Count ? _fullFontExtras[extra].Text : null;
                // One unknown code rejects the whole string, including a glyph of a whole-font
                // embed never met in text.
                if (text is null)
                {
                    return null;
                }
                clusters.Add(text);
            }
        }
        return ReadingOrder(clusters);
    }

    /// <summary>A glyph's horizontal advance in 1000-unit glyph space, rounded to three decimals.</summary>
    internal double CodeWidth(int glyphId) => Math.Round(Font.GetAdvanceWidth(glyphId) * 1000.0 / Font.UnitsPerEm, 3);

    /// <summary>A glyph's vertical advance in 1000-unit glyph space, rounded to three decimals.</summary>
    internal double CodeHeight(int glyphId) => Math.Round(Font.GetAdvanceHeight(glyphId) * 1000.0 / Font.UnitsPerEm, 3);

    /// <summary>A glyph's vertical origin in 1000-unit glyph space, rounded to three decimals.</summary>
    internal double CodeOrigin(int glyphId) => Math.Round(Font.GetVerticalOrigin(glyphId) * 1000.0 / Font.UnitsPerEm, 3);

    /// <summary>
    /// A nonzero SharedId means the font belongs to a shared pool and carries its mark.
    /// </summary>
    internal protected override PdfObject CreateObject(PdfResourceWriter writer) => Write(writer, SharedId != 0);

    /// <summary>Writes the font without the shared pool's mark.</summary>
    internal PdfObject CreateSharedObject(PdfResourceWriter writer) => Write(writer, false);

    /// <param name="shared">Whether the font carries the mark of its shared pool; an unshared write closes the instance to new codes.</param>
    PdfDictionary Write(PdfResourceWriter writer, bool shared)
    {
        ArgumentNullException.ThrowIfNull(writer);
        List<(int Glyph, string Text, int Shift)> slots;
        lock (_gate)
        {
            // An unshared write closes the instance to new codes, since the written font and its
            // ToUnicode map fix the code set. A shared write leaves it open.
            _written = !shared;
            // Snapshot the codes under the lock so subsetting and writing run outside it. In a
            // whole-font embed every glyph index is listed, glyphs never met carry empty text, and
            // the extra codes follow, so list index equals code.
            slots = Subset
                ? _slots.ToList()
                : Enumerable.Range(0, Font.GlyphCount).Select(g => (g, _fullFontText.GetValueOrDefault(g, string.Empty), 0)).Concat(_fullFontExtras).ToList();
        }
        int[] glyphs = slots.Select(static s => s.Glyph).ToArray();
        // The subsetter gets one entry per code, repeats included, because the program's glyph i
        // must be code i: CIDToGIDMap is Identity and Widths reads program.Advances by code.
        FontProgram program = Font.OutlineFormat == FontOutlineFormat.TrueType
            ? TrueTypeSubsetter.Subset(Font, glyphs, KeepHinting, null)
            : CffSubsetter.Subset(Font, glyphs, null);
        double scale = 1000.0 / Font.UnitsPerEm;
        string baseFont = Subset ? $"{SubsetTag(glyphs)}+{Font.PostScriptName}" : Font.PostScriptName;
        bool cff = Font.OutlineFormat != FontOutlineFormat.TrueType;
        var fontFile = new PdfDictionary();
        if (cff)
        {
            fontFile.Add(PdfName.Subtype, FontNames.CIDFontType0C);
        }
        else
        {
            // A TrueType font file stream needs /Length1, the length of the font data.
            fontFile.Add(FontNames.Length1, PdfInteger.Of(program.Data.Length));
        }
        PdfReference fontFileReference = Indirect(writer, writer.CreateStream(fontFile, program.Data));

        // Falls back to the font's own box when the program reports none.
        FontBoundingBox bounds = program.Bounds.IsEmpty ? Font.BoundingBox : program.Bounds;
        int flags = 4; // symbolic
        if (Font.IsFixedPitch)
        {
            flags |= 1;
        }
        if (Font.IsSerif)
        {
            flags |= 2;
        }
        // Italic when either the style says so or the italic angle is not zero.
        if (Font.IsItalic || Font.ItalicAngle != 0)
        {
            flags |= 64;
        }
        var descriptor = new PdfDictionary
        {
            { PdfName.Type, FontNames.FontDescriptor },
            { FontNames.FontName, PdfName.Of(baseFont) },
            { FontNames.Flags, PdfInteger.Of(flags) },
            { FontNames.FontBBox, Numbers(bounds.XMin * scale, bounds.YMin * scale, bounds.XMax * scale, bounds.YMax * scale) },
            { FontNames.ItalicAngle, Number(Font.ItalicAngle) },
            { FontNames.Ascent, Number(Font.Ascender * scale) },
            { FontNames.Descent, Number(Font.Descender * scale) },
            { FontNames.CapHeight, Number(Font.CapHeight * scale) },
            { FontNames.XHeight, Number(Font.XHeight * scale) },
            { FontNames.StemV, Number(StemV()) },
            { cff ? FontNames.FontFile3 : FontNames.FontFile2, fontFileReference },
        };
        PdfReference descriptorReference = Indirect(writer, descriptor);

        var font = new PdfDictionary
        {
            { PdfName.Type, PdfName.Font },
            { PdfName.Subtype, cff ? FontNames.CIDFontType0 : FontNames.CIDFontType2 },
            { FontNames.BaseFont, PdfName.Of(baseFont) },
            { FontNames.CIDSystemInfo, new PdfDictionary { { FontNames.Registry, new PdfString("Adobe") }, { FontNames.Ordering, new PdfString("Identity") }, { FontNames.Supplement, PdfInteger.Of(0) } } },
            { FontNames.FontDescriptor, descriptorReference },
            { FontNames.DW, PdfInteger.Of(0) },
            { PdfName.W, Widths(slots, program) },
        };
        if (IsVertical)
        {
            font.Add(FontNames.W2, VerticalMetrics(slots));
        }
        if (!cff)
        {
            // CID equals glyph index in the embedded program.
            font.Add(FontNames.CIDToGIDMap, FontNames.Identity);
        }
        // The ToUnicode map lists each code as its slot index with the slot's text, two bytes per
        // code.
        PdfReference cidFont = Indirect(writer, writer.CreateStream(new PdfDictionary(), ToUnicodeCMap.Write(slots.Select((s, cid) => ((int)cid, s.Text)), 2)));

        var result = new PdfDictionary
        {
            { PdfName.Type, PdfName.Font },
            { PdfName.Subtype, FontNames.Type0 },
            { FontNames.BaseFont, PdfName.Of(baseFont) },
            { FontNames.Encoding, IsVertical ? FontNames.IdentityV : FontNames.IdentityH },
            { FontNames.DescendantFonts, new PdfArray { Indirect(writer, font) } },
            { FontNames.ToUnicode, cidFont },
        };
        // The mark is added only for a shared write with an owner.
        if (shared && SharedOwner is SharedFonts owner)
        {
            result.Add(owner.Mark, PdfInteger.Of(SharedId));
        }
        return result;
    }

    /// <summary>The <c>/W2</c> vertical metrics: each code's vertical advance and origin, matching the placement <see cref="TryGetVerticalGlyph"/> reports.</summary>
    PdfArray VerticalMetrics(List<(int Glyph, string Text, int Shift)> slots)
    {
        double scale = 1000.0 / Font.UnitsPerEm;
        var explicitMetrics = new PdfArray();
        foreach ((int glyph, _, int shift) in slots)
        {
            explicitMetrics.Add(Number(-CodeHeight(glyph)));
            explicitMetrics.Add(Number((Font.GetAdvanceWidth(glyph) / 2.0 - shift) * scale));
            explicitMetrics.Add(Number(CodeOrigin(glyph)));
        }
        // The /W2 form "first code [w1y vx vy …]", starting at code 0 and covering every code in
        // order.
        return new PdfArray { PdfInteger.Of(0), explicitMetrics };
    }

    PdfArray Widths(List<(int Glyph, string Text, int Shift)> slots, FontProgram program)
    {
        double scale = 1000.0 / Font.UnitsPerEm;
        var widths = new PdfArray();
        PdfArray? range = null;
        for (int i = 0; i < slots.Count; i++)
        {
            int advance = program.Advances[i];
            // A zero advance ends the current run and is left out of /W, relying on DW 0. With
            // 1000 units per em, advances [0, 500, 600, 0, 700] give [1 [500 600] 4 [700]].
            if (advance == 0)
            {
                range = null;
                continue;
            }
            if (range is null)
            {
                widths.Add(PdfInteger.Of(i));
                range = new PdfArray();
                widths.Add(range);
            }
            range.Add(Number(Math.Round(advance * scale, 3)));
        }
        return widths;
    }

    /// <summary>The descriptor's StemV: the CFF Private DICT's StdVW when present, otherwise an estimate from the weight class.</summary>
    double StemV()
    {
        var cff = Font.Core.Cff;
        if (cff is not null && cff.Privates.Count > 0 && CffDict.Find(cff.Privates[0].Entries, 11) is { } stdVW && stdVW.Operands is { Length: > 0 } widths) // 11: StdVW
        {
            return Math.Round(widths[0] * 1000.0 / Font.UnitsPerEm);
        }
        // Estimate from the weight class: 400 gives (400/65)² ≈ 37.9, so StemV 88; 700 gives 166.
        double heaviness = Font.WeightClass / 65.0;
        return Math.Round(50 + (heaviness * heaviness));
    }

    /// <summary>The six uppercase letters that prefix a subset's BaseFont: a hash of the font name and the glyph set, so the same subset gets the same tag.</summary>
    string SubsetTag(int[] glyphs)
    {
        // FNV-1a offset basis and prime; the tag is stable for the same name and glyph list.
        uint hash = 2166136261;
        string name = Font.PostScriptName;
        for (int i = 0; i < name.Length; i++)
        {
            hash = (hash ^ name[i]) * 16777619;
        }
        foreach (int glyph in glyphs)
        {
            hash = (hash ^ (uint)glyph) * 16777619;
            // Each glyph id is mixed with its high byte as well, so ids that differ only above the
            // low byte change the tag.
            hash = (hash ^ (uint)(glyph >> 8)) * 16777619;
        }
        var tag = new StringBuilder(6);
        for (int i = 0; i < 6; i++)
        {
            // Each letter is the hash modulo 26, then the hash is divided down.
            tag.Append((char)('A' + (hash % 26)));
            hash /= 26;
            if (i == 2)
            {
                // The glyph count is mixed in after the third letter, so subsets with the same
                // glyph prefix still differ.
                hash = (hash * 16777619) ^ (uint)glyphs.Length;
            }
        }
        return tag.ToString();
    }

    static PdfObject Number(double value)
    {
        double rounded = Math.Round(value, 3);
        // Whole values under 1e15 are written as integers: 12.0004 rounds to 12, while 12.5 stays
        // real. NaN fails the compare and is written as a real.
        return rounded != Math.Floor(rounded) || !(Math.Abs(rounded) < 1e15)
            ? new PdfReal(rounded)
            : PdfInteger.Of((long)rounded);
    }

    static PdfArray Numbers(params ReadOnlySpan<double> values)
    {
        var array = new PdfArray();
        foreach (double value in values)
        {
            array.Add(Number(value));
        }
        return array;
    }

    /// <summary>Writes an object indirectly and returns its reference.</summary>
    static PdfReference Indirect(PdfResourceWriter writer, PdfObject value) => writer.Write(new Fixed(value));

    /// <summary>A short summary, e.g. <c>"SomeFont-Regular (embedded, subset)"</c>.</summary>
    public override string ToString() => $"{Font.PostScriptName} ({(Subset ? "embedded, subset" : "embedded")})";
}

/// <summary>A graphics object that writes a prebuilt PDF object.</summary>
sealed class Fixed : PdfGraphicsObject
{
    /// <summary>
    /// Holds a finished object so that writing it through the resource writer gives it an indirect
    /// reference.
    /// </summary>
    readonly PdfObject _value;

    public Fixed(PdfObject value)
    {
        _value = value;
    }

    protected internal override PdfObject CreateObject(PdfResourceWriter writer) => _value;
}
