namespace Garrarix.Pdf.Fonts;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.Layout;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Fonts.Variations;
using Garrarix.Pdf.Fonts.TrueType;
using Garrarix.Pdf.Graphics;

/// <summary>
/// An OpenType font (`.ttf` or `.otf`): a CFF or TrueType font in an SFNT container, possibly a variable
/// font, possibly a collection, possibly with color glyphs or bitmap strikes.
/// </summary>
public sealed class OpenTypeFont
{
    private readonly FontCore _core;
    private readonly Int32[] _coords;
    private readonly IReadOnlyList<FontVariationSetting> _variation;

    // Advance widths at the current instance, filled lazily; metric variations (HVAR, gvar) would otherwise
    // be applied again on every glyph lookup by the layout engine.
    private Int32[]? _advances;
    private Int32[]? _verticalAdvances;
    private Int32[]? _verticalOrigins;

    private OpenTypeFont(FontCore core, Int32[] coordinates, IReadOnlyList<FontVariationSetting> variation)
    {
        _core = core;
        _coords = coordinates;
        _variation = variation;
    }

    /// <summary>Reads a font (a collection is read with its first face).</summary>
    public static OpenTypeFont Load(Byte[] data, Int32 faceIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Load((ReadOnlyMemory<Byte>)data, faceIndex);
    }
    /// <summary>Reads a font from memory.</summary>
    public static OpenTypeFont Load(ReadOnlyMemory<Byte> data, Int32 faceIndex = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(faceIndex);
        return new(new(SfntContainer.Read(data, faceIndex)), [], Array.Empty<FontVariationSetting>());
    }
    /// <summary>Reads a whole stream.</summary>
    public static OpenTypeFont Load(Stream stream, Int32 faceIndex = 0)
    {
        // The whole stream is copied from its current position, and the stream is not disposed
        // here.
        ArgumentNullException.ThrowIfNull(stream); using MemoryStream memory = new(); stream.CopyTo(memory);
        return Load(memory.ToArray(), faceIndex);
    }
    /// <summary>Reads a whole file.</summary>
    public static OpenTypeFont Load(String path, Int32 faceIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(path);
        return Load(File.ReadAllBytes(path), faceIndex);
    }

    /// <summary>The number of faces in a font file: 1, or the number of fonts in a collection.</summary>
    public static Int32 GetFaceCount(ReadOnlySpan<Byte> data) => SfntContainer.CountFaces(data);

    /// <summary>The family name (name 1, or 16 "Typographic Family Name" when present).</summary>
    public String FamilyName => GetName(16) ?? GetName(1) ?? PostScriptName;
    /// <summary>The subfamily name (name 2, or 17 "Typographic Subfamily Name").</summary>
    public String SubfamilyName => GetName(17) ?? GetName(2) ?? "Regular";
    /// <summary>The full font name (name 4).</summary>
    public String FullName => GetName(4) ?? PostScriptName;
    /// <summary>The PostScript name, safe for PDF names. For a variable font the instance name.</summary>
    public String PostScriptName => _coords.Length == 0 ? _core.PostScriptName : FontCore.SanitizePostScriptName(InstancePostScriptName());
    /// <summary>A name by its name identifier; null when absent.</summary>
    public String? GetName(Int32 nameId) => _core.GetName(nameId);

    /// <summary>The outline format of the glyphs.</summary>
    public FontOutlineFormat OutlineFormat => _core.OutlineFormat;
    /// <summary>The size of the em square, the design grid of the glyphs: 1000 for CFF, usually 2048 for TrueType.</summary>
    public Int32 UnitsPerEm => _core.UnitsPerEm;
    /// <summary>The number of glyphs in the font.</summary>
    public Int32 GlyphCount => _core.GlyphCount;
    /// <summary>The typographic ascender in font units, at the current instance.</summary>
    public Int32 Ascender => _core.Ascender + MetricDelta("hasc");
    /// <summary>The typographic descender, negative, in font units, at the current instance.</summary>
    public Int32 Descender => _core.Descender + MetricDelta("hdsc");
    /// <summary>The line gap in font units, at the current instance.</summary>
    public Int32 LineGap => _core.LineGap + MetricDelta("hlgp");
    /// <summary>The cap height in font units, at the current instance.</summary>
    public Int32 CapHeight
    {
        // For an instance whose OS/2 lacked the value, the stored figure was estimated from the
        // default glyph. It is measured again on the instanced 'H', because MVAR deltas only
        // adjust values recorded in the table.
        get { if (!_core.CapHeightFromTable && _coords.Length != 0) return EstimateHeight('H', _core.CapHeight); return _core.CapHeight + MetricDelta("cpht"); }
    }
    /// <summary>The x-height in font units, at the current instance.</summary>
    public Int32 XHeight
    {
        get { if (!_core.XHeightFromTable && _coords.Length != 0) return EstimateHeight('x', _core.XHeight); return _core.XHeight + MetricDelta("xhgt"); }
    }
    /// <summary>The italic angle in degrees, at the current instance.</summary>
    public Double ItalicAngle => _core.ItalicAngle;
    /// <summary>The weight class (100–900), at the current instance.</summary>
    public Int32 WeightClass => FindSetting("wght") is { } weight ? (Int32)Math.Clamp(Math.Round(weight), 1, 1000) : _core.WeightClass;
    /// <summary>Whether all glyphs have the same advance width.</summary>
    public Boolean IsFixedPitch => _core.IsFixedPitch;
    /// <summary>Whether the font is italic, from the style bits and the italic angle.</summary>
    public Boolean IsItalic => _core.IsItalic;
    /// <summary>Whether the style is bold, at the current instance.</summary>
    public Boolean IsBold => WeightClass >= 600 || (_coords.Length == 0 && _core.IsBold);
    /// <summary>Whether the font has serifs.</summary>
    public Boolean IsSerif => _core.IsSerif;
    /// <summary>Whether the character set is symbolic: it has a (3,0) symbol cmap.</summary>
    public Boolean IsSymbolic => _core.Cmap?.IsSymbol == true;
    /// <summary>The bounding box of all glyphs, at the current instance.</summary>
    public FontBoundingBox BoundingBox => _core.BoundingBox;
    /// <summary>The embedding permissions recorded in OS/2.</summary>
    public FontEmbeddingPermissions EmbeddingPermissions => _core.EmbeddingPermissions;
    /// <summary>The table tags present, in the file, by tag as text.</summary>
    public IReadOnlyCollection<String> TableTags => _core.TableTags;
    /// <summary>Whether a table is present, by tag as text.</summary>
    public Boolean HasTable(String tag) => _core.Container.TryGetTable(BigEndian.TagFromString(tag), out _);
    /// <summary>A raw table by tag, entire, header, offsets and padding included.</summary>
    public Boolean TryGetTableData(String tag, out ReadOnlyMemory<Byte> data) => _core.Container.TryGetTable(BigEndian.TagFromString(tag), out data);

