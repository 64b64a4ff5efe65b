/*
 * Answers to a save prompt: save, discard, or cancel.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum SavePromptAnswer {
        Save,
        Discard,
        Cancel,
    }
}
