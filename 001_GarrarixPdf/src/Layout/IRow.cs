namespace Garrarix.Pdf.Layout;

using Garrarix.Pdf.Graphics;

/// <summary>Describes a row of cells.</summary>
public interface IRow
{
  /// <summary>Adds a cell whose content is a paragraph of text.</summary>
  /// <returns>This row, so cells can be chained.</returns>
  public IRow Text(string text, int span = 1, int rowSpan = 1, Align? align = null, VerticalAlign? vertical = null, bool? bold = null, double? size = null, PdfColor? color = null, PdfColor? fill = null, string? cls = null, int? maxLines = null, Borders? border = null);

  /// <summary>Adds a cell whose content is a paragraph of text built from spans of styled text.</summary>
  /// <returns>This row, so cells can be chained.</returns>
  public IRow Text(RichText text, int span = 1, int rowSpan = 1, Align? align = null, VerticalAlign? vertical = null, bool? bold = null, double? size = null, PdfColor? color = null, PdfColor? fill = null, string? cls = null, int? maxLines = null, Borders? border = null);

  /// <summary>Adds a cell whose content is built from whatever blocks the given action adds.</summary>
  /// <returns>This row, so cells can be chained.</returns>
  public IRow Cell(Action<IContent> content, int span = 1, int rowSpan = 1, Align? align = null, VerticalAlign? vertical = null, PdfColor? fill = null, string? cls = null, Borders? border = null);

  /// <summary>Adds an empty cell, filling space in a row.</summary>
  /// <returns>This row, so cells can be chained.</returns>
  public IRow Empty(int span = 1, int rowSpan = 1);

  /// <summary>Makes this row at least this tall.</summary>
  public IRow MinHeight(Length height) => throw new NotSupportedException(GetType().Name + " does not support a minimum height.");

  /// <summary>Makes every cell of this row at least this tall.</summary>
  public IRow CellMinHeight(Length height) => throw new NotSupportedException(GetType().Name + " does not support a minimum height.");

  /// <summary>Gives the next cell a width instead of taking the width its table's columns leave it.</summary>
  public IRow CellWidth(Length width) => throw new NotSupportedException(GetType().Name + " does not support a cell width.");
}
