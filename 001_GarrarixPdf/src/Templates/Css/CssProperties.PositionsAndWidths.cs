/*
 * Maps CSS values for background size, repeat and position, box widths and their limits, colours,
 * one-to-four-value shorthands and column counts onto the layout engine's own types. The
 * background helpers read a component list and return tuples or anchors to their callers. Width,
 * BoxWidthLimit and ColumnCount instead record their results in the CssMapContext through Add, as
 * a style action, a named number, or both. Values that can be read but that the engine cannot use
 * are reported through NotApplied and skipped. Values that cannot be read throw FormatException,
 * with the offending text rebuilt by CssComponent.ToCss.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// CSS properties mapped onto the styling the layout engine already has.
/// </summary>
internal static partial class CssProperties
{
    /// <summary>
    /// 'background-size': cover, contain, auto, or one or two lengths and
    /// percentages. Anything else is not a size, and the error carries the value
    /// back in <see cref="CssComponent.ToCss"/> form.
    /// </summary>
        private static (Fit Fit, Length? Width, Length? Height)? SizeOf(List<CssComponent> parts, CssMapContext context)
    {
        // Only a single identifier can be a keyword, and it is lowercased so the match ignores
        // case.
        var keyword = parts.Count == 1 && parts[0].Is(CssTokenKind.Ident) ? parts[0].Token.Value.ToLowerInvariant() : null;
        if (keyword is "cover" or "contain" or "auto")
        {
            // auto alone maps to Fit.None, so no explicit size is built for it.
            return keyword switch
            {
                "cover" => (Fit.Cover, null, null),
                "contain" => (Fit.Contain, null, null),
                _ => (Fit.None, null, null),
            };
        }
        // This branch takes one or two parts, each a size length or the word auto, so two-part
        // forms such as 20mm auto or auto 50% land here; a lone auto was already handled above.
        if (parts.Count is >= 1 and <= 2 && parts.All(p => IsSizeLength(p) || (p.Is(CssTokenKind.Ident) && p.Token.Value.Equals("auto", StringComparison.OrdinalIgnoreCase))))
        {
            // With one part the height slot is null, so 20mm gives (Explicit, 20mm, null).
            return (Fit.Explicit, OptionalLength(parts[0], context), parts.Count == 2 ? OptionalLength(parts[1], context) : null);
        }
        throw new FormatException($"'{CssComponent.ToCss(parts)}' is not a background size; write cover, contain, auto, or one or two lengths or percentages, such as 20mm auto.");
    }

    /// <summary>
    /// 'background-repeat', one or two keywords. repeat-x and repeat-y name one
    /// axis and mean repeat on it, no-repeat on the other; the first keyword
    /// is the x axis's.
    /// </summary>
        private static (PictureRepeat, PictureRepeat) BackgroundRepeat(IReadOnlyList<CssComponent> value)
    {
        // Parts that are not identifiers are turned back into CSS text, so they fail the keyword
        // checks below and end in the error.
        var words = CssValues.Parts(value).Select(p => p.Is(CssTokenKind.Ident) ? p.Token.Value.ToLowerInvariant() : CssComponent.ToCss(new[] { p })).ToList();
        if (words is [var single])
        {
            if (single == "repeat-x") return (PictureRepeat.Repeat, PictureRepeat.NoRepeat);
            if (single == "repeat-y") return (PictureRepeat.NoRepeat, PictureRepeat.Repeat);
            // Any other single word must be one that RepeatKeyword accepts, and it then applies to
            // both axes; a word it rejects falls through to the error.
            if (RepeatKeyword(single) is { } taken) return (taken, taken);
        }
        else if (words is [var x, var y] && RepeatKeyword(x) is { } first && RepeatKeyword(y) is { } second)
        {
            // Two words are taken in x, y order, so space no-repeat gives (Space, NoRepeat).
            return (first, second);
        }
        throw new FormatException($"'{CssComponent.ToCss(value)}' is not a background repeat; write repeat, no-repeat, repeat-x, repeat-y, space or round, or two of repeat, no-repeat, space and round.");
    }

    /// <summary>
    /// For example, (NoRepeat, NoRepeat) gives Repeat false with no modes, while (Round, NoRepeat)
    /// gives Repeat true and keeps the pair.
    /// </summary>
    private static BackgroundPictureProps Repeat((PictureRepeat, PictureRepeat) modes)
    {
        // Space and round also count as repeating here.
        // Modes are kept only when the two axes differ or use space or round; the Repeat flag
        // alone covers repeat on both axes and no-repeat on both.
        return new BackgroundPictureProps
        {
            Repeat = modes.Item1 != PictureRepeat.NoRepeat || modes.Item2 != PictureRepeat.NoRepeat,
            RepeatModes = modes is (PictureRepeat.Repeat, PictureRepeat.Repeat) or (PictureRepeat.NoRepeat, PictureRepeat.NoRepeat) ? null : modes,
        };
    }

    /// <summary>
    /// 'background-position': one or two keywords give an anchor; otherwise up
    /// to four keyword or length-and-percentage offsets. A duplicated axis, or a
    /// keyword plus an offset on the same axis, is invalid.
    /// </summary>
        private static (Anchor Anchor, (PicturePosition X, PicturePosition Y)? Offset)? BackgroundPosition(List<CssComponent> parts, CssMapContext context)
    {
        // Two parts, or one identifier, may be a pure keyword form; two parts with a length among
        // them fall through to the offset path.
        if (parts is [_, _] || (parts is [_] && parts.All(p => p.Is(CssTokenKind.Ident))))
        {
            if (parts.All(p => p.Is(CssTokenKind.Ident)))
            {
                // An all-keyword value yields only an anchor, so right top gives TopRight, and the
                // offset stays null.
                return (KeywordPosition(parts), default);
            }
        }
        // Every offset form is paired with the top-left anchor, and the position itself is carried
        // by the offset pair.
        var anchor = Anchor.TopLeft;
        var offset = OffsetPosition(parts, context);
        return (anchor, offset);
    }

        /// <summary>
        /// Returns an (x, y) pair. With one or two parts the order is fixed as x then y. With three
        /// or four parts, each keyword names its own axis and may be followed by its own length.
        /// </summary>
        private static (PicturePosition X, PicturePosition Y) OffsetPosition(List<CssComponent> parts, CssMapContext context)
    {
        // Keywords become percentages along their axis: left and top give 0%, right and bottom
        // give 100%, and any other word gives 50%.
        static PicturePosition Edge(string keyword) => keyword switch
        {
            "left" or "top" => new PicturePosition(false, new Length(0, LengthUnit.Percent)),
            "right" or "bottom" => new PicturePosition(false, new Length(100, LengthUnit.Percent)),
            _ => new PicturePosition(false, new Length(50, LengthUnit.Percent)),
        };

        // There must be one to four parts, and every part must either give a word through
        // LowerIdent or be a size length.
        if (parts.Count is < 1 or > 4 || parts.Any(p => LowerIdent(p) is null && !IsSizeLength(p))) throw PositionError(parts);
        if (parts.Count <= 2)
        {
            // The first of one or two parts is the x position, so top or bottom there is an error;
            // a length is taken as it is.
            var first = LowerIdent(parts[0]) is { } keyword
                ? keyword is "top" or "bottom" ? throw PositionError(parts) : Edge(keyword)
                : new PicturePosition(false, RequiredLength(parts[0], context));
            // A missing second part means the vertical centre, and left or right in the y slot is
            // an error; for example, 20mm bottom gives (20mm, 100%).
            var second = parts.Count == 1 ? Edge("center")
                : LowerIdent(parts[1]) is { } keyword2
                    ? keyword2 is "left" or "right" ? throw PositionError(parts) : Edge(keyword2)
                    : new PicturePosition(false, RequiredLength(parts[1], context));
            return (first, second);
        }
        PicturePosition? horizontal = default, vertical = default;
        for (var index = 0; index < parts.Count; index++)
        {
            // From three parts on, each step must start at a keyword, and a length may only follow
            // a keyword.
            var word = LowerIdent(parts[index]) ?? throw PositionError(parts);
            // A keyword followed by a length takes that length, and index is advanced so the loop
            // skips it; for example, right 10mm bottom 5mm reads as two keyword-and-length pairs.
            var length = index + 1 < parts.Count && LowerIdent(parts[index + 1]) is null ? RequiredLength(parts[index += 1], context) : (Length?)null;
            // center takes no offset, so center 10mm is rejected.
            if (word == "center" && length is not null) throw PositionError(parts);
            // An offset from right or bottom is built with true as its first argument; a bare
            // keyword falls back to the Edge percentage.
            var position = length is { } length2 ? new PicturePosition(word is "right" or "bottom", length2) : Edge(word);
            switch (word)
            {
                case "left" or "right":
                    // Each axis may be set only once, so a second left or right is rejected.
                    if (horizontal is null) { horizontal = position; break; }
                    throw PositionError(parts);
                case "top" or "bottom":
                    if (vertical is null) { vertical = position; break; }
                    throw PositionError(parts);
                // center becomes the horizontal value when the vertical axis is already taken or
                // the next word is top or bottom. For example, center top 10mm gives (50%, top
                // 10mm).
                case "center" when horizontal is null && (vertical is not null || (index + 1 < parts.Count && LowerIdent(parts[index + 1]) is "top" or "bottom")):
                    horizontal = position;
                    break;
                // Otherwise center fills the vertical axis if it is free; a center that comes when
                // both axes are filled reaches the error.
                case "center" when vertical is null:
                    vertical = position;
                    break;
                default:
                    throw PositionError(parts);
            }
        }
        // An axis left unset falls back to centre.
        return (horizontal ?? Edge("center"), vertical ?? Edge("center"));
    }

    /// <summary>
    /// Each axis is scored 0, 1 or 2 for start, centre or end. A word naming an axis that is
    /// already set, or any other word, hits the error, so top bottom is rejected while center
    /// center is accepted.
    /// </summary>
    private static Anchor KeywordPosition(List<CssComponent> parts)
    {
        int? horizontal = default, vertical = default;
        foreach (var keyword in parts.Select(p => p.Token.Value.ToLowerInvariant()))
        {
            switch (keyword)
            {
                case "left" when horizontal is null: horizontal = 0; break;
                case "right" when horizontal is null: horizontal = 2; break;
                case "top" when vertical is null: vertical = 0; break;
                case "bottom" when vertical is null: vertical = 2; break;
                case "center": break;
                default:
                    throw new FormatException($"'{CssComponent.ToCss(parts)}' is not a background position; write for example center, right top or left bottom.");
            }
        }
        // An axis that no keyword named scores 1, centre, so left alone gives (0, 1), which is
        // LeftMiddle; (2, 2) falls to the last arm, BottomRight.
        return (horizontal ?? 1, vertical ?? 1) switch
        {
            (0, 0) => Anchor.TopLeft,
            (1, 0) => Anchor.TopCenter,
            (2, 0) => Anchor.TopRight,
            (0, 1) => Anchor.LeftMiddle,
            (1, 1) => Anchor.Center,
            (2, 1) => Anchor.RightMiddle,
            (0, 2) => Anchor.BottomLeft,
            (1, 2) => Anchor.BottomCenter,
            _ => Anchor.BottomRight,
        };
    }

    /// <summary>
    /// Records width as three separate context entries: the style action, a points value and a
    /// percentage.
    /// </summary>
    private static void Width(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        switch (CssValues.Keyword(value))
        {
            // auto records nothing, so the width stays unset.
            case "auto": return;
            case { } word: context.NotApplied("width", $"'{word}' is not supported; give a length or a percentage, such as width: 60mm"); return;
        }
        if (MixedPercentage(value)) { context.NotApplied("width", $"'{CssComponent.ToCss(value)}' mixes a percentage into calc(); give a length or a percentage"); return; }
        // The width keeps its own unit, so a percentage stays relative in the style action below.
        var width = NonNegative(Relative(value, context.Lengths), value);
        // Points are only worked out when no percentage is present, with the percent base cleared;
        // a percentage width gets 0 here.
        var points = !HasPercentage(value) ? CssValues.Length(value, context.Lengths with { Percent = null }) : 0;
        context.Add("width", s => s.BoxWidth(width, null, null), null);
        // A points value of zero, whether it comes from a percentage or from width: 0, is stored
        // as null.
        context.Add("width-points", null, points > 0 ? points : null);
        // The percent entry carries a number only when the width is itself a percentage, so 60%
        // stores 60.
        context.Add("width-percent", null, width.Unit == LengthUnit.Percent ? width.Value : null);
    }

    /// <summary>
    /// Shared by min-width and max-width; name selects which BoxWidth slot the limit goes into.
    /// </summary>
    private static void BoxWidthLimit(string name, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        switch (CssValues.Keyword(value))
        {
            // none and auto both mean no limit, so nothing is recorded.
            case "none" or "auto": return;
            case { } word: context.NotApplied(name, $"'{word}' is not supported; give a length or a percentage"); return;
        }
        if (MixedPercentage(value)) { context.NotApplied(name, $"'{CssComponent.ToCss(value)}' mixes a percentage into calc(); give a length or a percentage"); return; }
        var limit = NonNegative(Relative(value, context.Lengths), value);
        // Unlike Width, points stay null rather than 0 when a percentage is present, and a zero
        // limit is kept as 0.
        double? points = !HasPercentage(value) ? CssValues.Length(value, context.Lengths with { Percent = null }) : null;
        // min-width fills the second BoxWidth slot; any other name fills the third, and default
        // leaves the second slot empty.
        var apply = name == "min-width" ? new Action<IStyle>(s => s.BoxWidth(null, limit, null))
            : s => s.BoxWidth(null, default, limit);
        context.Add(name, apply, null);
        context.Add($"{name}-points", null, points);
        context.Add($"{name}-percent", null, limit.Unit == LengthUnit.Percent ? limit.Value : null);
    }

    /// <summary>The colour of a value part, or null if it is a gradient or a
    /// picture rather than one.</summary>
        private static PdfColor? TryColor(CssComponent part)
    {
        // Url tokens and url or gradient functions are never treated as colours.
        if (part.FunctionName is "url" or "linear-gradient" or "radial-gradient" or "conic-gradient" or "repeating-linear-gradient" or "repeating-radial-gradient" || part.Is(CssTokenKind.Url)) return null;
        // Any part that CssValues.Color rejects with a FormatException also yields null rather
        // than an error.
        try { return CssValues.Color(part); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// One to four values, each read alike; the value when all of them agree,
    /// otherwise null.
    /// </summary>
        private static double? Uniform(IReadOnlyList<CssComponent> value, CssLengthBase lengths, string name, Func<CssComponent, CssLengthBase, double>? read = null)
    {
        var parts = CssValues.Parts(value);
        // Fewer than one part, or more than four, is an error rather than null.
        if (parts is not [_] and not [_, _] and not [_, _, _] and not [_, _, _, _]) throw new FormatException($"'{CssComponent.ToCss(value)}' is not a {name}; write one to four values.");
        // When no reader is given, each part is read as a number through CssValues.Number.
        read ??= (CssComponent p, CssLengthBase l) => CssValues.Number(p, l);
        // Distinct compares the values exactly, so three equal values give that one value, while 1
        // 2 gives null.
        var sides = parts.Select(p => read(p, lengths)).Distinct().ToList();
        if (sides.Count != 1) return null;
        return sides[0];
    }

    /// <summary>'columns' and 'column-count': a count from 1 to 12, or auto.
    /// A width given in 'columns' is checked but does not set the columns.</summary>
        private static void ColumnCount(String name, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var parts = CssValues.Parts(value);
        int? count = default;
        foreach (var part in parts)
        {
            double number;
            // Only the first whole number from 1 to 12 is taken; a second number, or a value such
            // as 2.5 or 13, falls through to the error.
            if (part.Is(CssTokenKind.Number) && (number = part.Token.Number) is var number2 && number2 == Math.Floor(number2) && number >= 1 && number <= 12 && count is null) { count = (int)number; continue; }
            // auto is skipped, so auto 3 and 3 auto both give 3.
            if (part.Is(CssTokenKind.Ident) && part.Token.Value.Equals("auto", StringComparison.OrdinalIgnoreCase)) continue;
            // For columns, a width is still checked as a non-negative length, then reported as not
            // applied and skipped; column-count rejects widths.
            if (name == "columns" && (part.Is(CssTokenKind.Dimension) || part.FunctionName == "calc")) { NonNegative(CssValues.Length(part, context.Lengths with { Percent = null }), new[] { part }); context.NotApplied("columns", "a column width does not set the columns; give a count, such as columns: 2"); continue; }
            throw new FormatException($"'{CssComponent.ToCss(value)}' is not a column count from 1 to 12, or auto.");
        }
        var count2 = parts is [_] or [_, _] ? count : null;
        // The part count is checked only after the loop, so a bad part is reported before a value
        // with too many parts.
        if (parts.Count > 2 || parts.Count == 0) throw new FormatException($"'{CssComponent.ToCss(value)}' is not a column count from 1 to 12, or auto.");
        // When there is no count, as with auto alone, 0 is stored.
        context.Add("column-count", null, count2 ?? 0);
    }
}
