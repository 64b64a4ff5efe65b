/*
 * Redacts a document by rewriting the content of each page that has boxes, so that glyphs, images
 * and paths under the boxes are dropped. It also deletes annotations that overlap a box, removes
 * the chosen redaction marks, and can scrub metadata of the words that were taken out. When
 * scrubbing is asked for, the document is committed and extracted once before any rewriting, so
 * the scrub terms can include the words drawn inside each box. After rewriting, an optional check
 * commits and re-extracts the document to look for glyphs or uncleared images still under a box.
 * Fill rectangles and overlay text are painted only after that check, so it never reads the
 * overlay.
 */
using Garrarix.Pdf.Document;
using static Garrarix.Pdf.Document.Cos;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using System.Collections.Generic;
using System.Text;

namespace Garrarix.Pdf.Redaction;

/// <summary>Applies redaction areas and redaction marks to a document.</summary>
internal static partial class PdfRedactor
{
    /// <summary>
    /// The zoom factor the viewer may apply: 400% (NoZoom).
    /// </summary>
    internal const double NoZoomReach = 4.0;

    /// <summary>
    /// An encrypted document is refused before anything is changed. Otherwise the result gathers
    /// counters from every rewritten page, the removed text, problems and the verification outcome.
    /// </summary>
    public static PdfRedactionResult Apply(PdfDocument document, IReadOnlyList<RedactionSpec> areas,
        PdfRedactionOptions options, IReadOnlyCollection<PdfDictionary> marks, IEnumerable<string> extraTerms,
        IEnumerable<string>? markProblems = null)
    {
        if (document.File.IsEncrypted)
        {
            throw new NotSupportedException("Encrypted documents cannot be redacted; decrypt the document first.");
        }
        // Signatures are reported as invalidated only when there is at least one box or mark and
        // the document is signed.
        var result = new PdfRedactionResult
        {
            AreaCount = areas.Count,
            MarksApplied = marks.Count,
            InvalidatesSignatures = (areas.Count > 0 || marks.Count > 0) && TextReplacer.IsSigned(document),
        };
        var removed = new List<string>();
        // Problems passed in about the marks seed the list, so any of them marks the result
        // Incomplete and skips verification.
        var problems = new List<string>(markProblems ?? []);
        var notices = new List<string>();
        // Collects, by reference, the image dictionaries the rewrite cleared. Verify skips these,
        // because they may still overlap a box.
        var cleared = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // Marks are matched by dictionary instance, not by content, so two marks with equal
        // entries stay distinct.
        var markSet = new HashSet<PdfDictionary>(marks, ReferenceEqualityComparer.Instance);
        // Boxes whose page index is out of range are dropped here without a problem being
        // reported. Grouping gives one rewrite per page, in ascending page order.
        List<IGrouping<int, RedactionSpec>> pages = areas.Where(a => a.PageIndex >= 0 && a.PageIndex < document.Pages.Count)
            .GroupBy(a => a.PageIndex).OrderBy(g => g.Key).ToList();
        var scrubTerms = new List<string>();
        PdfExtractor? prior = null;
        // The extra extraction is made only when scrubbing and when there is at least one page to
        // rewrite.
        if (options.ScrubMetadata && pages.Count > 0)
        {
            // One extraction before rewriting, so the scrub terms can use the words drawn inside each box.
            document.Commit();
            prior = new PdfExtractor(document.File, new ExtractionOptions { IncludeInvisibleText = true, RemoveDuplicateGlyphs = false });
        }
        foreach (IGrouping<int, RedactionSpec> group in pages)
        {
            PdfPage page = document.Pages[group.Key];
            List<RedactionSpec> list = [.. group];
            var rules = new RewriteRules { RedactImages = options.RedactImages, RedactPaths = options.RedactPaths };
            rules.Areas.AddRange(list.Select(static s => s.Rectangle));
            // The words are read from the earlier extraction before this page is rewritten. A null
            // result makes the scrub terms fall back to the removed text.
            var areaWords = prior is null ? null : AreaWords(prior, group.Key, rules.Areas);
            // The stats are sized by the number of boxes, and their per-box area text lines up by
            // index with the per-box words.
            var stats = new RewriteStats(list.Count);
            ContentRewriter.RewritePage(page, rules, stats);
            result.GlyphsRemoved += stats.GlyphsRemoved;
            result.ImagesCleared += stats.ImagesCleared;
            result.ImagesRemoved += stats.ImagesRemoved;
            result.PathsRemoved += stats.PathsRemoved;
            result.PathsClipped += stats.PathsClipped;
            cleared.UnionWith(stats.ClearedImages);
            problems.AddRange(stats.Problems);
            notices.AddRange(stats.Notices);
            // Removed text is trimmed, and blank entries are dropped.
            removed.AddRange(stats.AreaText.Select(static t => t.ToString().Trim()).Where(static t => t.Length > 0));
            if (prior is not null)
            {
                scrubTerms.AddRange(ScrubTerms(areaWords, stats.AreaText));
            }
            if (options.RemoveAnnotations)
            {
                // The mark set is passed so that marks are left for RemoveMarks and are not
                // counted as removed annotations.
                result.AnnotationsRemoved += RemoveAnnotations(page, rules.Areas, markSet);
            }
        }
        // Marks are removed from every page, including pages that have no boxes.
        RemoveMarks(document, markSet);
        result.Pages = [.. pages.Select(static g => g.Key)];
        result.RemovedText = removed;
        if (options.ScrubMetadata)
        {
            // Terms from the boxes come first, then the caller's extra terms.
            result.MetadataEntriesScrubbed = MetadataScrubber.Scrub(document, scrubTerms.Concat(extraTerms));
        }
        document.RequiresFullSave = true;
        result.Problems = problems;
        // Any problem from marks or rewriting makes the result Incomplete without running the
        // check.
        if (problems.Count > 0)
        {
            result.Verification = PdfRedactionVerification.Incomplete;
        }
        else if (options.Verify)
        {
            var incomplete = new List<string>();
            result.RemainingText = Verify(document, areas, cleared, incomplete);
            if (result.RemainingText.Count > 0)
            {
                result.Verification = PdfRedactionVerification.TextRemains;
            }
            else if (incomplete.Count > 0)
            {
                // Problems is empty in this branch, so replacing it with the check's findings
                // loses nothing.
                result.Problems = incomplete;
                result.Verification = PdfRedactionVerification.Incomplete;
            }
            else
            {
                result.Verification = PdfRedactionVerification.NoTextRemains;
            }
        }
        // One overlay font serves all pages and is finished once, after painting.
        var font = OverlayFont.For(document, options.OverlayFont);
        foreach (IGrouping<int, RedactionSpec> group in pages)
        {
            // The flag is OR-ed, so an omission on any page sets it for the whole result.
            result.OverlayTextOmitted |= Paint(document.Pages[group.Key], [.. group], options, font);
        }
        font.Finish(document);
        if (notices.Count > 0)
        {
            // Notices are appended only after verification, so they never force an Incomplete
            // outcome.
            result.Problems = [.. result.Problems, .. notices];
        }
        // Runs last, after annotations, fields and marks have been dropped and the overlays added.
        document.RemoveUnusedObjects();
        return result;
    }

