using System.Globalization;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Vertical composition: glyph pieces advance along the reading axis.
/// Breaking happens at annotation-unit boundaries against the column length.
/// </summary>
internal static class VerticalTypesetter
{
    /// <summary>
    /// Tolerance for comparing summed advances against a length. Without it, a chunk that exactly
    /// fills the column can wrap or be split because of floating-point rounding.
    /// </summary>
    private const double Epsilon = 1e-6;

    /// <summary>
    /// Inclusive code point spans that are set upright in vertical text,
    /// sorted for binary search.
    /// </summary>
    private static readonly int[] UprightRanges =
    [
        167,167, 169,169, 174,174, 177,177, 188,190, 215,215, 247,247, 746,747, 4352,4607, 5121,5759, 6320,6399,
        6832,6911, 8214,8214, 8224,8225, 8240,8241, 8251,8252, 8258,8258, 8263,8265, 8273,8273, 8293,8293,
        8413,8416, 8418,8420, 8448,8449, 8451,8457, 8463,8463, 8467,8468, 8470,8471, 8478,8483, 8485,8485,
        8487,8487, 8489,8489, 8494,8494, 8501,8511, 8517,8522, 8524,8525, 8527,8585, 8588,8591, 8734,8734,
        8756,8757, 8960,8967, 8972,8991, 8996,9003, 9085,9114, 9150,9165, 9167,9167, 9169,9179, 9186,9250,
        9252,9471, 9632,9753, 9760,10087, 10102,10131, 11026,11055, 11088,11097, 11192,11263, 11856,11857,
        11904,42191, 43360,43391, 44032,55295, 57344,64255, 65040,65055, 65072,65096, 65104,65111, 65119,65122,
        65127,65135, 65281,65292, 65294,65307, 65311,65376, 65504,65511, 65520,65528, 65532,65533, 67968,67999,
        71040,71167, 72192,72383, 77824,78943, 82944,83583, 94176,101775, 110576,111359, 118528,118735, 118784,119295,
        119520,119679, 120832,121519, 126976,129023, 129280,129791, 131072,262141, 983040,1114109
    ];

    public static bool IsUpright(int cp)
    {
        // No span in the table starts below 0xA7, so lower code points skip the search and are set
        // sideways.
        if (cp < 0x00A7)
        {
            return false;
        }
        int[] r = UprightRanges;
        // The table holds start/end pairs, so hi is the last pair index. The search needs the
        // pairs sorted and non-overlapping.
        int lo = 0, hi = r.Length / 2 - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (cp < r[mid * 2]) { hi = mid - 1; continue; }
            if (cp > r[mid * 2 + 1]) { lo = mid + 1; continue; }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Classes each character's orientation, then finds breaks. Break
    /// opportunities are computed per hard-break segment and cleared inside
    /// combined runs — a tate-chū-yoko group is never split.
    /// </summary>
    public static VerticalParagraph Prepare(
        IReadOnlyList<StyledRun> runs, TextStyle paragraph,
        List<(int Offset, FieldSpec Field)>? markers)
    {
        string text = Typesetter.Collect(runs, markers, out TextStyle[] styleOf);
        var orientation = new VerticalOrientation[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            // A low surrogate inherits its high half's orientation.
            if (char.IsLowSurrogate(text[i]) && i > 0 && char.IsHighSurrogate(text[i - 1]))
            {
                // The high half was classified from the whole pair's code point, so both halves of
                // a pair always share one orientation.
                orientation[i] = orientation[i - 1];
                continue;
            }
            TextStyle s = styleOf[i];
            // Precedence: an inline object is always upright, then a combined style, then an
            // explicit orientation, and only then the table lookup.
            orientation[i] = s.Object != null ? VerticalOrientation.Upright
                : s.CombineUpright ? VerticalOrientation.Combined
                : s.TextOrientation switch
                {
                    TextOrientation.Upright => VerticalOrientation.Upright,
                    TextOrientation.Sideways => VerticalOrientation.Sideways,
                    _ => IsUpright(CodePoint(text, i))
                        ? VerticalOrientation.Upright : VerticalOrientation.Sideways
                };
        }
        // Digit combining may overwrite the per-character result. It must run before the break
        // clearing below, which reads Combined.
        CombineDigits(text, styleOf, orientation);
        var breaks = new BreakOpportunity[text.Length];
        // The scan runs to i == text.Length so the last segment is flushed. FindBreaks never sees
        // a hard-break character, and each hard break gets Mandatory on its own index.
        for (int start = 0, i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || Typesetter.IsHardBreak(text[i]))
            {
                if (i > start)
                {
                    LineBreaker.FindBreaks(text.AsSpan(start, i - start), breaks.AsSpan(start, i - start));
                }
                if (i < text.Length)
                {
                    breaks[i] = BreakOpportunity.Mandatory;
                }
                start = i + 1;
            }
        }
        for (int i = 0; i + 1 < text.Length; i++)
        {
            if (orientation[i] == VerticalOrientation.Combined
                && orientation[i + 1] == VerticalOrientation.Combined
                && ReferenceEquals(styleOf[i].Inline, styleOf[i + 1].Inline)
                && !Typesetter.IsHardBreak(text[i]) && !Typesetter.IsHardBreak(text[i + 1]))
            {
                // Breaks[i] is the opportunity after character i. Clearing it keeps two adjacent
                // combined characters of the same inline in one unbreakable unit.
                breaks[i] = BreakOpportunity.None;
            }
        }
        return new VerticalParagraph(text, styleOf, orientation, breaks, paragraph);
    }

