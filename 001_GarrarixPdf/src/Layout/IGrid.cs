namespace Garrarix.Pdf.Layout;

using Garrarix.Pdf.Graphics;

/// <summary>Describes the cells of a CSS grid.</summary>
public interface IGrid
{
  /// <summary>Adds a cell built from whatever blocks the given action adds.</summary>
  /// <returns>This grid, so cells can be chained.</returns>
  public IGrid Cell(Action<IContent> content, int span = 1, int rowSpan = 1, VerticalAlign? vertical = null, PdfColor? fill = null, string? cls = null);

  /// <summary>Adds an empty cell, filling space in a row.</summary>
  /// <returns>This grid, so cells can be chained.</returns>
  public IGrid Empty(int span = 1);

  /// <summary>Makes every cell of this grid at least this tall.</summary>
  public IGrid CellMinHeight(Length height) => throw new NotSupportedException(GetType().Name + " does not support a minimum height.");

  /// <summary>Gives the next cell a width instead of taking the width its column leaves it.</summary>
  public IGrid CellWidth(Length width) => throw new NotSupportedException(GetType().Name + " does not support a cell width.");

  /// <summary>Sets how this grid's tracks are distributed (<c>justify-content</c>).</summary>
  public IGrid JustifyContent(GridDistribution distribution) => throw new NotSupportedException(GetType().Name + " does not support justify-content.");

  /// <summary>Sets how this grid's rows are distributed down the given height, in points (<c>align-content</c>).</summary>
  public IGrid AlignContent(GridDistribution distribution, double height) => throw new NotSupportedException(GetType().Name + " does not support align-content.");
}
