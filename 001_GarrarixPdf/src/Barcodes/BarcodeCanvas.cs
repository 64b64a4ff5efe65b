/*
 * Turns encoded barcode data into filled PDF vector paths on a PdfCanvas. The public DrawBarcode
 * validates its sizes and records the placement. It then shifts the origin by the quiet zone and
 * hands the work to one helper chosen by barcode kind: bars, four-state bars, module rectangles,
 * dots or MaxiCode hexagons. Each drawing helper saves the graphics state, sets a fill colour that
 * defaults to black, and builds its shapes into a path before filling it. It then restores the
 * state, so the colour does not carry over into later drawing. Matrix rows are flipped so that row
 * zero lands at the top of the symbol.
 */
namespace Garrarix.Pdf.Barcodes;

using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

/// <summary>
/// Draws encoded barcodes: fills runs of dark modules as vector
/// rectangles — far smaller than a raster image and sharp at any
/// zoom.
/// </summary>
public static class BarcodeCanvas
{
    /// <summary>
    /// Square-module overload that checks its arguments and passes the same size as both module
    /// width and height; x and y become the bottom-left corner of the module area itself.
    /// </summary>
    internal static PdfCanvas DrawModules(
        this PdfCanvas canvas, ModuleMatrix modules,
        double x, double y, double moduleSize,
        PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(modules);
        // Positive throws for zero, negative, NaN or infinite sizes; its return value is not
        // needed here.
        Positive(moduleSize, "moduleSize");

        return DrawModules(canvas, modules, x, y, moduleSize, moduleSize, color);
    }

    /// <summary>
    /// x and y are the outer corner, and the modules start two module widths in. Each module row is
    /// moduleWidth times RowHeight tall, so moduleWidth 1 with RowHeight 3 gives rows 3 points high
    /// starting at (x + 2, y + 2).
    /// </summary>
    internal static PdfCanvas DrawPdf417(
        this PdfCanvas canvas, Pdf417 symbol,
        double x, double y, double moduleWidth, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(symbol);
        Positive(moduleWidth, "moduleWidth");

        // Two modules of quiet zone either side.
        var quiet = moduleWidth * 2d;
        return DrawModules(
            canvas, symbol.Modules,
            x + quiet, y + quiet,
            moduleWidth, moduleWidth * symbol.RowHeight, color);
    }

    internal static PdfCanvas DrawMaxiCode(
        PdfCanvas canvas, ModuleMatrix modules,
        double x, double y, double module, PdfColor? color)
    {
        // The fill colour is set after saving, so the RestoreState at the end brings back whatever
        // colour the canvas had before.
        var state = canvas.SaveState();
        state.SetFillColor(color ?? DeviceGray.Black);

        // Canvases grow down, the symbol's rows up, so each row is
        // measured from the symbol's top edge.
        var top = y + 28.87 * module;

        // Every dark module adds one closed hexagon subpath, and the single Fill after the loops
        // paints them all at once.
        for (var row = 0; row < modules.Height; row++)
        {
            for (var column = 0; column < modules.Width; column++)
            {
                if (!modules[column, row])
                {
                    continue;
                }

                // Centre and Corners are in module units; each one is scaled by module and offset
                // from x and from the top edge.
                var (centreX, centreY) = MaxiCode.Centre(column, row);
                var corners = MaxiCode.Corners;

                // The module is a hexagon traced through its corners.
                var (firstX, firstY) = corners[0];
                canvas.MoveTo(
                    x + (centreX + firstX) * module,
                    top - (centreY + firstY) * module);
                // The slice skips corner zero, which MoveTo has already used to start the subpath.
                foreach (var (dx, dy) in corners[1..])
                {
                    canvas.LineTo(
                        x + (centreX + dx) * module,
                        top - (centreY + dy) * module);
                }

                canvas.ClosePath();
            }
        }

        // The hexagons are filled before the bullseye is built, so the even-odd rule used for the
        // rings does not affect them.
        canvas.Fill();

        // The bullseye.
        var (bullseyeX, bullseyeY) = MaxiCode.BullseyeCentre;
        // Each ring adds two concentric circles on the bullseye centre, sized from the tuple.
        // Under the even-odd fill below, the area inside the smaller circle of each pair stays
        // unpainted, leaving only a ring.
        foreach (var (radius, diameter) in MaxiCode.Rings)
        {
            canvas.Circle(
                x + bullseyeX * module, top - bullseyeY * module, diameter * module)
                .Circle(
                    x + bullseyeX * module, top - bullseyeY * module,
                    radius * module);
        }

        return canvas.FillEvenOdd().RestoreState();
    }

