namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>Where the caret goes when a writing step is undone or redone.</summary>
/// <param name="After">The source the step produced; it names the step.</param>
/// <param name="Undo">The selection (start, end) to show once the step is undone.</param>
/// <param name="Redo">The selection (start, end) to show once the step is redone.</param>
internal sealed record WritingCarets(byte[] After, (int, int) Undo, (int, int) Redo);
