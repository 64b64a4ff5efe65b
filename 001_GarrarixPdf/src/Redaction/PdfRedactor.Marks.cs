/*
 * Turns each /Redact annotation into zero or more RedactionSpec entries for its page. It resolves
 * the mark's fill and overlay label against the options, then derives its areas from /QuadPoints
 * or /Rect. Areas that fail IsUsable are dropped. A mark that ends with none adds a warning
 * instead of a spec, so the caller gets specs and warnings from one pass.
 */
using Garrarix.Pdf.Document;
using static Garrarix.Pdf.Document.Cos;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Redaction;

internal static partial class PdfRedactor
{
    private static readonly PdfName QuadPointsKey = PdfName.Of("QuadPoints");
    private static readonly PdfName InteriorColorKey = PdfName.Of("IC");
    private static readonly PdfName OverlayTextKey = PdfName.Of("OverlayText");

    /// <summary>
    /// The redaction areas that <c>/Redact</c> marks ask for: one area per quadrilateral of
    /// <c>/QuadPoints</c> (its bounding box), or the mark's <c>/Rect</c> when it has none. A mark's
    /// <c>/IC</c> is its fill (an empty array for none), its <c>/OverlayText</c> its label; where a
    /// mark gives neither, the options' own are used. A mark with no usable area is reported in
    /// <paramref name="warnings"/>.
    /// </summary>
    internal static IReadOnlyList<RedactionSpec> FromMarks(IReadOnlyList<PdfAnnotation> marks, PdfRedactionOptions options,
        List<string> warnings)
    {
        var specs = new List<RedactionSpec>();
        foreach (PdfAnnotation mark in marks)
        {
            int pageIndex = mark.Page.Index;
            PdfDictionary dictionary = mark.Dictionary;

            // hasFill travels separately from fill so an explicit "no fill" from the mark can
            // override an options fill.
            bool hasFill = options.Fill is not null;
            PdfColor? fill = options.Fill;
            // An /IC array that ReadColor rejects but that has entries leaves the options' fill in
            // place. Only an empty array clears it.
            if (dictionary.Get(InteriorColorKey)?.Resolve() is PdfArray interior)
            {
                var (ok, color) = ReadColor(interior);
                if (ok)
                {
                    (hasFill, fill) = (true, color);
                }
                else if (interior.Count == 0)
                {
                    (hasFill, fill) = (false, null);
                }
            }
            string? overlay = dictionary.Get(OverlayTextKey)?.Resolve() is PdfString text
                ? text.ToText() : options.OverlayText;

            var areas = new List<PdfRectangle>();
            // A /QuadPoints with a count that is not a positive multiple of 8 is ignored as a
            // whole, and the mark falls back to /Rect.
            if (dictionary.Get(QuadPointsKey)?.Resolve() is PdfArray quads && quads.Count >= 8 && quads.Count % 8 == 0)
            {
                for (int start = 0; start < quads.Count; start += 8)
                {
                    // The bounding box is built by min/max over the four corners. For example,
                    // 10,20 50,20 10,30 50,30 gives left 10, bottom 20, right 50, top 30.
                    double left = double.PositiveInfinity, bottom = double.PositiveInfinity;
                    double right = double.NegativeInfinity, top = double.NegativeInfinity;
                    bool numbers = true;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        numbers &= TryNumber(quads.Get(start + 2 * corner), out double x);
                        numbers &= TryNumber(quads.Get(start + 2 * corner + 1), out double y);
                        (left, right) = (Math.Min(left, x), Math.Max(right, x));
                        (bottom, top) = (Math.Min(bottom, y), Math.Max(top, y));
                    }
                    // A quadrilateral with any non-numeric coordinate is dropped, even though its
                    // min/max were still updated with whatever TryNumber gave.
                    if (numbers)
                    {
                        areas.Add(new PdfRectangle(left, bottom, right, top));
                    }
                }
            }
            else
            {
                areas.Add(mark.Rectangle);
            }

            int usable = 0;
            foreach (PdfRectangle area in areas.Where(IsUsable))
            {
                specs.Add(new RedactionSpec(pageIndex, area, hasFill, fill, overlay));
                usable++;
            }
            if (usable == 0)
            {
                // The page index counts from zero, so the warning adds one.
                warnings.Add($"A redaction mark on page {pageIndex + 1} has no usable area and was not applied.");
            }
        }
        return specs;
    }
}
