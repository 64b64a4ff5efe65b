/*
 * Where a font comes from: built in, the template, or installed.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum FontOrigin {
        BuiltIn,
        Template,
        Installed,
    }
}
