/*
 * Text editing actions, from splitting and joining paragraphs through navigation, indents, paste,
 * breaks, links, undo and redo, and superscript and subscript.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum TextEditAction {
        NewParagraph,
        JoinPrevious,
        JoinNext,
        PreviousParagraph,
        NextParagraph,
        SelectFlow,
        Indent,
        Outdent,
        Paste,
        PageBreak,
        Link,
        IncreaseIndent,
        DecreaseIndent,
        Undo,
        Redo,
        Superscript,
        Subscript,
    }
}
