/*
 * Decides how each replace target's replacement will be drawn and whether it fits the space the
 * original took. The choices are encoding it in the original font in place, encoding it with
 * glyphs added by a subset extender, or drawing it with an overlay font. Plan makes one pass per
 * target. When the overflow fallback is Clip and that pass overflows, it binary-searches for the
 * longest grapheme-cluster prefix that fits. The extender is marked before planning and rolled
 * back to the mark between trial passes. At commit it is rolled back again unless the final plan
 * writes in place using extension glyphs. Results land on the target's Outcome, Reason, Scale,
 * Width and Pieces.
 */
using Garrarix.Pdf.Extract.FontDecoding;
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Redaction;

internal static class ReplacementPlanner
{
    /// <summary>
    /// The replacement may be up to 0.5% wider than the available space and still fit. For example,
    /// 100.4 needed over 100 available gives a ratio of 1.004, which passes.
    /// </summary>
    private const double Tolerance = 1.005;

    public static void Plan(
        List<ReplaceTarget> targets,
        Dictionary<TextFont, Dictionary<string, byte[]>> observed,
        PdfReplaceOptions options,
        SubsetExtender? extender,
        OverlayFont overlay)
    {
        foreach (ReplaceTarget target in targets)
        {
            Plan(target, observed, options, extender, overlay);
        }
    }

    private static void Plan(
        ReplaceTarget target,
        Dictionary<TextFont, Dictionary<string, byte[]>> observed,
        PdfReplaceOptions options,
        SubsetExtender? extender,
        OverlayFont overlay)
    {
        // Glyphs added during trial passes can be discarded back to this mark. Without an extender
        // the mark is 0 and unused.
        int mark = extender?.Mark() ?? 0;
        target.Overflowed = false;
        PlanOnce(target, observed, options, extender, overlay);
        // Only the Clip fallback truncates. Any other result, including skips for other reasons,
        // is committed as is.
        if (options.OverflowFallback != ReplaceOverflowFallback.Clip || !IsOverflow(target))
        {
            Commit(target, extender, mark);
            return;
        }

        string full = target.Replacement;
        // These are the start indices of the grapheme clusters, so a prefix never splits a
        // combining sequence.
        int[] clusters = StringInfo.ParseCombiningCharacters(full);
        int low = 0;
        int high = clusters.Length;
        // A prefix of m clusters is full[..clusters[m]]. Low is the count taken to fit, with 0
        // meaning empty, and high is a count known to overflow. For example, with 5 clusters:
        // middle 2 fits so low becomes 2, then middle 3 overflows so high becomes 3, and the loop
        // stops keeping 2 clusters.
        while (high - low > 1)
        {
            int middle = (low + high) / 2;
            target.Replacement = full[..clusters[middle]];
            // Each trial starts from the mark, so glyphs added by an earlier and longer trial do
            // not carry over.
            extender?.Rollback(mark);
            PlanOnce(target, observed, options, extender, overlay);
            if (IsOverflow(target))
            {
                high = middle;
            }
            else
            {
                low = middle;
            }
        }

        // Low of 0 means even the first cluster overflowed, so the replacement becomes empty.
        target.Replacement = low == 0 ? string.Empty : full[..clusters[low]];
        extender?.Rollback(mark);
        // The chosen prefix is replanned from a clean extender state, because the last trial may
        // have used a different length.
        PlanOnce(target, observed, options, extender, overlay);
        // This flag is set whatever the final pass returned, so the shortening is visible to
        // callers.
        target.Overflowed = true;
        Commit(target, extender, mark);
    }

    private static void Commit(ReplaceTarget target, SubsetExtender? extender, int mark)
    {
        // Extension glyphs survive only when the committed plan writes in place and used at least
        // one extension. Otherwise they are discarded back to the mark.
        if (extender is not null && (!target.IsWrittenInPlace || !target.ExtendsFont))
        {
            extender.Rollback(mark);
        }
    }

