using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Turns paragraph styling into positioned lines: styled runs, hard lines, breakable fragments,
/// line breaks and composed lines.
/// </summary>
internal static class Typesetter
{
    /// <summary>
    /// Set while words must be kept whole rather than split at character boundaries.
    /// Thread-static, so each thread keeps its own setting.
    /// </summary>
    [ThreadStatic] private static bool _keepWords;

    /// <summary>Cost added for a break at a hyphen.</summary>
    private const double HyphenPenalty = 50;

    /// <summary>Lower-case letters are shown as capitals scaled by this factor.</summary>
    internal const double SmallCapScale = 0.78;

    /// <summary>A span's style applied over its base style; a fill with no explicit highlight
    /// also becomes the highlight.</summary>
    public static TextStyle Highlighted(TextStyle style, StyleProps props)
    {
        TextStyle result = style.Apply(props);
        if (props is { Fill: { } fill, Highlight: null })
            result = result with { Highlight = fill };
        return result;
    }

    public static List<StyledRun> Runs(IReadOnlyList<TextSpan> spans, TextStyle paragraph,
        TextContext context, PageContext page, string path)
    {
        var runs = new List<StyledRun>(spans.Count);
        for (int i = 0; i < spans.Count; i++)
        {
            TextSpan span = spans[i];
            FieldSpec? field = span.Field;
            string text = field is null ? span.Text : FieldText(field, page);
            // A span with no classes and no overrides shares the paragraph's style object.
            // SameFont and Measure compare styles by reference, so sharing keeps such runs
            // together.
            TextStyle style = span.Classes is null && ReferenceEquals(span.Overrides, StyleProps.None) ? paragraph
                : Highlighted(paragraph, context.Styles.Classes(span.Classes, path).Then(span.Overrides));
            // A language override is kept only when the span names a language that differs from
            // the paragraph's.
            string? over = style.Lang is { Length: > 0 } lang && !SameLanguage(lang, paragraph.Lang)
                ? LanguageTag(lang) : null;
            if (span.Object is { } placed)
            {
                // A baseline object is used as placed; any other alignment is resolved against the
                // span's font metrics.
                InlineObject o = placed.Align == InlineAlign.Baseline ? placed
                    : placed.Aligned(style.Size, Ascent(style), Descent(style), XHeight(style));
                style = style with
                {
                    Object = o, Inline = new InlineTag(span, i, span.Hyperlink, over)
                        { Shown = o.Alt ?? "", Figure = span.Hyperlink is null ? o.Alt : null, Decoration = span.Hyperlink is null && o.Alt is null },
                };
                // An inline object becomes one object replacement character carrying the object in
                // its style.
                runs.Add(new StyledRun("\uFFFC", style, null));
                continue;
            }
            // A marker never carries a hyperlink or language tag inline.
            if ((span.Hyperlink is not null || over is not null) && field?.IsMarker != true)
                style = style with { Inline = new InlineTag(span, i, span.Hyperlink, over) { Shown = text } };
            // A footnote or endnote reference is carried as an inline, so its position is recorded.
            else if (field?.Kind is FieldKind.Footnote or FieldKind.Endnote && span.Hyperlink is null && text.Length > 0)
                style = style with { Inline = new InlineTag(span, i, null, over) { Shown = text, Callout = field } };
            // A note label is carried as an inline too, so its position is recorded.
            else if (span.IsNoteLabel && span.Hyperlink is null)
                style = style with { Inline = new InlineTag(span, i, null, over) { Shown = text, IsLabel = true } };

            // Small capitals are built here only when the embedded face has none of its own. A
            // marker run is added even with no text, so its position is recorded.
            if (style.SmallCaps && text.Length > 0 && field?.IsMarker != true && style.Embedded?.HasSmallCaps != true)
                AddSmallCaps(runs, text, style);
            else if (text.Length > 0 || field?.IsMarker == true)
                runs.Add(new StyledRun(text, style, field?.IsMarker == true ? field : null));
        }
        return runs;
    }

    /// <summary>Comparable BCP 47 language tags, independent of their ASCII case.</summary>
    internal static bool SameLanguage(string? a, string? b)
        => string.Equals(a?.Replace('_', '-'), b?.Replace('_', '-'), StringComparison.OrdinalIgnoreCase);

    /// <summary>A language tag trimmed and written with hyphen separators.</summary>
    internal static string LanguageTag(string lang) => lang.Trim().Replace('_', '-');

    /// <summary>Lower-case stretches become smaller capital runs; capitals and caseless characters
    /// keep the original style.</summary>
    private static void AddSmallCaps(List<StyledRun> runs, string text, TextStyle style)
    {
        // The smaller size is paired with a line height divided by the same factor, so size times
        // line height is unchanged: 10 pt at 1.2 becomes 7.8 pt at about 1.538, still 12.
        TextStyle small = style with
        {
            Size = style.Size * SmallCapScale,
            LineHeight = style.LineHeight / SmallCapScale,
        };
        int start = 0;
        for (int i = 1; i <= text.Length; i++)
        {
            // Scans for stretches where every character is lower-case or none is. Reaching the
            // text's length flushes the last stretch.
            if (i < text.Length && char.IsLower(text[i]) == char.IsLower(text[start])) continue;
            string part = text[start..i];
            // Upper-casing keeps ß as it is, so it is spelled out as SS; the run can then be
            // longer than its source text.
            runs.Add(char.IsLower(text[start])
                ? new StyledRun(part.ToUpperInvariant().Replace("ß", "SS", StringComparison.Ordinal), small, null)
                : new StyledRun(part, style, null));
            start = i;
        }
    }

    /// <summary>The text a field shows on the current page.</summary>
    private static string FieldText(FieldSpec field, PageContext page) => field.Kind switch
    {
        // Markers contribute no text.
        FieldKind.Mark      or FieldKind.Tally          or FieldKind.SideNote or FieldKind.InlineMark              => "",
        FieldKind.Endnote   => page.Fields?.Structure.EndnoteNumber(field) is > 0 and var n
                                    ? n.ToString(CultureInfo.InvariantCulture) : "*",
        FieldKind.IndexTerm => field.ShowTerm ? field.Text ?? "" : "",
        FieldKind.Footnote  => page.Fields?.FootnoteLabel(field) ?? "*",
        FieldKind.TableSum  or FieldKind.TableCount =>
            TableRunning.Show(field, page.Fields?.Culture ?? CultureInfo.CurrentCulture),
        _ => page.Fields is { } fields ? fields.Show(field, page.FieldPage) : field.Kind switch
        {
            FieldKind.PageNumber or FieldKind.PhysicalPageNumber or FieldKind.PageLabel => page.Info.Number.ToString(CultureInfo.InvariantCulture),
            FieldKind.PageCount => page.Info.Count.ToString(CultureInfo.InvariantCulture),
            _ => field.Reserve ?? "",
        },
    };

    /// <summary>
    /// Splits styled runs into hard lines at line and paragraph separators and measures each
    /// line's breakable fragments.
    /// </summary>
    public static List<HardLine> Prepare(IReadOnlyList<StyledRun> runs, TextStyle paragraph, TextContext context) =>
        Prepare(runs, paragraph, context, null);

