namespace Garrarix.Pdf.Conformance;

using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Review;

/// <summary>
/// Makes a validated document say what it means. Two independent things, so one document often needs
/// both of them.
/// </summary>
/// <remarks>
/// <b>The appearances the file asked its viewer to invent.</b> <c>/NeedAppearances true</c> on the
/// AcroForm and widgets without <c>/AP</c> have the same effect on the printed page: nothing. A viewer is
/// free not to run the invention, so the appearances are drawn here and <c>/NeedAppearances</c> is taken
/// off. (In part 2 and 3 <c>/NeedAppearances</c> may not be <i>true</i> at all.)
///
/// Each field is drawn the way a filling application would have drawn it. A widget outside any field
/// stays blank, and a signature widget without an appearance gets an empty one of its own size.
///
/// <b>The appearances the file is too lazy to draw.</b> A comment that carries its own appearance is left
/// alone; one without any gets the appearance its kind would have. A 3D or rich media annotation without
/// one is given a poster (a square with a cube or a play symbol in it).
/// </remarks>
internal static class MissingAppearances
{
    /// <summary>
    /// Fixes what it safely can and reports what it did.
    /// </summary>
    public static void Generate(PdfFile file, PdfAConformance target, List<string> changes)
    {
        // The raw file is checked first, so a file with nothing to draw is never wrapped in a
        // PdfDocument.
        if (!Needed(file, target))
        {
            return;
        }

        var document = PdfDocument.FromFile(file);
        var drawn = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Comments are drawn only above part 1, matching Needed, where part 1 counts only widgets.
        if (target.Part > 1)
        {
            DrawComments(document, target, drawn);
        }

        if (DrawFields(document, drawn))
        {
            changes.Add("drew the appearances of all form fields, as /NeedAppearances asked, and removed /NeedAppearances");
        }

        // The field line comes before the per-kind count lines. The ordinal SortedDictionary keeps
        // those count lines in the same order on every run.
        document.Commit();

        foreach (var (what, count) in drawn)
        {
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"generated the missing appearance of {count} {what} annotation(s)"));
        }
    }

    /// <summary>
    /// Whether there is anything to draw: <c>/NeedAppearances</c> set on the form, or a page annotation
    /// without an appearance (in part 1 only a widget counts).
    /// </summary>
    private static bool Needed(PdfFile file, PdfAConformance target)
    {
        if (ValidationRun.SafeResolve(file.Catalog[Cos.AcroForm]) is PdfDictionary form && form.Get(Cos.NeedAppearances) is PdfBoolean ask && ask.Value)
        {
            return true;
        }

        foreach (var page in ValidationRun.CollectPages(file))
        {
            if (page.Dictionary.GetArray(Cos.Annots) is not { } annotations)
            {
                continue;
            }

            foreach (var item in annotations)
            {
                if (ValidationRun.SafeResolve(item) is PdfDictionary annotation && LacksAppearance(annotation)
                    && (target.Part > 1 || Cos.Text(annotation.Get(PdfName.Subtype)) == Subtypes.Widget))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool LacksAppearance(PdfDictionary annotation)
    {
        var ap = annotation.GetDictionary(Cos.AP);
        // An /AP whose /N is missing or does not resolve counts as no appearance at all.
        return ap == null || ValidationRun.SafeResolve(ap[Cos.N]) == null;
    }

    /// <summary>
    /// Every comment without an appearance gets the one its kind would have. Marks that are no comment get
    /// an empty appearance of their size, and 3D and rich media annotations, where the target allows them,
    /// a poster. Popups, links, widgets and annotations of zero size are left alone.
    /// </summary>
    private static void DrawComments(PdfDocument document, PdfAConformance target, SortedDictionary<string, int> drawn)
    {
        foreach (var rendered in document.Pages)
        {
            foreach (var annotation in rendered.Annotations)
            {
                // Widgets are left to DrawFields. Zero-size annotations are skipped because they
                // draw nothing.
                if (!LacksAppearance(annotation.Dictionary) || annotation.Subtype is Subtypes.Popup or Subtypes.Link or Subtypes.Widget
                    || PdfARules.IsZeroSize(annotation.Dictionary))
                {
                    continue;
                }

                var comment = PdfComments.Wrap(annotation);
                if (comment == null)
                {
                    if (annotation.Subtype is Subtypes.Watermark or Subtypes.PrinterMark or Subtypes.TrapNet or Subtypes.Projection)
                    {
                        // A kind with no comment wrapper gets an empty form of its rectangle's
                        // size. An empty or degenerate rectangle leaves it untouched and
                        // uncounted.
                        if (annotation.Rectangle is { Width: > 0, Height: > 0 } watermark)
                        {
                            annotation.SetAppearance(new PdfFormXObject(new PdfRectangle(0, 0, watermark.Width, watermark.Height)));
                            Count(drawn, annotation.Subtype);
                        }

                        continue;
                    }

                    // A 3D or rich media annotation that the target does not allow gets no poster
                    // and stays without an appearance.
                    if ((annotation.Subtype is "3D" or Subtypes.RichMedia)
                        && PdfARules.IsAnnotationTypeAllowed(target, annotation.Subtype)
                        && annotation.Rectangle is { Width: > 0, Height: > 0 } invisible)
                    {
                        annotation.SetAppearance(Poster(invisible.Width, invisible.Height, cube: annotation.Subtype == "3D"));
                        Count(drawn, annotation.Subtype);
                    }

                    continue;
                }

                CommentAppearance.Update(comment, true);
                // Counted only if the update really produced an /N, so a comment that could not be
                // drawn is not reported.
                if (!LacksAppearance(annotation.Dictionary))
                {
                    Count(drawn, annotation.Subtype);
                }
            }
        }
    }

    /// <summary>
    /// The poster for an annotation that draws none: a light grey square inset from the border and outlined
    /// in darker grey, with a cube in the middle for a 3D annotation and a play symbol otherwise. The
    /// colours are set explicitly.
    /// </summary>
    internal static PdfFormXObject Poster(double width, double height, bool cube)
    {
        var form = new PdfFormXObject(new PdfRectangle(0, 0, width, height));
        var canvas = form.Canvas;
        // The border width is 2% of the shorter side, clamped to 0.5–2. For a 100×60 box:
        // min(100,60)·0.02 = 1.2.
        var inset = Math.Clamp(Math.Min(width, height) * 0.02, 0.5, 2);
        // The rectangle is inset by half the line width so the stroke stays inside the bounding
        // box. The Max(0, …) keeps a box narrower than the inset from getting a negative size.
        canvas.SaveState()
            .SetFillColor(DeviceGray.Of(0.94))
            .SetStrokeColor(DeviceGray.Of(0.55))
            .SetLineWidth(inset)
            .Rectangle(inset / 2, inset / 2, Math.Max(0, width - inset), Math.Max(0, height - inset))
            .FillAndStroke();

        // The symbol is drawn in a 20×20 unit box, scaled to half the shorter side and centred.
        // For 100×60: cubeSize 30, scale 1.5, offset (35, 15). Below a shorter side of 8 the
        // symbol is left out.
        var cubeSize = Math.Min(width, height) * 0.5;
        if (cubeSize >= 4)
        {
            var scale = cubeSize / 20;
            canvas.Transform(scale, 0, 0, scale, (width - cubeSize) / 2, (height - cubeSize) / 2)
                .SetStrokeColor(DeviceGray.Of(0.4))
                .SetFillColor(DeviceGray.Of(0.4))
                .SetLineWidth(1.2)
                .SetLineJoin(PdfLineJoin.Round);
            if (cube)
            {
                canvas.Rectangle(2, 2, 11, 11).Stroke();
                canvas.Rectangle(7, 7, 11, 11).Stroke();
                canvas.MoveTo(2, 2).LineTo(7, 7)
                    .MoveTo(13, 2).LineTo(18, 7)
                    .MoveTo(13, 13).LineTo(18, 18)
                    .MoveTo(2, 13).LineTo(7, 18).Stroke();
            }
            else
            {
                canvas.Circle(10, 10, 9).Stroke();
                canvas.MoveTo(7.5, 5.5).LineTo(15, 10).LineTo(7.5, 14.5).ClosePath().Fill();
            }
        }

        // Pairs with SaveState, so the transform and colours set here end with the form.
        canvas.RestoreState();
        return form;
    }

    private static bool DrawFields(PdfDocument document, SortedDictionary<string, int> drawn)
    {
        var form = PdfForm.Of(document);
        if (!form.Exists || form.XfaKind == PdfXfaKind.Dynamic)
        {
            // A dynamic XFA form has no appearances to draw.
            return false;
        }

        // Read before the loop because it is cleared at the end and is also the return value.
        var wasNeeded = form.NeedAppearances;
        foreach (var field in form.Fields)
        {
            // A field is drawn when the form asks for all appearances or when one of its widgets has none.
            var attached = field.Widgets.Count(w => LacksAppearance(w.Dictionary));
            // With /NeedAppearances off, a field whose widgets all have appearances is left as it
            // is.
            if (!wasNeeded && attached == 0)
            {
                continue;
            }

            if (field is PdfSignatureField)
            {
                // A signature widget is drawn when the signature is made; until then it gets an empty
                // rectangle the size of the widget.
                foreach (var widget in field.Widgets.Where(w => LacksAppearance(w.Dictionary)))
                {
                    if (widget.Rectangle is { Width: > 0, Height: > 0 } size)
                    {
                        var blank = new PdfFormXObject(new PdfRectangle(0, 0, size.Width, size.Height));
                        // This replaces the widget's whole /AP with one holding only the blank /N.
                        var stream = document.ResourceWriter.Write(blank);
                        widget.Dictionary[Cos.AP] = new PdfDictionary { [Cos.N] = stream };
                        Count(drawn, "signature field");
                    }
                }

                continue;
            }

            // A field that cannot be drawn is skipped. It keeps what it had and is not counted.
            try
            {
                field.UpdateAppearance();
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or InvalidDataException)
            {
                continue;
            }

            // Only widgets that gained an appearance are counted. A field redrawn only because
            // /NeedAppearances asked for it adds nothing to the count.
            var now = field.Widgets.Count(w => LacksAppearance(w.Dictionary));
            if (attached > now)
            {
                Count(drawn, "form field", attached - now);
            }
        }

        // This is cleared after every field was tried, whether or not each one could be drawn.
        if (wasNeeded)
        {
            form.NeedAppearances = false;
        }

        return wasNeeded;
    }

    private static void Count(SortedDictionary<string, int> drawn, string what, int count = 1)
        => drawn[what] = drawn.GetValueOrDefault(what) + count;
}