    /// <summary>The redaction marks on every page of the document.</summary>
    public static IReadOnlyList<PdfAnnotation> Marks(PdfDocument document)
    {
        // Annotations come in page order, and then in each page's annotation order.
        return [.. document.Pages.SelectMany(static p => p.Annotations).Where(static a => a.Subtype == "Redact")];
    }

    /// <summary>
    /// For each box on a page, the words of what is already drawn inside it. <c>null</c> when
    /// the page yields no layout to read.
    /// </summary>
    internal static List<string>[]? AreaWords(PdfExtractor extractor, int pageIndex, IReadOnlyList<PdfRectangle> areas)
    {
        // Walks each positional line character by character and maps each non-space character to
        // its glyph and to the first box that covers it. Runs of characters in the same box form
        // one piece. For example, in "ab cd" with a and b in box 0 and c and d in box 1, box 0
        // gets "ab" and box 1 gets "cd". If all four are in box 0, it gets "ab cd".
        ExtractedPage page;
        IReadOnlyList<TextLine> lines;
        try
        {
            page = extractor.GetPage(pageIndex);
            lines = page.GetLines(TextMode.Positional);
        }
        catch (Exception exception) when (exception is PdfParseException or System.InvalidOperationException || PdfValue.IsRecoverable(exception))
        {
            // On a read failure no words are returned, and the caller falls back to the removed
            // text.
            return null;
        }
        // A partial page would give partial words, so it is treated like a failure.
        if (page.IsIncomplete)
        {
            return null;
        }
        var words = new List<string>[areas.Count];
        for (var index = 0; index < words.Length; index++)
        {
            words[index] = [];
        }
        var piece = new StringBuilder();
        foreach (TextLine line in lines)
        {
            var area = -1;
            var gap = false;
            var glyphs = line.CharacterGlyphs;
            // A character without a glyph (index below zero) or a white-space character only marks
            // a gap. The gap becomes a single space if the next character stays in the same box.
            for (var index = 0; index < line.Text.Length && index < glyphs.Length; index++)
            {
                if (glyphs[index] < 0 || char.IsWhiteSpace(line.Text[index]))
                {
                    gap = piece.Length > 0;
                    continue;
                }
                // When boxes overlap, the lowest-indexed box wins.
                var covering = Covering(areas, line.Glyphs[glyphs[index]].Bounds);
                // Changing box flushes the piece to the previous box. When the previous area is
                // -1, the piece is simply discarded.
                if (covering != area)
                {
                    Flush(words, area, piece);
                    area = covering;
                }
                else if (gap && area >= 0)
                {
                    piece.Append(' ');
                }
                gap = false;
                if (area >= 0)
                {
                    piece.Append(line.Text[index]);
                }
            }
            // The piece is flushed at the end of each line, so a piece never spans two lines.
            Flush(words, area, piece);
        }
        return words;
    }

