/*
 * Lays out one interactive form field as a fixed-size box in normal flow and paints its visible
 * appearance. Styled returns a copy that carries a normalized text style. Measure and WidthIn size
 * the box from the spec, and fall back to per-kind defaults derived from the font size when the
 * spec gives no size. Draw passes the final box and this element to the renderer's field-widget
 * path, while other contexts get only a gray outline. DrawAppearance paints the per-kind normal
 * appearance, and the Regeneration members supply the font and size used for regenerated
 * appearances.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Reserves the usual interactive-field slot in normal flow.
/// </summary>
internal sealed class FormFieldElement : IStyledElement
{
    /// <summary>
    /// Inset plus the 1pt frame gives the 3pt padding that appears as 2 * (Inset + 1) in the size
    /// formulas.
    /// </summary>
    private const double Inset = 2;
    private TextStyle? _style;
    public FormFieldElement(FormFieldSpec spec)
    {
        Spec = spec;
    }
    public FormFieldSpec Spec { get; }
    /// <summary>
    /// The font size comes from an explicit spec size first, then the styled size, then 10.
    /// </summary>
    private double FontSize => Spec.FontSize ?? _style?.Size ?? 10;
    public IElement Styled(TextStyle style)
    {
        // The copy fixes line height at 1.15 to match LineHeight below. It also strips decoration,
        // rise, spacing and inline objects so field text draws as plain runs.
        FormFieldElement copy = new(Spec)
        {
            _style = style with
            {
                Size = Spec.FontSize ?? style.Size,
                LineHeight = 1.15,
                Underline = false,
                Strike = false,
                Rise = 0,
                LetterSpacing = 0,
                Inline = null,
                Object = null
            }
        };
        return copy;
    }
    private double LineHeight => FontSize * 1.15;
    /// <summary>
    /// Default heights at font size 10 (LineHeight 11.5): single-line text is 11.5 + 6 = 17.5, and
    /// a push button is 21.5. A list box with 6 options shows at most 4 rows, so it is 4 * 11.5 + 6
    /// = 52.
    /// </summary>
    private double Height => Spec.Height ?? Spec.Kind switch
    {
        FormFieldKind.CheckBox or FormFieldKind.RadioButton => Spec.Width ?? 12,
        FormFieldKind.ListBox => Math.Clamp(Spec.Options.Count, 1, 4) * LineHeight + 2 * (Inset + 1),
        FormFieldKind.PushButton => LineHeight + 2 * (Inset + 1) + 4,
        FormFieldKind.Signature => 40,
        _ => (Spec.Multiline ? 3 : 1) * LineHeight + 2 * (Inset + 1)
    };
    public double WidthIn(double available)
    {
        // Only a push button without an explicit width shrinks to its caption width plus 6pt
        // padding and 12pt extra. Every other kind fills the available width, and no result
        // exceeds it.
        double width = Spec.Width
            ?? (Spec.Kind == FormFieldKind.PushButton && _style is { } style
                ? Typesetter.Width(Spec.Caption ?? "", style) + 2 * (Inset + 1) + 12
                : available);
        return Math.Min(width, available);
    }
    public SpacePlan Measure(Size available)
    {
        double height = Height;
        // The 1e-6 tolerance keeps rounding error from wrapping a field that exactly fits. A field
        // is never split; if it does not fit, it wraps as a whole.
        return available.Height + 1e-6 >= height ? SpacePlan.Full(WidthIn(available.Width), height)
            : SpacePlan.Wrap();
    }
    public void Draw(IDrawContext context, Size size)
    {
        double width = WidthIn(size.Width);
        double height = Height;
        // Only the final render context gets a real widget, and in that case this method strokes
        // nothing itself.
        if (context is ElementDrawContext render)
        {
            render.Render.Renderer.AddFieldWidget(this, render.Render, width, height, render.Tag);
            return;
        }

        // Template previews and other non-final renderers: visible placeholder, never a live field.
        context.Canvas.SaveState().SetStrokeColor(DeviceGray.Of(.5)).SetLineWidth(1)
            .Rectangle(.5, .5, width - 1, height - 1).Stroke().RestoreState();
    }
    /// <summary>Writes an ordinary-content normal appearance; the form-field semantic is the widget.</summary>
    public void DrawAppearance(RenderContext context, double width, double height, bool on)
    {
        PdfCanvas p = context.Canvas;
        p.SaveState();
        switch (Spec.Kind)
        {
            case FormFieldKind.RadioButton:
                double cx = width / 2, cy = height / 2;
                // Subtracting half the 1pt line width keeps the stroke inside the box. The radius
                // is clamped at 0 so tiny boxes do not produce a negative circle.
                double radius = Math.Max(0, Math.Min(width, height) / 2 - .5);
                p.SetStrokeColor(DeviceGray.Of(.5)).SetLineWidth(1).Circle(cx, cy, radius).Stroke();
                if (on)
                {
                    p.SetFillColor(Color).Circle(cx, cy, radius * .5).Fill();
                }

                break;
            case FormFieldKind.CheckBox:
                Frame(p, width, height);
                if (on)
                {
                    double size = Math.Min(width, height);
                    // The check mark's three points are fractions of the box, so the mark scales
                    // with the widget. Its stroke is 12% of the smaller side but at least 1pt.
                    p.SetStrokeColor(Color).SetLineWidth(Math.Max(1, size * .12)).SetLineCap(PdfLineCap.Round)
                        .SetLineJoin(PdfLineJoin.Round)
                        .MoveTo(width * .22, height * .52).LineTo(width * .42, height * .28).LineTo(width * .78, height * .76)
                        .Stroke();
                }

                break;
            case FormFieldKind.PushButton:
                // A darker fill marks the on state.
                p.SetFillColor(DeviceGray.Of(on ? .75 : .9)).Rectangle(0, 0, width, height).Fill();
                Frame(p, width, height);
                if (_style is { } style && !string.IsNullOrEmpty(Spec.Caption))
                {
                    ComposedLine line = Typesetter.Line(Spec.Caption, style);
                    // Clipping to the inner frame stops a caption wider than the button from
                    // painting over its border.
                    p.SaveState().Rectangle(1, 1, Math.Max(0, width - 2), Math.Max(0, height - 2)).Clip().EndPath();
                    TextLine.DrawAt(context, line, (width - line.Width) / 2, (height + line.Height) / 2 - line.Baseline);
                    p.RestoreState();
                }

                break;
            case FormFieldKind.ListBox:
                Frame(p, width, height);
                if (_style is { } listStyle)
                {
                    p.BeginMarkedContent("Tx").SaveState()
                        .Rectangle(1, 1, Math.Max(0, width - 2), Math.Max(0, height - 2)).Clip().EndPath();
                    // Rows start below the top frame and inset and step down by LineHeight.
                    // Options beyond the box height are clipped, not squeezed.
                    double y = height - 1 - Inset;
                    foreach (FormOption option in Spec.Options)
                    {
                        ComposedLine line = Typesetter.Line(option.Text, listStyle);
                        if (Spec.Selected.Contains(option.Value))
                        {
                            // Selection is matched by option value, not display text, and draws a
                            // highlight bar behind that row.
                            p.SaveState().SetFillColor(DeviceRgb.Of(.6, .75, .87)).Rectangle(1, y - LineHeight, Math.Max(0, width - 2), LineHeight).Fill().RestoreState();
                        }

                        TextLine.DrawAt(context, line, Inset + 1, y - (LineHeight - line.Height) / 2 - line.Baseline);
                        y -= LineHeight;
                    }

                    p.RestoreState().EndMarkedContent();
                }

                break;
            case FormFieldKind.Signature:
                Frame(p, width, height);
                break;
            default:
                Frame(p, width, height);
                // A combo box shows its display text, while the other text kinds show the raw
                // value.
                string text = Spec.Kind == FormFieldKind.ComboBox ? Spec.DisplayValue : Spec.Value;
                if (!string.IsNullOrEmpty(text) && _style is { } inputStyle)
                {
                    p.BeginMarkedContent("Tx").SaveState().Rectangle(1, 1, Math.Max(0, width - 2), Math.Max(0, height - 2)).Clip().EndPath();
                    List<ComposedLine> lines = Lines(text, inputStyle, width - 2 * (Inset + 1));
                    // Multiline text starts at the top inset, and single-line text is centred
                    // vertically on the first line's height.
                    double y = Spec.Multiline ? height - 1 - Inset : (height + lines[0].Height) / 2;
                    foreach (ComposedLine line in lines)
                    {
                        TextLine.DrawAt(context, line, Inset + 1, y - line.Baseline);
                        y -= line.Height;
                    }

                    p.RestoreState().EndMarkedContent();
                }

                break;
        }

        p.RestoreState();
    }
    private static void Frame(PdfCanvas canvas, double width, double height)
    {
        canvas.SetStrokeColor(DeviceGray.Of(.5)).SetLineWidth(1).Rectangle(.5, .5, Math.Max(0, width - 1), Math.Max(0, height - 1)).Stroke();
    }
    public PdfColor Color => _style?.Color is { IsDefault: false } color ? color : DeviceGray.Black;
    /// <summary>
    /// Fields with states regenerate with ZapfDingbats, and all others use the styled font or
    /// Helvetica.
    /// </summary>
    public PdfStandardFont RegenerationFont => !Spec.HasStates ? _style?.Font ?? PdfStandardFont.Helvetica : PdfStandardFont.ZapfDingbats;
    /// <summary>
    /// Fields with states get size 0, which PDF treats as automatic sizing.
    /// </summary>
    public double RegenerationSize => Spec.HasStates ? 0 : FontSize;
    private List<ComposedLine> Lines(string value, TextStyle style, double width)
    {
        // Single-line values are never wrapped, and any overflow is cut off by the clip in
        // DrawAppearance.
        if (!Spec.Multiline)
        {
            return [Typesetter.Line(value, style)];
        }

        List<ComposedLine> result = [];
        // Each newline starts a new paragraph, and an empty paragraph still adds one empty line.
        foreach (string paragraph in value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string current = "";
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                // The wrap is greedy and breaks only when current is non-empty. A single word
                // wider than the box therefore stays on its own line instead of being dropped.
                if (current.Length > 0 && Typesetter.Width(candidate, style) > width)
                {
                    result.Add(Typesetter.Line(current, style));
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }

            result.Add(Typesetter.Line(current, style));
        }

        return result;
    }
    public override string ToString() => Spec.Describe();
}