    private static bool IsOverflow(ReplaceTarget target)
        => target.Outcome == PdfReplaceOutcome.Skipped && target.Reason == PdfReplaceSkipReason.Overflow;

    private static void PlanOnce(
        ReplaceTarget target,
        Dictionary<TextFont, Dictionary<string, byte[]>> observed,
        PdfReplaceOptions options,
        SubsetExtender? extender,
        OverlayFont overlay)
    {
        // Plan can run this several times on the same target, so each pass starts with no pieces
        // and no extension.
        target.Pieces.Clear();
        target.ExtendsFont = false;
        // The checks run in this order, and the first one that fails sets the skip reason.
        if (target.FirstGlyph < 0 || target.Font is null)
        {
            Skip(target, PdfReplaceSkipReason.NotInContent);
            return;
        }

        if (target.Vertical)
        {
            Skip(target, PdfReplaceSkipReason.VerticalText);
            return;
        }

        if (target.SpansLines)
        {
            Skip(target, PdfReplaceSkipReason.SpansLines);
            return;
        }

        if (options.Strategy == PdfReplaceStrategy.Overlay)
        {
            PlanOverlay(target, options, overlay);
            return;
        }

        // Codes already observed for this font take priority inside Encode. The dictionary is null
        // when nothing was recorded for the font.
        if (!Encode(target, observed.GetValueOrDefault(target.Font), extender))
        {
            if (options.Strategy == PdfReplaceStrategy.InPlaceThenOverlay)
            {
                // Encode may have added pieces before it failed, so they are dropped before
                // falling back to the overlay.
                target.Pieces.Clear();
                PlanOverlay(target, options, overlay);
                return;
            }

            Skip(target, target.EncodeFailure);
            return;
        }

        // Span divided by UnitLength is compared with the width times horizontal scaling. A unit
        // length at or near zero makes available 0, so Fit treats any nonzero width as overflow.
        double available = target.UnitLength > 1e-9 ? target.Span / target.UnitLength : 0;
        Fit(
            target,
            target.Width * target.HorizontalScaling,
            available,
            target.ExtendsFont ? PdfReplaceOutcome.ExtendedSubset : PdfReplaceOutcome.RewroteInPlace,
            options);
    }

    private static bool Encode(
        ReplaceTarget target,
        Dictionary<string, byte[]>? codes,
        SubsetExtender? extender)
    {
        TextFont font = target.Font!;
        double fontSize = target.FontSize;
        double width = 0;
        // Lookups work per Unicode scalar, so a surrogate pair is looked up as one character.
        foreach (Rune rune in target.Replacement.EnumerateRunes())
        {
            string value = rune.ToString();
            byte[]? code = null;
            // Sources are tried in this order: a code observed for this character, then a
            // single-byte reverse lookup, then the bare-space case, then the extender.
            if (codes?.TryGetValue(value, out byte[]? observedCode) == true)
            {
                code = observedCode;
            }
            else if (CanEncodeUnshown(font))
            {
                // All 256 single-byte codes are searched for one whose decoded text equals the
                // rune, and the lowest matching code wins.
                for (int candidate = 0; candidate < 256; candidate++)
                {
                    if (font.GetText(candidate) == value)
                    {
                        code = [ (byte)candidate ];
                        break;
                    }
                }
            }

            if (code is not null)
            {
                int glyph = font.ReadCode(code, 0, out _);
                // Word spacing applies only to the single-byte code 32, which is how PDF applies
                // Tw.
                bool single = code.Length == 1 && code[0] == 32;
                // For example, a glyph width of 0.5 at size 10 with character spacing 0.2 adds
                // 5.2.
                width += font.GetWidth(glyph) * fontSize + target.CharacterSpacing
                    + (single ? target.WordSpacing : 0);
                target.Pieces.Add(code);
            }
            else if (rune.Value == 32)
            {
                width += font.SpaceWidth * fontSize;
                target.Pieces.Add(-font.SpaceWidth * 1000);
            }
            else if (extender is not null)
            {
                if (!extender.TryEncode(font, rune, out byte[]? newCode, out double newWidth, out bool extended, out PdfReplaceSkipReason reason))
                {
                    // The extender's reason replaces the default MissingGlyphs, and Skip later
                    // reports it.
                    target.EncodeFailure = reason;
                    return false;
                }

                target.ExtendsFont |= extended;
                width += newWidth * fontSize + target.CharacterSpacing;
                target.Pieces.Add(newCode);
            }
            else
            {
                return false;
            }
        }

        target.Width = width;
        return true;
    }

