using System.Runtime.InteropServices;
using System.Globalization;
using Garrarix.Pdf.Fonts.Layout;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Shaping;

/// <summary>
/// The built-in shaper: maps text to glyphs through <see cref="ScriptNormalizer"/>, then runs the
/// font's GSUB and GPOS lookups (or the legacy kern table and fallback forms) over the buffer.
/// Scripts that need a plugin are refused unless <see cref="TextShapingOptions.AllowBasicShaping"/>
/// is set.
/// </summary>
public sealed class OpenTypeShaper : ITextShaper
{
    /// <summary>The shared instance; the shaper holds no state.</summary>
    public static OpenTypeShaper Instance { get; } = new();

    /// <inheritdoc/>
    public ShapedText Shape(OpenTypeFont font, ReadOnlySpan<char> text, TextShapingOptions options)
    {
        ArgumentNullException.ThrowIfNull(font);
        // A null options argument shapes with the defaults.
        options ??= TextShapingOptions.Default;
        var diagnostics = new List<ShapingDiagnostic>();
        // The first run in the text that needs a plugin decides the outcome: without
        // AllowBasicShaping the whole call throws. With it, a diagnostic covers that span and
        // shaping goes on.
        int pluginStart = ScriptCatalog.FindPluginScript(text, out var pluginScript, out var pluginLength);
        if (pluginStart >= 0)
        {
            if (!options.AllowBasicShaping)
                throw new ScriptNotSupportedException(pluginScript.ToString(), pluginStart);
            diagnostics.Add(new ShapingDiagnostic(ShapingDiagnosticKind.UnsupportedScript, pluginStart, pluginLength,
                "The run was shaped glyph by glyph because its script needs a shaper plugin."));
        }

        // A forced script replaces the detected script of every run, but each run keeps its own
        // direction.
        var forced = options.Script is { } name ? ScriptCatalog.FromName(name) : ShapingScript.None;
        var glyphs = new List<ShapedGlyph>(text.Length);
        foreach (var run in ScriptCatalog.Split(text, options.Direction))
        {
            var script = forced != ShapingScript.None ? forced : run.Script;
            // The run's start is passed as the offset so that clusters index into the whole text,
            // not into the slice.
            ShapeRun(font, text.Slice(run.Start, run.Length), run.Start, script, run.RightToLeft, options, glyphs);
        }

        return ShapedText.FromOwnedGlyphs(font, text.ToString(), glyphs.ToArray(), options.Vertical, diagnostics);
    }

    static void ShapeRun(OpenTypeFont font, ReadOnlySpan<char> text, int offset, ShapingScript script,
        bool rightToLeft, TextShapingOptions options, List<ShapedGlyph> output)
    {
        var vertical = options.Vertical;
        var profile = ScriptCatalog.Profile(script, vertical);
        var layout = font.Layout;
        var plan = new ShapingPlan(font, script, profile, rightToLeft, options);
        using var buffer = new GlyphBuffer(text.Length);
        var normalizer = new ScriptNormalizer(font, profile, text.Length);
        normalizer.Map(text, offset, rightToLeft, buffer, plan);

        var info = buffer.Info;
        for (var i = 0; i < info.Length; i++)
            info[i].Mask = plan.GlobalMask | info[i].JoiningMask | plan.RangeMask(info[i].Cluster);

        if (plan.Gsub is { } gsub && plan.GsubLookups.Count > 0)
            new OtlApplier(gsub, layout.Gdef, buffer, font.CoordinatesArray, layout.Classifier, font.GlyphCount, vertical, rightToLeft)
                .Apply(CollectionsMarshal.AsSpan(plan.GsubLookups));

        // Positions are set only after GSUB, which can change the glyph count.
        buffer.ClearPositions();
        // The spans are read again because GSUB may have grown the buffer.
        info = buffer.Info;
        var pos = buffer.Pos;
        for (var i = 0; i < info.Length; i++)
        {
            // Hidden glyphs keep a zero advance.
            if ((info[i].Flags & GlyphFlags.Hidden) != 0) continue;
            // Vertical pens move downward, so an advance height of 1000 gives a YAdvance of -1000.
            if (vertical) pos[i].YAdvance = -font.GetAdvanceHeight(info[i].Glyph);
            else pos[i].XAdvance = font.GetAdvanceWidth(info[i].Glyph);
        }

        if (plan.Gpos is { } gpos && plan.GposLookups.Count > 0)
        {
            // Marks take no advance of their own once GPOS places them.
            for (var i = 0; i < info.Length; i++)
                if (info[i].GlyphClass == OtlGlyphClass.Mark) pos[i].XAdvance = 0;
            new OtlApplier(gpos, layout.Gdef, buffer, font.CoordinatesArray, layout.Classifier, font.GlyphCount, vertical, rightToLeft)
                .Apply(CollectionsMarshal.AsSpan(plan.GposLookups));
        }
        else if (options.Kerning && !vertical && layout.Kern is { } kern)
        {
            info = buffer.Info;
            pos = buffer.Pos;
            for (var i = 0; i + 1 < info.Length; i++)
                pos[i].XAdvance += kern.Get(info[i].Glyph, info[i + 1].Glyph);
        }

        // Marks are placed by the fallback only when no GPOS mark lookup was planned.
        if (!plan.HasGposMark)
            LegacyFallback.PositionMarks(font, buffer, rightToLeft, vertical);

        info = buffer.Info;
        pos = buffer.Pos;
        // Attachments are resolved while indexes are still in logical order, before the reversal
        // below.
        ResolveAttachments(pos, vertical);
        // This run's glyphs start here, so only they are reversed.
        var start = output.Count;
        for (var i = 0; i < info.Length; i++)
            output.Add(new ShapedGlyph(info[i].Glyph, info[i].Cluster, pos[i].XAdvance, pos[i].YAdvance, pos[i].XOffset, pos[i].YOffset));
        // The buffer is in logical order; right-to-left runs are drawn in visual order.
        if (rightToLeft && !vertical) output.Reverse(start, output.Count - start);
    }