    /// <summary>Whether the font has variation axes.</summary>
    public Boolean IsVariable => _core.Fvar != null;
    /// <summary>The variation axes, in font order; empty for a static font.</summary>
    public IReadOnlyList<FontVariationAxis> VariationAxes => _core.Fvar?.Axes ?? Array.Empty<FontVariationAxis>();
    /// <summary>The named instances, in font order.</summary>
    public IReadOnlyList<FontNamedInstance> NamedInstances => _core.Fvar?.Instances ?? Array.Empty<FontNamedInstance>();
    /// <summary>The variation settings of this instance; empty when it is not one.</summary>
    public IReadOnlyList<FontVariationSetting> Variation => _variation;

    /// <summary>Whether this object is a variation instance.</summary>
    public Boolean IsInstance => _coords.Length != 0;

    /// <summary>
    /// Returns an instance fixed at the specified settings; unset axes keep the instance settings already
    /// in effect (the default axis position for an original). The result is a copy sharing the table data.
    /// </summary>
    public OpenTypeFont WithVariation(params ReadOnlySpan<FontVariationSetting> settings)
    {
        FvarTable? fvar = _core.Fvar;
        if (fvar == null)
        {
            if (!settings.IsEmpty) throw new ArgumentException("The font is not a variable font.", nameof(settings));
            // A static font asked for no settings is returned unchanged.
            return this;
        }
        IReadOnlyList<FontVariationAxis> axes = fvar.Axes;
        Double[] values = new Double[axes.Count];
        // Axes not named in the call start from this object's current settings. _variation holds
        // only values that differ from the default, so a missing tag means the default.
        for (Int32 i = 0; i < axes.Count; i++) values[i] = FindSetting(axes[i].Tag) ?? axes[i].Default;
        foreach (FontVariationSetting setting in settings)
        {
            Int32 index = -1;
            for (Int32 j = 0; j < axes.Count; j++) if (String.Equals(axes[j].Tag, setting.Tag, StringComparison.Ordinal)) { index = j; break; }
            if (index < 0) throw new ArgumentException(
                $"The font has no '{setting.Tag}' axis; its axes are {String.Join(", ", axes.Select(static a => a.Tag))}.",
                nameof(settings));
            if (!Double.IsFinite(setting.Value)) throw new ArgumentException("The value of axis '" + setting.Tag + "' is not a finite number.", nameof(settings));
            // Out-of-range values are clamped to the axis range, not rejected. The finiteness
            // check above must come first, because Math.Clamp passes NaN through.
            values[index] = Math.Clamp(setting.Value, axes[index].Minimum, axes[index].Maximum);
        }
        Int32[] normalized = new Int32[axes.Count];
        Boolean changed = false;
        List<FontVariationSetting> kept = [];
        for (Int32 i = 0; i < axes.Count; i++)
        {
            normalized[i] = _core.Normalize(i, values[i]);
            changed |= normalized[i] != 0;
            // Only the settings that differ from the defaults are kept: they identify the instance.
            if (values[i] != axes[i].Default) kept.Add(new(axes[i].Tag, values[i]));
        }
        // An instance whose axes all normalize to 0 is the default instance, so it comes back as a
        // plain static view with no coordinates and no settings, and the name and metric code
        // takes its static paths. A value that differs from the default by less than one F2Dot14
        // step also normalizes to 0, and its kept setting is dropped with it.
        return changed ? new(_core, normalized, kept) : _coords.Length == 0 ? this : new(_core, [], Array.Empty<FontVariationSetting>());
    }

    /// <summary>Returns an instance at a named instance, by its name (ignoring case) or PostScript name.</summary>
    public OpenTypeFont WithNamedInstance(String name)
    {
        ArgumentNullException.ThrowIfNull(name);
        foreach (FontNamedInstance instance in NamedInstances)
        {
            if (String.Equals(instance.Name, name, StringComparison.OrdinalIgnoreCase)
                || String.Equals(instance.PostScriptName, name, StringComparison.OrdinalIgnoreCase))
                return WithVariation(instance.Settings.ToArray());
        }
        throw new ArgumentException("The font has no named instance '" + name + "'.", nameof(name));
    }

    /// <summary>The setting of an axis of this instance; null when the tag is not one of the axes.</summary>
    private Double? FindSetting(String tag)
    {
        foreach (FontVariationSetting setting in _variation)
            if (String.Equals(setting.Tag, tag, StringComparison.Ordinal)) return setting.Value;
        return null;
    }

