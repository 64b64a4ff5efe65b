/*
 * Collects the cells of a grid in call order and records how the grid spreads its rows and
 * columns. Cell and Empty append a CellSpec to Cells, while CellMinHeight, CellWidth and RefCell
 * change the cell appended last, so each must follow the Cell call it is meant for. A placeholder
 * from Empty refuses a minimum height or a width, but RefCell does not check for one.
 * JustifyContent and AlignContent store a checked distribution, and AlignContentInBox sets
 * FillsBox in place of a height.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed class GridBuilder : IGrid
 {
	public string? Classes { get; set; }

	public IGrid Cell(System.Action<IContent> content, int span = 1, int rowSpan = 1,
		VerticalAlign? vertical = null, PdfColor? fill = null, string? cls = null)
	{
		Cells.Add(RowBuilder.Make(ContentBuilder.Build(content), span, rowSpan, StyleProps.None, vertical, fill, cls));
		return this;
	}

	public IGrid Empty(int span = 1)
	{
		CellSpec spec = RowBuilder.Make(System.Array.Empty<Node>(), span, 1, StyleProps.None, null, null, null);
		// The made spec is copied into a new CellSpec marked IsPlaceholder, which is what makes
		// CellMinHeight and CellWidth reject this cell afterwards.
		Cells.Add(new CellSpec(spec.Content, spec.Span, spec.RowSpan, spec.Style, spec.Vertical, null) { IsPlaceholder = true });
		return this;
	}

	public IGrid CellMinHeight(Length height)
	{
		Length min = MinHeights.Check(height, nameof(height));
		// The height is checked before the cell is looked up, so an invalid height is reported
		// even when there is no cell to apply it to.
		if (Cells.Count == 0 || Cells[Cells.Count - 1].IsPlaceholder)
		{
			throw new System.InvalidOperationException(
				"CellMinHeight applies to the cell added last with Cell(…), and there is none: no cell was added yet, or the last one is an Empty() placeholder, which only leaves room.");
		}
		Cells[Cells.Count - 1].MinHeight = min;
		return this;
	}

	public IGrid CellWidth(Length width)
	{
		Length checkedWidth = RowBuilder.CheckCellWidth(width, nameof(width));
		if (Cells.Count == 0 || Cells[Cells.Count - 1].IsPlaceholder)
		{
			throw new System.InvalidOperationException(
				"CellWidth applies to the cell added last with Cell(…), and there is none: no cell was added yet, or the last one is an Empty() placeholder.");
		}
		Cells[Cells.Count - 1].Width = checkedWidth;
		return this;
	}

	public GridDistribution Justify { get; private set; }

	public GridDistribution Align { get; private set; }

	public double MinHeight { get; private set; }

	public IGrid JustifyContent(GridDistribution distribution)
	{
		Justify = Defined(distribution);
		return this;
	}

	public IGrid AlignContent(GridDistribution distribution, double height)
	{
		Align = Defined(distribution);
		MinHeight = ContentBuilder.NonNegative(height, nameof(height));
		return this;
	}

	public bool FillsBox { get; private set; }

	/// <summary>
	/// Unlike AlignContent this takes no height; FillsBox stands in for it, and MinHeight keeps
	/// whatever it held before.
	/// </summary>
	internal void AlignContentInBox(GridDistribution distribution)
	{
		Align = Defined(distribution);
		FillsBox = true;
	}

	private static GridDistribution Defined(GridDistribution distribution,
		[System.Runtime.CompilerServices.CallerArgumentExpression(nameof(distribution))] string? name = null)
	{
		// Each of the six named members is compared explicitly, so a value cast from an integer
		// outside them, such as (GridDistribution)99, throws instead of being stored.
		if (distribution != GridDistribution.Start && distribution != GridDistribution.End &&
			distribution != GridDistribution.Center && distribution != GridDistribution.Between &&
			distribution != GridDistribution.Around && distribution != GridDistribution.Evenly)
		{
			// Through CallerArgumentExpression, name holds the text of the caller's argument, so
			// the exception names "distribution".
			throw new System.ArgumentOutOfRangeException(name, distribution, "The distribution is not defined.");
		}
		return distribution;
	}

	internal void RefCell(out ElementRef element)
	{
		if (Cells.Count == 0)
		{
			throw new System.InvalidOperationException("Ref names the cell added just before it; add a cell first.");
		}
		element = ElementRef.Anonymous("Cell");
		// The Refs list is created on the first reference to a cell; later references to the same
		// cell are added to it.
		CellSpec cell = Cells[Cells.Count - 1];
		(cell.Refs ??= new System.Collections.Generic.List<ElementRef>()).Add(element);
	}

	public System.Collections.Generic.List<CellSpec> Cells { get; } = new();
}