    /// <summary>
    /// Column length needed to set [start, paragraph end) on one column, capped.
    /// The widest segment wins — a second paragraph's longer first line counts.
    /// </summary>
    public static double NaturalLength(
        VerticalParagraph paragraph, int start, double cap = double.PositiveInfinity,
        double firstIndent = 0, double restIndent = 0)
    {
        string text = paragraph.Text;
        double max = 0;
        for (int segStart = start, i = start; i <= text.Length; i++)
        {
            if (i == text.Length || Typesetter.IsHardBreak(text[i]))
            {
                int sStart = SkipSpaces(text, segStart, i), sEnd = TrimSpaces(text, sStart, i);
                // Only a segment that starts at the very beginning of the text takes the first
                // indent. Measuring from a later start uses the rest indent.
                double indent = segStart == 0 ? firstIndent : restIndent;
                // MeasureUpTo stops early past the cap, and Min clips its overshoot. For example,
                // cap 100, indent 10 and measure 95 give 100, and the method returns at once.
                max = Math.Max(max, Math.Min(indent + MeasureUpTo(paragraph, sStart, sEnd, cap), cap));
                if (max >= cap)
                {
                    return cap;
                }
                segStart = i + 1;
            }
        }
        return max;
    }

    /// <summary>
    /// Columns over [start, paragraph end) in breaking order, at most
    /// <paramref name="maxColumns"/>. A paragraph that would need more
    /// leaves its remainder unconsumed (<see cref="VerticalColumn.Next"/> less
    /// than the end) — callers polish with <see cref="Ellipsize"/>.
    /// </summary>
    public static List<VerticalColumn> Columns(
        VerticalParagraph paragraph, int start, double length, int maxColumns,
        double firstIndent = 0, double restIndent = 0)
    {
        string text = paragraph.Text;
        var result = new List<VerticalColumn>();
        if (start >= text.Length)
        {
            // A hard break at text end: the run wants another (empty) column.
            result.Add(Compose(paragraph, text.Length, text.Length, text.Length, false));
            return result;
        }
        // The last scanned chunk; a position inside it with no break before it
        // reuses its end instead of scanning again.
        int cuspStart = -1, cuspEnd = -1;
        // A zero or negative maxColumns still yields one column.
        int maxUnits = Math.Max(1, maxColumns);
        for (int start0 = start; start0 < text.Length && result.Count < maxUnits;)
        {
            // A fresh column starts after its break's spaces.
            int first = SkipSpaces(text, start0, text.Length);
            // The first line takes the first indent, the others the rest indent.
            double indent = Math.Clamp(start0 == 0 ? firstIndent : restIndent,
                0, Math.Max(0, length - paragraph.Paragraph.Size));
            double available = length - indent;
            double used = 0;
            int j = first, end = first;
            int next;
            int hardBreakAt = -1;           // the hard break that ended the column
            bool wrapped = false;
            while (true)
            {
                if (end >= text.Length || Typesetter.IsHardBreak(text[end]))
                {
                    hardBreakAt = end;
                    next = Math.Min(end + 1, text.Length);
                    break;
                }
                // Everything up to and including the next soft opportunity, measured as one piece.
                int chunkEnd = end;
                // After an emergency split, the next column starts inside the chunk just scanned.
                // Reusing its end avoids rescanning a long unbreakable chunk on every split.
                if (end > cuspStart && end < cuspEnd && paragraph.Breaks[end - 1] == BreakOpportunity.None)
                {
                    chunkEnd = cuspEnd;
                }
                else
                {
                    while (chunkEnd < text.Length && !Typesetter.IsHardBreak(text[chunkEnd])
                        && paragraph.Breaks[chunkEnd] == BreakOpportunity.None)
                    {
                        chunkEnd++;
                    }
                    // A chunk that stops at a hard break or the text end excludes that character.
                    // The check at the top of the loop ends the column there.
                    if (chunkEnd < text.Length && !Typesetter.IsHardBreak(text[chunkEnd]))
                    {
                        chunkEnd++;     // the opportunity counts with its chunk
                    }
                    cuspStart = end; cuspEnd = chunkEnd;
                }
                int trimmedEnd = TrimSpaces(text, end, chunkEnd);
                double cw = MeasureUpTo(paragraph, end, trimmedEnd, available + Epsilon);
                // With content already in the column, an overflowing chunk wraps whole. Only an
                // empty column falls through to the emergency split.
                if (used + cw > available + Epsilon && j > first)
                {
                    next = end;
                    wrapped = true;
                    break;
                }
                if (cw > available + Epsilon && j == first)
                {
                    // Emergency break: no soft opportunity fits, so the chunk is
                    // split at the widest fitting unit boundary.
                    next = j = Split(paragraph, end, trimmedEnd, available);
                    wrapped = true;
                    break;
                }
                used += cw + Measure(paragraph, trimmedEnd, chunkEnd);
                j = trimmedEnd;
                end = chunkEnd;
            }
            // The column shows [first, j) without trailing spaces. next can lie further on, past
            // those spaces or the hard break.
            result.Add(Compose(paragraph, first, j, next, wrapped, indent));
            start0 = next;
            // The text ended on a hard break: set the empty column that follows it.
            if (hardBreakAt == text.Length - 1 && result.Count < maxUnits)
            {
                result.Add(Compose(paragraph, text.Length, text.Length, text.Length, false));
            }
        }
        return result;
    }

