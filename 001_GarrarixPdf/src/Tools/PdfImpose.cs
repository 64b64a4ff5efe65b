using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

/// <summary>How a booklet is folded and bound.</summary>
public sealed record PdfBookletOptions
{
    /// <summary>
    /// Size of each side of the sheet, the two pages side by side. <see langword="null"/> uses the
    /// first page's size turned landscape, so a portrait document comes out as a landscape booklet.
    /// </summary>
    public PdfPageSize? Sheet { get; init; }

    /// <summary>Blank space left around each page on the sheet, in points.</summary>
    public double Margin { get; init; }

    /// <summary>Which edge the sheets bind at.</summary>
    public PdfBookletBinding Binding { get; init; }
}

/// <summary>How a page is scaled onto a sheet with a different size.</summary>
public sealed record PdfScaleOptions
{
    /// <summary>How the page is fit to the sheet.</summary>
    public PdfScaleMode Mode { get; init; } = PdfScaleMode.Contain;

    /// <summary>Turn the sheet to each page's orientation. Otherwise every page gets the sheet as given.</summary>
    public bool MatchOrientation { get; init; } = true;

    /// <summary>Blank space left around each page on the sheet, in points.</summary>
    public double Margin { get; init; }
}

/// <summary>
/// N-up imposition, page booklets and page scaling. Every operation writes a new document.
/// </summary>
/// <remarks>
/// <para>
/// The source's pages are copied as form XObjects, so its fonts, images and graphics survive. A
/// rotated source page comes out upright.
/// </para>
/// <para>
/// Annotations, bookmarks, links and form fields do not come across.
/// </para>
/// </remarks>
public static class PdfImpose
{
    /// <summary>
    /// Puts several pages on each sheet. <c>2</c> gives an N-up of 2, <c>4</c> an N-up of 4, and so
    /// on. Pages keep their order, so the first <see cref="PdfNUpOptions.PagesPerSheet"/> pages of
    /// the source land on the first sheet.
    /// </summary>
    public static PdfDocument NUp(PdfDocument source, PdfNUpOptions? options = null)
    {
        // The source stays owned by the caller and is only read; the returned document belongs to
        // the caller.
        ArgumentNullException.ThrowIfNull(source);
        options ??= new();

        // Each count is capped at MaximumCells so the grid search and the cell arithmetic stay
        // bounded.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.PagesPerSheet, 1, nameof(options));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.PagesPerSheet, MaximumCells, nameof(options));

        if (options.Columns is { } requestedColumns)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(requestedColumns, 1, nameof(options));
            ArgumentOutOfRangeException.ThrowIfGreaterThan(requestedColumns, MaximumCells, nameof(options));
        }

