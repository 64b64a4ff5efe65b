/*
 * Two forms a style can be written in, CSS or XML.
 */
namespace Garrarix.Pdf.Designer.Editing {
    public enum StyleForm {
        Css,
        Xml,
    }
}
