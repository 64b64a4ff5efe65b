/*
 * Keeps a document's registered font families, an optional resolver and a fallback list, and works
 * out which face draws each character of styled text. Primary picks the face for a family chain.
 * Assign walks text by code point and groups marks, joiners and flag pairs with their base
 * character, and Choose, Find and Face search the chain, the fallback list and then every
 * registered font for a face with the glyph. Answers are cached under one lock, and adding a font,
 * resolver, shaper or colour options clears the caches that depend on it. Thread-static sets
 * gather missing glyphs, synthetic faces, unknown families, standard-face fallbacks and unshaped
 * scripts, which the static Diagnostic methods turn into layout diagnostics.
 */
using System.Globalization;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The fonts a document's text may use, beyond the standard faces: registered
/// families (<em>"Noto Sans", sans-serif</em>), fonts given by a resolver, and a
/// fallback chain tried for every character the primary font cannot show. A
/// character found nowhere stays '?' and is reported.
/// </summary>
internal sealed class LayoutFonts : IFontSet
{
    /// <summary>
    /// Shared instance with no registered families; HasFonts stays false for it as long as nothing
    /// is added.
    /// </summary>
    public static LayoutFonts Empty { get; } = new();

    /// <summary>True when any font is registered to the document.</summary>
    public bool HasFonts => _families.Count > 0 || _resolver != null;

    internal const double SyntheticSlant = 0.2126;
    internal const double SyntheticBoldStroke = 1.0 / 30;

    // Collected per thread, so documents laid out on several threads at once
    // keep their own records.
    [ThreadStatic]
    private static SortedSet<int>? _missing;

    // The synthetic faces used, "family|bold" or "family|italic", so a family
    // without such a face is reported once.
    [ThreadStatic]
    private static SortedSet<string>? _synthesized;

    // Font families asked for by name that no registered font answers to and
    // that are not one of the standard families.
    [ThreadStatic]
    private static SortedSet<string>? _unknown;

    /// <summary>
    /// Kept as a set in no order; StandardDiagnostic groups and sorts the code points itself.
    /// </summary>
    [ThreadStatic]
    private static HashSet<StandardFallback>? _standard;

    // Text the managed shaper has no rules for, "font|script".
    [ThreadStatic]
    private static SortedSet<string>? _unshaped;

    /// <summary>
    /// Asked with (family, bold, italic) only when no registered family has that name; a null
    /// answer means the family is unknown.
    /// </summary>
    private Func<string, bool, bool, OpenTypeFont?>? _resolver;
    /// <summary>
    /// Passed to each EmbeddedFace when FaceOf creates it, so changing it must drop the faces
    /// already built.
    /// </summary>
    private ITextShaper? _shaper;
    private PdfColorFontOptions? _colorOptions;

    /// <summary>
    /// A caller installs a fresh set before layout and reads it afterwards; while a set is null,
    /// notes of that kind are dropped.
    /// </summary>
    internal static SortedSet<int>? Missing
    {
        get => _missing;
        set => _missing = value;
    }

    internal static SortedSet<string>? Synthesized
    {
        get => _synthesized;
        set => _synthesized = value;
    }

    internal static SortedSet<string>? Unknown
    {
        get => _unknown;
        set => _unknown = value;
    }

    /// <summary>
    /// The characters a standard face drew in place of the font the text asked for.
    /// </summary>
    internal static HashSet<StandardFallback>? Standard
    {
        get => _standard;
        set => _standard = value;
    }

    internal static SortedSet<string>? Unshaped
    {
        get => _unshaped;
        set => _unshaped = value;
    }

    internal static void NoteUnshaped(string? unshaped)
    {
        // A null argument or an uninstalled set both make this do nothing.
        if (unshaped != null && _unshaped is { } set) set.Add(unshaped);
    }