    private Int32 MetricDelta(String tag)
    {
        if (_coords.Length != 0 && _core.Mvar is { } mvar)
            return (Int32)Math.Round(mvar.Delta(tag, _coords), MidpointRounding.AwayFromZero);
        return 0;
    }

    private Int32 EstimateHeight(Char character, Int32 fallback)
    {
        Int32 glyph = GetGlyphId(character);
        if (glyph == 0) return fallback;
        // A malformed outline gives the fallback instead of failing the property read.
        try { Int32 top = GetGlyphBounds(glyph).YMax; return top > 0 ? top : fallback; }
        catch (InvalidDataException) { return fallback; }
    }

    private String InstancePostScriptName()
    {
        // A named instance at the same values carries its own PostScript name.
        foreach (FontNamedInstance instance in NamedInstances)
            if (instance.PostScriptName is { } postScriptName && SameValues(instance.Settings)) return postScriptName;
        // The fallback instance name is the variations prefix (name 25) or the part of the
        // PostScript name before the first hyphen, followed by _value+tag for each non-default
        // axis. For example, "Foo-Regular" at wght 650 gives "Foo_650wght". The sanitizer later
        // caps the result at 63 characters.
        StringBuilder name = new(GetName(25)
            ?? _core.PostScriptName.Split('-')[0]);
        foreach (FontVariationSetting setting in _variation)
            name.Append('_').Append(setting.Value.ToString("0.###", CultureInfo.InvariantCulture)).Append(setting.Tag.Trim());
        return name.ToString();
    }
    /// <summary>Whether an instance specification gives the same values as the current instance, axis by axis, filling in the missing ones with the axis defaults.</summary>
    private Boolean SameValues(IReadOnlyList<FontVariationSetting> settings)
    {
        foreach (FontVariationAxis axis in VariationAxes)
        {
            Double value = axis.Default;
            foreach (FontVariationSetting setting in settings)
                if (String.Equals(setting.Tag, axis.Tag, StringComparison.Ordinal)) value = setting.Value;
            // A tolerance of 1e-6 absorbs floating-point differences between user values and fvar
            // Fixed values.
            if (Math.Abs((FindSetting(axis.Tag) ?? axis.Default) - value) > 1e-6) return false;
        }
        return true;
    }

    // ------------------------------------------------------------------ glyphs

    /// <summary>Maps a character code, a Unicode scalar value here, to a glyph: 0 for the .notdef glyph.</summary>
    public Int32 GetGlyphId(Int32 codePoint) { Int32 glyph = _core.Cmap?.Map(codePoint) ?? 0; return glyph < _core.GlyphCount ? glyph : 0; }
    /// <summary>Whether the font has a glyph for a character code.</summary>
    public Boolean HasGlyph(Int32 codePoint) => GetGlyphId(codePoint) != 0;
    /// <summary>The glyph of a character and a variation selector; -1 when the selector is not registered; a ≥ 0 result is a valid glyph.</summary>
    public Int32 GetGlyphId(Int32 codePoint, Int32 variationSelector)
    {
        Int32 glyph = _core.Cmap?.MapVariation(codePoint, variationSelector) ?? -1;
        // -1, meaning no mapping, passes this test unchanged because it is below any glyph count.
        return glyph < _core.GlyphCount ? glyph : -1;
    }
    /// <summary>The horizontal advance width of a glyph, in font units, at the current instance.</summary>
    public Int32 GetAdvanceWidth(Int32 glyphId)
    {
        // The unsigned cast rejects negative ids and ids past the end in a single compare; -1
        // becomes 4294967295.
        if ((UInt32)glyphId >= (UInt32)_core.GlyphCount) return 0;
        if (_coords.Length == 0) return _core.Metrics(glyphId).Item1;
        // The whole advance array is computed on the first lookup at an instance, one glyph after
        // another. Static fonts read hmtx directly and never allocate it.
        Int32[] cache = _advances ?? (_advances = ComputeAdvances());
        return cache[glyphId];
    }
    /// <summary>The bounding box of a glyph, in font units, at the current instance.</summary>
    public FontBoundingBox GetGlyphBounds(Int32 glyphId)
    {
        if ((UInt32)glyphId >= (UInt32)_core.GlyphCount) return default;
        // Bitmap-only fonts have no outline bounds and report an empty box.
        return _core.OutlineFormat switch
        {
            FontOutlineFormat.TrueType => GetTrueTypeGlyph(glyphId).Bounds,
            FontOutlineFormat.Bitmap => default,
            _ => GetCffGlyph(glyphId).Bounds,
        };
    }

    /// <summary>
    /// The outline of a glyph, in font units, y up, origin on the baseline and pen position; the
    /// outline only, no color layers and no bitmap; empty for an unknown glyph or for a bitmap-only one.
    /// </summary>
    public PdfPath GetGlyphOutline(Int32 glyphId)
        => (UInt32)glyphId < (UInt32)_core.GlyphCount ? GlyphPaths.Read(this, glyphId, null) : PdfPath.Empty;

    /// <summary>
    /// The outline of a glyph drawing into a shared instance budget.
    /// </summary>
    internal PdfPath GetGlyphOutline(Int32 glyphId, TrueTypeOutlines.InstanceBudget budget)
        => (UInt32)glyphId < (UInt32)_core.GlyphCount ? GlyphPaths.Read(this, glyphId, budget) : PdfPath.Empty;

    /// <summary>The color formats the font offers for color glyphs: color layers, color-font variations (COLR v1 paint graphs) and embedded images.</summary>
    public FontColorFormats ColorFormats => _core.ColorFormats;

    /// <summary>One Unicode code point a glyph renders, the lowest of them, or -1 when it has none.</summary>
    public Int32 GetCodePoint(Int32 glyphId) => _core.ReverseCmap().TryGetValue(glyphId, out Int32 codePoint) ? codePoint : -1;