    /// <summary>
    /// Draws each dark module as a circle centred in its cell, with radius module times dotSize
    /// over two. For example, module 2 and dotSize 1 give radius 1, so the dots of neighbouring
    /// cells just touch.
    /// </summary>
    internal static PdfCanvas DrawDots(
        PdfCanvas canvas, ModuleMatrix modules,
        double x, double y, double module, PdfColor? color,
        double dotSize = 1)
    {
        var state = canvas.SaveState();
        state.SetFillColor(color ?? DeviceGray.Black);

        // Fill is issued only if at least one circle was added, so an all-light matrix emits no
        // fill on an empty path.
        var drawn = false;
        var radius = module * dotSize / 2;
        for (var row = 0; row < modules.Height; row++)
        {
            // Row zero is the top row. With Height 10 and module 2, its dot centres sit at y + 19
            // and those of row 9 at y + 1.
            for (var column = 0; column < modules.Width; column++)
            {
                if (!modules[column, row])
                {
                    continue;
                }

                // Each dark module is a dot centred in its cell.
                canvas.Circle(
                    x + (column + 0.5) * module,
                    y + (modules.Height - row - 0.5) * module,
                    radius);
                drawn = true;
            }
        }

        if (drawn)
        {
            canvas.Fill();
        }

        return canvas.RestoreState();
    }

    /// <summary>
    /// Scans the matrix row by row and merges each horizontal run of dark modules into one
    /// rectangle. x and y are the bottom-left corner of the module area.
    /// </summary>
    internal static PdfCanvas DrawModules(
        PdfCanvas canvas, ModuleMatrix modules,
        double x, double y, double moduleWidth, double moduleHeight,
        PdfColor? color)
    {
        var state = canvas.SaveState();
        state.SetFillColor(color ?? DeviceGray.Black);

        var drawn = false;
        for (var row = 0; row < modules.Height; row++)
        {
            // Canvases grow down, the code's rows up: each row sits
            // where its module height says it should, measured up
            // from the bottom edge.
            var rowY = y + (modules.Height - row) * moduleHeight;

            var column = 0;
            // The outer loop advances column only past light modules. After a run, the inner loop
            // has already left column on the first light module or at Width.
            while (column < modules.Width)
            {
                if (!modules[column, row])
                {
                    column++;
                    continue;
                }

                // Coalesce the run into one rectangle.
                var first = column;
                while (column < modules.Width && modules[column, row])
                {
                    column++;
                }

                // Dark columns 2 to 4 of row 0 in a five-row matrix give one rectangle at x + 2 ×
                // moduleWidth, 3 × moduleWidth wide, with its bottom at y + 4 × moduleHeight.
                canvas.Rectangle(
                    x + first * moduleWidth,
                    rowY - moduleHeight,
                    (column - first) * moduleWidth,
                    moduleHeight);
                drawn = true;
            }
        }

        // A blank matrix draws nothing, so the fill is skipped.
        if (drawn)
        {
            canvas.Fill();
        }

        return canvas.RestoreState();
    }

    /// <summary>
    /// Draws an Aztec symbol with its bottom-left corner at (<paramref name="x"/>,
    /// <paramref name="y"/>) and the whole symbol, quiet zone included, spanning
    /// <paramref name="size"/> points.
    /// </summary>
    internal static PdfCanvas DrawAztec(
        this PdfCanvas canvas, Aztec symbol,
        double x, double y, double size, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        Positive(size, "size");

        // The symbol is treated as Size modules plus one quiet module on each side. Size 23 with
        // size 100 gives module 4, and drawing starts at (x + 4, y + 4).
        var module = size / (symbol.Size + 2);
        return DrawModules(
            canvas, symbol.Modules,
            x + module * 1d, y + module * 1d,
            module, color);
    }