    /// <summary>Advance of [start, end) along the reading axis: the sum of each
    /// piece's own advance.</summary>
    public static double Measure(VerticalParagraph paragraph, int start, int end)
    {
        double advance = 0;
        for (int i = start; i < end;)
        {
            // A piece ends where orientation or drawing style changes, so each piece is measured
            // with a single style.
            int e = PieceEnd(paragraph, i, end);
            advance += Advance(paragraph.Text[i..e], paragraph.StyleOf[i], paragraph.OrientationOf[i]);
            i = e;
        }
        return advance;
    }

    /// <summary>Advance along the reading axis for one same-run, same-axis slice —
    /// the element every other measure is assembled from.</summary>
    public static double Advance(string text, TextStyle style, VerticalOrientation orientation)
        => Advance(text, style, orientation, out _);

    /// <summary>Advance plus measured units: inline objects advance by their
    /// height, combined pieces by one em, upright glyphs by their vertical
    /// metrics and sideways glyphs by their horizontal widths.</summary>
    public static double Advance(
        string text, TextStyle style, VerticalOrientation orientation, out int units)
    {
        units = 0;
        if (text.Length == 0)
        {
            return 0;
        }
        if (style.Object is { } obj)
        {
            // Each UTF-16 character of an object run counts as one unit of the object's height.
            units = text.Length;
            return text.Length * obj.Height;
        }
        if (orientation == VerticalOrientation.Combined)
        {
            units = 1;
            // A combined group takes one em whatever its length. For example, "12" at size 10 with
            // letter spacing 1 advances 11.
            return style.Size + style.LetterSpacing;
        }
        if (style.Embedded is { IsColor: false } face)
        {
            var shown = Typesetter.Shown(text.AsSpan(), face);
            if (shown.Length == 0)
            {
                return 0;
            }
            string language = Typesetter.ShapingLanguage(style);
            double seeded;
            if (orientation != VerticalOrientation.Upright)
            {
                seeded = face.Measure(shown, false, style.Features, language);
                units = face.Codes(shown, false, style.Features, language);
            }
            else
            {
                (seeded, units) = face.MeasureVertical(shown, style.Features);
            }
            // Font measures are in 1/1000 em. For example, 2000 at size 12 with spacing 0.5 over 2
            // units gives 24 + 1 = 25.
            return seeded * style.Size / 1000.0 + style.LetterSpacing * units;
        }
        // Invisible characters take no advance; a surrogate pair counts once.
        double advance = 0;
        for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
        {
            if (Garrarix.Pdf.Text.UnicodeProperties.IsInvisible(text[i]))
            {
                continue;
            }
            units++;
            advance += (orientation == VerticalOrientation.Upright
                ? EmHeight(style) : CharWidth(text, i, style)) + style.LetterSpacing;
        }
        return advance;
    }