    /// <summary>Whether the font has vertical metrics: a vhea and a vmtx.</summary>
    public Boolean HasVerticalMetrics => _core.HasVerticalMetrics;

    /// <summary>The vertical advance of a glyph, in a downward vertical layout, in font units; 0 for an unknown glyph; the ascender-to-descender height without vertical metrics.</summary>
    public Int32 GetAdvanceHeight(Int32 glyphId)
    {
        if ((UInt32)glyphId >= (UInt32)_core.GlyphCount) return 0;
        // The descender is negative, so this is the full line height: 800 - (-200) = 1000.
        if (!_core.HasVerticalMetrics) return Ascender - Descender;
        if (_coords.Length == 0) return _core.VerticalMetrics(glyphId).Item1;
        Int32[] cache = VerticalCache(ref _verticalAdvances);
        Int32 advance = cache[glyphId];
        // Int32.MinValue marks an entry not yet computed; VerticalCache fills new arrays with it.
        if (advance == Int32.MinValue) cache[glyphId] = advance = ComputeAdvanceHeight(glyphId);
        return advance;
    }

    /// <summary>The y of the vertical origin of a glyph, the position of its top origin, in font units: the VORG origin, or the top side bearing.</summary>
    public Int32 GetVerticalOrigin(Int32 glyphId)
    {
        if ((UInt32)glyphId >= (UInt32)_core.GlyphCount) return 0;
        Int32[] cache = VerticalCache(ref _verticalOrigins);
        Int32 origin = cache[glyphId];
        if (origin == Int32.MinValue) cache[glyphId] = origin = ComputeVerticalOrigin(glyphId);
        return origin;
    }

    /// <summary>A per-font cache of vertical metrics, allocated on first use.</summary>
    private Int32[] VerticalCache(ref Int32[]? field)
    {
        Int32[]? cache = Volatile.Read(ref field);
        if (cache == null)
        {
            Int32[] fresh = new Int32[_core.GlyphCount];
            Array.Fill(fresh, Int32.MinValue);
            // Only the first array published wins. A thread that loses the race drops its own
            // array and uses the winner's, so every thread fills one shared cache.
            cache = Interlocked.CompareExchange(ref field, fresh, null) ?? fresh;
        }
        return cache;
    }

    private Int32 ComputeAdvanceHeight(Int32 glyph)
    {
        Int32 height = _core.VerticalMetrics(glyph).Item1;
        // The vertical deltas come from VVAR, or else from the outline variations.
        if (_core.Vvar is { } vvar) return height + (Int32)Math.Round(vvar.AdvanceDelta(glyph, _coords), MidpointRounding.AwayFromZero);
        if (_core.Gvar is { } gvar && _core.Glyf is { } glyf)
            return glyf.InstanceVertical(glyph, _coords, gvar, DefaultVerticalPhantoms, new(1048576, null)).Item2;
        return height;
    }

    private Int32 ComputeVerticalOrigin(Int32 glyph)
    {
        // VORG gives the origin per glyph; an instance adds the VVAR origin delta.
        if (_core.Vorg is { } vorg)
        {
            Double origin = vorg.Origin(glyph);
            if (_coords.Length != 0 && _core.Vvar is { } vvar) origin += vvar.OriginDelta(glyph, _coords);
            return (Int32)Math.Round(origin, MidpointRounding.AwayFromZero);
        }
        if (_core.Glyf is { } outlines && _core.HasVerticalMetrics)
        {
            Int32 topSideBearing = _core.VerticalMetrics(glyph).Item2;
            // At the default instance, the top origin is the glyph header's yMax plus the vmtx top
            // side bearing.
            if (_coords.Length == 0) return TrueTypeOutlines.HeaderBounds(outlines.GetGlyphData(glyph)).YMax + topSideBearing;
            // With a VVAR bearing delta, the varied bounds are combined with the static bearing
            // and the bearing delta. Otherwise gvar phantom points give the origin directly.
            if (_core.Vvar is { } vvar && vvar.TryGetBearingDelta(glyph, _coords, out Double topDelta))
                return GetGlyphBounds(glyph).YMax + topSideBearing + (Int32)Math.Round(topDelta, MidpointRounding.AwayFromZero);
            if (_core.Gvar is { } gvar) return outlines.InstanceVertical(glyph, _coords, gvar, DefaultVerticalPhantoms, new(1048576, null)).Item1;
            return TrueTypeOutlines.HeaderBounds(outlines.GetGlyphData(glyph)).YMax + topSideBearing;
        }
        // Without vertical metrics: the glyph centered in the ascender-to-descender height.
        FontBoundingBox box = GetGlyphBounds(glyph);
        // The slack is the line height minus the glyph height, and half of it goes above the
        // glyph. With ascender 800, descender -200 and a box from -10 to 700, the slack is 1000 -
        // 710 = 290, so the origin is 700 + 145 = 845. A glyph taller than the line gives negative
        // slack, and >> 1 rounds that toward negative infinity (-5 gives -3).
        Int32 slack = Ascender - Descender - (box.YMax - box.YMin);
        return box.YMax + (slack >> 1);
    }

    /// <summary>The unvaried vertical phantom points of a glyph: its top origin and its vertical advance.</summary>
    private (Int32, Int32) DefaultVerticalPhantoms(Int32 glyph)
    {
        (Int32 height, Int32 bearing) = _core.VerticalMetrics(glyph);
        return (TrueTypeOutlines.HeaderBounds(_core.Glyf!.GetGlyphData(glyph)).YMax + bearing, height);
    }

