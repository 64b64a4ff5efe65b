using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>The result of an edit to the document: a label, where the selection should land, if anywhere, and the caret.</summary>
public sealed record WritingResult(string Label, SourcePosition? Selection, int Caret);
