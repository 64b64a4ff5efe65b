/*
 * Style attributes spanning character formatting, paragraph spacing and indents, and box fill,
 * border and padding.
 */
namespace Garrarix.Pdf.Designer.Editing {
    public enum StyleProperty {
        Font,
        Size,
        Bold,
        Italic,
        Underline,
        Strike,
        Color,
        Align,
        LineHeight,
        SpaceBefore,
        SpaceAfter,
        Indent,
        Fill,
        Border,
        Padding,
        LeftIndent,
        RightIndent,
    }
}