    /// <param name="markers">Where each marker stood in the flattened text: the offset the next
    /// character will have, with the marker it precedes.</param>
    public static List<HardLine> Prepare(IReadOnlyList<StyledRun> runs, TextStyle paragraph, TextContext context,
        List<(int Index, FieldSpec Mark)>? markers)
    {
        // styleOf runs parallel to the returned text, one style per character.
        string text = Collect(runs, markers, out TextStyle[] styleOf);

        // Bidirectional levels are resolved into one buffer shared by all hard lines.
        byte[]? levels = null;
        var result = new List<HardLine>();
        for (int start = 0, i = 0; i <= text.Length; i++)
        {
            // The end of the text also closes a hard line, so even empty text gives one.
            if (i == text.Length || IsHardBreak(text[i]))
            {
                // The break character belongs to no hard line; the next one starts after it.
                result.Add(Analyse(text, styleOf, ref levels, start, i, paragraph, context));
                start = i + 1;
            }
        }
        return result;
    }

    /// <summary>Flattens runs into one string and a parallel array holding each character's style,
    /// with font fallback applied per character.</summary>
    internal static string Collect(IReadOnlyList<StyledRun> runs,
        List<(int Index, FieldSpec Mark)>? markers, out TextStyle[] styleOf)
    {
        var text = new StringBuilder();
        var styles = new List<TextStyle>();
        TextStyle[]? levelsBuf = null;
        for (int i = 0; i < runs.Count; i++)
        {
            StyledRun run = runs[i];
            // The marker's offset is taken before the run's text is appended, so it is the index
            // the run's first character will have. An empty marker run shares that offset with the
            // next character.
            if (run.Marker is { } marker) markers?.Add((text.Length, marker));
            LayoutFonts? fonts = run.Style.Fonts is { HasFonts: true } f ? f : null;
            if (fonts is not null)
            {
                // The per-character style buffer is reused across runs and only ever grown.
                // Entries past the current run's length are stale and never read.
                levelsBuf = levelsBuf is null || levelsBuf.Length < run.Text.Length
                    ? new TextStyle[run.Text.Length] : levelsBuf;
                fonts.Assign(run.Text, run.Style, levelsBuf, 0);
            }
            else LayoutFonts.NoteUnencodable(run.Text, run.Style.Font);
            for (int k = 0; k < run.Text.Length; k++)
            {
                // A carriage return followed by a newline becomes one break, and a tab becomes a space.
                char ch = run.Text[k];
                // The newline of a CR LF pair is neither appended nor given a style entry. The CR
                // already stored becomes the break, so text and styles keep the same length.
                if (ch == '\n' && text.Length > 0 && text[^1] == '\r') text[^1] = '\n';
                else
                {
                    text.Append(ch == '\t' ? ' ' : ch);
                    styles.Add(fonts is null ? run.Style : levelsBuf![k]);
                }
            }
        }
        styleOf = styles.ToArray();
        // A CR left after merging stands alone and becomes a newline. Replacing only at the end
        // keeps CR LF from turning into two breaks.
        return text.Replace('\r', '\n').ToString();
    }

    /// <summary>Characters that end a hard line.</summary>
    internal static bool IsHardBreak(char c)
        => c is '\n' or '\v' or '\f' or '\u0085' or '\u2028' or '\u2029';

    private static HardLine Analyse(string text, TextStyle[] styleOf, ref byte[]? levels,
        int start, int end, TextStyle paragraph, TextContext context)
    {
        // Leading spaces of a hard line are dropped.
        while (start < end && text[start] == ' ') start++;
        TextDirection direction = paragraph.Direction switch
        {
            Direction.LeftToRight => TextDirection.LeftToRight,
            Direction.RightToLeft => TextDirection.RightToLeft,
            _ => TextDirection.Auto,
        };
        // Level 1 is the right-to-left paragraph level. Auto and left-to-right start at 0, and
        // resolution replaces the value when it runs.
        int paraLevel = direction == TextDirection.RightToLeft ? 1 : 0;
        var span = text.AsSpan(start, end - start);
        if (direction == TextDirection.RightToLeft || NeedsBidi(span))
        {
            // Levels are sized to the whole text and written at each hard line's own offsets, so
            // one array serves every hard line. Lines before the first one needing resolution keep
            // a null reference; later lines that need none read level 0, left to right.
            levels ??= new byte[text.Length];
            paraLevel = BidiAlgorithm.ResolveLevels(span,
                levels.AsSpan(start, end - start), direction);
        }
        var result = new List<Fragment>();
        var line = new HardLine(text, styleOf, levels, paraLevel, paragraph, result) { End = end };
        // An empty or all-space hard line keeps no fragments.
        if (start == end) return line;

        // Break opportunities are indexed from the trimmed start: entry k means a line may break
        // after character start + k.
        var breaks = new BreakOpportunity[span.Length];
        LineBreaker.FindBreaks(span, breaks);

        // A host word breaker adds breaks in scripts written without spaces; otherwise Thai text
        // gets syllable breaks.
        if (context.WordBreaker is { } words)
        {
            // The host breaker is consulted only when the text holds runs it handles.
            if (WordBreakRuns.HasRuns(span)) WordBreakRuns.AddBreaks(span, breaks, words);
        }
        else if (ThaiSyllables.HasThai(span)) ThaiSyllables.AddBreaks(span, breaks);

        int word = start;
        for (int i = start; i < end; i++)
        {
            if (breaks[i - start] == BreakOpportunity.None) continue;
            int spaceEnd = i + 1, wordEnd = spaceEnd;
            while (wordEnd > word && text[wordEnd - 1] == ' ') wordEnd--;
            // A break after the last character ends the hard line, and a word ending in a soft
            // hyphen breaks as a hyphen. Every other break is plain.
            AddWord(line, context, word, wordEnd, spaceEnd,
                spaceEnd == end ? FragmentBreak.End : wordEnd == spaceEnd && text[wordEnd - 1] == '\u00AD'
                    ? FragmentBreak.Hyphen : FragmentBreak.Allowed);
            word = spaceEnd;
        }
        return line;
    }

    /// <summary>Whether the text holds right-to-left characters, Arabic numbers or explicit
    /// embedding controls, so that bidirectional levels must be resolved.</summary>
    private static bool NeedsBidi(ReadOnlySpan<char> text)
    {
        foreach (char c in text)
        {
            // Characters below 0x0590 are skipped without a property lookup.
            if (c < 0x0590) continue;
            // Lone surrogate halves are skipped here; pairs are checked below by their code point.
            var klass = char.IsSurrogate(c) ? BidiClass.L : UnicodeProperties.GetBidiClass(c);
            switch (klass)
            {
                case BidiClass.R: case BidiClass.AL: case BidiClass.AN:
                case BidiClass.LRE: case BidiClass.LRO: case BidiClass.RLE: case BidiClass.RLO:
                case BidiClass.LRI: case BidiClass.RLI: case BidiClass.FSI:
                    return true;
            }
        }
        // This pass looks only for supplementary right-to-left letters.
        for (int i = 0; i + 1 < text.Length; i++)
        {
            bool valid = char.IsHighSurrogate(text[i]) && char.IsLowSurrogate(text[i + 1]);
            if (valid && UnicodeProperties.GetBidiClass(char.ConvertToUtf32(text[i], text[i + 1])) is BidiClass.R or BidiClass.AL)
                return true;
        }
        return false;
    }