    /// <summary>
    /// Draws a QR Code with its bottom-left corner at (<paramref name="x"/>,
    /// <paramref name="y"/>) and the whole symbol, quiet zone included, spanning
    /// <paramref name="size"/> points.
    /// </summary>
    internal static PdfCanvas DrawQrCode(
        this PdfCanvas canvas, QrCode code,
        double x, double y, double size, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(code);
        Positive(size, "size");

        // Four quiet modules go on each side. For example, Size 21 with size 58 gives module 2,
        // and the modules start 8 points in from x and y.
        var module = size / (code.Size + 8);
        return DrawModules(
            canvas, code.Modules,
            x + module * 4d, y + module * 4d,
            module, color);
    }

    /// <summary>
    /// Draws the bars of a linear barcode.
    /// The quiet zone is blank space and is not drawn.
    /// </summary>
    internal static PdfCanvas DrawBarcode(
        this PdfCanvas canvas, LinearBarcode barcode,
        double x, double y, double moduleWidth, double height,
        PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(barcode);
        Positive(moduleWidth, "moduleWidth");
        Positive(height, "height");

        // Reduction and shift are zero and the whole module range is drawn. Unlike the Barcode
        // overload, x here is the left edge of the first module, not of a quiet zone.
        return DrawBars(
            canvas, barcode, x, y, moduleWidth, height, color, 0, 0);
    }

    /// <summary>
    /// Draws any <see cref="Barcode"/>: a linear one as bars, or a
    /// 2D symbol inside its quiet zone. <paramref name="height"/> is used
    /// by linear, four-state and two-track symbols and ignored by the
    /// others. Four-state bars default to their geometry's full height
    /// in millimetres.
    /// </summary>
    public static PdfCanvas DrawBarcode(
        this PdfCanvas canvas, Barcode barcode,
        double x, double y, double moduleWidth,
        double? height = null, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(barcode);
        Positive(moduleWidth, "moduleWidth");
        // Height is checked only when given; null selects a default for each kind below.
        if (height is { } bar)
        {
            Positive(bar, "height");
        }

        // The placement is recorded with the caller's x, y and height, which may be null, before
        // any quiet-zone offset is applied.
        BarcodePlacements.RecordDrawn(canvas, barcode, x, y, moduleWidth, height);
        // Every kind moves right by the quiet zone. Only the dot, MaxiCode and other matrix kinds
        // also move up by it; linear, four-state and two-track symbols start at y.
        var quiet = moduleWidth * barcode.QuietZone;
        switch (barcode.Kind)
        {
            case BarcodeKind.Linear:
                var linear = barcode.Linear!;
                return DrawBars(
                    canvas, linear, x + quiet, y, moduleWidth,
                    height ?? BarcodeContent.DefaultHeight(linear, moduleWidth), color, 0, 0);
            case BarcodeKind.FourState:
                var fourState = barcode.FourState!;
                // Height is the total bar height in points. The default converts Geometry.Full
                // from millimetres at 72/25.4 points per millimetre, so Full 5 gives about 14.17
                // points.
                return DrawFourState(canvas, fourState, x + quiet, y, height
                    ?? fourState.Geometry.Full * (72 / 25.4), color);
            case BarcodeKind.TwoTrack:
                var twoTrack = barcode.Matrix!;
                // The default pitch is 8 mm, about 22.68 points. It is split evenly over the
                // matrix rows, so each track is pitch divided by Height tall.
                var pitch = height ?? 8 * 72 / 25.4;
                return DrawModules(
                    canvas, twoTrack,
                    x + quiet, y, moduleWidth,
                    pitch / twoTrack.Height, color);
            case BarcodeKind.DotCode:
                var dots = barcode.Matrix!;
                return DrawDots(
                    canvas, dots, x + quiet, y + quiet, moduleWidth, color,
                    barcode.DotSize);
            case BarcodeKind.MaxiCode:
                return DrawMaxiCode(canvas, barcode.Matrix!, x + quiet, y + quiet, moduleWidth, color);
            // All other kinds draw as rectangles with rows moduleWidth times RowHeight tall; a
            // RowHeight of 1 gives square modules.
            default:
                var matrix = barcode.Matrix!;
                var rowHeight = barcode.RowHeight;
                return DrawModules(
                    canvas, matrix,
                    x + quiet, y + quiet,
                    moduleWidth, moduleWidth * rowHeight, color);
        }
    }

