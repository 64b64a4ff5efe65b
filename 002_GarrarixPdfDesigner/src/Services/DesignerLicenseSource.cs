/*
 * License source; None is first, so it is the default value.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum DesignerLicenseSource {
        None,
        File,
    }
}