    private static void AddWord(HardLine line, TextContext context, int start, int wordEnd, int spaceEnd,
        FragmentBreak after)
    {
        string text = line.Text;
        Span<int> split = default;
        TextStyle style = line.StyleOf[start];
        // Words shorter than four characters, or already holding a soft hyphen, get no automatic
        // hyphenation points.
        if (style.Hyphenate && wordEnd - start >= 4 && text.AsSpan(start, wordEnd - start).IndexOf('\u00AD') < 0 &&
            context.Hyphenator(style.Lang) is { } rules) split = HyphenationPoints(text, start, wordEnd, rules);

        // Each hyphenation point ends a fragment of its own.
        int piece = start;
        // Each point yields a fragment with no trailing space whose break shows a hyphen. The last
        // piece carries the word's spaces and its original break.
        foreach (int point in split)
        {
            line.Fragments.Add(Measure(line, piece, point, point, FragmentBreak.Hyphen));
            piece = point;
        }
        line.Fragments.Add(Measure(line, piece, wordEnd, spaceEnd, after));
    }

    /// <summary>Hyphenation points inside the letter runs of a word, as offsets into the text.</summary>
    private static int[] HyphenationPoints(string text, int start, int end, IHyphenator hyphenator)
    {
        var points = new List<int>();
        // Words with up to 64 candidates share one buffer; a longer word gets its own array.
        var buffer = new Span<int>(new int[64]);
        int i = start;
        while (i < end)
        {
            if (!IsWordStart(text, i)) { i++; continue; }
            int begin = i;
            // An apostrophe followed by a letter stays inside the word, so a contraction is
            // hyphenated as one word.
            while (i < end && (IsWordPart(text, i) ||
                (IsApostrophe(text[i]) && i + 1 < end && IsWordStart(text, i + 1)))) i++;
            int length = i - begin;
            // Runs under four letters are skipped. i already points past them, so the scan still
            // advances.
            if (length < 4) continue;
            ReadOnlySpan<char> word = text.AsSpan(begin, length);
            int[]? map = null;
            // Hyphenation runs on the composed form. The map returned with it turns each
            // normalized offset back into an offset in the source word.
            string? normal = UnicodeNormalization.NormalizeC(word, out map);
            if (normal is not null) word = normal.AsSpan();
            var candidates = word.Length <= buffer.Length ? buffer : new Span<int>(new int[word.Length]);
            int count = hyphenator.Hyphenate(word, candidates);
            for (int j = 0; j < count; j++)
            {
                int normalized = candidates[j];
                int point = map is not null && normalized >= 0 && normalized <= word.Length ? map[normalized] : normalized;
                int at = begin + point;
                // A point is kept only strictly inside the word, and only at a letter that can
                // start a word, so never inside a surrogate pair or before a combining mark. It
                // must not come right after an apostrophe.
                if (point > 0 && point < length && IsWordStart(text, at) && !IsApostrophe(text[at - 1])) points.Add(at);
            }
        }
        return points.ToArray();
    }

    /// <summary>A letter that can start a word; a low surrogate never does.</summary>
    private static bool IsWordStart(string text, int index)
        => !char.IsLowSurrogate(text[index])
            && char.GetUnicodeCategory(text, index) is <= UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter;

    /// <summary>
    /// A low surrogate counts only as the second half of a pair whose code point is a letter. Marks
    /// continue a word but cannot start one.
    /// </summary>
    private static bool IsWordPart(string text, int index) =>
        char.IsLowSurrogate(text[index]) ? index > 0 && char.IsHighSurrogate(text[index - 1]) &&
            IsWordStart(text, index - 1) :
        char.GetUnicodeCategory(text, index) is <= UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
            or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;

    /// <summary>
    /// Both the ASCII apostrophe and the right single quotation mark count.
    /// </summary>
    private static bool IsApostrophe(char c) => c is '\'' or '’';

    /// <summary>Sizes one fragment: its word, the spaces after it, and the hyphen shown when
    /// it breaks at a hyphenation point.</summary>
    private static Fragment Measure(HardLine line, int start, int wordEnd, int spaceEnd, FragmentBreak after)
    {
        var result = new Fragment
        {
            Start = start, End = wordEnd, SpaceEnd = spaceEnd, After = after,
            Width = Width(line, start, wordEnd),
            EndsWithHyphen = wordEnd > start && line.Text[wordEnd - 1] is '-' or '‐' or '–',
            Trail = Trail(line, start, wordEnd),
        };
        // By default the hang is the letter spacing after the last visible glyph. A hyphen break
        // replaces it with the hyphen's own.
        result.Hang = result.Trail;
        for (int i = wordEnd; i < spaceEnd; i++)
        {
            // Each trailing space adds its own width, stretch and shrink.
            double natural = SpaceWidth(line.StyleOf[i]);
            double inter = GlueWidth(line.StyleOf[i]);
            result.SpaceWidth += natural;
            result.Stretch += inter / 2;
            result.Shrink += inter / 3;
        }

        if (after == FragmentBreak.Hyphen)
        {
            // The hyphen takes the style of the word's last character. Math.Max keeps the index
            // valid for an empty word.
            TextStyle style = line.StyleOf[Math.Max(start, wordEnd - 1)];
            result.HyphenWidth = Units(style, '-') * style.Size / 1000 + style.LetterSpacing;
            result.Hang = Spacing('-', style);
        }
        return result;
    }

    /// <summary>The terminal spacing that becomes the hanging projection after the last visible glyph.</summary>
    private static double Trail(HardLine line, int start, int end)
    {
        for (int i = end - 1; i >= start; i--)
        {
            char c = line.Text[i];
            if (UnicodeProperties.IsInvisible(c)) continue;
            // The low half of a pair is skipped, so the pair is judged by its high half.
            if (char.IsLowSurrogate(c) && i > start && char.IsHighSurrogate(line.Text[i - 1])) continue;
            return Spacing(c, line.StyleOf[i]);
        }
        return 0;
    }

    /// <summary>
    /// An inline object, or a character the embedded face drops, adds no letter spacing.
    /// </summary>
    private static double Spacing(char c, TextStyle style)
        => style.Object is null && (style.Embedded is not { } face || face.Keeps(c))
            ? style.LetterSpacing : 0;

    /// <summary>Width of a character range: runs of one embedded face are shaped as a run, so
    /// kerning between their characters is counted; invisibles cost nothing.</summary>
    private static double Width(HardLine line, int start, int end)
    {
        double x = 0;
        string text = line.Text;
        int i = start;
        while (i < end)
        {
            TextStyle style = line.StyleOf[i];
            if (style.Object is { } placed)
            {
                x += placed.Width;
                i++;
                continue;
            }
            if (style.Embedded is not { } font)
            {
                x += CharWidth(text, i, style);
                i++;
                continue;
            }
            // The run extends until a character's size, spacing, features, face or language
            // differs.
            int j = i + 1;
            while (j < end && SameFont(line.StyleOf[j], style)) j++;
            x += EmbeddedWidth(Shown(text.AsSpan(i, j - i), font), style, font, false);
            i = j;
        }
        return x;
    }

