/*
 * Holds models for inspected documents: the text lines with structure map, languages and options,
 * plus TextSection, a titled range of line indices.
 */
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

/// <summary>Text lines, structure and language of an inspected document.</summary>
internal sealed record InspectedText(IReadOnlyList<TextLineInfo> Lines, StructureMap Structure, string Language, string DeclaredLanguage, PdfInspectOptions Options);

internal sealed class TextSection(string title, int first, double? top)
{
    public string Title { get; } = title;
    public int First { get; } = first;
    public double? Top { get; } = top;
    /// <summary>
    /// Last starts at First, so a new section covers one line until Last is set.
    /// </summary>
    public int Last { get; set; } = first;
    public int Level { get; init; } = 1;
}