    private Int32[] ComputeAdvances()
    {
        Int32[] advances = new Int32[_core.GlyphCount];
        TrueTypeOutlines.InstanceBudget budget = new(67108864, null); // one per font, shared across the glyph instances
        for (Int32 i = 0; i < advances.Length; i++)
        {
            Int32 advance = _core.Metrics(i).Item1;
            // HVAR deltas take precedence. The gvar phantom-point path applies only to glyf
            // outlines, and a font with neither keeps the static advance.
            if (_core.Hvar is { } hvar) { advances[i] = advance + (Int32)Math.Round(hvar.AdvanceDelta(i, _coords), MidpointRounding.AwayFromZero); continue; }
            if (_core.Gvar is { } gvar2 && _core.Glyf is { } g2) { advances[i] = g2.InstanceAdvance(i, _coords, gvar2, _core.Metrics, budget); continue; }
            advances[i] = advance;
        }
        return advances;
    }

    // ------------------------------------------------------------------ internals

    internal FontCore Core => _core;
    /// <summary>The 2.14 normalized coordinate of every axis, 0 at the default; empty for a static font.</summary>
    internal ReadOnlySpan<Int32> Coordinates => _coords;
    /// <summary>The coordinates as an array for capture into lambdas; empty for a static font.</summary>
    internal Int32[] CoordinatesArray => _coords;
    /// <summary>The layout tables, parsed on first use; GSUB/GPOS are only needed to shape text.</summary>
    internal LayoutTables Layout => _core.Layout;
    internal GlyphGeometry GetTrueTypeGlyph(Int32 glyph, Boolean keepInstructions = false)
        => (_core.Glyf ?? throw new InvalidOperationException("The font has no TrueType outlines.")).Instance(
            glyph, _coords, _core.Gvar, _core.Hvar, _core.Metrics, keepInstructions);
    /// <summary>The instance glyph drawing into a shared instance budget, see <see cref="GetGlyphOutline(Int32, TrueTypeOutlines.InstanceBudget)"/>.</summary>
    internal GlyphGeometry GetTrueTypeGlyph(Int32 glyph, TrueTypeOutlines.InstanceBudget budget)
        => (_core.Glyf ?? throw new InvalidOperationException("The font has no TrueType outlines.")).Instance(
            glyph, _coords, _core.Gvar, _core.Hvar, _core.Metrics, budget);
    /// <summary>The control value table at the current instance; null for a font without one.</summary>
    internal Byte[]? GetInstancedCvt()
    {
        if (_core.Table("cvt ") is not { } cvt) return null;
        // cvar is applied only at an instance. Otherwise the caller gets its own copy of the raw
        // cvt.
        if (_coords.Length == 0 || _core.Table("cvar") is not { } cvar || _core.Fvar == null)
            return cvt.ToArray();
        return new CvarTable(cvar, _core.Fvar.Axes.Count).Apply(cvt.Span, _coords);
    }
    internal CharStringResult GetCffGlyph(Int32 glyph)
        => new CharStringInterpreter(_core.Cff ?? throw new InvalidOperationException("The font has no CFF outlines."),
            _coords).Run(glyph);

    // ------------------------------------------------------------------ core

    internal sealed class FontCore
    {
        private readonly Dictionary<Int32, String?> _names = new();
        private readonly ReadOnlyMemory<Byte> _hmtx; private readonly Int32 _hMetricCount;
        private readonly ReadOnlyMemory<Byte> _vmtx; private readonly Int32 _vMetricCount;
        private Dictionary<Int32, Int32>? _reverse;
        private LayoutTables? _layout;
        private FontColorFormats? _colorFormats;

