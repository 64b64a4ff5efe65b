using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Layout;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Text;
using System.Collections.Concurrent;

namespace Garrarix.Pdf.Layout.Engine;
/// <summary>An embedded font face: its OpenType parse, glyph coverage and shaping options.</summary>
internal sealed class EmbeddedFace
{
    /// <summary>Scale from font design units to the points.</summary>
    private readonly double _scale;

    private const int MaxCached = 20_000;

    /// <summary>Width of a text run, keyed by its full measurement - engine probes the same piece again and again.</summary>
    private readonly ConcurrentDictionary<(string Text, bool Rtl, string Features, string Language), (double Width, int Glyphs, string? Unshaped)> _widths = new();

    private readonly ConcurrentDictionary<(bool Rtl, string Features, string Language), TextShapingOptions> _options = new();
    /// <summary>On-axis extent of a vertically set run - vertical advances — and its glyph count, cached like the widths since it runs once per piece.</summary>
    private readonly ConcurrentDictionary<(string Text, string Features), (double Height, int Glyphs)> _heights = new();
    private readonly ConcurrentDictionary<string, TextShapingOptions> _verticalOptions = new();
    public EmbeddedFace(OpenTypeFont font, ITextShaper? shaper = null, PdfColorFontOptions? colorOptions = null)
    {
        Font = font;
        ColorOptions = colorOptions;
        // For example, 2048 units per em gives a scale of 0.48828125, so an advance of 1024 units
        // becomes 500.
        _scale = 1000.0 / font.UnitsPerEm;
        IsColor = font.ColorFormats != FontColorFormats.None;
        // A colour face always takes the OpenType shaper, whatever shaper is passed in.
        Shaper = IsColor ? OpenTypeShaper.Instance : shaper ?? OpenTypeShaper.Instance;
        Ascent = font.Ascender * _scale;
        Descent = font.Descender * _scale;
        XHeight = font.XHeight * _scale;
        CapHeight = font.CapHeight * _scale;
        // A colour face never reports small caps, so its smcp requests are always dropped from the
        // shaping features.
        HasSmallCaps = !IsColor && font.Layout.Gsub is { } gsub && gsub.HasFeature(BigEndian.TagFromString("smcp"));
    }

    /// <summary>Options for drawing a colour font's glyphs; may be null.</summary>
    public PdfColorFontOptions? ColorOptions { get; }
    /// <summary>Whether the face has a colour table: its widths are summed from the plain advances of the glyphs set rather than the shaper's advance.</summary>
    public bool IsColor { get; }
    public OpenTypeFont Font { get; }

    /// <summary>Shaper used to lay the face's text out - always the OpenType shaper for a colour face.</summary>
    public ITextShaper Shaper { get; }
    public double Ascent { get; }
    public double Descent { get; }
    public double XHeight { get; }
    public double CapHeight { get; }
    /// <summary>Whether the face supplies <c>smcp</c> lowercase - otherwise its uppercase stands in, so synthesis never doubles what the font provides.</summary>
    public bool HasSmallCaps { get; }

    public bool Has(int codePoint) => Font.HasGlyph(codePoint);
    public double Advance(int codePoint) => Font.GetAdvanceWidth(Font.GetGlyphId(codePoint)) * _scale;

    /// <summary>
    ///     Whether a character is kept: any visible one, and an invisible one only
    ///     if it is a variation selector or joiner the face covers.
    /// </summary>
    public bool Keeps(char c)
        => !UnicodeProperties.IsInvisible(c) || (c is >= '\uFE00' and <= '\uFE0F' or '\u200C' or '\u200D') && Has(c);

    /// <summary>Shapes a run in the given direction with the given features.</summary>
    public ShapedText Shape(string text, bool rightToLeft, string features, string? language = null)
        => Shaper.Shape(Font, text.AsSpan(), Options(rightToLeft, features, language));

    /// <summary>Clusters of a text shaped right to left, in visual order, each running from its start to the next cluster start.</summary>
    public IEnumerable<string> VisualClusters(string text, string features, string? language = null)
    {
        var glyphs = Shape(text, true, features, language).Glyphs.ToArray();
        // These are the distinct in-range cluster starts in ascending order; the end of each
        // yielded cluster is found among them.
        var starts = glyphs.Select(g => g.Cluster).Where(c => c >= 0 && c < text.Length).Distinct().Order().ToArray();
        var previous = -1;
        foreach (var glyph in glyphs)
        {
            // Only a repeat of the immediately preceding cluster is skipped, so each cluster is
            // yielded once when its glyphs are adjacent. Out-of-range clusters are never yielded.
            if (glyph.Cluster == previous || glyph.Cluster < 0 || glyph.Cluster >= text.Length) continue;
            previous = glyph.Cluster;
            // The cluster is always in starts, so the search gives its exact index. For "abc" with
            // starts 0 and 2, cluster 0 yields "ab" and cluster 2 yields "c".
            var next = Array.BinarySearch(starts, glyph.Cluster) + 1;
            yield return text.Substring(glyph.Cluster, (next < starts.Length ? starts[next] : text.Length) - glyph.Cluster);
        }
    }