    internal static LayoutDiagnostic? UnshapedDiagnostic(SortedSet<string>? unshaped)
    {
        if (unshaped is not { Count: > 0 }) return null;

        // Each entry is "font|script". For example, {"A|X", "B|X"} gives one group reading "X text
        // in 'A', 'B'".
        var scripts = unshaped.Select(s => s.Split('|'))
            .GroupBy(p => p[1], StringComparer.Ordinal)
            .Select(g => g.Key + " text in " + string.Join(", ", g.Select(p => "'" + p[0] + "'")));

        return new LayoutDiagnostic(LayoutDiagnosticKind.ScriptNeedsShaper, ElementRef.Anonymous("Text"),
            "The managed shaper has no rules for " + string.Join("; ", scripts) +
            ", so that text was shaped glyph by glyph: conjuncts, vowel signs and reordering may be wrong. Set a shaper plugin for the document's fonts, such as HarfBuzzShaper.Instance from the Garrarix.Pdf.Shaping.HarfBuzz package: d.Fonts(f => f.Shaper(HarfBuzzShaper.Instance)), TemplateOptions.Shaper or GarrarixPdfBuilder.UseTextShaper.");
    }

    internal static LayoutDiagnostic? StandardDiagnostic(IReadOnlyList<StandardFallback> fallback)
    {
        if (fallback.Count == 0) return null;

        // One sentence per (font, standard face) pair. Only the first 8 distinct code points are
        // listed in ascending order, so 11 of them give 8 shown plus " and 3 more".
        var fonts = fallback.GroupBy(f => (f.Font, f.Face)).Select(g =>
        {
            var codes = g.Select(f => f.CodePoint).Distinct().Order().ToList();
            string shown = string.Join(", ", codes.Take(8).Select(Describe));
            string more = codes.Count > 8 ? $" and {codes.Count - 8} more" : string.Empty;
            return $"'{g.Key.Font}' has no {shown}{more}, so they use the standard face {g.Key.Face}";
        });

        return new LayoutDiagnostic(LayoutDiagnosticKind.StandardFontFallback, ElementRef.Anonymous("Text"),
            "The font " + string.Join("; ", fonts) +
            ". The standard faces are not embedded, and PDF/A and PDF/UA need every font embedded (ISO 19005-1, 6.3.4; ISO 19005-2 and 19005-3, 6.2.11.4.1; ISO 19005-4, 6.2.10.4.1; ISO 14289-1, 7.21.4.1; ISO 14289-2, 8.4.5.5.1). Add a font that has these characters to the font list or as a fallback (d.Fonts(f => f.Fallback(…)) or TemplateOptions.Fonts), or give the conversion a FontResolver (DocumentConformanceOptions.FontResolver or TemplateOptions.PdfAConversion).");
    }

    /// <summary>
    /// Invariant culture keeps the hex digits independent of the thread's culture. X4 pads to four
    /// digits, and code points above FFFF print with more.
    /// </summary>
    internal static string Describe(int codePoint) =>
        string.Create(CultureInfo.InvariantCulture, $"U+{codePoint:X4} {char.ConvertFromUtf32(codePoint)}");

    internal static void NoteUnknown(string[] families)
    {
        // With no set installed the names are dropped, so a cached answer from Primary still
        // reports nothing.
        if (_unknown is not { } unknown) return;
        foreach (var family in families) unknown.Add(family);
    }

    internal static LayoutDiagnostic? UnknownDiagnostic(SortedSet<string>? unknown)
    {
        if (unknown is not { Count: > 0 }) return null;

        // The set is sorted, so the name used in the example call is the first in ordinal order.
        string names = string.Join(", ", unknown.Select(f => $"'{f}'"));
        return new LayoutDiagnostic(LayoutDiagnosticKind.UnknownFont, ElementRef.Anonymous("Text"),
            $"No font of the document or its resolver matches {names} in the weight and style the text uses; that text uses the next font of its list. Check the spelling, or add the font with d.Fonts(f => f.Add(\"{unknown.First()}\", \"font.ttf\")) or TemplateOptions.Fonts.");
    }

    /// <summary>
    /// Whether the text must be drawn with a synthetic bold or italic face because
    /// the face found for it has none of its own.
    /// </summary>
    internal static (bool Bold, bool Italic) Synthetic(TextStyle style, EmbeddedFace? face)
    {
        // Colour faces and plain styles are never synthesized. A face that already has the asked
        // weight or slant needs none.
        if (face == null || face.IsColor || !style.Bold && !style.Italic) return (false, false);

        bool bold = style.Bold && !face.Font.IsBold;
        bool italic = style.Italic && !face.Font.IsItalic;
        // Each family is recorded at most once per kind, because the set drops repeats.
        if ((bold || italic) && _synthesized is { } synthesized)
        {
            if (bold) synthesized.Add(face.Font.FamilyName + "|bold");
            if (italic) synthesized.Add(face.Font.FamilyName + "|italic");
        }
        return (bold, italic);
    }