        public FontCore(SfntContainer container)
        {
            Container = container;
            ReadOnlySpan<Byte> head = Required("head").Span;
            UnitsPerEm = BigEndian.U16(head, 18);
            // The head table permits units per em only from 16 to 16384. Other values are rejected
            // here, before any metric is scaled by them.
            if (UnitsPerEm is < 16 or > 16384) throw new InvalidDataException($"The font declares {UnitsPerEm} units per em.");
            BoundingBox = new(BigEndian.I16(head, 36), BigEndian.I16(head, 38), BigEndian.I16(head, 40), BigEndian.I16(head, 42));
            UInt16 macStyle = BigEndian.U16(head, 44);
            Boolean longLocaFormat = BigEndian.I16(head, 50) == 1;

            ReadOnlySpan<Byte> maxp = Required("maxp").Span;
            GlyphCount = BigEndian.U16(maxp, 4);
            // Many lookups treat glyph 0 as the fallback, so a font without glyphs is rejected.
            if (GlyphCount == 0) throw new InvalidDataException("The font has no glyphs.");

            ReadOnlySpan<Byte> hhea = Required("hhea").Span;
            Ascender = BigEndian.I16(hhea, 4);
            Descender = BigEndian.I16(hhea, 6);
            LineGap = BigEndian.I16(hhea, 8);
            _hMetricCount = BigEndian.U16(hhea, 34);
            _hmtx = Required("hmtx");
            // The long-metric count is forced into [1, GlyphCount]: 0 becomes 1, and 5000 with 300
            // glyphs becomes 300. Metrics() needs at least one long metric to repeat.
            if (_hMetricCount == 0 || _hMetricCount > GlyphCount) _hMetricCount = Math.Max(1, Math.Min(_hMetricCount, GlyphCount));
            // hmtx must hold 4 bytes per long metric. Trailing bearings are bounds-checked one by
            // one in Metrics().
            BigEndian.Check(_hmtx.Span, 0, 4 * _hMetricCount);

            // Vertical metrics are optional, present in vertical-text fonts; the table only opens the
            // vertical layout when it is the right size and there is something to read in vmtx.
            if (Table("vhea") is { Length: >= 36 } vhea && Table("vmtx") is { } vmtx)
            {
                // The usable count is limited by vhea, by the glyph count and by the full 4-byte
                // records vmtx actually holds.
                Int32 verticalMetrics = Math.Min(Math.Min(BigEndian.U16(vhea.Span, 34), GlyphCount), vmtx.Length / 4);
                if (verticalMetrics > 0) { _vmtx = vmtx; _vMetricCount = verticalMetrics; HasVerticalMetrics = true; }
            }
            // VORG is a separate origin per glyph; without it the top origin is at the top side bearing.
            if (Table("VORG") is { Length: >= 8 } vorg) Vorg = new(vorg);

            IsItalic = (macStyle & 2) != 0;
            IsBold = (macStyle & 1) != 0;
            WeightClass = IsBold ? 700 : 400;

            // OS/2 supplements what head cannot record: the line metrics, the caps and x heights, the
            // embedding permissions, the style recorded besides head's macStyle.
            if (Table("OS/2") is { Length: >= 78 } os2)
            {
                ReadOnlySpan<Byte> span = os2.Span;
                UInt16 version = BigEndian.U16(span, 0);
                WeightClass = Math.Clamp((Int32)BigEndian.U16(span, 4), 1, 1000);
                // Only the embedding-restriction bits are kept; the other fsType bits are masked
                // off.
                EmbeddingPermissions = (FontEmbeddingPermissions)(BigEndian.U16(span, 8) & 0x30e); // only the restriction-of-embedding bits
                // This is the class byte of sFamilyClass; the arithmetic shift drops the subclass.
                Int32 familyClass = BigEndian.I16(span, 30) >> 8;
                Byte serifStyle = BigEndian.U8(span, 32);
                Byte proportion = BigEndian.U8(span, 33);
                IsSerif = familyClass is >= 1 and <= 7 and not 6 || (serifStyle == 2 && proportion is >= 2 and <= 10);
                UInt16 selection = BigEndian.U16(span, 62);
                IsItalic |= (selection & 0x0001) != 0;
                IsBold |= (selection & 0x0020) != 0;
                // The OS/2 typographic line metrics replace the hhea ones when USE_TYPO_METRICS
                // (fsSelection bit 7) is set, or when hhea gives a zero ascender.
                if ((selection & 0x0080) != 0 || Ascender == 0)
                {
                    Ascender = BigEndian.I16(span, 68);
                    Descender = BigEndian.I16(span, 70);
                    LineGap = BigEndian.I16(span, 72);
                }
                // sxHeight and sCapHeight exist only from OS/2 version 2 on, at offsets 86 and 88.
                if (version >= 2 && span.Length >= 90) { XHeight = BigEndian.I16(span, 86); CapHeight = BigEndian.I16(span, 88); }
            }
            if (Table("post") is { Length: >= 16 } post)
            {
                ReadOnlySpan<Byte> span = post.Span;
                ItalicAngle = BigEndian.Fixed(span, 4);
                IsFixedPitch = BigEndian.U32(span, 12) != 0;
            }

            if (Table("cmap") is { } cmap) Cmap = new(cmap);
            if (Table("glyf") is { } glyf && Table("loca") is { } loca)
            {
                Glyf = new(glyf, loca, longLocaFormat, GlyphCount);
                OutlineFormat = FontOutlineFormat.TrueType;
            }
            else if (Table("CFF2") is { } cff2)
            {
                Cff = new(cff2, variable: true);
                OutlineFormat = FontOutlineFormat.Cff2;
            }
            else if (Table("CFF ") is { } cff)
            {
                Cff = new(cff, variable: false);
                OutlineFormat = FontOutlineFormat.Cff;
            }
            else if (Table("sbix") is not null
                || (Table("CBDT") is not null && Table("CBLC") is not null)
                || (Table("EBDT") is not null && Table("EBLC") is not null))
                // Bitmap strikes only: the glyphs have no outlines.
                OutlineFormat = FontOutlineFormat.Bitmap;
            else
                throw new InvalidDataException("The font has no TrueType (glyf) or CFF outlines and no bitmaps (sbix, CBDT, EBDT).");

            if (Table("fvar") is { } fvar)
            {
                Fvar = new(fvar.Span, GetName);
                if (Fvar.Axes.Count > 0)
                {
                    if (Table("avar") is { } avar) Avar = new(avar.Span, Fvar.Axes.Count);
                    // gvar varies glyf outlines only. For CFF2 fonts the variation data lives
                    // inside the CFF2 table.
                    if (Table("gvar") is { } gvar) { if (Glyf != null) Gvar = new(gvar, Fvar.Axes.Count); }
                    if (Table("HVAR") is { } hvar) Hvar = new(hvar, false);
                    // VVAR is ignored unless vhea and vmtx were usable.
                    if (HasVerticalMetrics && Table("VVAR") is { } vvar) Vvar = new(vvar, true);
                    if (Table("MVAR") is { } mvar) Mvar = new(mvar);
                }
                else Fvar = null; // a file may declare the table without any axis; it is a static font then
            }

            PostScriptName = SanitizePostScriptName(GetName(6) ?? Cff?.FontName ?? GetName(4) ?? "Font");
            // These flags must be set before the estimates below fill in missing values, because
            // they record whether OS/2 supplied the value.
            CapHeightFromTable = CapHeight > 0;
            XHeightFromTable = XHeight > 0;
            // Fallbacks when no 'H' or 'x' is usable: 70% and 50% of the ascender, so an ascender
            // of 800 gives 560 and 400.
            if (CapHeight <= 0) CapHeight = EstimateHeight('H', (Int32)(Ascender * 0.7));
            if (XHeight <= 0) XHeight = EstimateHeight('x', (Int32)(Ascender * 0.5));
            TableTags = container.Tags.Select(BigEndian.TagToString).ToArray();
        }