    /// <summary>Per area, the words drawn inside it, then the removed text when those words do not already contain it.</summary>
    internal static IEnumerable<string> ScrubTerms(List<string>[]? words, IReadOnlyList<StringBuilder> areaText)
    {
        // This is an iterator, so nothing runs until the caller enumerates it.
        for (var i = 0; i < areaText.Count; i++)
        {
            List<string> found = words is not null && i < words.Length ? words[i] : [];
            foreach (var word in found)
            {
                yield return word;
            }
            var removed = areaText[i].ToString().Trim();
            // Comparing with all white space removed avoids a duplicate term. For example, found
            // words "Jane" and "Doe" squeeze to "JaneDoe", which contains the squeezed removed
            // text "Jane Doe", so the removed text is not yielded.
            if (removed.Length != 0 && !Squeeze(string.Concat(found)).Contains(Squeeze(removed), StringComparison.Ordinal))
            {
                yield return removed;
            }
        }
    }

    /// <summary>The text with all white space removed.</summary>
    private static string Squeeze(string text) => string.Concat(text.Where(static c => !char.IsWhiteSpace(c)));

    /// <summary>
    /// Returns the index of the first box that covers the bounds, or -1 if none does.
    /// </summary>
    private static int Covering(IReadOnlyList<PdfRectangle> areas, PdfRectangle bounds)
    {
        for (var area = 0; area < areas.Count; area++)
        {
            if (ContentRewriter.Covers(areas[area], bounds))
            {
                return area;
            }
        }
        return -1;
    }

    /// <summary>
    /// The piece is cleared even when it is not stored, so text outside every box is dropped.
    /// </summary>
    private static void Flush(List<string>[] words, int area, StringBuilder piece)
    {
        if (area >= 0 && piece.Length > 0)
        {
            words[area].Add(piece.ToString());
        }
        piece.Clear();
    }