    /// <summary>
    /// Styles that are the same object always match. Otherwise b must not be an inline object, and
    /// the shaping inputs must agree.
    /// </summary>
    private static bool SameFont(TextStyle a, TextStyle b)
        => ReferenceEquals(a, b) || (b.Object is null && a.Size == b.Size && a.LetterSpacing == b.LetterSpacing &&
            a.Features == b.Features && ReferenceEquals(a.Embedded, b.Embedded) && SameLanguage(a.Lang, b.Lang));

    /// <summary>The characters of a run the chosen face can show.</summary>
    internal static string Shown(ReadOnlySpan<char> text, EmbeddedFace face)
    {
        var result = new StringBuilder(text.Length);
        foreach (char c in text) if (face.Keeps(c)) result.Append(c);
        return result.ToString();
    }

    /// <summary>The shaped width of a run in an embedded face, plus letter spacing once per
    /// shaped glyph.</summary>
    private static double EmbeddedWidth(string shown, TextStyle style, EmbeddedFace face, bool rightToLeft) =>
        shown.Length == 0 ? 0 : face.Measure(shown, rightToLeft, style.Features, ShapingLanguage(style)) * style.Size / 1000
            + (style.LetterSpacing == 0 ? 0 : style.LetterSpacing * face.Codes(shown, rightToLeft, style.Features, ShapingLanguage(style)));

    /// <summary>The language tag passed to the shaper, or null when the style names none.</summary>
    internal static string? ShapingLanguage(TextStyle style)
        => style.Lang is { Length: > 0 } lang ? LanguageTag(lang) : null;

