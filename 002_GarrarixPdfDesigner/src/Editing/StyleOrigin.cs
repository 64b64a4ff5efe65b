/*
 * Mirrors StyleForm's CSS and XML members with None added first, so default(StyleOrigin) is None.
 */
namespace Garrarix.Pdf.Designer.Editing {
    public enum StyleOrigin {
        None,
        Css,
        Xml,
    }
}