        if (options.Rows is { } requestedRows)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(requestedRows, 1, nameof(options));
            ArgumentOutOfRangeException.ThrowIfGreaterThan(requestedRows, MaximumCells, nameof(options));
        }

        // Both limits can pass alone while their product does not, for example 200 columns by 100
        // rows gives 20,000 cells.
        if (options.Columns is { } c && options.Rows is { } r && (long)c * r > MaximumCells)
            throw new ArgumentOutOfRangeException(nameof(options), $"A sheet may have at most {MaximumCells} cells.");

        CheckLength(options.Margin, nameof(options));
        CheckLength(options.Gap, nameof(options));

        var document = PdfDocument.Create();
        try
        {
            // Returning before Pages[0] is read means an empty source gives an empty document
            // instead of throwing.
            if (source.Pages.Count == 0)
                return document;

            var firstSource = source.Pages[0];
            var requested = options.Sheet ?? new PdfPageSize(firstSource.Width, firstSource.Height);
            // Without a given sheet, the first page's size is the starting sheet, and every later
            // page is fitted into cells sized from that page.
            var (columns, rows, sheet) = ChooseGrid(options, requested, firstSource.Width, firstSource.Height);
            var perSheet = columns * rows;

            var cellWidth = (sheet.Width - 2 * options.Margin - (columns - 1) * options.Gap) / columns;
            var cellHeight = (sheet.Height - 2 * options.Margin - (rows - 1) * options.Gap) / rows;

            // ChooseGrid picks the best grid even when every candidate is too small, so the room
            // is checked here.
            if (cellWidth <= 0 || cellHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(options), "The margins and gaps leave no room for the pages on the sheet.");

            for (var first = 0; first < source.Pages.Count; first += perSheet)
            {
                var page = document.Pages.Add(sheet);
                var count = Math.Min(perSheet, source.Pages.Count - first);

                for (var i = 0; i < count; i++)
                {
                    var (column, row) = Cell(i, columns, rows, options.Order);

                    var left = options.Margin + column * (cellWidth + options.Gap);
                    // PDF's origin is at the bottom, so row 0 is the top row and rows are counted
                    // down from the sheet height.
                    var top = sheet.Height - options.Margin - row * (cellHeight + options.Gap);

                    var area = new PdfRectangle(left, top - cellHeight, left + cellWidth, top);
                    var placed = Place(page, source.Pages[first + i], area, PdfScaleMode.Contain);

                    // Place returns an empty rectangle for a page it could not draw, and no frame
                    // is drawn around it.
                    if (options.DrawFrames && placed.Width > 0 && placed.Height > 0)
                        page.Overlay(canvas => canvas
                            .SetLineWidth(0.5)
                            .SetStrokeColor(DeviceGray.Of(0.6))
                            .Rectangle(placed.Left, placed.Bottom, placed.Width, placed.Height)
                            .Stroke());
                }
            }

            return document;
        }
        catch
        {
            // A failed layout disposes the half-built document so only a finished one reaches the
            // caller.
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Arranges the pages for a saddle-stitched booklet: each output sheet holds two source pages side
    /// by side, landscape, and printing both sides and folding the pile gives the pages in order.
    /// </summary>
    /// <remarks>
    /// The count is rounded up to a multiple of four with blank final pages.
    /// </remarks>
    public static PdfDocument Booklet(PdfDocument source, PdfBookletOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        options ??= new();
        CheckLength(options.Margin, nameof(options));

        var document = PdfDocument.Create();
        try
        {
            if (source.Pages.Count == 0)
                return document;

            var firstSource = source.Pages[0];
            var requested = options.Sheet ?? new PdfPageSize(firstSource.Width, firstSource.Height);
            var sheet = requested.Landscape();

            var halfWidth = sheet.Width / 2;
            if (halfWidth - 2 * options.Margin <= 0 || sheet.Height - 2 * options.Margin <= 0)
                throw new ArgumentOutOfRangeException(nameof(options), "The margin leaves no room for the pages on the sheet.");

            var left = new PdfRectangle(options.Margin, options.Margin, halfWidth - options.Margin, sheet.Height - options.Margin);
            var right = new PdfRectangle(halfWidth + options.Margin, options.Margin, sheet.Width - options.Margin, sheet.Height - options.Margin);

            // Each pair is one side of a sheet, so every pair adds one output page and a printed
            // sheet is two consecutive pages.
            foreach (var (frontLeft, frontRight) in BookletOrder(source.Pages.Count))
            {
                // Any binding other than LeftEdge swaps the two halves, which reverses the reading
                // order for right-edge binding.
                var rightToLeft = options.Binding != PdfBookletBinding.LeftEdge;
                var (first, second) = rightToLeft ? (frontRight, frontLeft) : (frontLeft, frontRight);

                var page = document.Pages.Add(sheet);

                // Indices past the source's last page are the padding and leave that half blank.
                if (first < source.Pages.Count)
                    Place(page, source.Pages[first], left, PdfScaleMode.Contain);

                if (second < source.Pages.Count)
                    Place(page, source.Pages[second], right, PdfScaleMode.Contain);
            }

            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Puts every page on sheets of one size, scaled to fit. A4 and letter books printed on the other
    /// paper is the common case.
    /// </summary>
    public static PdfDocument Scale(PdfDocument source, PdfPageSize size, PdfScaleOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        options ??= new();
        CheckLength(options.Margin, nameof(options));

        // Both dimensions are checked, so the margin still fits after the sheet is turned to match
        // a page.
        if (size.Width - 2 * options.Margin <= 0 || size.Height - 2 * options.Margin <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "The margin leaves no room for the page.");

        var document = PdfDocument.Create();
        try
        {
            foreach (var source_page in source.Pages)
            {
                // A square page counts as portrait.
                var sheet = !options.MatchOrientation ? size :
                            source_page.Width > source_page.Height ? size.Landscape() : size.Portrait();

                var page = document.Pages.Add(sheet);
                var area = new PdfRectangle(options.Margin, options.Margin, sheet.Width - options.Margin, sheet.Height - options.Margin);

                Place(page, source_page, area, options.Mode);
            }

            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    //
    // File helpers.
    //

    /// <summary>Reads <paramref name="input"/>, imposes its pages N-up and writes <paramref name="output"/>.</summary>
    public static Task NUpAsync(string input, string output, PdfNUpOptions? options = null, CancellationToken cancellationToken = default) =>
        PdfToolFiles.TransformAsync(input, output, doc => NUp(doc, options), cancellationToken);

    /// <summary>Reads <paramref name="input"/>, lays it out as a booklet and writes <paramref name="output"/>.</summary>
    public static Task BookletAsync(string input, string output, PdfBookletOptions? options = null, CancellationToken cancellationToken = default) =>
        PdfToolFiles.TransformAsync(input, output, doc => Booklet(doc, options), cancellationToken);

    /// <summary>Reads <paramref name="input"/>, scales its pages onto sheets of one size and writes <paramref name="output"/>.</summary>
    public static Task ScaleAsync(string input, string output, PdfPageSize size, PdfScaleOptions? options = null, CancellationToken cancellationToken = default) =>
        PdfToolFiles.TransformAsync(input, output, doc => Scale(doc, size, options), cancellationToken);

    //
    // The pieces the others build on.
    //

    internal static IEnumerable<(int Left, int Right)> BookletOrder(int pageCount)
    {
        // Rounds up to whole sheets of four pages: 5 pages give 8, so pairs
        // (7,0),(1,6),(5,2),(3,4), and pages 5 to 7 are blank.
        var padded = (pageCount + 3) / 4 * 4;

        for (var sheet = 0; sheet < padded / 4; sheet++)
        {
            // The front of a sheet holds the last and the first of the pages still open, the back the
            // two just inside them.
            yield return (padded - 1 - 2 * sheet, 2 * sheet);
            // Example with 8 pages: the back of the first sheet holds 1 and 6.
            yield return (2 * sheet + 1, padded - 2 - 2 * sheet);
        }
    }

    /// <summary>
    /// Scales a source page so it fills <paramref name="area"/> on a target page under the given rule,
    /// centred in it, and returns what could be drawn.
    /// </summary>
    internal static PdfRectangle Place(PdfPage target, PdfPage source, PdfRectangle area, PdfScaleMode mode) =>
        Place(target, source, area, mode, out _);

    internal static PdfRectangle Place(PdfPage target, PdfPage source, PdfRectangle area, PdfScaleMode mode, out PdfMatrix transform)
    {
        var width = source.Width;
        var height = source.Height;

        // Contain keeps the whole page by taking the smaller factor, Cover fills the area by
        // taking the larger, and any other mode stretches each axis on its own.
        var sx = area.Width / width;
        var sy = area.Height / height;

        switch (mode)
        {
            case PdfScaleMode.Contain:
                sx = sy = Math.Min(sx, sy);
                break;
            case PdfScaleMode.Cover:
                sx = sy = Math.Max(sx, sy);
                break;
        }

        // A zero-sized page or area gives a zero, infinite or NaN factor; nothing is drawn and an
        // empty rectangle at the area's corner is returned.
        if (width <= 0 || height <= 0 || !double.IsFinite(sx) || !double.IsFinite(sy) || sx <= 0 || sy <= 0)
        {
            transform = PdfMatrix.Identity;
            return new PdfRectangle(area.Left, area.Bottom, area.Left, area.Bottom);
        }

        var placedWidth = width * sx;
        var placedHeight = height * sy;
        // Centring: a 400-point-wide page scaled into a 500-point area starts 50 points in from
        // the area's left edge.
        var left = area.Left + (area.Width - placedWidth) / 2;
        var bottom = area.Bottom + (area.Height - placedHeight) / 2;

        // Undoing the page's display matrix turns a rotated page upright again.
        source.DisplayMatrix.TryInvert(out var undo);

        // The order matters: unrotate first, then scale, then move into place, as PDF applies
        // matrices left to right.
        transform = undo * PdfMatrix.Scaling(sx, sy) * PdfMatrix.Translation(left, bottom);

        // Clipped to the area, so a scale that overshoots cannot print over a neighbour.
        var clip = new PdfRectangle(
            Math.Max(left, area.Left), Math.Max(bottom, area.Bottom),
            Math.Min(left + placedWidth, area.Right), Math.Min(bottom + placedHeight, area.Top));

        var form = target.ImportAsForm(source);
        var resources = target.GetResources();

        var forms = resources.GetDictionary(PdfName.XObject);
        if (forms is null)
        {
            forms = new PdfDictionary();
            resources[PdfName.XObject] = forms;
        }

        // The counter gives each placement on a page its own resource name.
        var name = "VelbevioImp" + forms.Count.ToString(CultureInfo.InvariantCulture);
        forms[PdfName.Of(name)] = form;

        // Invariant culture keeps the decimal point a dot; the matrix's scale terms get six
        // decimals because they multiply every coordinate of the page, while positions get four.
        // The q and Q pair keeps the clip and matrix from leaking into later drawing.
        var stream = string.Create(CultureInfo.InvariantCulture, $"q {clip.Left:0.####} {clip.Bottom:0.####} {clip.Width:0.####} {clip.Height:0.####} re W n {transform.A:0.######} {transform.B:0.######} {transform.C:0.######} {transform.D:0.######} {transform.E:0.####} {transform.F:0.####} cm /{name} Do Q\n");

        var content = target.Document.ResourceWriter.CreateStream(new PdfDictionary(), System.Text.Encoding.ASCII.GetBytes(stream));
        var reference = target.Document.File.Objects.Add(content);

        var contents = target.Dictionary.Get(PdfName.Contents);
        // A new stream is appended, so earlier placements and overlays stay on the page.
        target.Dictionary[PdfName.Contents] = contents is PdfArray existing
            ? new PdfArray([.. existing, reference])
            : new PdfArray([reference]);

        return clip;
    }

    //
    // N-up.
    //

    private static (int Column, int Row) Cell(int index, int columns, int rows, PdfNUpOrder order)
    {
        // Vertical fills each column top to bottom, for example index 5 with 3 rows lands in
        // column 1, row 2; right-to-left fills rows from the right.
        return order switch
        {
            PdfNUpOrder.Vertical => (index / rows, index % rows),
            PdfNUpOrder.HorizontalRightToLeft => (columns - 1 - (index % columns), index / columns),
            _ => (index % columns, index / columns)
        };
    }

    private static (int Columns, int Rows, PdfPageSize Sheet) ChooseGrid(PdfNUpOptions options, PdfPageSize sheet, double pageWidth, double pageHeight)
    {
        // A square sheet turned is the same sheet, so it is tried once; 0.01 points is the
        // tolerance for square.
        var orientations = options.KeepSheetOrientation || Math.Abs(sheet.Width - sheet.Height) < 0.01
            ? new[] { sheet }
            : [sheet.Portrait(), sheet.Landscape()];

        (int Columns, int Rows, PdfPageSize Sheet) best = default;
        var bestScale = double.NegativeInfinity;

        foreach (var candidate in orientations)
            foreach (var (columns, rows) in Grids(options))
            {
                var cellWidth = (candidate.Width - 2 * options.Margin - (columns - 1) * options.Gap) / columns;
                var cellHeight = (candidate.Height - 2 * options.Margin - (rows - 1) * options.Gap) / rows;
                var scale = Math.Min(cellWidth / pageWidth, cellHeight / pageHeight);

                // Only a gain above 1e-9 replaces the best, so ties keep the earlier candidate:
                // portrait before landscape, fewer columns first.
                if (scale > bestScale + 1e-9)
                {
                    bestScale = scale;
                    best = (columns, rows, candidate);
                }
            }

        return best;
    }

    private static IEnumerable<(int Columns, int Rows)> Grids(PdfNUpOptions options)
    {
        if (options.Columns is int columns && options.Rows is int rows)
        {
            yield return (columns, rows);
            yield break;
        }

        var count = options.PagesPerSheet;

        if (options.Columns is int fixedColumns)
        {
            // The rows needed, rounded up: 5 pages in 2 columns give 3 rows.
            yield return (fixedColumns, (count + fixedColumns - 1) / fixedColumns);
            yield break;
        }

        if (options.Rows is int r)
        {
            yield return ((count + r - 1) / r, r);
            yield break;
        }

        // Every exact factorisation is tried, for example 6 gives 1×6, 2×3, 3×2 and 6×1.
        for (var c = 1; c <= count; c++)
            if (count % c == 0)
                yield return (c, count / c);
    }

    private static void CheckLength(double value, string name)
    {
        // NaN and infinity fail here, which keeps them out of the cell sizes.
        if (!double.IsFinite(value) || value < 0)
            throw new ArgumentOutOfRangeException(name, value, "Margins and gaps must be finite and not negative.");
    }

    private const int MaximumCells = 10_000;
}
