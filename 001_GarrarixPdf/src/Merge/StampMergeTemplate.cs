/*
 * Overlays text stamps onto a fresh copy of a source PDF for each merge record. Render formats
 * each stamp's text with the record and culture, picks the target pages, and Draw measures the
 * text to apply the alignment, turns the top-down Y into page coordinates and paints it in an
 * overlay. The caller receives the open document, or nothing if a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;

namespace Garrarix.Pdf.Merge;

internal sealed class StampMergeTemplate : MergeTemplate
{
    private ReadOnlyMemory<byte> pdf;
    private List<MergeStamp> stamps;
    public StampMergeTemplate(ReadOnlyMemory<byte> pdf, List<MergeStamp> stamps)
    {
        this.pdf = pdf;
        this.stamps = stamps;
    }

    /// <summary>
    /// A field named in several stamps, in any letter case, is listed once.
    /// </summary>
    internal override System.Collections.Generic.IEnumerable<string> Fields
        => stamps.SelectMany(s => MergeText.Fields(s.Text)).Distinct(StringComparer.OrdinalIgnoreCase);

    internal override PdfDocument Render(MergeRecord record, MergeContext context)
    {
        var document = PdfDocument.Open(pdf, context.OpenOptions);
        try
        {
            foreach (var stamp in stamps)
            {
                var text = MergeText.Format(stamp.Text, record, context.Culture);
                // A stamp that formats to empty text is skipped before the page check, so it never
                // warns.
                if (text.Length == 0) continue;
                if (stamp.Page > document.Pages.Count)
                {
                    // Warned keeps this warning to one per page number for as long as the context
                    // is shared.
                    if (context.Warned.Add("page:" + stamp.Page))
                        context.Report.AddWarning(null, $"A stamp is for page {stamp.Page}, but the PDF has {document.Pages.Count} page(s).");
                    continue;
                }
                // Page 0 stamps every page; otherwise the 1-based number becomes an index, so page
                // 1 is Pages[0].
                IReadOnlyList<PdfPage> pages = stamp.Page == 0
                    ? [.. document.Pages]
                    : [document.Pages[stamp.Page - 1]];
                foreach (var page in pages) Draw(page, stamp, text);
            }
            return document;
        }
        catch
        {
            // The caller never receives the document on failure, so it is released here.
            document.Dispose();
            throw;
        }
    }

    private static void Draw(PdfPage page, MergeStamp stamp, string text)
    {
        var width = new PdfTextStamp(text) { Font = stamp.Font, FontSize = stamp.FontSize }.MeasureWidth();
        // With X 100 and a width of 40, Center starts at 80 and Right at 60.
        var x = stamp.Align switch
        {
            MergeStampAlign.Center => stamp.X - width / 2,
            MergeStampAlign.Right => stamp.X - width,
            _ => stamp.X,
        };
        // PDF space counts up from the bottom: on a 792-point page, Y 72 becomes 720.
        var y = page.Height - stamp.Y;
        // Y points down (the text is at Y from the top edge), in the displayed page.
        var display = page.DisplayMatrix;
        page.Overlay(canvas =>
        {
            if (!display.IsIdentity) canvas.Transform(display);
            canvas.SetFillColor(stamp.Color ?? Graphics.DeviceGray.Black).BeginText().SetFont(stamp.Font, stamp.FontSize).SetTextMatrix(1, 0, 0, 1, x, y);
            // An embedded font is drawn through text shaping.
            if (stamp.Font is PdfEmbeddedFont) canvas.ShowShapedText(text);
            else canvas.ShowText(text);
            canvas.EndText();
        });
    }
}
