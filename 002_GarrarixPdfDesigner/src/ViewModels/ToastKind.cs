/*
 * Toast kinds: info, success or error.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum ToastKind {
        Info,
        Success,
        Error,
    }
}