    internal static LayoutDiagnostic? SyntheticDiagnostic(SortedSet<string>? synthesized)
    {
        if (synthesized is not { Count: > 0 }) return null;

        // Groups "family|bold" and "family|italic" by family, so a family missing both reads "'F'
        // has no bold or italic face".
        var fonts = synthesized.Select(s => s.Split('|'))
            .GroupBy(p => p[0], StringComparer.Ordinal)
            .Select(g => $"'{g.Key}' has no {string.Join(" or ", g.Select(p => p[1]))} face");

        return new LayoutDiagnostic(LayoutDiagnosticKind.SyntheticFace, ElementRef.Anonymous("Text"),
            $"The font {string.Join("; ", fonts)}, so that text is drawn with a synthetic face: bold as filled and stroked outlines, italic slanted. A real face looks better; register it for the family, such as d.Fonts(f => f.Add(\"{synthesized.First().Split('|')[0]}\", \"bold.ttf\")).");
    }

    public IFontSet Add(string family, OpenTypeFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        // The unquoted name becomes the key, and the lookup compares keys case-insensitively.
        string name = CheckName(family, nameof(family));
        if (FontFamilies.TryParseStandard(name, out _))
            throw new ArgumentException(
                $"'{name}' is a standard face; give the added family a name of its own, such as '{font.FamilyName}'.",
                nameof(family));

        // Several fonts may share one family name, and Face picks among them by style. A new font
        // can change that pick, so the family and chain answers are dropped.
        lock (_gate)
        {
            if (!_families.TryGetValue(name, out var fonts))
                _families[name] = fonts = [];
            fonts.Add(font);
            _resolved.Clear();
            _primary.Clear();
        }
        return this;
    }

    public IFontSet Add(string family, string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // Checked here so that a bad name fails before the file is read. Add checks it again.
        CheckName(family, nameof(family));
        return Add(family, OpenTypeFont.Load(path, 0));
    }

    public IFontSet Add(string family, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        CheckName(family, nameof(family));
        return Add(family, OpenTypeFont.Load(data, 0));
    }

    /// <summary>
    /// Replaces the whole fallback list instead of appending to it. Names are stored unquoted, and
    /// the list is consulted by Order after a style's own chain.
    /// </summary>
    public IFontSet Fallback(params string[] families)
    {
        ArgumentNullException.ThrowIfNull(families);
        var names = families.Select(f => CheckName(f, nameof(families))).ToList();
        lock (_gate)
        {
            _fallback.Clear();
            _fallback.AddRange(names);
        }
        return this;
    }

