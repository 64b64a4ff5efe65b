/*
 * Numbers match StyleProperty's first nine members, with FontFamily in place of Font.
 */
namespace Garrarix.Pdf.Designer.Editing {
    public enum TextProperty {
        FontFamily,
        Size,
        Bold,
        Italic,
        Underline,
        Strike,
        Color,
        Align,
        LineHeight,
    }
}
