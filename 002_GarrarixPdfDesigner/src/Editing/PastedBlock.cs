using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// A pasted span of rich text and what it landed in.
/// </summary>
/// <param name="Content">The runs in the form they were written in.</param>
/// <param name="Kind">What the span landed in.</param>
public sealed record PastedBlock(
    RichText Content,
    PastedKind Kind = PastedKind.Paragraph);