    /// <summary>A finite rectangle with positive area.</summary>
    private static bool IsUsable(PdfRectangle rectangle) =>
        double.IsFinite(rectangle.Left) && double.IsFinite(rectangle.Bottom)
        && double.IsFinite(rectangle.Right) && double.IsFinite(rectangle.Top)
        && rectangle.Width > 0 && rectangle.Height > 0;

    /// <summary>Read a device colour from an array of one, three or four components.</summary>
    private static (bool ok, PdfColor? color) ReadColor(PdfArray color)
    {
        var values = new double[color.Count];
        for (var i = 0; i < values.Length; i++)
        {
            TryNumber(color.Get(i), out values[i]);
        }
        return values.Length switch
        {
            1 => (true, DeviceGray.Of(Math.Clamp(values[0], 0, 1))),
            3 => (true, DeviceRgb.Of(Math.Clamp(values[0], 0, 1), Math.Clamp(values[1], 0, 1), Math.Clamp(values[2], 0, 1))),
            4 => (true, DeviceCmyk.Of(Math.Clamp(values[0], 0, 1), Math.Clamp(values[1], 0, 1), Math.Clamp(values[2], 0, 1), Math.Clamp(values[3], 0, 1))),
            _ => (false, null),
        };
    }

    /// <summary>
    /// Delete the annotations that overlap a redaction area and are not redaction marks. A form
    /// widget's field is weeded too, or the field would survive with the name, value and
    /// appearance the document still displays.
    /// </summary>
    private static int RemoveAnnotations(PdfPage page, List<PdfRectangle> areas, HashSet<PdfDictionary> marks)
    {
        // Popups are skipped and marks are left for RemoveMarks. Any other annotation is removed
        // when any of its drawn rectangles intersects any box.
        var doomed = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var fields = new List<PdfDictionary>();
        foreach (PdfAnnotation annotation in page.Annotations)
        {
            if (marks.Contains(annotation.Dictionary) || annotation.Subtype == "Popup")
            {
                continue;   // marks are removed separately; popups go with their parent
            }
            var drawn = DrawnArea(annotation, page.Rotation);
            if (!areas.Exists(a => drawn.Exists(d => ContentRewriter.Intersects(a, d))))
            {
                continue;
            }
            doomed.Add(annotation.Dictionary);
            if (annotation.Subtype == "Widget")
            {
                fields.Add(annotation.Dictionary);
            }
        }
        // No field can be pending when nothing is doomed, so returning early here skips no work.
        if (doomed.Count == 0)
        {
            return 0;
        }
        foreach (PdfDictionary field in fields)
        {
            // Fields are removed from the field tree before the widgets are taken off the page.
            FieldTree.Remove(page.Document, field);
        }
        return page.Annotations.RemoveAll(doomed);
    }

    /// <summary>The page areas an annotation may be drawn over.</summary>
    /// <remarks>
    /// NoZoom's 400% and NoRotate's rotations under the page's /Rotate are folded in.
    /// </remarks>
    internal static List<PdfRectangle> DrawnArea(PdfAnnotation annotation, int rotation)
    {
        // The list starts with the annotation's own rectangle, and each allowance adds to it. When
        // NoZoom is set, the later rotations use the zoomed box.
        PdfRectangle box = annotation.Rectangle;
        var areas = new List<PdfRectangle> { box };
        PdfAnnotationFlags flags = annotation.Flags;

        if ((flags & PdfAnnotationFlags.NoZoom) != 0)
        {
            // The box grows from its top-left corner to the right and downward. For example, a box
            // from (10,80) to (30,100) grows to (10,20) to (90,100): the bottom becomes 100−20×4 =
            // 20 and the right becomes 10+20×4 = 90.
            var zoomed = new PdfRectangle(box.Left, box.Top - box.Height * NoZoomReach,
                box.Left + box.Width * NoZoomReach, box.Top);
            areas.Add(zoomed);
            box = zoomed;
        }
        // Normalises the rotation into 0 to 359, so -90 becomes 270.
        var angle = ((rotation % 360) + 360) % 360;
        if ((flags & PdfAnnotationFlags.NoRotate) != 0 && angle != 0)
        {
            // Both turning directions are added, each one a rotation about the box's top-left
            // corner: translate that corner to the origin, rotate, then translate back. Rounding
            // to 12 digits makes quarter turns give exact zeros and ones.
            foreach (var turn in new[] { angle, 360 - angle })
            {
                var radians = turn * Math.PI / 180;
                double c, s;
                c = Math.Round(Math.Cos(radians), 12); s = Math.Round(Math.Sin(radians), 12);
                var matrix = new PdfMatrix(1, 0, 0, 1, -box.Left, -box.Top) * new PdfMatrix(c, s, -s, c, 0, 0)
                    * new PdfMatrix(1, 0, 0, 1, box.Left, box.Top);
                areas.Add(ContentRewriter.Bounds(matrix, box));
            }
            if (angle % 180 != 0)
            {
                // For quarter turns, the box is also added with width and height swapped, anchored
                // at the top-left. For example, a box 20 wide and 10 high with top-left (10,100)
                // gives (10,80) to (20,100).
                areas.Add(new PdfRectangle(box.Left, box.Top - box.Width, box.Left + box.Height, box.Top));
            }
        }
        return areas;
    }

