using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;


namespace Garrarix.Pdf.Tools;

/// <summary>
/// The order in which the source pages are placed on the sheets.</summary>
public enum PdfNUpOrder
{
    /// <summary>
    /// Row by row (in reading order): page 1 top left, page 2 beside it, and
    /// so on.</summary>
    Horizontal,

    /// <summary>
    /// Column by column: page 1 top left, page 2 below it, then the top of
    /// the next column (as newspaper columns).</summary>
    Vertical,

    /// <summary>
    /// Row by row from the right: page 1 top right, page 2 to its left, and
    /// so on.</summary>
    HorizontalRightToLeft,
}

/// <summary>
/// Options for laying out a PDF's pages several to a sheet.</summary>
public sealed record PdfNUpOptions
{
    /// <summary>
    /// The safety limit on the number of source pages placed on one
    /// destination page (<see cref="PagesPerSheet"/>, or the implied
    /// <c><see cref="Columns"/> * <see cref="Rows"/></c>). Laying out an
    /// unreasonable number of pages on one sheet would simply be a page the
    /// size of a poster.</summary>
    public const int MaxCellsPerSheet = 10000;

    /// <summary>
    /// The default is two source pages per sheet. PagesPerSheet is used only when neither Columns
    /// nor Rows is set.
    /// </summary>
    private readonly int _pagesPerSheet = 2;

    /// <summary>
    /// The number of source pages on each output sheet (2 by default).
    /// Ignored when <see cref="Columns"/> or <see cref="Rows"/> is
    /// specified.</summary>
    public int PagesPerSheet
    {
        get => _pagesPerSheet;
        // The init accessor writes the backing field, so an object initializer replaces the
        // default of 2.
        init
        {
            _pagesPerSheet = value;
        }
    }

    /// <summary>
    /// The number of columns of the layout (overrides
    /// <see cref="PagesPerSheet"/> with <c><see cref="Columns"/> *
    /// <see cref="Rows"/></c> cells).</summary>
    public int? Columns { get; init; }

    /// <summary>
    /// The number of rows of the layout (as
    /// <see cref="Columns"/>).</summary>
    public int? Rows { get; init; }

    /// <summary>
    /// The sheet's size. <see langword="null"/> keeps the size of the first
    /// source page.</summary>
    public PdfPageSize? Sheet { get; init; }

    /// <summary>
    /// Whether, with the default size (<see cref="Sheet"/> null), the sheet
    /// keeps the orientation of the source page. Ignored with
    /// <see cref="Sheet"/>.</summary>
    public bool KeepSheetOrientation { get; init; }

    /// <summary>
    /// The margin, in points (default 18).</summary>
    public double Margin { get; init; } = 18;

    /// <summary>
    /// The gap between the cells, in points (default 12).</summary>
    public double Gap { get; init; } = 12;

    /// <summary>
    /// The order in which the source pages are placed on the sheets
    /// (<see cref="PdfNUpOrder.Horizontal"/> by default).</summary>
    public PdfNUpOrder Order { get; init; } = PdfNUpOrder.Horizontal;

    /// <summary>
    /// Whether a frame is drawn around each cell (default no).</summary>
    public bool DrawFrames { get; init; }
}
