/*
 * Replaces text targets one page at a time. Each page's content is rewritten through
 * ContentRewriter, alternate text is collected for tagged content, and targets left as Overlaid
 * are drawn on top of the page with one shared overlay font. After all pages, the alternates are
 * applied, then the subset extender, then the overlay font is finished. Result entries come from
 * each target's final outcome. A document with any non-skipped outcome is flagged for a full save,
 * and the result reports whether it looks signed.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Redaction
{
    /// <summary>Rewrites the text of a replacement's targets page by page and
    /// draws the targets that could not be replaced in place as an overlay,
    /// horizontally scaled and marked as tagged content where possible.</summary>
    internal static class TextReplacer
    {
        public static PdfReplaceResult Replace(
            PdfDocument document,
            IReadOnlyList<ReplaceTarget> targets,
            PdfReplaceOptions options)
        {
            if (document.File.IsEncrypted)
            {
                throw new NotSupportedException(
                    "Text in encrypted documents cannot be replaced; decrypt the document first.");
            }
            // The extender exists only for InPlaceThenExtendSubset; otherwise the rules carry null
            // and the Apply call after the page loop is skipped.
            var extender = options.Strategy == PdfReplaceStrategy.InPlaceThenExtendSubset
                ? new SubsetExtender(document, options)
                : null;
            var overlay = OverlayFont.For(document, options.OverlayFont);
            // Keyed by reference identity, so two distinct dictionaries with equal content collect
            // their alternates separately.
            var alternates = new Dictionary<PdfDictionary, Dictionary<string, string>>(ReferenceEqualityComparer.Instance);
            // Targets whose page index is out of range are left out of the rewrite, but they still
            // appear in the result entries with whatever outcome they already hold.
            foreach (IGrouping<int, ReplaceTarget> byPage in targets
                .Where(t => t.PageIndex >= 0 && t.PageIndex < document.Pages.Count)
                .GroupBy(t => t.PageIndex))
            {
                PdfPage page = document.Pages[byPage.Key];
                var rules = new RewriteRules
                {
                    RedactImages = false,
                    ReplaceOptions = options,
                    Extender = extender,
                    Overlay = overlay
                };
                rules.Targets.AddRange(byPage);
                ContentRewriter.RewritePage(page, rules, new RewriteStats(0));
                foreach (ReplaceTarget target in byPage)
                {
                    if (target.Outcome == PdfReplaceOutcome.Skipped)
                    {
                        continue;
                    }
                    ReplacementTagging.CollectAlternates(
                        page, target.Mcid, target.Original, target.Replacement, alternates);
                }
                // An overlaid target with an empty replacement has nothing to draw, so it is
                // dropped here.
                List<ReplaceTarget> overlays = byPage.Where(
                    t => t.Outcome == PdfReplaceOutcome.Overlaid && t.Replacement.Length > 0)
                    .ToList();
                if (overlays.Count <= 0)
                {
                    continue;
                }
                // Tagging is built only when the overlay font is tagged, and it receives the
                // highest MCID recorded by this page's rewrite.
                ReplacementTagging? tagging = overlay.IsTagged
                    ? ReplacementTagging.For(page, rules.HighestMcid)
                    : null;
                page.Overlay(canvas => DrawOverlays(canvas, overlays, overlay, tagging));
            }
            ReplacementTagging.ApplyAlternates(alternates);
            extender?.Apply(targets);
            overlay.Finish(document);
            var entries = targets
                .Select(t => new PdfTextReplacement(
                    t.PageIndex, t.Original, t.Replacement, t.Outcome, t.Reason, t.Scale)
                    { Overflowed = t.Overflowed })
                .ToList();
            // Only non-skipped outcomes count as applied; a run where every target was skipped
            // leaves the save mode and signed flag untouched.
            bool applied = entries.Exists(r => r.Outcome != PdfReplaceOutcome.Skipped);
            if (applied)
            {
                document.RequiresFullSave = true;
            }
            return new PdfReplaceResult(entries, applied && IsSigned(document));
        }

        private static void DrawOverlays(
            PdfCanvas canvas,
            List<ReplaceTarget> overlays,
            OverlayFont overlay,
            ReplacementTagging? tagging)
        {
            PdfFont font = overlay.Font;
            foreach (ReplaceTarget target in overlays)
            {
                // When marked content opens under the target's MCID, overlay.Begin and overlay.End
                // are not used; EndMarkedContent closes it instead.
                bool bdc = tagging?.TryBegin(canvas, target.Mcid) ?? false;
                if (!bdc)
                {
                    overlay.Begin(canvas);
                }
                canvas.BeginText()
                    .SetFont(font, target.UserFontSize)
                    .SetFillColor(DeviceGray.Black);
                // Horizontal scaling is a percentage, so a scale of 0.85 is set as 85; values
                // within 1e-9 of 1 skip the operator.
                if (Math.Abs(target.Scale - 1.0) > 1e-9)
                {
                    canvas.SetHorizontalScaling(target.Scale * 100.0);
                }
                // The direction vector forms a rotation matrix: (1, 0) gives upright text at the
                // origin, and (0, 1) gives text running upward.
                canvas.SetTextMatrix(
                        target.DirectionX,
                        target.DirectionY,
                        -target.DirectionY,
                        target.DirectionX,
                        target.OriginX,
                        target.OriginY)
                    .ShowText(target.Replacement)
                    .EndText();
                if (bdc)
                {
                    canvas.EndMarkedContent();
                }
                else
                {
                    overlay.End(canvas);
                }
            }
        }

        private static readonly PdfName FT = PdfName.Of("FT");
        private static readonly PdfName V = PdfName.Of("V");
        private static readonly PdfName Perms = PdfName.Of("Perms");

        /// <summary>The catalog carries a non-empty /Perms, or the AcroForm
        /// tree has a signature field with a value. The tree walk stops at
        /// the first such field and descends at most 32 levels.</summary>
        internal static bool IsSigned(PdfDocument document)
        {
            PdfDictionary catalog = document.File.Catalog;
            if (catalog.GetDictionary(Perms) is { Count: > 0 })
            {
                return true;
            }
            var stack = new Stack<(PdfDictionary Node, int Depth)>();
            // A missing AcroForm or Fields array yields an empty array, so the walk below ends at
            // once.
            foreach (PdfObject field in catalog.GetDictionary(DocumentNames.AcroForm)?.GetArray(DocumentNames.Fields) ?? new PdfArray())
            {
                if (field.Resolve() is PdfDictionary fieldDict)
                {
                    stack.Push((fieldDict, 0));
                }
            }
            while (stack.Count > 0)
            {
                (PdfDictionary node, int depth) = stack.Pop();
                if (node.GetName(FT)?.ToString() == "Sig"
                    && node.Get(V) is PdfDictionary)
                {
                    return true;
                }
                // Nodes at depth 32 are still checked for a signature, but their kids are not
                // pushed, which bounds the walk on deep or cyclic field trees.
                if (depth >= 32)
                {
                    continue;
                }
                if (node.GetArray(PdfName.Kids) is { } kids)
                {
                    foreach (PdfObject kid in kids)
                    {
                        if (kid.Resolve() is PdfDictionary kidDict)
                        {
                            stack.Push((kidDict, depth + 1));
                        }
                    }
                }
            }
            return false;
        }
    }
}