        public SfntContainer Container { get; }
        public IReadOnlyCollection<String> TableTags { get; }
        public String PostScriptName { get; }
        public FontOutlineFormat OutlineFormat { get; }
        public FontColorFormats ColorFormats => _colorFormats ??= DetectColorFormats();

        private FontColorFormats DetectColorFormats()
        {
            FontColorFormats formats = FontColorFormats.None;
            if (Table("COLR") is { } colr && colr.Length >= 14)
            {
                // COLR is counted only with a CPAL present.
                if (Table("CPAL") is { }) // a palette is what the v0 colors come from
                {
                    ReadOnlySpan<Byte> span = colr.Span;
                    // The base glyph record count being nonzero means there are v0 layers.
                    if (BigEndian.U16(span, 2) > 0) formats |= FontColorFormats.ColrLayers;
                    // Paint graphs need version 1 or later, the longer v1 header, and a nonzero
                    // BaseGlyphList offset.
                    if (BigEndian.U16(span, 0) >= 1 && span.Length >= 34 && BigEndian.U32(span, 14) != 0)
                        formats |= FontColorFormats.ColrPaintGraphs;
                }
            }
            if (Table("sbix") is not null) formats |= FontColorFormats.Sbix;
            if (Table("CBDT") is not null && Table("CBLC") is not null)
                formats |= FontColorFormats.Cbdt;
            if (Table("SVG ") is not null) formats |= FontColorFormats.Svg;
            // Monochrome bitmap strikes count only when the font has no outlines.
            if (OutlineFormat == FontOutlineFormat.Bitmap)
            {
                if (Table("EBDT") is not null && Table("EBLC") is not null) formats |= FontColorFormats.Ebdt;
            }
            return formats;
        }
        public Int32 UnitsPerEm { get; }
        public Int32 GlyphCount { get; }
        public Int32 Ascender { get; }
        public Int32 Descender { get; }
        public Int32 LineGap { get; }
        public Int32 CapHeight { get; }
        public Int32 XHeight { get; }
        public Double ItalicAngle { get; }
        public Int32 WeightClass { get; }
        public Boolean IsFixedPitch { get; }
        public Boolean IsItalic { get; }
        public Boolean IsBold { get; }
        public Boolean IsSerif { get; }
        public FontBoundingBox BoundingBox { get; }
        public FontEmbeddingPermissions EmbeddingPermissions { get; }
        public CmapTable? Cmap { get; }
        public TrueTypeOutlines? Glyf { get; }
        public CffFont? Cff { get; }
        public FvarTable? Fvar { get; }
        public AvarTable? Avar { get; }
        public GvarTable? Gvar { get; }
        public HvarTable? Hvar { get; }
        public MvarTable? Mvar { get; }
        public HvarTable? Vvar { get; }
        public VorgTable? Vorg { get; }
        public Boolean HasVerticalMetrics { get; }
        public Boolean CapHeightFromTable { get; }
        public Boolean XHeightFromTable { get; }
        public LayoutTables Layout => _layout ??= new(this);

        public ReadOnlyMemory<Byte>? Table(String tag) => Container.TryGetTable(BigEndian.TagFromString(tag), out ReadOnlyMemory<Byte> data) ? data : (ReadOnlyMemory<Byte>?)null;

        private ReadOnlyMemory<Byte> Required(String tag) => Table(tag) ?? throw new InvalidDataException("The font has no '" + tag.Trim() + "' table.");

        public (Int32, Int32) Metrics(Int32 glyph)
        {
            ReadOnlySpan<Byte> span = _hmtx.Span;
            // Glyphs past the long metrics reuse the last advance and read a bearing from the
            // trailing short array. With 3 long metrics, glyph 5 takes its advance from offset 8
            // and its bearing from offset 12 + 4 = 16, or 0 when hmtx is shorter.
            if (glyph < _hMetricCount) return (BigEndian.U16(span, 4 * glyph), BigEndian.I16(span, 4 * glyph + 2));
            UInt16 advance = BigEndian.U16(span, 4 * (_hMetricCount - 1));
            Int32 offset = 4 * _hMetricCount + 2 * (glyph - _hMetricCount);
            Int16 bearing = offset + 2 <= span.Length ? BigEndian.I16(span, offset) : (Int16)0;
            return (advance, bearing);
        }

        /// <summary>The vertical advance and the top side bearing of a glyph; past the last full metric the last advance repeats, and a missing bearing is zero.</summary>
        public (Int32 Advance, Int32 TopSideBearing) VerticalMetrics(Int32 glyph)
        {
            ReadOnlySpan<Byte> span = _vmtx.Span;
            if (glyph < _vMetricCount) return (BigEndian.U16(span, 4 * glyph), BigEndian.I16(span, 4 * glyph + 2));
            UInt16 advance = BigEndian.U16(span, 4 * (_vMetricCount - 1));
            Int32 offset = 4 * _vMetricCount + 2 * (glyph - _vMetricCount);
            Int16 bearing = offset + 2 <= span.Length ? BigEndian.I16(span, offset) : (Int16)0;
            return (advance, bearing);
        }

