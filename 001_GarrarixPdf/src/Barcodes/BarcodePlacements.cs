using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Where every barcode actually landed - the symbology's name, a module matrix for a
/// verifier to decode, the data encoded, the element lengths. Recorded only while a
/// recorder is set for the current thread.
/// </summary>
/// <remarks>
/// Two spaces are kept. The bounds and quiet zone are run through the current transform and
/// flipped into top-left-origin page boxes; the logical rectangle and the transform itself are
/// kept as well, so the exact geometry can be recovered.
/// </remarks>
internal sealed class BarcodePlacements
{

    /// <summary>
    /// Each thread sees its own recorder, so layouts running on separate threads never mix their
    /// records; it starts null on every thread, so no initializer is given.
    /// </summary>
    [ThreadStatic]
    static BarcodePlacements? _current;

    /// <summary>This thread's recorder, or <c>null</c> when nothing is being recorded.</summary>
    internal static BarcodePlacements? Current
    {
        get => _current;
        set => _current = value;
    }

    /// <summary>
    /// Appended in drawing order, one entry per recorded barcode; nothing here removes entries.
    /// </summary>
    internal List<PlacedBarcode> Codes { get; } = [];

    /// <summary>Record internally, in logical page coordinates.</summary>
    internal static void Record(IDrawContext context, PlacedBarcodeSpec spec, Rect bounds, Rect quietZone,
        Rect? text, Rect? bearers = null)
    {
        // Does nothing without a recorder, so drawing code can call this unconditionally.
        if (Current is { } recorder)
            recorder.Add(context.Canvas, context.Page, spec, bounds, quietZone, text, bearers);
    }

    /// <summary>
    /// Record a barcode that did not come through <c>BarcodeBox</c> - the PDF-native <c>DrawBarcode</c>
    /// path - using the barcode's own geometry.
    /// </summary>
    internal static void RecordDrawn(
        PdfCanvas canvas, Barcode barcode, double x, double y, double moduleWidth, double? height)
    {
        // Without a layout page there is no page number or page height to flip Y against, so
        // nothing is recorded.
        if (Current is not { } recorder || canvas.LayoutPage is not PageInfo page)
            return;

        // Quiet zone in points, e.g. module width 0.5 and a quiet zone of 10 modules gives 5.
        var quiet = moduleWidth * barcode.QuietZone;
        switch (barcode.Kind)
        {
            case BarcodeKind.Linear:
                var linear = barcode.Linear;
                var barHeight = height ?? BarcodeContent.DefaultHeight(linear, moduleWidth);
                var linearSpec = new PlacedBarcodeSpec(
                    barcode.Symbology, TwoDimensional: false, moduleWidth, barHeight, linear.QuietZone)
                {
                    Data = linear.Text,
                    Dimensions = linear.Dimensions,
                };
                // The symbol starts one quiet zone in from x, and the quiet-zone rectangle adds it
                // on both sides: 95 modules at 0.5 gives bars 47.5 wide inside a 57.5 box.
                recorder.Add(
                    canvas,
                    page,
                    linearSpec,
                    new Rect(x + quiet, y, linear.Width * moduleWidth, barHeight),
                    new Rect(x, y, linear.Width * moduleWidth + 2 * quiet, barHeight),
                    text: null,
                    bearers: null);
                break;

            case BarcodeKind.FourState:
                var shape = barcode.FourState;
                // Without an explicit height, Geometry.Full is scaled by 72/25.4.
                var full = height ?? shape.Geometry.Full * Units.PointsPerMillimetre;
                // Pitch scales with the height, so a taller or shorter symbol keeps its
                // proportions.
                var pitch = shape.Geometry.Pitch * full / shape.Geometry.Full;
                // The last bar starts at (count - 1) pitches and adds one bar width: 3 bars at
                // pitch 2 with bar width 1 span 5.
                var bars = new Rect(
                    x + quiet,
                    y,
                    (shape.Bars.Count - 1) * pitch + shape.Geometry.Bar * full / shape.Geometry.Full,
                    full);
                recorder.Add(
                    canvas,
                    page,
                    new PlacedBarcodeSpec(
                        shape.Symbology, TwoDimensional: false, pitch, full, 0)
                    {
                        Data = shape.Text,
                    },
                    bars,
                    bars,
                    text: null,
                    bearers: null);
                break;

            case BarcodeKind.TwoTrack:
                var stripHeight = height ?? 22.67716535433071;
                var strip = new Rect(x + quiet, y, barcode.Matrix.Width * moduleWidth, stripHeight);
                recorder.Add(
                    canvas,
                    page,
                    new PlacedBarcodeSpec(
                        barcode.Symbology, TwoDimensional: false, moduleWidth, stripHeight, 0),
                    strip,
                    strip,
                    text: null,
                    bearers: null);
                break;

            case BarcodeKind.MaxiCode:
                // The hexagonal symbol has a fixed size in modules, so its span follows from the
                // module width alone, whatever height was asked for.
                var maxiWidth = 30.5 * moduleWidth;
                var maxiHeight = 28.87 * moduleWidth;
                var maxiSpec = new PlacedBarcodeSpec(
                    barcode.Symbology, TwoDimensional: true, moduleWidth, moduleWidth, barcode.QuietZone)
                {
                    Data = barcode.Data,
                };
                var maxiSymbol = new Rect(x + quiet, y + quiet, maxiWidth, maxiHeight);
                recorder.Add(canvas, page, maxiSpec, maxiSymbol,
                    new Rect(x, y, maxiWidth + 2 * quiet, maxiHeight + 2 * quiet),
                    text: null,
                    bearers: null);
                break;

            default:
                // The drawn module matrix is kept so a verifier can decode it.
                var drawn = barcode.Matrix;
                // Rows may be taller than a module: 10 rows, RowHeight 3, module 0.5 give 15.
                var symbolHeight = drawn.Height * barcode.RowHeight * moduleWidth;
                var spec2D = new PlacedBarcodeSpec(
                    barcode.Symbology, TwoDimensional: true, moduleWidth, moduleWidth * barcode.RowHeight, barcode.QuietZone)
                {
                    Data = barcode.Data,
                    Dimensions = barcode.Dimensions,
                    Modules = drawn,
                    Qr = barcode.Kind == BarcodeKind.QrCode,
                };
                recorder.Add(
                    canvas,
                    page,
                    spec2D,
                    new Rect(x + quiet, y + quiet, drawn.Width * moduleWidth, symbolHeight),
                    new Rect(x, y, drawn.Width * moduleWidth + 2 * quiet, symbolHeight + 2 * quiet),
                    text: null,
                    bearers: null);
                break;
        }
    }

