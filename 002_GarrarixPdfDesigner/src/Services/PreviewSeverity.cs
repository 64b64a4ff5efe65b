/*
 * Severity of a preview message, warning or error.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum PreviewSeverity {
        Warning,
        Error,
    }
}