    /// <summary>One character's advance on its style's own metrics, plus letter spacing.
    /// An inline object is as wide as it says.</summary>
    private static double CharWidth(string text, int index, TextStyle style)
    {
        char c = text[index];
        if (style.Object is { } inline) return inline.Width;
        // The low half of a surrogate pair costs nothing; the high half is measured as the whole
        // code point.
        if (char.IsLowSurrogate(c) && index > 0 && char.IsHighSurrogate(text[index - 1])) return 0;
        if (style.Embedded is { } face)
        {
            // One glyph at a time; a surrogate pair is measured as its code point.
            if (!face.Keeps(c) || UnicodeProperties.IsInvisible(c)) return 0;
            int cp = char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1])
                ? char.ConvertToUtf32(c, text[index + 1]) : c;
            return face.Advance(cp) * style.Size / 1000 + style.LetterSpacing;
        }
        if (UnicodeProperties.IsInvisible(c)) return 0;

        // A character the standard font cannot encode is measured as '?'.
        char ch = !char.IsSurrogate(c) && style.Font.CanEncode(c) ? c : '?';
        return Metrics(style).GetWidth(ch) * style.Size / 1000 + style.LetterSpacing;
    }

    /// <summary>A space's advance plus letter spacing.</summary>
    private static double SpaceWidth(TextStyle style) => Units(style, ' ') * style.Size / 1000 + style.LetterSpacing;

    /// <summary>
    /// Glue leaves out letter spacing, so justification stretches and shrinks only the space's own
    /// advance.
    /// </summary>
    private static double GlueWidth(TextStyle style) => Units(style, ' ') * style.Size / 1000;

    private static PdfStandardFontMetrics Metrics(TextStyle style) => PdfStandardFontMetrics.For(style.Font);

    /// <returns>The advance in 1/1000 text-space units.</returns>
    private static double Units(TextStyle style, char c)
        => style.Embedded is { } face ? face.Advance(c) : Metrics(style).GetWidth(c);

    internal static double Ascent(TextStyle style)
        => style.Embedded is { } face ? face.Ascent : Metrics(style).Ascent;

    internal static double Descent(TextStyle style)
        => style.Embedded is { } face ? face.Descent : Metrics(style).Descent;

    internal static double XHeight(TextStyle style)
        => style.Embedded is { } face ? face.XHeight : Metrics(style).XHeight;

    internal static double CapHeight(TextStyle style)
        => style.Embedded is { } face ? face.CapHeight : Metrics(style).CapHeight;

    internal readonly struct KeepWordsScope(bool outer) : IDisposable
    {
        /// <summary>
        /// Restores the value seen when the scope opened, so nested scopes leave the outer setting
        /// in place.
        /// </summary>
        public void Dispose() => _keepWords = outer;
    }

    public static KeepWordsScope KeepWords()
    {
        // The flag stays set on this thread until the returned scope is disposed.
        bool outer = _keepWords;
        _keepWords = true;
        return new KeepWordsScope(outer);
    }

    /// <summary>
    /// Breaks a hard line into lines, first-fit or optimally. Fragments wider than the measure
    /// are split at grapheme cluster boundaries unless words are being kept whole.
    /// </summary>
    /// <param name="widths">The measure per line, from the first line on; lines past the end
    /// use the last measure.</param>
    public static List<LinePlan> Break(HardLine line, int first, ReadOnlySpan<double> widths, bool optimal)
    {
        // The widest measure decides which fragments must be split, since a piece that fits it may
        // still fit some line.
        double measure = 0;
        foreach (double width in widths) measure = Math.Max(measure, width);
        // Splits left by an earlier call are undone first, so pieces cut for other measures do not
        // carry into this break.
        Rejoin(line, first);

        // With words kept whole nothing is split: a word too wide for the measure overflows.
        if (_keepWords) return Greedy(line, first, widths);

        // A piece wider than the widest measure is split before breaking.
        for (int i = first; i < line.Fragments.Count; i++)
        {
            Fragment f = line.Fragments[i];
            // The tail inserted after a split is visited next, so an over-wide word is cut
            // repeatedly until every piece fits. Single-character fragments are left whole.
            if (f.EndWidth > measure + 1e-6 && f.End - f.Start > 1) Split(line, i, measure);
        }

        if (!optimal) return Greedy(line, first, widths);
        return Optimal(line, first, widths);
    }

    /// <summary>First-fit: each line takes as many fragments as fit its measure.</summary>
    private static List<LinePlan> Greedy(HardLine line, int first, ReadOnlySpan<double> widths)
    {
        var plans = new List<LinePlan>();
        var fragments = line.Fragments;
        int i = first;
        while (i < fragments.Count)
        {
            // Lines beyond the list reuse the last measure, so widths must hold at least one
            // entry.
            double measure = widths[Math.Min(plans.Count, widths.Length - 1)];
            double x = 0;
            int found = -1;
            for (int j = i; j < fragments.Count; j++)
            {
                Fragment f = fragments[j];
                // A fragment is taken while its end width still fits. x then adds its full width
                // and spaces, because those spaces lie inside the line when more follows.
                if (x + f.EndWidth > measure + 1e-6) break;
                found = j;
                x += f.Width + f.SpaceWidth;
                // A fragment ending the hard line closes the line even if more would fit.
                if (f.After == FragmentBreak.End) break;
            }
            // After a successful split, continue retries the same line with the shorter head,
            // which now fits or is a single cluster.
            if (found < 0)
            {
                // A fragment wider than the measure is split at a cluster boundary where it can be;
                // otherwise it stands alone on its line.
                if (!_keepWords && fragments[i].End - fragments[i].Start > 1 && Split(line, i, measure)) continue;
                found = i;
            }
            plans.Add(new LinePlan(i, found, 0));
            i = found + 1;
        }
        return plans;
    }

    /// <summary>
    /// Knuth–Plass breaking over boxes, glue and penalties built from the fragments.
    /// </summary>
    private static List<LinePlan> Optimal(HardLine line, int first, ReadOnlySpan<double> widths)
    {
        var fragments = line.Fragments;
        // ends runs parallel to items: ends[k] is the fragment item k came from, so the breaker's
        // item indices map back to fragments. Every item added must add one entry here.
        var items = new List<ParagraphItem>((fragments.Count - first) * 2);
        var ends = new List<int>((fragments.Count - first) * 2);
        for (int i = first; i < fragments.Count; i++)
        {
            Fragment f = fragments[i];
            // A fragment ending the hard line, or one that cannot be broken after yet has spaces,
            // gets a box without its trailing letter spacing.
            bool terminal = f.After == FragmentBreak.End ||
                (f.After == FragmentBreak.None && f.SpaceWidth > 0);
            items.Add(ParagraphItem.Box(terminal ? f.Width - f.Trail : f.Width));
            ends.Add(i);
            switch (f.After)
            {
                // A break at a hyphenation point costs HyphenPenalty. The same cost applies below
                // to a break after a written hyphen.
                case FragmentBreak.Hyphen:
                    // No glue: the hyphen's width beyond its hang is paid when breaking here.
                    items.Add(ParagraphItem.Penalty(f.HyphenWidth - f.Hang, HyphenPenalty, true));
                    ends.Add(i);
                    break;
                case FragmentBreak.End:
                    // Two ends are recorded here to match the items ParagraphItem.End adds.
                    items.AddRange(ParagraphItem.End);
                    ends.Add(i);
                    ends.Add(i);
                    break;
                // A break without spaces has width minus the hang, since ending the line there
                // lets the last glyph's letter spacing hang out.
                default:
                    // Spaces become glue; a break without spaces becomes a penalty.
                    items.Add(f.SpaceWidth > 0
                        ? ParagraphItem.Glue(f.SpaceWidth + f.Trail, f.Stretch, f.Shrink)
                        : ParagraphItem.Penalty(-f.Hang, f.EndsWithHyphen ? HyphenPenalty : 0, f.EndsWithHyphen));
                    ends.Add(i);
                    break;
            }
        }

        ParagraphLine[] breaks = ParagraphBreaker.Break(
            CollectionsMarshal.AsSpan(items), widths);
        var plans = new List<LinePlan>(breaks.Length);
        foreach (ParagraphLine b in breaks)
            plans.Add(new LinePlan(b.Start < ends.Count ? ends[b.Start] : ends[^1], ends[b.End], b.Ratio));
        return plans;
    }

    /// <summary>Joins fragments produced by earlier character splits back into whole words, so
    /// a new break starts from the unsplit text. The joined piece is re-measured rather than
    /// added up.</summary>
    private static void Rejoin(HardLine line, int first)
    {
        var fragments = line.Fragments;
        for (int i = first; i < fragments.Count - 1; i++)
        {
            // The merged fragment keeps the tail's split flag, so a word cut into several pieces
            // is joined back fully before moving on.
            while (i < fragments.Count - 1 && fragments[i].IsCharacterSplit)
            {
                Fragment head = fragments[i], tail = fragments[i + 1];
                // Re-measuring rather than summing picks up kerning across the old split point.
                fragments[i] = Measure(line, head.Start, tail.End, tail.SpaceEnd, tail.After)
                    with { IsCharacterSplit = tail.IsCharacterSplit };
                fragments.RemoveAt(i + 1);
            }
        }
    }

    /// <summary>Replaces a fragment that overflows the measure with two, split at the last
    /// grapheme cluster boundary that still fits, and re-measures both. Returns false when
    /// there is nothing to split.</summary>
    private static bool Split(HardLine line, int index, double width)
    {
        Fragment fragment = line.Fragments[index];
        List<int> ends = ClusterEnds(line.Text, fragment.Start, fragment.End);
        // Returns false when the fragment is one cluster or already fits; Fits ignores trailing
        // letter spacing.
        if (ends.Count == 0 || Fits(line, fragment.Start, fragment.End, width)) return false;

        // The longest prefix that fits, by binary search.
        int head = 0;
        // The search starts at 1. ends[0] is taken even when it does not fit, so the head is never
        // empty and each split makes progress. A longer prefix is assumed never to be narrower.
        for (int lo = 1, hi = ends.Count - 1; lo <= hi;)
        {
            int mid = (lo + hi) / 2;
            if (Fits(line, fragment.Start, ends[mid], width)) { head = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        int split = ends[head];
        // The head keeps no spaces and no break of its own. Only the tail inherits the original
        // spaces, break and split flag.
        line.Fragments[index] = Measure(line, fragment.Start, split, split, FragmentBreak.None)
            with { IsCharacterSplit = true };
        line.Fragments.Insert(index + 1,
            Measure(line, split, fragment.End, fragment.SpaceEnd, fragment.After)
                with { IsCharacterSplit = fragment.IsCharacterSplit });
        return true;
    }

    /// <summary>A piece over the measure by no more than floating-point rounding still fits.</summary>
    private static bool Fits(HardLine line, int start, int end, double width) =>
        Width(line, start, end) - Trail(line, start, end) <= width + 1e-6;

    /// <summary>The grapheme cluster ends inside one fragment, excluding its own end and any
    /// position right after a leading vowel.</summary>
    private static List<int> ClusterEnds(string text, int start, int end)
    {
        var ends = new List<int>();
        int i = start;
        while (i < end)
        {
            // Math.Max ensures progress even when the reported element length is zero.
            i += Math.Max(1, StringInfo.GetNextTextElementLength(text.AsSpan(i, end - i)));
            if (i >= end || ThaiSyllables.IsLeadingVowel(text[i - 1]) || text[i - 1] is >= (char)3776 and <= (char)3780) continue;
            ends.Add(i);
        }
        return ends;
    }

    /// <summary>A planned line's height and the offset of its baseline from the line's top.</summary>
    public static (double Height, double Ascent) Measure(HardLine line, LinePlan plan)
    {
        Fragment firstFragment = line.Fragments[plan.First], lastFragment = line.Fragments[plan.Last];
        int first = firstFragment.Start, last = lastFragment.End;
        bool lastHyphen = lastFragment.After == FragmentBreak.Hyphen;
        double height = 0, ascent = 0, descent = 0;
        bool visibleInk = false, inline = false;
        TextStyle? scanned = null;
        // One extra step stands for the line-end hyphen, styled like the word's last character.
        for (int i = first; i < last + (lastHyphen ? 1 : 0); i++)
        {
            bool hyphen = i == last;
            TextStyle style = hyphen ? line.StyleOf[Math.Max(first, last - 1)] : line.StyleOf[i];
            // Metrics are read only when the style object changes, so a stretch sharing one style
            // is read once.
            if (!ReferenceEquals(style, scanned))
            {
                height = Math.Max(height, style.Size * style.LineHeight);
                ascent = Math.Max(ascent, Ascent(style) * style.Size / 1000);
                descent = Math.Max(descent, -Descent(style) * style.Size / 1000);
                if (style.Object is { } placed)
                {
                    ascent = Math.Max(ascent, placed.Ascent);
                    descent = Math.Max(descent, placed.Descent);
                    height = Math.Max(height, ascent + descent);
                    inline = true;
                }
                scanned = style;
            }
            if (!visibleInk)
            {
                char c = hyphen ? '-' : line.Text[i];
                // Every character in an embedded face counts as ink, and so does the hyphen.
                visibleInk = style.Embedded is not null || hyphen
                    || (!UnicodeProperties.IsInvisible(c) && !(char.IsLowSurrogate(c) && i > first && char.IsHighSurrogate(line.Text[i - 1])));
            }
        }
        // A line with nothing visible takes the paragraph's metrics.
        if (!visibleInk)
        {
            height = line.Paragraph.Size * line.Paragraph.LineHeight;
            ascent = Ascent(line.Paragraph) * line.Paragraph.Size / 1000;
            descent = -Descent(line.Paragraph) * line.Paragraph.Size / 1000;
        }
        // An inline object can push ascent plus descent above the line height; the line then grows
        // to hold it.
        if (inline) height = Math.Max(height, ascent + descent);
        // The ink box of ascent plus descent is centred in the line height. At 12 pt with a line
        // height of 1.2, an ascent of 718 and a descent of -207 units: height 14.4, ink 8.616 +
        // 2.484 = 11.1, so the baseline sits 1.65 + 8.616 = 10.266 below the top.
        return (height, (height - (ascent + descent)) / 2 + ascent);
    }

    public static ComposedLine Compose(HardLine line, LinePlan plan, bool justify)
    {
        int first = line.Fragments[plan.First].Start, end = line.Fragments[plan.Last].End;
        bool lastHyphen = line.Fragments[plan.Last].After == FragmentBreak.Hyphen;
        // One extra slot holds the hyphen shown at a hyphenation break.
        int length = end - first + (lastHyphen ? 1 : 0);

        // The last line of a paragraph is not justified.
        double ratio = justify && line.Fragments[plan.Last].After != FragmentBreak.End &&
            double.IsFinite(plan.Ratio) ? double.Max(plan.Ratio, -1) : 0;

        var order = new int[length];
        if (line.Levels is null || length == 0)
            for (int i = 0; i < length; i++) order[i] = i;
        else
        {
            var text = new char[length];
            var levels = new byte[length];
            line.Text.AsSpan(first, end - first).CopyTo(text);
            line.Levels.AsSpan(first, end - first).CopyTo(levels);
            // The hyphen takes the level of the character before it, or the paragraph level when
            // the line holds nothing else.
            if (lastHyphen) { text[^1] = '-'; levels[^1] = end > first ? levels[^2] : (byte)line.ParagraphLevel; }
            BidiAlgorithm.GetVisualOrder(text, levels, line.ParagraphLevel, order);
        }

        var runs = new List<TextRun>();
        var current = new StringBuilder();
        TextStyle? style = null;
        double advance = 0, natural = 0, height = 0, ascent = 0, descent = 0, runStart = 0, runWidth = 0;
        bool inline = false;
        int spaces = 0;
        TextStyle? last = null;
        char lastChar = '\0';
        List<int>? logicalIndices = null;
        int runLevel = -1;
        for (int i = 0; i < length; i++)
        {
            int ci = order[i];
            // The hyphen's slot is the last logical position, wherever the visual order puts it.
            bool hyphen = lastHyphen && ci == length - 1;
            int index = first + ci;
            TextStyle s = hyphen ? line.StyleOf[Math.Max(first, end - 1)] : line.StyleOf[index];
            char c = hyphen ? '-' : line.Text[index];
            height = Math.Max(height, s.Size * s.LineHeight);
            PdfStandardFontMetrics metrics = Metrics(s);
            ascent = Math.Max(ascent, Ascent(s) * s.Size / 1000);
            descent = Math.Max(descent, -Descent(s) * s.Size / 1000);
            if (!hyphen && s.Object is { } placed)
            {
                ascent = Math.Max(ascent, placed.Ascent);
                descent = Math.Max(descent, placed.Descent);
                inline = true;

                // Each change of style starts a new run. An inline object's width comes from the
                // object, not from a font.
                if (s != style)
                {
                    Flush();
                    style = s;
                    runLevel = -1;
                }
                current.Append(c);
                runWidth += placed.Width;
                natural += placed.Width;
                lastChar = c;
                last = s;
                continue;
            }

            bool visible = hyphen || (!UnicodeProperties.IsInvisible(c) &&
                !(char.IsLowSurrogate(c) && index > first && char.IsHighSurrogate(line.Text[index - 1])));
            if (s.Embedded is not null)
            {
                // An embedded run is shaped in logical order and also ends where the
                // bidirectional level changes.
                int level = line.Levels is not null
                    ? (hyphen ? (end > first ? line.Levels[end - 1] : line.ParagraphLevel) : line.Levels[index])
                    : line.ParagraphLevel;
                // A change of style or of level flushes, so each shaped run has a single
                // direction.
                if (s != style || level != runLevel)
                {
                    Flush();
                    style = s;
                    runLevel = level;
                }
                (logicalIndices ??= []).Add(hyphen ? -1 : index);
                if (visible)
                {
                    last = s;
                    lastChar = c;
                }
                continue;
            }
            // Invisible characters add neither a glyph nor width to standard-font runs.
            if (!visible) continue;
            if (s != style)
            {
                Flush();
                style = s;
                runLevel = -1;
            }

            // Characters at a right-to-left level are drawn mirrored.
            if (!hyphen && line.Levels is not null && (line.Levels[index] & 1) == 1 && !char.IsSurrogate(c))
                c = (char)UnicodeProperties.GetMirror(c);

            // '?' stands in for characters the standard font cannot encode, as in CharWidth, so
            // measured and composed widths agree.
            char ch = !char.IsSurrogate(c) && s.Font.CanEncode(c) ? c : '?';
            double advanceOfChar = metrics.GetWidth(ch) * s.Size / 1000 + s.LetterSpacing;
            current.Append(ch);
            runWidth += advanceOfChar;
            natural += advanceOfChar;
            last = s;
            lastChar = ch;
            // Only spaces in standard-font runs are counted here. Embedded runs recount spaces
            // from their shaped text in Flush.
            if (ch == ' ') spaces++;
        }
        Flush();

        // A line with no visible run still takes the paragraph's line height.
        if (runs.Count == 0)
        {
            height = line.Paragraph.Size * line.Paragraph.LineHeight;
            ascent = Ascent(line.Paragraph) * line.Paragraph.Size / 1000;
            descent = -Descent(line.Paragraph) * line.Paragraph.Size / 1000;
        }
        if (inline) height = Math.Max(height, ascent + descent);
        double offset = (height - (ascent + descent)) / 2 + ascent;
        return new ComposedLine(runs, natural, advance, height, offset)
        {
            Hang = runs.Count == 0 || last is null ? 0 : Spacing(lastChar, last),
            ActualText = line.Levels is null ? null : MixedLineText(line.Text.AsSpan(first, end - first), lastHyphen, runs),
        };

        void Flush()
        {
            if (style is null) return;
            EmbeddedFace? embedded = style.Object is null ? style.Embedded : null;
            string shown;
            // Level parity decides direction: odd levels run right to left.
            bool rightToLeft = (runLevel & 1) == 1;
            if (embedded is not null)
            {
                // An embedded run with no collected characters adds nothing.
                if (logicalIndices is null || logicalIndices.Count == 0) return;
                shown = LogicalText(line, logicalIndices, embedded);
                logicalIndices.Clear();
                // Embedded widths are not summed per character in the loop, so the shaped width is
                // added to natural here.
                runWidth = EmbeddedWidth(shown, style, embedded, rightToLeft);
                natural += runWidth;
                spaces = shown.AsSpan().Count(' ');
            }
            else
            {
                if (current.Length == 0) return;
                shown = current.ToString();
            }
            // Positive ratios scale the half-space stretch and negative ones the third-space
            // shrink; the ratio was clamped at -1, so at most the whole shrink is removed. At
            // ratio 0.5 with 3-point glue, each space gains 0.75.
            double space = ratio > 0 ? ratio * GlueWidth(style) / 2 : ratio * GlueWidth(style) / 3;
            var (bold, italic) = LayoutFonts.Synthetic(style, embedded);
            runs.Add(new TextRun(runStart, shown, style.Font, style.Size, style.Color,
                space, runWidth, style.Underline, style.Strike)
                { LetterSpacing = style.LetterSpacing, Highlight = style.Highlight, Embedded = embedded,
                    SyntheticBold = bold, SyntheticItalic = italic, RightToLeft = embedded is not null && rightToLeft,
                    Features = style.Features, Language = embedded is null ? null : ShapingLanguage(style), Inline = style.Inline, Rise = style.Rise, Object = style.Object });
            // Each run starts where the previous one ended, including the justification added
            // after its spaces.
            advance = runStart + runWidth + spaces * space;
            current.Clear();
            spaces = 0;
            runWidth = 0;
            runStart = advance;
        }
    }

    /// <summary>The line's text in logical order, for lines that mix left-to-right and
    /// right-to-left text and draw some of it right to left.</summary>
    /// <remarks>Soft hyphens and object replacement characters are left out; a line-end hyphen
    /// is appended.</remarks>
    private static string? MixedLineText(ReadOnlySpan<char> text, bool hyphen, List<TextRun> runs)
    {
        // Only lines with a right-to-left embedded run and both strong left-to-right and
        // right-to-left text get this text; all others get null.
        if (!runs.Exists(static r => r.RightToLeft)) return null;
        bool latin = false, arabic = false;
        foreach (Rune rune in text.EnumerateRunes()) switch (UnicodeProperties.GetBidiClass(rune.Value))
        {
            case BidiClass.L: case BidiClass.EN: case BidiClass.AN: latin = true; break;
            case BidiClass.R: case BidiClass.AL: arabic = true; break;
        }
        if (!(latin && arabic)) return null;

        var phrase = new StringBuilder(text.Length + 1);
        foreach (char c in text)
        {
            if (c is '\u00AD' or '\uFFFC') continue;
            phrase.Append(c);
        }
        return (hyphen ? phrase.Append('-') : phrase).ToString();
    }

    /// <summary>The line clipped to a width, followed by an ellipsis in the style of the last
    /// kept character.</summary>
    public static ComposedLine Truncate(HardLine line, LinePlan plan, double width) =>
        Truncate(line, plan, width, out _);

    /// <summary>As <see cref="Truncate(HardLine, LinePlan, double)"/>, and saying where the kept text
    /// ends in the paragraph's text.</summary>
    public static ComposedLine Truncate(HardLine line, LinePlan plan, double width, out int kept)
    {
        int first = line.Fragments[plan.First].Start, end = line.Fragments[plan.Last].End;
        // Each pass drops trailing spaces and soft hyphens, then composes the prefix with an
        // ellipsis and checks its ink. When that is too wide, one character or a whole surrogate
        // pair is dropped and the pass repeats.
        while (true)
        {
            while (end > first && line.Text[end - 1] is ' ' or '\u00AD') end--;
            // The ellipsis takes the style of the last kept character, or of the first character
            // when nothing is kept.
            TextStyle style = line.StyleOf[Math.Max(first, Math.Min(end, line.StyleOf.Length) - 1)];
            ComposedLine prefix = Compose(WithEllipsis(line, first, end, style), new LinePlan(0, 0, 0), false);
            // With nothing left, the ellipsis alone is returned even if it is wider than the
            // limit, and kept is then first.
            if (prefix.Ink <= width + 1e-6 || end <= first) { kept = end; return prefix; }
            end--;
            if (end > first && char.IsLowSurrogate(line.Text[end]) && char.IsHighSurrogate(line.Text[end - 1])) end--;
        }
    }

    /// <summary>The horizontal position of a logical offset's leading edge on a planned line:
    /// the left edge of its glyph, or the right edge where it runs right to left. Offsets
    /// before or after the line map to the line's start or end.</summary>
    public static double Position(HardLine line, LinePlan plan, bool justify, int offset)
    {
        int first = line.Fragments[plan.First].Start, end = line.Fragments[plan.Last].End;
        int length = end - first;
        if (length <= 0) return 0;
        var (lefts, rights, pen) = Pens(line, plan, justify);
        // Before the line, the leading edge is the start of the first visual glyph: its right edge
        // when that glyph runs right to left.
        if (offset <= first) return RightToLeft(first) ? rights[pen[0]] : lefts[pen[0]];
        if (offset >= end)
        {
            int lastPen = pen[length - 1];
            return RightToLeft(end - 1) ? lefts[lastPen] : rights[lastPen];
        }
        int at = pen[offset - first];
        return RightToLeft(offset) ? rights[at] : lefts[at];

        // Without levels, the whole line follows the line's own direction.
        bool RightToLeft(int index) => line.Levels is null ? line.IsRightToLeft : (line.Levels[index] & 1) == 1;
    }

    /// <returns>The horizontal span covered by the characters in [from, to) on this line, or
    /// <c>null</c> where none of them fall on it.</returns>
    public static (double Left, double Right)? Extent(HardLine line, LinePlan plan, bool justify,
        int from, int to)
    {
        int first = line.Fragments[plan.First].Start, end = line.Fragments[plan.Last].End;
        from = Math.Max(from, first);
        to = Math.Min(to, end);
        if (to <= from) return null;
        var (lefts, rights, pen) = Pens(line, plan, justify);
        double left = double.PositiveInfinity, right = double.NegativeInfinity;
        for (int i = from; i < to; i++)
        {
            left = Math.Min(left, lefts[pen[i - first]]);
            right = Math.Max(right, rights[pen[i - first]]);
        }
        return (left, right);
    }

    /// <summary>For each glyph in visual order its left and right pen positions, and for each
    /// logical position the index of its glyph in visual order.</summary>
    private static (double[] Left, double[] Right, int[] Pen) Pens(HardLine line, LinePlan plan, bool justify)
    {
        int start = line.Fragments[plan.First].Start;
        int length = line.Fragments[plan.Last].End - start;
        Fragment lastFragment = line.Fragments[plan.Last];
        double ratio = justify && lastFragment.After != FragmentBreak.End &&
            double.IsFinite(plan.Ratio) ? Math.Max(plan.Ratio, -1) : 0;
        // Unlike Compose, no slot is added for a line-end hyphen, so positions cover only the
        // text.
        var order = new int[length];
        for (int i = 0; i < length; i++) order[i] = i;
        if (line.Levels is not null)
        {
            var text = line.Text.AsSpan(start, length).ToArray();
            var levels = line.Levels.AsSpan(start, length).ToArray();
            BidiAlgorithm.GetVisualOrder(text, levels, line.ParagraphLevel, order);
        }
        var lefts = new double[length];
        var rights = new double[length];
        var visualPens = new int[length];
        double edge = 0;
        for (int pen = 0; pen < length; pen++)
        {
            int logical = order[pen];
            visualPens[logical] = pen;
            int index = start + logical;
            TextStyle style = line.StyleOf[index];
            lefts[pen] = edge;
            char c = line.Text[index];
            // Invisible characters and the low half of a pair take no width, so their left and
            // right edges coincide.
            if (!UnicodeProperties.IsInvisible(c) && !(char.IsLowSurrogate(c) && index > start
                && char.IsHighSurrogate(line.Text[index - 1])))
            {
                edge += CharWidth(line.Text, index, style);
                // Spaces get the same justification as in Compose, so positions match the drawn
                // line.
                if (c == ' ' && ratio != 0) edge += ratio > 0 ? ratio * GlueWidth(style) / 2 : ratio * GlueWidth(style) / 3;
            }
            rights[pen] = edge;
        }
        return (lefts, rights, visualPens);
    }

    /// <summary>A line holding only an ellipsis in the given style.</summary>
    public static ComposedLine Ellipsis(HardLine line, TextStyle style) =>
        Compose(WithEllipsis(line, 0, 0, style), new LinePlan(0, 0, 0), false);

    /// <summary>A copy of part of a line followed by an ellipsis, measured as one fragment.
    /// Three full stops stand in where the style cannot show the ellipsis character.</summary>
    private static HardLine WithEllipsis(HardLine line, int start, int end, TextStyle style)
    {
        bool unicode = CanShow(style, '…');
        string added = unicode ? "…" : "...";
        string text = line.Text[start..end] + added;
        var styles = new TextStyle[text.Length];
        line.StyleOf.AsSpan(start, end - start).CopyTo(styles);
        // Every ellipsis character takes the given style; with levels, it sits at the paragraph
        // level.
        styles.AsSpan(end - start).Fill(style);
        byte[]? levels = null;
        if (line.Levels is not null)
        {
            levels = new byte[text.Length];
            line.Levels.AsSpan(start, end - start).CopyTo(levels);
            levels.AsSpan(end - start).Fill((byte)line.ParagraphLevel);
        }
        var result = new HardLine(text, styles, levels, line.ParagraphLevel, line.Paragraph, []);
        // The copy is measured as one fragment that ends the line, so it is never broken and never
        // justified.
        result.Fragments.Add(Measure(result, 0, text.Length, text.Length, FragmentBreak.End));
        return result;
    }

    /// <summary>Whether the style's face or standard font can show a character.</summary>
    private static bool CanShow(TextStyle style, char c) =>
        style.Embedded is { } face ? face.Has(c) : style.Font.CanEncode(c);

    /// <summary>A run's characters in logical order, with a line-end hyphen last, keeping those
    /// the face can show.</summary>
    private static string LogicalText(HardLine line, List<int> indices, EmbeddedFace face)
    {
        // The hyphen, marked -1, sorts after every real index, so it is shaped last.
        indices.Sort((a, b) => (a < 0 ? int.MaxValue : a).CompareTo(b < 0 ? int.MaxValue : b));
        var text = new StringBuilder(indices.Count);
        foreach (int index in indices)
        {
            char c = index < 0 ? '-' : line.Text[index];
            if (face.Keeps(c)) text.Append(c);
        }
        return text.ToString();
    }

    /// <summary>The width of unbroken text in one style, spaces included.</summary>
    public static double Width(string text, TextStyle style)
    {
        // An embedded face measures the whole string as one shaped run, so kerning counts; a
        // standard font is summed per character.
        if (style.Embedded is { } face) return EmbeddedWidth(Shown(text, face), style, face, false);
        double width = 0;
        for (int i = 0; i < text.Length; i++) width += CharWidth(text, i, style);
        return width;
    }

    /// <summary>A one-line block for measuring, with breaking off so the text keeps its spaces.</summary>
    public static ComposedLine Line(string text, TextStyle style)
    {
        string single = string.Create(text.Length, text, static (destination, source) =>
        {
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // Hard breaks, tabs and CRs become spaces without changing the length, so Prepare
                // yields exactly one hard line.
                destination[i] = c == '\r' || c == '\t' || IsHardBreak(c) ? ' ' : c;
            }
        });
        // Hyphenation is turned off so no hyphenation points enter the measured line.
        TextStyle measured = style.Hyphenate ? style with { Hyphenate = false } : style;
        var runs = new List<StyledRun>(1) { new(single, measured, null) };
        // Prepare always returns at least one hard line, even for empty text.
        HardLine line = Prepare(runs, measured, TextContext.Default)[0];
        // Empty or all-space text has no fragments and gets the metrics of an empty line.
        if (line.Fragments.Count == 0)
        {
            (double empty, double empty2) = EmptyLine(measured);
            return new ComposedLine([], 0, 0, empty, empty2);
        }
        // The plan covers every fragment with a zero ratio, so the line is laid out at its natural
        // width.
        return Compose(line, new LinePlan(0, line.Fragments.Count - 1, 0), false);
    }

    /// <summary>Text that must never wrap — a field result such as the page number — turned
    /// into a single positioned run.</summary>
    public static TextRun Run(string text, TextStyle style, double x = 0)
    {
        if (style.Embedded is not { } face)
        {
            // A standard-font run keeps only the characters TextSetter.Showable returns, and is
            // measured on those.
            var shown = TextSetter.Showable(text, style.Font);
            return new TextRun(x, shown, style.Font, style.Size, style.Color, 0,
                Width(shown, style), style.Underline, style.Strike)
            {
                LetterSpacing = style.LetterSpacing, Rise = style.Rise, Highlight = style.Highlight,
            };
        }

        // Newlines and tabs become spaces, and characters the face drops are removed before
        // measuring.
        string emboldened = Shown(text.Replace('\n', ' ').Replace('\t', ' '), face);
        var (bold, italic) = LayoutFonts.Synthetic(style, face);
        return new TextRun(x, emboldened, style.Font, style.Size, style.Color, 0,
            EmbeddedWidth(emboldened, style, face, false), style.Underline, style.Strike)
        {
            LetterSpacing = style.LetterSpacing, Highlight = style.Highlight, Embedded = face,
            SyntheticBold = bold, SyntheticItalic = italic, Features = style.Features,
            Language = ShapingLanguage(style), Rise = style.Rise,
        };
    }

    /// <summary>The height and baseline offset of a line with nothing on it.</summary>
    public static (double Height, double Ascent) EmptyLine(TextStyle style)
    {
        double height = style.Size * style.LineHeight;
        double ascent = Ascent(style) * style.Size / 1000;
        double descent = -Descent(style) * style.Size / 1000;
        return (height, (height - (ascent + descent)) / 2 + ascent);
    }
}