    /// <summary>
    /// Makes mark offsets, which GPOS gives relative to the glyph they attach to, relative to the
    /// pen position of the mark itself.
    /// </summary>
    static void ResolveAttachments(Span<GlyphPos> pos, bool vertical)
    {
        for (var i = 0; i < pos.Length; i++)
        {
            var target = pos[i].AttachTo;
            // Only attachment kind 1 is resolved; targets that are out of range or point at the
            // mark itself are ignored.
            if (pos[i].AttachKind != 1 || target < 0 || target >= pos.Length || target == i) continue;
            int x = 0, y = 0;
            // For example, a mark at index 3 attached to index 1, where glyphs 1 and 2 advance 600
            // and 0, gets x = -600, back to the base's pen.
            if (target < i)
                for (var j = target; j < i; j++) { x -= pos[j].XAdvance; y -= pos[j].YAdvance; }
            else
                for (var j = i; j < target; j++) { x += pos[j].XAdvance; y += pos[j].YAdvance; }
            // The cross-axis offset of the target is already in the mark's anchor offset.
            if (vertical) pos[i].YOffset += y + pos[target].YOffset;
            else pos[i].XOffset += x + pos[target].XOffset;
        }
    }

    /// <summary>Whether <paramref name="codePoint"/> is a variation selector.</summary>
    internal static bool IsVariationSelector(int codePoint) =>
        codePoint is >= 0xFE00 and <= 0xFE0F or >= 0xE0100 and <= 0xE01EF or >= 0x180B and <= 0x180D or 0x180F;

    /// <summary>
    /// A glyph for a character the font does not map: spaces fall back to the space glyph and the
    /// non-breaking hyphen to the hyphen. 0 when there is none.
    /// </summary>
    internal static int Fallback(OpenTypeFont font, int codePoint)
    {
        if (codePoint is 0x2011) return font.GetGlyphId(0x2010) is var hyphen and > 0 ? hyphen : font.GetGlyphId('-');
        // Only space separators in the BMP other than U+0020 itself map to the space glyph, e.g.
        // U+00A0 or U+3000.
        if (codePoint > 0xFFFF || codePoint == 0x20) return 0;
        return CharUnicodeInfo.GetUnicodeCategory(codePoint) == UnicodeCategory.SpaceSeparator ? font.GetGlyphId(0x20) : 0;
    }

    /// <summary>Whether a character of <paramref name="category"/> belongs inside a word.</summary>
    internal static bool InWord(UnicodeCategory category) => category is
        UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
        or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
        or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
        or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber
        or UnicodeCategory.ConnectorPunctuation;

    /// <summary>
    /// The features of one run and the mask bits they map to: bit 0 for every glyph, one bit for
    /// each joining form, one for mirrored glyphs and one for each feature set on a range.
    /// </summary>
    internal sealed class ShapingPlan
    {
        /// <summary>
        /// Bit 0 is global, bits 1 to 7 are joining forms, bit 8 is mirroring, and bits 9 to 63 are
        /// ranged features.
        /// </summary>
        const ulong Global = 1;
        const ulong Mirror = 1UL << 8;
        /// <summary>
        /// The index matches the JoiningForm value. Index 0 is never given a bit, so JoiningMask
        /// returns 0 for it.
        /// </summary>
        static readonly string[] JoiningTags = ["", "isol", "init", "medi", "fina", "med2", "fin2", "fin3"];

        readonly List<(ulong Mask, int Start, int End)> _ranges = new();
        readonly ulong[] _joining = new ulong[JoiningTags.Length];