    /// <summary>
    /// Distributes a column's unused length evenly between its units along the
    /// reading axis. Combined pieces count as one unit — tate-chū-yoko never spreads.
    /// </summary>
    public static VerticalColumn Justify(VerticalColumn column, double length)
    {
        int units = column.Pieces.Sum(p => p.Units);
        double slack = length - column.Length;
        // Fewer than two units leave no gap to widen. A column already at or over length is
        // returned unchanged.
        if (units < 2 || slack <= Epsilon)
        {
            return column;
        }
        // For example, length 100, column 88 and 5 units give per = 3. The 4 gaps add 12, so the
        // column ends at 100.
        double per = slack / (units - 1);       // no space after the last unit
        var pieces = new List<VerticalPiece>(column.Pieces.Count);
        double offset = column.Pieces[0].Offset;    // honours a first line's indent
        for (int i = 0; i < column.Pieces.Count; i++)
        {
            VerticalPiece p = column.Pieces[i];
            // Every unit gets a gap except the very last one in the column. Extra records the
            // added per-unit spacing.
            double advance = p.Advance + (i == column.Pieces.Count - 1 ? p.Units - 1 : p.Units) * per;
            pieces.Add(p with { Offset = offset, Advance = advance, Extra = p.Extra + per });
            offset += advance;
        }
        return column with { Pieces = pieces, Length = offset };
    }

    /// <summary>
    /// Rewrites an overflowing last column: the fitting unit-aligned prefix,
    /// then an ellipsis (U+2026 where the style can show it, three full stops
    /// otherwise), with the column's length grown by the ellipsis's advance.
    /// </summary>
    public static VerticalColumn Ellipsize(VerticalParagraph paragraph, VerticalColumn column, double length)
    {
        string text = paragraph.Text;
        double offset = column.Pieces.Count > 0 ? column.Pieces[0].Offset : 0;
        // The marker takes the style of the column's last character. An empty column uses the
        // paragraph style.
        TextStyle style = column.End > column.Start ? paragraph.StyleOf[column.End - 1] : paragraph.Paragraph;
        if (style.Object != null || style.CombineUpright)
        {
            style = paragraph.Paragraph;         // the marker wears the paragraph's own style
        }
        string marker = CanShow(style, '…') ? "…" : "...";
        // The marker is never combined. Mixed orientation is set sideways.
        var orientation = style.TextOrientation == TextOrientation.Upright
            ? VerticalOrientation.Upright : VerticalOrientation.Sideways;
        double mw = Advance(marker, style, orientation, out int munits);
        int end = column.End;
        // Each pass drops one whole unit from the end. If even the marker alone does not fit, the
        // prefix shrinks to empty and the marker runs past length.
        while (end > column.Start && offset + Measure(paragraph, column.Start, end) + mw > length + Epsilon)
        {
            int prev = column.Start, i = column.Start;
            while (i < end) { prev = i; i = NextUnit(paragraph, i, end); }
            end = prev;
        }
        end = TrimSpaces(text, column.Start, end);
        // Keeping column.Next leaves the remainder unconsumed for the caller.
        VerticalColumn polish = Compose(paragraph, column.Start, end, column.Next, true, offset);
        var pieces = new List<VerticalPiece>(polish.Pieces) { new(polish.Length, mw, marker, style, orientation, munits) };
        return polish with
        {
            Pieces = pieces,
            Length = polish.Length + mw,
            Pitch = Math.Max(polish.Pitch, style.Size * paragraph.Paragraph.LineHeight)
        };
    }

    private static bool CanShow(TextStyle style, char c)
        => style.Embedded is { } f ? f.Has(c) : style.Font.CanEncode(c);

