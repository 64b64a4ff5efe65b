/*
 * Internal choice for unsaved changes; KeepEditing is first and so the default, unlike
 * SavePromptAnswer where Save is.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    internal enum UnsavedChoice {
        KeepEditing,
        Save,
        Discard,
    }
}