        public ShapingPlan(OpenTypeFont font, ShapingScript script, ShapingProfile profile, bool rightToLeft, TextShapingOptions options)
        {
            var layout = font.Layout;
            Gsub = layout.Gsub;
            Gpos = layout.Gpos;
            // Thai fallback forms are used only when the font's GSUB has no entry for the script.
            UsesThaiForms = profile == ShapingProfile.Thai && (Gsub is null || !Gsub.HasScript(ScriptCatalog.Tag(script)));

            var gsubFeatures = new List<PlanFeature>();
            var gposFeatures = new List<PlanFeature>();
            void Add(List<PlanFeature> list, string tag, ulong mask = Global) => list.Add(new PlanFeature(BigEndian.TagFromString(tag), mask, 1));

            foreach (var tag in new[] { "rvrn", "ccmp", "locl", "rlig", "calt", "rclt" }) Add(gsubFeatures, tag);
            if (rightToLeft) { Add(gsubFeatures, "rtla"); Add(gsubFeatures, "rtlm", Mirror); }
            if (options.Ligatures) { Add(gsubFeatures, "liga"); Add(gsubFeatures, "clig"); }
            if (options.Vertical) { Add(gsubFeatures, "vert"); Add(gsubFeatures, "vrt2"); }
            // Only the Arabic profile fills _joining; for any other profile JoiningMask is 0.
            if (profile == ShapingProfile.Arabic)
                for (var form = 1; form < JoiningTags.Length; form++)
                {
                    _joining[form] = 1UL << form;
                    Add(gsubFeatures, JoiningTags[form], _joining[form]);
                }
            foreach (var tag in new[] { "mark", "mkmk", "curs", "dist", "abvm", "blwm" }) Add(gposFeatures, tag);
            if (options.Kerning && !options.Vertical) Add(gposFeatures, "kern");
            if (options.Vertical) Add(gposFeatures, "vkrn");

            var next = 9;
            foreach (var feature in options.Features)
            {
                var tag = BigEndian.TagFromString(feature.Tag.PadRight(4));
                // A user feature replaces a global default with the same tag, and a value of 0
                // therefore turns that default off. Defaults with their own mask, such as rtlm,
                // are kept.
                gsubFeatures.RemoveAll(f => f.Tag == tag && f.Mask == Global);
                gposFeatures.RemoveAll(f => f.Tag == tag && f.Mask == Global);
                if (feature.Value == 0) continue;
                var mask = Global;
                // A feature covering 0 to int.MaxValue is global; each ranged one takes the next
                // free bit.
                if (feature.Start != 0 || feature.End != int.MaxValue)
                {
                    // Once bits 9 to 63 are used up, any further ranged features are dropped.
                    if (next >= 64) continue;
                    mask = 1UL << next++;
                    _ranges.Add((mask, feature.Start, feature.End));
                }
                gsubFeatures.Add(new PlanFeature(tag, mask, feature.Value));
                gposFeatures.Add(new PlanFeature(tag, mask, feature.Value));
            }

            // Language systems are searched under the run's script, then DFLT, then latn.
            var scripts = new[] { ScriptCatalog.Tag(script), BigEndian.TagFromString("DFLT"), BigEndian.TagFromString("latn") };
            // "de-CH" becomes "DE  "; a primary code shorter than 2 or longer than 4 letters gives
            // 0.
            var language = options.Language is { Length: > 0 } lang ? LanguageTag(lang) : 0u;
            GsubLookups = Lookups(Gsub, scripts, language, gsubFeatures, font);
            GposLookups = Lookups(Gpos, scripts, language, gposFeatures, font);
            var markTag = BigEndian.TagFromString("mark");
            // All three conditions are needed: mark is requested, GPOS defines it, and at least
            // one lookup was collected. Otherwise the legacy mark fallback runs.
            HasGposMark = Gpos is not null && gposFeatures.Exists(f => f.Tag == markTag) && Gpos.HasFeature(markTag) && GposLookups.Count > 0;

            // The Arabic fallback applies only when the font has no GSUB at all, and its lookups
            // use the global mask.
            if (Gsub is null && profile == ShapingProfile.Arabic && LegacyFallback.ArabicTable(font) is { } fallback)
            {
                Gsub = fallback.Table;
                GsubLookups = LegacyFallback.ArabicLookups(this, Global);
            }
        }

        static List<LookupRef> Lookups(OtlTable? table, uint[] scripts, uint language, List<PlanFeature> features, OpenTypeFont font)
        {
            if (table is null) return new List<LookupRef>();
            var langSys = table.FindLangSys(scripts, language);
            return table.CollectLookups(langSys, features, font.Coordinates,
                langSys < 0 ? features.Select(f => f.Tag).Distinct().ToArray() : default);
        }

        static uint LanguageTag(string language)
        {
            var code = language.Split('-', '_')[0].ToUpperInvariant();
            return code.Length is >= 2 and <= 4 ? BigEndian.TagFromString(code.PadRight(4)) : 0u;
        }

        public OtlTable? Gsub { get; }
        public OtlTable? Gpos { get; }
        public List<LookupRef> GsubLookups { get; }
        public List<LookupRef> GposLookups { get; }
        public ulong GlobalMask => Global;
        public ulong MirrorMask => Mirror;
        public bool HasGposMark { get; }
        public bool UsesThaiForms { get; }

        /// <summary>The mask bit of a joining form's feature, 0 when the plan has none.</summary>
        public ulong JoiningMask(JoiningForm form) => _joining[(int)form];

        /// <summary>The bits of the range-limited features that cover <paramref name="cluster"/>.</summary>
        public ulong RangeMask(int cluster)
        {
            ulong mask = 0;
            foreach (var (bit, start, end) in _ranges)
                if (cluster >= start && cluster < end) mask |= bit;
            return mask;
        }
    }
}