    /// <summary>
    /// Scans every page and takes off the annotations whose dictionary instance is in the mark set.
    /// </summary>
    private static void RemoveMarks(PdfDocument document, HashSet<PdfDictionary> marks)
    {
        if (marks.Count == 0)
        {
            return;   // the loop below exists only to find these
        }
        foreach (PdfPage page in document.Pages)
        {
            var doomed = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (PdfAnnotation annotation in page.Annotations)
            {
                if (marks.Contains(annotation.Dictionary))
                {
                    doomed.Add(annotation.Dictionary);
                }
            }
            if (doomed.Count > 0)
            {
                page.Annotations.RemoveAll(doomed);
            }
        }
    }

    /// <summary>Paint the replacement boxes and their overlay text. Returns whether overlay text was left out for want of a font.</summary>
    private static bool Paint(PdfPage page, List<RedactionSpec> specs, PdfRedactionOptions options, OverlayFont font)
    {
        // Overlay text counts as omitted only when the font is unavailable and at least one box
        // asks for text.
        var omitted = font.IsUnavailable && specs.Exists(static s => !string.IsNullOrEmpty(s.OverlayText));
        var needs = specs.Exists(s => s.HasFill || (!font.IsUnavailable && !string.IsNullOrEmpty(s.OverlayText)));
        // Returning here adds no overlay to a page that has no fills and no text to draw.
        if (!needs)
        {
            return omitted;
        }
        page.Overlay(canvas =>
        {
            font.Begin(canvas);
            foreach (RedactionSpec spec in specs)
            {
                PdfRectangle b = spec.Rectangle;
                if (spec.HasFill)
                {
                    // A box marked as filled but with no colour draws no rectangle, and its text
                    // then uses black.
                    if (spec.Fill is { } c)
                    {
                        canvas.SetFillColor(c).Rectangle(b.Left, b.Bottom, b.Width, b.Height).Fill();
                    }
                }
                if (string.IsNullOrEmpty(spec.OverlayText) || font.IsUnavailable)
                {
                    continue;
                }
                var text = font.ReplaceUnencodable(spec.OverlayText);
                // Size the text to the box, and shrink it once by the ratio of widths if it overflows.
                double fontSize = Math.Min(options.OverlayFontSize, b.Height * 0.8);
                var width = font.Measure(text, fontSize);
                if (width > b.Width - 2 && width > 0)
                {
                    fontSize *= Math.Max(0, b.Width - 2) / width;
                    width = font.Measure(text, fontSize);
                }
                // Text smaller than 2 points, or left empty after unencodable characters are
                // replaced, is not drawn.
                if (fontSize < 2 || text.Length == 0)
                {
                    continue;
                }
                // Centres the text horizontally, and vertically centres a band 0.7 times the font
                // size high.
                var x = b.Left + (b.Width - width) / 2;
                var y = b.Bottom + (b.Height - fontSize * 0.7) / 2;
                canvas.BeginText().SetFont(font.Font, fontSize).SetFillColor(TextColor(spec.HasFill ? spec.Fill : null))
                    .SetTextMatrix(1, 0, 0, 1, x, y).ShowText(text).EndText();
            }
            font.End(canvas);
        });
        return omitted;
    }

