/*
 * Supporting types for the renderer. MemberText reads a named member from a template value and
 * formats it as culture-independent text. Three records hold image size limits, a leaf of
 * renderable content, and a span style that merges with another style property by property.
 * CssFrame wraps a template element behind ICssElement (name, id, classes, index, count, parent
 * frame, emptiness) and carries settable layout and break properties.
 */
using System.Globalization;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Templates.Css;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    private static string? MemberText(string name, object? target)
    {
        bool found;
        object? value;
        value = TemplateValues.Member(target, name, out found);
        // A missing member and a member found with a null value both give null, so callers can't
        // tell the two cases apart.
        if (!(value != null & found)) return null;
        // The invariant culture keeps formatting the same on every machine, so 1.5 stays "1.5" and
        // does not become "1,5" under a comma-decimal culture.
        return TemplateValues.Text(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    private readonly partial record struct PictureLimits(
        double? Width,
        double? Height,
        double? MinWidth,
        double? MaxWidth,
        double? MinHeight,
        double? MaxHeight,
        double? WidthPercent,
        double? MinWidthPercent,
        double? MaxWidthPercent)
    {
        public double? Width { get; init; } = Width;

        public double? Height { get; init; } = Height;

        public double? MinWidth { get; init; } = MinWidth;

        public double? MaxWidth { get; init; } = MaxWidth;

        public double? MinHeight { get; init; } = MinHeight;

        public double? MaxHeight { get; init; } = MaxHeight;

        public double? WidthPercent { get; init; } = WidthPercent;

        public double? MinWidthPercent { get; init; } = MinWidthPercent;

        public double? MaxWidthPercent { get; init; } = MaxWidthPercent;

        /// <summary>
        /// Width, Height and the percent fields never make this true by themselves. When no min or
        /// max bound is set, the answer comes from NeedsColumn; any single bound returns true.
        /// </summary>
        public bool HasLimits
        {
            get
            {
                if (!MinWidth.HasValue && !MaxWidth.HasValue && !MinHeight.HasValue && !MaxHeight.HasValue)
                    return NeedsColumn;
                return true;
            }
        }
    }

    /// <summary>A leaf of renderable content.</summary>
    private readonly record struct Piece(
        string? Text,
        string? Classes = null,
        SegmentKind Kind = SegmentKind.Literal,
        bool Literal = false,
        Renderer.SpanStyle? Style = null)
    {
        public string? Text { get; init; } = Text;

        public string? Classes { get; init; } = Classes;

        public SegmentKind Kind { get; init; } = Kind;

        public bool Literal { get; init; } = Literal;

        public Renderer.SpanStyle? Style { get; init; } = Style;

        public TextSpan? Span { get; init; }

        public bool Hidden { get; init; }

        public bool Area { get; init; }

        public string? Case { get; init; }

        public string? Space { get; init; }
    }

    /// <summary>Style cascaded through nested attributes. Values not set on the overriding style fall back to this one.</summary>
    private sealed record SpanStyle(
        PdfColor? Color,
        double? Size,
        bool? Bold,
        bool? Italic,
        bool? Underline,
        bool? Strike,
        string? Font,
        string? Lang = null,
        LinkSpec? Link = null)
    {
        public PdfColor? Color { get; init; } = Color;

        public double? Size { get; init; } = Size;

        public bool? Bold { get; init; } = Bold;

        public bool? Italic { get; init; } = Italic;

        public bool? Underline { get; init; } = Underline;

        public bool? Strike { get; init; } = Strike;

        public string? Font { get; init; } = Font;

        public string? Lang { get; init; } = Lang;

        public LinkSpec? Link { get; init; } = Link;

        public PdfColor? Highlight { get; init; }

        /// <summary>
        /// A null override returns this same instance. Otherwise each property takes the override's
        /// value when it has one and falls back to this style's value. For example, base Size 12
        /// and Bold true merged with an override of Size 9 and Bold null gives Size 9 and Bold
        /// true.
        /// </summary>
        public Renderer.SpanStyle Then(Renderer.SpanStyle? over)
        {
            if (over is { } over2)
            {
                PdfColor? color = over2.Color;
                PdfColor? color2 = (color.HasValue ? color : Color);
                double? sizeOver = over2.Size;
                double? size = (sizeOver.HasValue ? sizeOver : Size);
                bool? flag = over2.Bold;
                bool? bold = (flag.HasValue ? flag : Bold);
                flag = over2.Italic;
                bool? italic = (flag.HasValue ? flag : Italic);
                flag = over2.Underline;
                bool? underline = (flag.HasValue ? flag : Underline);
                flag = over2.Strike;
                // The color local is reused for Highlight here. This is only correct because the
                // override's Color was already copied into color2 above, so this line must stay
                // after that step.
                color = over2.Highlight;
                // Highlight is not a positional parameter, so it is merged in the object
                // initializer. The reference-typed Font, Lang and Link use ?? instead of HasValue.
                SpanStyle obj = new(color2, size, bold, italic, underline, (flag.HasValue ? flag : Strike), over2.Font ?? Font, over2.Lang ?? Lang, over2.Link ?? Link)
                {
                    Highlight = (color.HasValue ? color : Highlight)
                };
                return obj;
            }

            return this;
        }
    }

    private sealed partial class CssFrame : ICssElement
    {
        /// <summary>
        /// Used only by Id, as a second lookup when the element's id attribute has no parsed
        /// string.
        /// </summary>
        private readonly Func<string, string?> attribute;

        public CssFrame(CElement element, CssFrame? parent, int index, int count, Func<string, string?> attribute)
        {
            this.attribute = attribute;
            Element = element;
            ParentFrame = parent;
            Index = index;
            Count = count;
            // Starts as an empty array so Classes is never null. An object initializer can replace
            // it because the property is init-only.
            Classes = Array.Empty<string>();
        }

        public CElement Element { get; }

        public CssFrame? ParentFrame { get; }

        public string Name => Element.Definition.Name;

        public string? Id
        {
            get
            {
                // With no id attribute on the element, the frame has no id and the delegate is
                // never called.
                CAttr? cAttr = Element["id"];
                if (cAttr == null)
                {
                    return null;
                }
                return cAttr.Parsed as string ?? attribute("id");
            }
        }

        public ICssElement? Parent => ParentFrame;

        public int Index { get; }

        public int Count { get; }

        public bool IsEmpty
        {
            get
            {
                // An element with an I18nKey always counts as non-empty, whatever its children
                // are.
                if (Element.I18nKey == null)
                {
                    // All returns true on an empty sequence, so an element with no children counts
                    // as empty. So does one whose children are all whitespace text.
                    return Element.Children.All((CNode c) => c is CText { IsWhitespace: true });
                }
                return false;
            }
        }

        public string[] Classes { get; init; }

        /// <summary>
        /// The properties from here on are mutable. They start at null, false or the enum default
        /// until they are assigned after the frame is built.
        /// </summary>
        public string? Generated { get; set; }

        public bool Hidden { get; set; }

        public string? Display { get; set; }

        public bool BreakBefore { get; set; }

        public BreakTo BreakBeforeTo { get; set; }

        public bool BreakAfter { get; set; }

        public BreakTo BreakAfterTo { get; set; }

        public bool AvoidBreakBefore { get; set; }

        public bool AvoidBreakAfter { get; set; }

        public string? TextTransform { get; set; }

        public string? WhiteSpace { get; set; }

        public string? GridColumns { get; set; }

        public double? RowGap { get; set; }

        public double? ColumnGap { get; set; }

        public VerticalAlign? AlignItems { get; set; }

        public VerticalAlign? AlignSelf { get; set; }

        public Align? JustifyItems { get; set; }

        public Align? JustifySelf { get; set; }

        public GridDistribution? JustifyContent { get; set; }

        public GridDistribution? AlignContent { get; set; }
    }
}