    /// <summary>
    /// Scales the geometry so that spec.Full maps onto full points. Full bars span the whole
    /// height, descenders run from the bottom to the tracker's top, and ascenders run from the
    /// tracker's bottom to the top. Any other bar is the centred tracker band. With full 20 and a
    /// scaled tracker of 4, a tracker bar spans 8 to 12, an ascender 8 to 20 and a descender 0 to
    /// 12.
    /// </summary>
    internal static PdfCanvas DrawFourState(
        PdfCanvas canvas, FourStateBarcode code,
        double x, double y, double full, PdfColor? color)
    {
        var spec = code.Geometry;
        var perHalf = full / spec.Full;
        var bar = spec.Bar * perHalf;
        var pitch = spec.Pitch * perHalf;
        var tracker = spec.Tracker * perHalf;

        var state = canvas.SaveState();
        state.SetFillColor(color ?? DeviceGray.Black);
        for (var index = 0; index < code.Bars.Count; index++)
        {
            var step = code.Bars[index];
            var bottom = step is FourStateBar.Full or FourStateBar.Descender
                ? 0 : (full - tracker) / 2;
            var top = step is FourStateBar.Ascender or FourStateBar.Full
                ? full : (full + tracker) / 2;
            canvas.Rectangle(x + index * pitch, y + bottom, bar, top - bottom);
        }

        return canvas.Fill().RestoreState();
    }

    /// <summary>
    /// Draws modules in the half-open range from to to, merging dark runs into bars. Reduction
    /// narrows each bar and shift moves it right, both in points. A three-module run at width 1
    /// with reduction 0.1 and shift 0.05 becomes a bar 2.9 wide starting 0.05 to the right of its
    /// module edge.
    /// </summary>
    internal static PdfCanvas DrawBars(
        PdfCanvas canvas, LinearBarcode barcode,
        double x, double y, double moduleWidth, double height,
        PdfColor? color,
        double reduction, double shift,
        int from = 0, int to = int.MaxValue)
    {
        var state = canvas.SaveState();
        state.SetFillColor(color ?? DeviceGray.Black);

        var modules = barcode.Modules;
        // Clamping to the module count makes the int.MaxValue default mean "to the last module". A
        // run that crosses the end is cut off there.
        var end = Math.Min(to, modules.Length);
        var module = from;
        while (module < end)
        {
            if (!modules[module])
            {
                module++;
                continue;
            }

            var first = module;
            while (module < end && modules[module])
            {
                module++;
            }

            canvas.Rectangle(
                x + first * moduleWidth + shift, y,
                (module - first) * moduleWidth - reduction, height);
        }

        return canvas.Fill().RestoreState();
    }

    /// <summary>
    /// Draws <paramref name="text"/> centred on
    /// <paramref name="centerX"/>, at <paramref name="baseline"/>.
    /// </summary>
    internal static void CenteredText(
        PdfCanvas canvas, string text,
        double centerX, double baseline, double size, PdfColor color,
        PdfStandardFont font = null!)
    {
        // A caller that passes no font gets Helvetica.
        font ??= PdfStandardFont.Helvetica;
        text = font.ReplaceUnencodable(text, '?');
        // The width is measured after substitution, so the centring matches the glyphs actually
        // shown.
        var width = font.MeasureText(text, size);

        // The left edge sits half the measured width before centerX.
        Text(canvas, text, centerX - width / 2, baseline, size, color, font);
    }

    /// <summary>The width <paramref name="text"/> occupies, at <paramref name="size"/>.</summary>
    internal static double Width(string text, double size, PdfStandardFont font)
    {
        // Applies the same '?' substitution as Text, so measured widths match drawn text.
        return font.MeasureText(font.ReplaceUnencodable(text, '?'), size);
    }

    /// <summary>Draws <paramref name="text"/> with its left edge at <paramref name="x"/>.</summary>
    internal static void Text(
        PdfCanvas canvas, string text, double x, double baseline,
        double size, PdfColor color, PdfStandardFont font)
    {
        text = font.ReplaceUnencodable(text, '?');

        // The text object sits inside SaveState and RestoreState, so its fill colour and font do
        // not persist on the canvas.
        canvas.SaveState()
            .SetFillColor(color)
            .BeginText()
            .SetFont(font, size)
            .MoveText(x, baseline)
            .ShowText(text)
            .EndText()
            .RestoreState();
    }

    /// <summary>
    /// Rejects NaN, infinities, zero and negatives with ArgumentOutOfRangeException and returns the
    /// value unchanged.
    /// </summary>
    internal static double Positive(double value, string name)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(
                name, value,
                "The value must be a positive, finite number of points.");
        }

        return value;
    }
}