    public IFontSet Resolver(Func<string, bool, bool, OpenTypeFont?> resolver)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        lock (_gate)
        {
            // Cached answers, including cached nulls, may have come from the old resolver or from
            // its absence, so they are cleared.
            _resolver = resolver;
            _resolved.Clear();
            _primary.Clear();
        }
        return this;
    }

    public IFontSet Shaper(ITextShaper shaper)
    {
        ArgumentNullException.ThrowIfNull(shaper);
        lock (_gate)
        {
            // Faces carry the shaper they were built with, so faces, family answers, chain answers
            // and pinned styles built on them all go.
            _shaper = shaper;
            _faces.Clear();
            _resolved.Clear();
            _primary.Clear();
            _pinned.Clear();
        }
        return this;
    }

    public IFontSet ColorFonts(PdfColorFontOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        lock (_gate)
        {
            // The shaping settings in the options are cleared; a face gets its shaper only through
            // the _shaper argument in FaceOf.
            _colorOptions = options with { Shaper = null, Shaping = null };
            _faces.Clear();
            _resolved.Clear();
            _primary.Clear();
            _pinned.Clear();
        }
        return this;
    }

    /// <param name="unknown">
    /// The families the text asked for that no font answers to, in order, or
    /// <c>null</c> when every one resolved.
    /// </param>
    /// <returns>
    /// The face drawing this text, which is <see langword="null"/> when the text is
    /// drawn with one of the built-in standard faces.
    /// </returns>
    public EmbeddedFace? Primary(string chain, bool bold, bool italic, out string[]? unknown)
    {
        // The chain and the style decide the face, so the answer is remembered.
        var memo = (chain, bold, italic);
        // The cached answer holds both the face and the unknown names. Those names are noted again
        // so the current thread's set gets them on every layout.
        lock (_gate)
        {
            if (_primary.TryGetValue(memo, out var answer))
            {
                unknown = answer.Unknown;
                if (unknown != null) NoteUnknown(unknown);
                return answer.Face;
            }
        }

        List<string>? skipped = null;
        // Entries are tried in order. The first standard entry or resolvable family wins, and the
        // unresolved names before it are collected.
        var entries = chain.Split(',');
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];

            // Standard faces are resolved by FontFamilies, never by name.
            if (FontFamilies.TryParseStandard(entry, out _))
                return Finish(null, i, out unknown);

            var ref_font = Face(entry, bold, italic);
            if (ref_font != null)
                return Finish(ref_font, i, out unknown);

            SkipName(entry);
        }

        // Reached only when no entry is standard or resolves. The throw is not cached, so the next
        // call searches again.
        throw new InvalidOperationException(
            $"The font '{chain.Replace(",", ", ")}' is not registered. " +
            (Families() is { Count: > 0 } families
                ? $"The registered families are {string.Join(", ", families.Select(f => $"'{f}'"))}; " +
                  "the standard faces are Helvetica, Times and Courier."
                : $"Add it with d.Fonts(f => f.Add(\"{chain.Split(',')[0]}\", \"font.ttf\")), " +
                  "or use one of the standard faces Helvetica, Times or Courier (also as " +
                  "sans-serif, serif or monospace)."));

        void SkipName(string name)
        {
            // Blank entries, such as one left by a trailing comma, are never reported.
            var essential = FontFamilies.Unquote(name.Trim());
            if (essential.Length > 0) (skipped ??= []).Add(essential);
        }

        // Notes the later families that do not resolve either, remembers the
        // answer and returns it. A throw is not remembered.
        EmbeddedFace? Finish(EmbeddedFace? face, int first, out string[]? names)
        {
            // Later entries are resolved too, only so their unknown names can be reported.
            // Standard entries are skipped because they always resolve.
            for (int j = first + 1; j < entries.Length; j++)
                if (!FontFamilies.TryParseStandard(entries[j], out _) &&
                    Face(entries[j], bold, italic) == null)
                    SkipName(entries[j]);

            names = skipped?.ToArray();
            lock (_gate) _primary[memo] = (face, names);
            if (names != null) NoteUnknown(names);
            return face;
        }
    }

    /// <summary>
    /// Gives each character of <paramref name="text"/> the style it is drawn with,
    /// keeping marks, joiners, variation selectors and flag pairs with the
    /// character they belong to.
    /// </summary>
    public void Assign(string text, TextStyle style, TextStyle[] styleOf, int offset)
    {
        // afterJoiner and afterRegional carry the state of the previous code point, so the next
        // one can be joined to it.
        bool afterJoiner = false;
        bool afterRegional = false;
        TextStyle current = style;
        int index = 0;
        while (index < text.Length)
        {
            int start = index;
            int cp = CodePointAt(text, index);
            // A surrogate pair takes two UTF-16 units. A lone surrogate advances by one.
            index += cp > 0xFFFF ? 2 : 1;

            bool regional = cp is >= 127462 and <= 127487;
            // The first character is never joined. A second regional code point joins the first
            // one. afterRegional is set only by an unjoined regional, so four in a row pair as
            // (1,2) and (3,4).
            bool joined = start > 0 && (afterJoiner || IsExtender(text, start, cp) || afterRegional && regional);
            afterRegional = !joined && regional;
            afterJoiner = cp == 8205;

            if (!joined)
            {
                int next = index < text.Length ? text[index] : -1;
                // A space keeps the run's current style when that style's face, or standard font,
                // can draw it, so a fallback run stays whole across spaces. Otherwise it returns
                // to the base style.
                if (cp is 32 or 160)
                {
                    current = current.Embedded?.Has(cp) ?? current.Font.CanEncode((char)cp) ? current : style;
                }
                else
                {
                    // Control characters and the joiner go back to the base style. Everything else
                    // is searched colour-first when the next UTF-16 unit is 65039, or is not 65038
                    // and the character is in the IsEmoji table.
                    current = cp < 32 || cp == 8205
                        ? style
                        : Choose(style, cp, next == 65039 || next != 65038 && IsEmoji(cp));
                    NoteStandard(style, current, cp);
                }
            }

            // Every unit of the cluster, including both halves of a pair and any joined marks,
            // gets the style chosen at the cluster's base.
            for (int i = start; i < index; i++)
                styleOf[offset + i] = current;
        }
    }

    /// <summary>
    /// Records the characters of <paramref name="text"/> that a standard font
    /// cannot encode.
    /// </summary>
    public static void NoteUnencodable(string text, PdfStandardFont font)
    {
        if (Missing is not { } missing) return;

        bool winAnsi = font.UsesWinAnsiEncoding;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // Printable ASCII is encodable under WinAnsi and is skipped. Controls and the
            // separator and replacement characters listed here are never reported.
            bool skip = winAnsi && ch >= ' ' && ch <= '~' || ch < ' ' ||
                        ch is '\u0085' or '\u2028' or '\u2029' or '\uFFFC';
            if (skip) continue;

            if (char.IsSurrogate(ch))
            {
                // A pair becomes its code point and is reported unless invisible, without asking
                // the font. A lone surrogate is reported as 0xFFFD, because ConvertFromUtf32 in
                // Diagnostic throws on surrogate values.
                int cp = char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                    ? char.ConvertToUtf32(ch, text[++i])
                    : 0xFFFD;
                if (!UnicodeProperties.IsInvisible(cp)) missing.Add(cp);
            }
            else if (!UnicodeProperties.IsInvisible(ch) && !font.CanEncode(ch))
            {
                missing.Add(ch);
            }
        }
    }

    private static void NoteStandard(TextStyle style, TextStyle chosen, int codePoint)
    {
        // Recorded only when the text named a chain, the chosen style draws with a standard font
        // that encodes this visible BMP character, and so no embedded face is involved.
        if (_standard is not { } standard || style.Chain is not { } chain || chosen.Embedded != null ||
            codePoint <= 32 || codePoint > 0xFFFF || UnicodeProperties.IsInvisible(codePoint) ||
            !chosen.Font.CanEncode((char)codePoint))
            return;

        // The first family of the chain is the font the text asked for, and it is reported by
        // name.
        string font = FontFamilies.Unquote(chain.Split(',')[0].Trim());
        standard.Add(new StandardFallback(codePoint, font, chosen.Family.ToString()));
    }

    private static int CodePointAt(string text, int i)
    {
        // A lone or final high surrogate is returned as its own code unit.
        if (!char.IsHighSurrogate(text[i]) || i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
            return text[i];
        return char.ConvertToUtf32(text[i], text[i + 1]);
    }

    private TextStyle Choose(TextStyle style, int codePoint, bool emoji)
    {
        // A style with an Object set is returned as it is, without any search.
        if (style.Object is not null) return style;

        EmbeddedFace? embedded = style.Embedded;
        // Without an embedded face, only BMP characters the standard font encodes count as
        // present.
        bool has = embedded?.Has(codePoint) ?? codePoint <= 0xFFFF && style.Font.CanEncode((char)codePoint);
        // A text font that has an emoji is still passed over for a colour face. If none is found,
        // the style is kept, because it has the glyph.
        if (has && (!emoji || embedded?.IsColor == true)) return style;

        object? found = null;
        foreach (bool colourOnly in emoji ? ColourFirst : TextOnly)
        {
            found = Find(style, codePoint, colourOnly);
            if (found != null) break;
        }

        if (found == null)
        {
            // Reported only when even the style's own font lacks the glyph; the text then shows
            // '?'.
            if (!has) Missing?.Add(codePoint is >= 0xD800 and <= 0xDFFF ? 0xFFFD : codePoint);
            return style;
        }

        // Finding the face the style already uses means no new style is needed.
        bool same = found is EmbeddedFace face
            ? ReferenceEquals(face, embedded)
            : found is FontFamily family && embedded == null && family == style.Family;
        if (same) return style;

        // One pinned style per (style, face), shared by every span that needs it.
        lock (_gate)
        {
            if (!_pinned.TryGetValue((style, found), out var pinned))
            {
                // A standard family replaces the chain and any pinned face, so the style draws
                // with that standard face directly.
                pinned = found is EmbeddedFace pin
                    ? style with { Pinned = pin }
                    : style with { Pinned = null, Chain = null, Family = (FontFamily)found };
                _pinned[(style, found)] = pinned;
            }
            return pinned;
        }
    }

    // The first font of the style's chain, then of the fallback list, then of
    // all registered fonts, that has the character.
    private object? Find(TextStyle style, int codePoint, bool colourOnly)
    {
        // A standard name is accepted only for text passes, for BMP characters, and when its face
        // in the style's weight and slant can encode the character.
        foreach (string name in Order(style))
        {
            if (FontFamilies.TryParseStandard(name, out var standard))
            {
                if (colourOnly || codePoint > 0xFFFF ||
                    !FontFamilies.Face(standard, style.Bold, style.Italic).CanEncode((char)codePoint))
                    continue;
                return standard;
            }

            EmbeddedFace? face = Face(name, style.Bold, style.Italic);
            if (face != null && (!colourOnly || face.IsColor) && face.Has(codePoint))
                return face;
        }

        List<OpenTypeFont> registered;
        // Copied under the lock, so the search runs unlocked. Fonts are taken from every family in
        // dictionary order, and their weight and slant are ignored.
        lock (_gate) registered = _families.Values.SelectMany(f => f).ToList();

        foreach (var font in registered)
        {
            if ((!colourOnly || font.ColorFormats != 0) && font.HasGlyph(codePoint))
                return FaceOf(font);
        }
        return null;
    }

    private IEnumerable<string> Order(TextStyle style)
    {
        if (style.Chain is { } chain)
        {
            foreach (string name in chain.Split(','))
                yield return name;
        }

        string[] fallback;
        // Copied under the lock, so a concurrent Fallback call cannot change the list while it is
        // being enumerated.
        lock (_gate) fallback = _fallback.ToArray();
        foreach (string name in fallback)
            yield return name;
    }

    internal bool Knows(string family, bool bold, bool italic) => Face(family, bold, italic) != null;

    internal OpenTypeFont? FontOf(string family, bool bold, bool italic = false) =>
        Face(family, bold, italic)?.Font;

    // The registered face closest to the style (a wrong weight counts more than
    // a wrong slant), else the resolver's answer.
    private EmbeddedFace? Face(string family, bool bold, bool italic)
    {
        lock (_gate)
        {
            // Null answers are cached too, so the resolver is asked once per key until a setter
            // clears the cache.
            if (_resolved.TryGetValue((family, bold, italic), out var known)) return known;
        }

        List<OpenTypeFont>? fonts;
        Func<string, bool, bool, OpenTypeFont?>? resolver;
        lock (_gate)
        {
            fonts = _families.TryGetValue(family, out var list) ? list.ToList() : null;
            resolver = _resolver;
        }

        // Weight mismatch scores 2 and slant mismatch 1. For bold italic, among Regular (3), Bold
        // (1) and Italic (2), Bold wins. OrderBy is stable, so ties go to the font added first.
        OpenTypeFont? font = fonts != null
            ? fonts.OrderBy(f => (f.IsBold == bold ? 0 : 2) + (f.IsItalic == italic ? 0 : 1)).First()
            : resolver?.Invoke(family, bold, italic);
        EmbeddedFace? face = font == null ? null : FaceOf(font);

        lock (_gate) _resolved[(family, bold, italic)] = face;
        return face;
    }

    /// <summary>
    /// One face per font object, compared by reference, so a font registered under two names shares
    /// one face and one set of glyph records.
    /// </summary>
    private EmbeddedFace FaceOf(OpenTypeFont font)
    {
        lock (_gate)
        {
            if (!_faces.TryGetValue(font, out var face))
                _faces[font] = face = new EmbeddedFace(font, _shaper, _colorOptions);
            return face;
        }
    }

    private List<string> Families()
    {
        lock (_gate) return _families.Keys.Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Guards every field below. Each cache is read and written under it, while resolver calls and
    /// searches run outside it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, List<OpenTypeFont>> _families =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _fallback = [];
    private readonly Dictionary<OpenTypeFont, EmbeddedFace> _faces =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<(string Family, bool Bold, bool Italic), EmbeddedFace?> _resolved = [];
    private readonly Dictionary<(TextStyle, object), TextStyle> _pinned = [];
    /// <summary>
    /// Keyed by the chain text exactly as given, so two spellings of the same chain are cached
    /// separately.
    /// </summary>
    private readonly Dictionary<(string Chain, bool Bold, bool Italic), (EmbeddedFace? Face, string[]? Unknown)> _primary = [];

    /// <summary>
    /// The colourOnly passes Choose runs through Find: colour faces first, then any face, for
    /// emoji; one pass for other text.
    /// </summary>
    private static readonly bool[] ColourFirst = [true, false];
    private static readonly bool[] TextOnly = [false];

    internal static LayoutDiagnostic? Diagnostic(SortedSet<int>? missing)
    {
        if (missing is not { Count: > 0 }) return null;

        // Missing is sorted, so the first 8 code points are the lowest; the rest are only counted.
        string found = string.Join(", ", missing.Take(8).Select(cp =>
            FormattableString.Invariant($"U+{cp:X4} {char.ConvertFromUtf32(cp)}")));
        string more = missing.Count > 8 ? $" and {missing.Count - 8} more" : string.Empty;
        // The colour-font hint is added when any missing code point is in the IsEmoji table.
        string emoji = missing.Any(IsEmoji) ? " For emoji, add a colour font such as Noto Color Emoji." : string.Empty;

        return new LayoutDiagnostic(LayoutDiagnosticKind.MissingGlyphs, ElementRef.Anonymous("Text"),
            $"No font of the document has {found}{more}; they show as '?'. Add a font that has them with d.Fonts(f => f.Add(…).Fallback(…)).{emoji}");
    }

    private static bool IsExtender(string text, int index, int cp)
    {
        // A fixed list of code points and ranges counts as extenders. Otherwise any Unicode mark
        // category does, read at index, so surrogate pairs are handled.
        if (cp is >= 65024 and <= 65039 or >= 127995 and <= 127999 or >= 917536 and <= 917631 or 8205 or 8419)
            return true;

        return CharUnicodeInfo.GetUnicodeCategory(text, index) is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// A fixed table of code points and ranges. It chooses the colour-first search in Assign and
    /// adds the colour-font hint in Diagnostic.
    /// </summary>
    internal static bool IsEmoji(int cp) => cp is 8986 or 8987 or >= 9193 and <= 9196 or 9200 or 9203
        or 9725 or 9726 or 9748 or 9749 or >= 9800 and <= 9811 or 9855 or 9875 or 9889 or 9898 or 9899
        or 9917 or 9918 or 9924 or 9925 or 9934 or 9940 or 9962 or 9970 or 9971 or 9973 or 9978 or 9981
        or 9989 or 9994 or 9995 or 10024 or 10060 or 10062 or >= 10067 and <= 10069 or 10071
        or >= 10133 and <= 10135 or 10160 or 10175 or 11035 or 11036 or 11088 or 11093 or 126980
        or 127183 or 127374 or >= 127377 and <= 127386 or >= 127462 and <= 127487
        or >= 127489 and <= 127569 or >= 127744 and <= 128591 or >= 128640 and <= 128767
        or >= 128992 and <= 129023 or >= 129280 and <= 129791;

    private static string CheckName(string family, string parameter)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(family, parameter);
        string essential = FontFamilies.Unquote(family);
        // A comma would split the name into chain entries in Primary and Order, so such names, and
        // names that are empty once unquoted, are refused.
        if (essential.Length == 0 || essential.Contains(','))
            throw new ArgumentException($"'{family}' is not a family name; give one name without commas.", parameter);
        return essential;
    }
}