    /// <summary>A text colour printed over a rectangle: white over a dark fill, black otherwise.</summary>
    private static PdfColor TextColor(PdfColor? fill)
    {
        // With no fill the text is drawn in black.
        if (fill is not { } colour)
        {
            return DeviceGray.Black;
        }
        double brightness;
        // Brightness weights red, green and blue by 0.3, 0.59 and 0.11. For CMYK it is 1 − min(1,
        // weighted C, M and Y plus K), so (0,0,0,1) gives 0 and white text. Grey (0.2,0.2,0.2) RGB
        // gives 0.2, also white. Any other component count gives 1 and black.
        switch (colour.ComponentCount)
        {
            case 1: brightness = colour[0]; break;
            case 3: brightness = 0.3 * colour[0] + 0.59 * colour[1] + 0.11 * colour[2]; break;
            case 4: brightness = 1 - Math.Min(1, 0.3 * colour[0] + 0.59 * colour[1] + 0.11 * colour[2] + colour[3]); break;
            default: brightness = 1; break;
        }
        return brightness < 0.5 ? DeviceGray.White : DeviceGray.Black;
    }

    /// <summary>
    /// Re-extract every redacted page and list the text and images still inside the boxes.
    /// </summary>
    /// <remarks>
    /// A page the extractor cannot read in full is reported as unchecked rather than as clean.
    /// </remarks>
    private static List<string> Verify(PdfDocument document, IReadOnlyList<RedactionSpec> areas, HashSet<PdfDictionary> cleared, List<string> incomplete)
    {
        // The document is committed first so that the extractor reads the rewritten content.
        document.Commit();
        var remaining = new List<string>();
        var extractor = new PdfExtractor(document.File, new ExtractionOptions { IncludeInvisibleText = true, RemoveDuplicateGlyphs = false });
        // Groups every box, including boxes that the rewrite dropped. Pages outside the
        // extractor's range are skipped.
        foreach (IGrouping<int, RedactionSpec> group in areas.GroupBy(static a => a.PageIndex))
        {
            if (group.Key < 0 || group.Key >= extractor.PageCount)
            {
                continue;
            }
            ExtractedPage page;
            try
            {
                page = extractor.GetPage(group.Key);
            }
            catch (Exception exception) when (exception is PdfParseException or System.InvalidOperationException || PdfValue.IsRecoverable(exception))
            {
                // An unreadable page is listed as unchecked, not as clean.
                incomplete.Add($"Page {group.Key + 1}: the check could not read the page ({exception.Message}).");
                continue;
            }
            // A partial page is still searched for whatever the extractor did yield.
            if (page.IsIncomplete)
            {
                incomplete.Add($"Page {group.Key + 1}: the check could not read the whole page ({string.Join(" ", page.Warnings)}).");
            }
            List<PdfRectangle> rects = [.. group.Select(static a => a.Rectangle)];
            // A glyph counts only when a box covers it, and the texts of matching glyphs are
            // joined with no separator.
            var text = string.Concat(page.Glyphs.Where(g => rects.Exists(a => ContentRewriter.Covers(a, g.Bounds))).Select(static g => g.Text));
            if (text.Length > 0)
            {
                remaining.Add($"Page {group.Key + 1}: {text}");
            }
            foreach (ExtractedImage image in page.Images)
            {
                // Images use any overlap, not full cover. Images the rewrite cleared are not
                // reported.
                if (!cleared.Contains(image.Dictionary) && rects.Exists(r => ContentRewriter.Intersects(r, image.Bounds)))
                {
                    remaining.Add($"Page {group.Key + 1}: image {image.ResourceName ?? "(inline)"}");
                }
            }
        }
        return remaining;
    }
}
