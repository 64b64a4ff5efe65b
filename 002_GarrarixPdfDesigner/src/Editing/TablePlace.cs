using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>Where a table cell sits: its table, its row, the cell itself, the column it starts in and the columns it spans.</summary>
public sealed record TablePlace(AxtElement Table, AxtElement Row, AxtElement Cell, int Column, int Span)
{
    /// <summary>How many rows deep the cell is - one where not given.</summary>
    public int RowSpan { get; init; } = 1;
}