    /// <summary>
    /// Reverse lookup is tried only for simple fonts that are not embedded, not subset, not Type3
    /// and not the fallback font.
    /// </summary>
    private static bool CanEncodeUnshown(TextFont font)
        => !font.IsComposite
            && !font.Info.IsEmbedded
            && !font.Info.IsSubset
            && font.Info.Subtype != "Type3"
            && !ReferenceEquals(font, TextFont.Fallback);

    private static void PlanOverlay(ReplaceTarget target, PdfReplaceOptions options, OverlayFont overlay)
    {
        if (overlay.IsUnavailable)
        {
            Skip(target, PdfReplaceSkipReason.NoOverlayFont);
            return;
        }

        if (!overlay.CanEncode(target.Replacement))
        {
            Skip(target, PdfReplaceSkipReason.MissingGlyphs);
            return;
        }

        // The overlay width is measured at UserFontSize and compared with the raw Span, without
        // the UnitLength division used by the in-place path.
        double needed = overlay.Measure(target.Replacement, target.UserFontSize);
        Fit(target, needed, target.Span, PdfReplaceOutcome.Overlaid, options);
    }

    private static void Fit(
        ReplaceTarget target,
        double needed,
        double available,
        PdfReplaceOutcome fits,
        PdfReplaceOptions options)
    {
        // With no available space, any nonzero need gives an infinite ratio, while zero need
        // counts as a fit with ratio 1.
        double ratio = available > 1e-9 ? needed / available : needed > 1e-9 ? double.PositiveInfinity : 1;
        if (ratio <= Tolerance || options.Overflow == PdfReplaceOverflow.Allow)
        {
            Set(target, fits, 1);
            return;
        }

        double requiredScale = 1 / ratio;
        // Condensing is accepted when the shrink, in percent, stays within MaxCondensePercent. For
        // example, a ratio of 1.25 gives a scale of 0.8, a 20% condense, which is allowed when the
        // maximum is 20 or more.
        if (options.Overflow == PdfReplaceOverflow.Condense
            && (1 - requiredScale) * 100 <= options.MaxCondensePercent + 1e-9)
        {
            // Only in-place rewrites are relabelled Condensed. ExtendedSubset and Overlaid keep
            // their outcome but take the reduced scale.
            Set(target, fits == PdfReplaceOutcome.RewroteInPlace ? PdfReplaceOutcome.Condensed : fits, requiredScale);
            return;
        }

        // The Allow fallback keeps full size and flags the overflow. Any other fallback skips with
        // Overflow, which is the state Plan's truncation search tests for.
        if (options.OverflowFallback == ReplaceOverflowFallback.Allow)
        {
            Set(target, fits, 1);
            target.Overflowed = true;
        }
        else
        {
            Skip(target, PdfReplaceSkipReason.Overflow);
        }
    }

    private static void Set(ReplaceTarget target, PdfReplaceOutcome outcome, double scale)
    {
        target.Outcome = outcome;
        target.Reason = PdfReplaceSkipReason.None;
        target.Scale = scale;
    }

    private static void Skip(ReplaceTarget target, PdfReplaceSkipReason reason)
    {
        target.Outcome = PdfReplaceOutcome.Skipped;
        target.Reason = reason;
        target.Scale = 1;
        // Pieces are cleared so a skipped target contributes nothing to the content.
        target.Pieces.Clear();
    }
}