    void Add(PdfCanvas canvas, PageInfo page, PlacedBarcodeSpec spec, Rect bounds, Rect quietZone,
        Rect? text, Rect? bearers)
    {
        // The transform is read at record time, so the boxes reflect whatever transform is in
        // force when the barcode is drawn.
        var ctm = canvas.CurrentTransform;
        var pageHeight = page.Size.Height;
        Codes.Add(new PlacedBarcode(
            page.Number, spec,
            Box(ctm, bounds, pageHeight),
            Box(ctm, quietZone, pageHeight),
            text is { } t ? Box(ctm, t, pageHeight) : null,
            bearers is { } b ? Box(ctm, b, pageHeight) : null,
            Upright(ctm),
            ctm,
            new PdfRectangle(
                bounds.X, bounds.Y, bounds.X + bounds.Width, bounds.Y + bounds.Height)));
    }

    /// <summary>
    /// Only scale and shear are checked, so a pure translation still counts as upright; a scale of
    /// 2 does not.
    /// </summary>
    static bool Upright(PdfMatrix ctm) =>
        Math.Abs(ctm.A - 1) <= 1e-6 && Math.Abs(ctm.D - 1) <= 1e-6 &&
        Math.Abs(ctm.B) <= 1e-6 && Math.Abs(ctm.C) <= 1e-6;

    // The four corners, transformed, bounded - then Y flipped into the top-left-origin space
    // LayoutBox speaks. A rotated transform gives a box larger than the symbol; the transform
    // itself rides along in PlacedBarcode.
    static LayoutBox Box(PdfMatrix ctm, Rect rect, double pageHeight)
    {
        // All four corners are needed because under rotation or shear any of them can be the
        // extreme.
        Span<PdfPoint> corners =
        [
            ctm.Transform(new PdfPoint(rect.X, rect.Y)),
            ctm.Transform(new PdfPoint(rect.X + rect.Width, rect.Y)),
            ctm.Transform(new PdfPoint(rect.X, rect.Y + rect.Height)),
            ctm.Transform(new PdfPoint(rect.X + rect.Width, rect.Y + rect.Height)),
        ];
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        foreach (var corner in corners)
        {
            left = Math.Min(left, corner.X);
            right = Math.Max(right, corner.X);
            bottom = Math.Min(bottom, corner.Y);
            top = Math.Max(top, corner.Y);
        }

        // Flips Y: with an identity transform on an 842-high page, a rect from y 100 to 150 gives
        // top 692 and height 50.
        return new LayoutBox(left, pageHeight - top, right - left, top - bottom);
    }
}