        public Int32 Normalize(Int32 axis, Double value)
        {
            FontVariationAxis a = Fvar!.Axes[axis];
            Double normalized;
            // Piecewise-linear normalization around the default: values below it map into [-1, 0]
            // and values above it into [0, 1]. With an axis 100..400..900, the value 650 gives 250
            // / 500 = 0.5, and 8192 after scaling. A range that collapses on one side gives 0
            // instead of a division by zero.
            if (value < a.Default) normalized = a.Default == a.Minimum ? 0 : (value - a.Default) / (a.Default - a.Minimum);
            else if (value > a.Default) normalized = a.Maximum == a.Default ? 0 : (value - a.Default) / (a.Maximum - a.Default);
            else normalized = 0;
            normalized = Math.Clamp(normalized, -1, 1);
            // The value is rounded to the F2Dot14 grid before avar is applied, so avar maps a
            // coordinate at the precision the variation tables use.
            normalized = Math.Round(normalized * 16384) / 16384; // F2Dot14
            if (Avar != null) normalized = Math.Clamp(Avar.Map(axis, normalized), -1, 1);
            return (Int32)Math.Round(normalized * 16384);
        }

        public String? GetName(Int32 nameId)
        {
            // A plain Dictionary is not safe for concurrent writes, and a lookup may insert, so
            // every lookup takes the lock. A missing name is cached as null so it is not searched
            // for again.
            lock (_names) // 'name' is read once per identifier; a plain Dictionary here would be unsound under concurrent reads
            {
                if (!_names.TryGetValue(nameId, out String? value)) { value = ReadName(nameId); _names[nameId] = value; }
                return value;
            }
        }

        public Dictionary<Int32, Int32> ReverseCmap() => _reverse ??= BuildReverseCmap();
        private Dictionary<Int32, Int32> BuildReverseCmap()
        {
            Dictionary<Int32, Int32> reverse = new();
            // When several code points map to one glyph, the lowest is kept.
            Cmap?.ForEach((codePoint, glyph) => { if (!reverse.TryGetValue(glyph, out Int32 existing) || codePoint < existing) reverse[glyph] = codePoint; });
            return reverse;
        }

        /// <summary>A name by its name identifier, from the most preferred platform record; null when absent.</summary>
        private String? ReadName(Int32 nameId)
        {
            if (Table("name") is not { } nameTable) return null;
            ReadOnlySpan<Byte> span = nameTable.Span;
            UInt16 recordCount = BigEndian.U16(span, 2);
            UInt16 storage = BigEndian.U16(span, 4);
            // Preferred records: Windows Unicode English first, then other Windows Unicode, then the Unicode
            // platform, then Macintosh Roman, then Windows symbol.
            Int32 best = -1, bestRank = Int32.MaxValue;
            for (Int32 i = 0; i < recordCount; i++)
            {
                Int32 record = 6 + 12 * i;
                if (BigEndian.U16(span, record + 6) != nameId) continue;
                UInt16 platform = BigEndian.U16(span, record);
                UInt16 encoding = BigEndian.U16(span, record + 2);
                UInt16 language = BigEndian.U16(span, record + 4);
                // A lower rank is preferred, and a record of equal rank does not replace an
                // earlier one. Unknown platforms and encodings are never chosen.
                Int32 rank = platform switch
                {
                    3 when encoding is 1 or 10 => language is 0x0409 ? 0 : 1,
                    3 when encoding == 0 => 5,
                    1 when encoding == 0 => language == 0 ? 3 : 4,
                    0 => 2,
                    _ => Int32.MaxValue,
                };
                if (rank < bestRank) { bestRank = rank; best = record; }
            }
            if (best < 0) return null;
            UInt16 length = BigEndian.U16(span, best + 8), offset = BigEndian.U16(span, best + 10);
            ReadOnlySpan<Byte> raw = BigEndian.Slice(span, storage + offset, length);
            // Only Macintosh records are decoded as Mac Roman. All other chosen records, including
            // the Unicode platform and Windows symbol, are decoded as UTF-16BE.
            String result = BigEndian.U16(span, best) == 1 ? DecodeMacRoman(raw) : Encoding.BigEndianUnicode.GetString(raw);
            result = result.Trim('\0', ' ');
            // A name that is empty after trimming counts as absent, so callers such as FamilyName
            // fall through to their next choice.
            return result.Length == 0 ? null : result;
        }

        /// <summary>The Macintosh Roman character set: 0x00–0x7F is ASCII, the rest maps through this table.</summary>
        internal static String DecodeMacRoman(ReadOnlySpan<Byte> bytes) => String.Create(bytes.Length, bytes.ToArray(), (span, source) =>
        {
            for (Int32 i = 0; i < source.Length; i++) span[i] = source[i] < 0x80
                ? (Char)source[i]
                : "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø¿¡¬√ƒ≈∆«»…\u00A0ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄€‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\uF8FFÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ"[source[i] - 0x80];
        });

        /// <summary>A PostScript name: printable ASCII, no brackets or delimiters, at most 63 characters.</summary>
        internal static String SanitizePostScriptName(String name)
        {
            StringBuilder builder = new(name.Length);
            foreach (Char c in name)
                if (c > ' ' && c < 127 && c is not ('[' or ']' or '(' or ')' or '{' or '}' or '<' or '>' or '/' or '%')) builder.Append(c);
            // A name that loses every character becomes "Font". Longer names are cut to 63
            // characters.
            return builder.Length == 0 ? "Font" : builder.ToString(0, Math.Min(builder.Length, 63));
        }

        private Int32 EstimateHeight(Char character, Int32 fallback)
        {
            Int32 glyph = Cmap?.Map(character) ?? 0;
            // Glyph 0 is .notdef, and ids out of range come from a bad cmap; both use the
            // fallback.
            if (glyph <= 0 || glyph >= GlyphCount) return fallback;
            try
            {
                FontBoundingBox box = Glyf != null
                    ? Glyf.Instance(glyph, default, null, null, Metrics, false).Bounds
                    : Cff == null ? default : new CharStringInterpreter(Cff, null).Run(glyph).Bounds;
                return box.YMax > 0 ? box.YMax : fallback;
            }
            catch (InvalidDataException) { return fallback; }
        }
    }
}