    /// <summary>
    ///     Width of a shaped text in points.
    /// </summary>
    public double Measure(string text, bool rightToLeft, string features, string? language = null)
        => Measured(text, rightToLeft, features, language).Width;

    /// <summary>Number of glyphs the face lays a text out as.</summary>
    public int Codes(string text, bool rightToLeft, string features, string? language = null)
        => Measured(text, rightToLeft, features, language).Glyphs;

    private (double Width, int Glyphs) Measured(string text, bool rightToLeft, string features, string? language)
    {
        // Empty text returns zero without shaping, caching or noting anything.
        if (text.Length == 0) return (0, 0);
        var key = (text, rightToLeft, features, language);
        if (_widths.TryGetValue(key, out var cached))
        {
            // A cache hit still reports the unshaped script, so the note is raised on every
            // measurement and not only on the first one that shaped.
            LayoutFonts.NoteUnshaped(cached.Unshaped);
            return (cached.Width, cached.Glyphs);
        }

        var shaped = Shape(text, rightToLeft, features, language);
        // A colour face sums the plain advances of the glyphs set; other faces take the shaper's advance.
        var width = IsColor ? PlainAdvance(shaped) : shaped.AdvanceWidth * _scale;
        cached = (width, shaped.Count, Unshaped(text, shaped));
        LayoutFonts.NoteUnshaped(cached.Unshaped);
        // When the cache reaches 20,000 entries it is emptied whole rather than trimmed, then the
        // new entry is stored, so memory stays bounded at the cost of re-shaping afterwards.
        if (_widths.Count >= MaxCached) _widths.Clear();
        _widths[key] = cached;
        return (cached.Width, cached.Glyphs);
    }

    /// <summary>Font family and plugin script of a text the shaper reported an unsupported script for; null when there was none.</summary>
    private string? Unshaped(string text, ShapedText shaped)
    {
        foreach (var diagnostic in shaped.Diagnostics)
        {
            if (diagnostic.Kind != ShapingDiagnosticKind.UnsupportedScript) continue;
            // Only the first unsupported-script diagnostic is reported; the note takes the form
            // "Family|id".
            ScriptCatalog.FindPluginScript(text.AsSpan(), out var id, out _);
            return Font.FamilyName + "|" + id;
        }

        return null;
    }

    private double PlainAdvance(ShapedText shaped)
    {
        double advance = 0;
        foreach (var glyph in shaped.Glyphs) advance += Font.GetAdvanceWidth(glyph.GlyphId);
        return advance * _scale;
    }

    /// <summary>Shapes a run set vertically.</summary>
    public ShapedText ShapeVertical(string text, string features)
        => Shaper.Shape(Font, text.AsSpan(), VerticalOptions(features));

    /// <summary>On-axis point extent of a vertically set run and the glyphs it takes, cached.</summary>
    public (double Height, int Glyphs) MeasureVertical(string text, string features)
    {
        if (text.Length == 0) return (0, 0);
        var key = (text, features);
        // Vertical results carry no unshaped note, so nothing is reported here on either a hit or
        // a miss.
        if (_heights.TryGetValue(key, out var cached)) return cached;
        var shaped = ShapeVertical(text, features);
        cached = (shaped.AdvanceHeight * _scale, shaped.Count);
        if (_heights.Count >= MaxCached) _heights.Clear();
        _heights[key] = cached;
        return cached;
    }
    /// <summary>
    /// Vertical options are keyed by features alone; direction and language are never set for them.
    /// </summary>
    private TextShapingOptions VerticalOptions(string features)
        => _verticalOptions.GetOrAdd(features, static (key, smallCaps) => new TextShapingOptions
        {
            Vertical = true,
            AllowBasicShaping = true,
            Features = [.. key.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                  .Where(t => smallCaps || t != "smcp").Select(t => new FontFeature(t))],
        }, HasSmallCaps);

    /// <summary>
    /// Features are space-separated, and empty entries are removed, so repeated spaces do nothing.
    /// The small-caps flag goes in as state so the static factory captures nothing.
    /// </summary>
    private TextShapingOptions Options(bool rightToLeft, string features, string? language)
        => _options.GetOrAdd((rightToLeft, features, language), static (key, smallCaps) => new TextShapingOptions
        {
            Direction = key.Rtl ? TextDirection.Rtl : TextDirection.Ltr,
            AllowBasicShaping = true,
            Language = key.Language,
            Features = [.. key.Features.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                  .Where(t => smallCaps || t != "smcp").Select(t => new FontFeature(t))],
        }, HasSmallCaps);

    public override string ToString() => Font.PostScriptName;
}