    /// <summary>
    /// Tate-chū-yoko: a run of ASCII digits no longer than the style's
    /// CombineDigits, and not preceded by a digit, is set as one combined piece.
    /// </summary>
    private static void CombineDigits(string text, TextStyle[] styleOf, VerticalOrientation[] orientationOf)
    {
        for (int i = 0; i < text.Length;)
        {
            if (!char.IsAsciiDigit(text[i]) || styleOf[i].CombineDigits == 0 || styleOf[i].Object != null)
            {
                i++;
                continue;
            }
            int j = i + 1;
            // A run continues only while digits keep combining enabled and stay in the same
            // inline.
            while (j < text.Length && char.IsAsciiDigit(text[j])
                && styleOf[j].CombineDigits > 0 && Equals(styleOf[j].Inline, styleOf[i].Inline))
            {
                j++;
            }
            // For example, with CombineDigits 2, "12" is combined and "123" stays as it is. A run
            // that continues a preceding digit is never combined.
            if (j - i <= styleOf[i].CombineDigits
                && !(i > 0 && char.IsAsciiDigit(text[i - 1])))
            {
                orientationOf.AsSpan(i, j - i).Fill(VerticalOrientation.Combined);
            }
            i = j;
            // Digits after j that broke the style test are skipped too, so none of them starts a
            // new run.
            while (i < text.Length && char.IsAsciiDigit(text[i]))
            {
                i++;
            }
        }
    }

    /// <summary>The em-square a typesetter paces by: ascent + descent of the
    /// style in 1/1000 em, scaled to points — the CJK em box, not the line.</summary>
    public static double EmHeight(TextStyle style)
        => (Typesetter.Ascent(style) - Typesetter.Descent(style)) * style.Size / 1000.0;

    /// <summary>Advance of one sideways glyph: the font's horizontal advance,
    /// with '?' standing in for what a standard font cannot encode.</summary>
    public static double CharWidth(string text, int index, TextStyle style)
    {
        if (style.Embedded is { } face)
        {
            int code = CodePoint(text, index);
            return face.Advance(code) * style.Size / 1000.0;
        }
        // A surrogate half cannot be shown on its own by a standard font, so it is measured as
        // '?'.
        char spelled = !char.IsSurrogate(text[index]) && style.Font.CanEncode(text[index]) ? text[index] : '?';
        return Garrarix.Pdf.Fonts.PdfStandardFontMetrics.For(style.Font)
            .GetWidth(spelled) * style.Size / 1000.0;
    }

    /// <summary>The string a standard font shows for a run: invisible
    /// characters and low surrogates dropped, unencodable marks as '?'.</summary>
    public static string StandardText(string text, Garrarix.Pdf.Graphics.PdfStandardFont font)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (!char.IsLowSurrogate(ch) && !Garrarix.Pdf.Text.UnicodeProperties.IsInvisible(ch))
            {
                // A low surrogate was dropped above, so a pair becomes a single '?', matching the
                // single unit Advance counts.
                sb.Append(!char.IsSurrogate(ch) && font.CanEncode(ch) ? ch : '?');
            }
        }
        return sb.ToString();
    }

    private static bool SamePiece(TextStyle a, TextStyle b)
        => a.Object == null && b.Object == null && a.Size == b.Size && a.LetterSpacing == b.LetterSpacing
            && a.Features == b.Features && ReferenceEquals(a.Embedded, b.Embedded)
            && ReferenceEquals(a.Font, b.Font) && Equals(a.Color, b.Color) && a.Bold == b.Bold
            && a.Italic == b.Italic && a.CombineUpright == b.CombineUpright
            && Equals(a.Inline, b.Inline) && a.Underline == b.Underline && a.Strike == b.Strike;

    private static int PieceEnd(VerticalParagraph paragraph, int start, int end)
    {
        TextStyle style = paragraph.StyleOf[start];
        VerticalOrientation orientation = paragraph.OrientationOf[start];
        int i = start + 1;
        while (i < end
            && paragraph.OrientationOf[i] == orientation
            && (ReferenceEquals(paragraph.StyleOf[i], style) || SamePiece(paragraph.StyleOf[i], style)))
        {
            i++;
        }
        return i;
    }

    private static VerticalColumn Compose(
        VerticalParagraph paragraph, int start, int end, int next, bool wrapped, double indent = 0)
    {
        var pieces = new List<VerticalPiece>();
        double offset = indent;
        double pitch = paragraph.BasePitch;
        for (int i = start; i < end;)
        {
            int e = PieceEnd(paragraph, i, end);
            TextStyle style = paragraph.StyleOf[i];
            string slice = paragraph.Text[i..e];
            double advance = Advance(slice, style, paragraph.OrientationOf[i], out int units);
            pieces.Add(new VerticalPiece(
                offset, advance, slice, style, paragraph.OrientationOf[i], units));
            // Pitch is the cross-axis width. It is an object's width or the size times line
            // height, never below the base pitch.
            pitch = Math.Max(pitch, style.Object?.Width ?? style.Size * paragraph.Paragraph.LineHeight);
            offset += advance;
            i = e;
        }
        return new VerticalColumn(start, end, next, pieces, offset, pitch, wrapped);
    }

    /// <summary>Widest unit-aligned prefix from start that fits in length —
    /// exponential then binary search over unit boundaries.</summary>
    private static int Split(VerticalParagraph paragraph, int start, int end, double length)
    {
        // Unit boundaries, collected as the probes need them; the first is
        // always one unit up, so even a wide single unit has a candidate.
        var units = new List<int> { NextUnit(paragraph, start, end) };
        bool Fits(int k)
        {
            // Boundaries are gathered lazily. An index past the last boundary does not fit.
            while (units.Count <= k && units[^1] < end)
            {
                units.Add(NextUnit(paragraph, units[^1], end));
            }
            return k < units.Count && Measure(paragraph, start, units[k]) <= length + Epsilon;
        }
        // Probes 1, 2, 4 and so on move lo through 0, 1, 3, 7. hi = lo + step is then the first
        // probe that failed, and the binary search narrows between them. Each probe measures from
        // start.
        int lo = 0, step = 1;
        while (Fits(lo + step))
        {
            lo += step;
            step *= 2;
        }
        int hi = lo + step;
        while (hi - lo > 1)
        {
            int mid = lo + (hi - lo) / 2;
            if (Fits(mid)) { lo = mid; } else { hi = mid; }
        }
        return units[lo];
    }

    /// <summary>Measure with an early out once a doubling prefix passes limit.
    /// A fit reports the exact length; a miss reports some length above the
    /// limit.</summary>
    private static double MeasureUpTo(VerticalParagraph paragraph, int start, int end, double limit)
    {
        // Prefixes of 64, 128, 256 and more characters are tried. Text of at most 64 characters is
        // measured whole.
        for (int probe = 0x40; start + probe < end; probe *= 2)
        {
            // A cut after a high surrogate moves one further so the pair stays whole. Because
            // start + probe < end, this never passes end.
            int pend = char.IsHighSurrogate(paragraph.Text[start + probe - 1]) ? start + probe + 1 : start + probe;
            double total = Measure(paragraph, start, pend);
            if (total > limit)
            {
                return total;
            }
        }
        return Measure(paragraph, start, end);
    }

    /// <summary>End of the annotation unit at i: a combined piece is one unit,
    /// otherwise a base plus the combining marks under it.</summary>
    private static int NextUnit(VerticalParagraph paragraph, int i, int end)
    {
        string text = paragraph.Text;
        if (paragraph.OrientationOf[i] == VerticalOrientation.Combined)
        {
            // A combined run extends only while no break opportunity separates its characters.
            int k = i + 1;
            while (k < end && paragraph.OrientationOf[k] == VerticalOrientation.Combined
                && paragraph.Breaks[k - 1] == BreakOpportunity.None)
            {
                k++;
            }
            return k;
        }
        int j = i + (char.IsSurrogatePair(text, i) ? 2 : 1);
        while (j < end && CharUnicodeInfo.GetUnicodeCategory(text, j) is
            UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
        {
            j += char.IsSurrogatePair(text, j) ? 2 : 1;
        }
        // The clamp matters when a surrogate pair straddles end.
        return Math.Min(j, end);
    }

    private static int CodePoint(string text, int index)
        => char.IsSurrogatePair(text, index) ? char.ConvertToUtf32(text[index], text[index + 1]) : text[index];

    private static int SkipSpaces(string text, int start, int end)
    {
        // Only U+0020 counts as a space here. Other space characters are measured as text.
        while (start < end && text[start] == ' ')
        {
            start++;
        }
        return start;
    }

    private static int TrimSpaces(string text, int start, int end)
    {
        while (end > start && text[end - 1] == ' ')
        {
            end--;
        }
        return end;
    }
}
