using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Places barcodes in layout content. Every symbology is encoded before anything is placed, so a payload that cannot be encoded is reported while the content is being built rather than while the page is drawn.
/// </summary>
/// <remarks>
/// The caption is drawn at 8 pt, centred under the symbol with a 2 pt gap. It is a human-readable copy of the encoded text rather than something scanners interpret.
/// </remarks>
/// <example>
/// <code>
/// page.Content().QrCode("https://example.com/t/12345");
/// </code>
/// </example>
public static class BarcodeContent
{
    /// <summary>The side of a QR code, 30 mm.</summary>
    public const double DefaultQrSize = 85.03937007874016;

    /// <summary>The side of a DataMatrix, 15 mm.</summary>
    public const double DefaultDataMatrixSize = 42.51968503937008;

    /// <summary>The side of an Aztec code, 20 mm.</summary>
    public const double DefaultAztecSize = 56.69291338582678;

    /// <summary>One module, 0.33 mm.</summary>
    public const double DefaultModuleWidth = 0.9354330708661419;

    /// <summary>The side of a Micro QR code, 10 mm.</summary>
    private const double DefaultMicroQrSize = 28.34645669291339;

    /// <summary>The full height of a four-state bar: 5.2 mm.</summary>
    internal const double FourStateFullHeight = 14.740157480314963;

    /// <summary>The least height of a linear barcode, 18 pt, unless 15 % of its width is taller.</summary>
    private const double MinimumLinearHeight = 18;

    /// <summary>The longest payload copied into a described barcode's alternative text.</summary>
    private const int MaxDescribedPayload = 80;

    /// <summary>
    /// Adds a QR Code placed at its intrinsic size rather than stretched to the column.
    /// </summary>
    /// <returns>The content, to chain the next element.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="content"/> is <see langword="null"/>.</exception>
    public static IContent QrCode(
        this IContent content,
        string text,
        double? size = null,
        QrErrorCorrection errorCorrection = QrErrorCorrection.Medium,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null)
    {
        // Encoding before anything is added makes an unencodable payload fail while the content is
        // built.
        QrCode symbol = Barcodes.QrCode.Encode(text, errorCorrection);
        return content.QrCode(symbol, size, caption, align, color, null).Alt(caption ?? Describe("QR code", text));
    }

    /// <summary>
    /// Adds a QR Code carrying a payment payload.
    /// </summary>
    /// <returns>The content, to chain the next element.</returns>
    public static IContent QrCode(
        this IContent content,
        IQrPayload payload,
        double? size = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null)
    {
        QrCode symbol = Barcodes.QrCode.Encode(payload);
        // A payment payload's text never goes into the alternative text. EpcQr gets a fixed
        // description instead.
        return content.QrCode(symbol, size, caption, align, color, null).Alt(caption
            ?? (payload is EpcQr ? "QR code with the payment details for a bank transfer (EPC GiroCode)" : "QR code"));
    }

    /// <summary>
    /// Adds a prepared QR Code.
    /// </summary>
    internal static IContent QrCode(
        this IContent content,
        QrCode code,
        double? size = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null,
        BarcodePrintSettings? print = null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(code);
        // QR Code keeps 4 modules of quiet zone on every side, and the given size includes them.
        // At the default 85.04 pt, a 21-module symbol gets modules of 85.04 / 29 ≈ 2.93 pt.
        const int quietZone = 4;
        return content.Add(new MatrixElement("QrCode", code.Modules, quietZone, Size(size, DefaultQrSize), caption, align, color, print: print?.Validated())).Alt(caption ?? "QR code");
    }

    /// <summary>
    /// Adds a DataMatrix placed at its intrinsic size.
    /// </summary>
    public static IContent DataMatrix(
        this IContent content,
        string text,
        double? size = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null)
    {
        DataMatrix symbol = Barcodes.DataMatrix.Encode(text);
        return content.DataMatrix(symbol, size, caption, align, color, null, text).Alt(caption ?? Describe("DataMatrix code", text));
    }

    /// <summary>
    /// Adds a prepared DataMatrix.
    /// </summary>
    internal static IContent DataMatrix(
        this IContent content,
        DataMatrix symbol,
        double? size = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null,
        BarcodePrintSettings? print = null,
        string? data = null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(symbol);
        // DataMatrix placed by side has a one-module quiet zone.
        return content.Add(new MatrixElement("DataMatrix", symbol.Modules, 1, Size(size, DefaultDataMatrixSize), caption, align, color, print: print?.Validated(), data: data)).Alt(caption ?? "DataMatrix code");
    }

    /// <summary>
    /// Adds a DataMatrix placed at its module size rather than stretched to the column.
    /// </summary>
    internal static IContent DataMatrix(
        this IContent content,
        DataMatrix symbol,
        BarcodeDimensions dimensions,
        double? moduleWidth = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null,
        BarcodePrintSettings? print = null,
        string? data = null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(symbol);
        double module = MatrixModule(dimensions, moduleWidth, ref print, "DataMatrix");
        // At least one module of quiet zone, even when the table gives none.
        int quietZone = System.Math.Max(1, dimensions.QuietZone);
        // The side passed on includes both quiet zones. A 24-module DataMatrix with a quiet zone
        // of 1 and 0.5 pt modules gives 0.5 × 26 = 13 pt.
        return content.Add(new MatrixElement("DataMatrix", symbol.Modules, quietZone, module * (symbol.Modules.Width + (2 * quietZone)), caption, align, color, dimensions: dimensions, print: print, data: data)).Alt(caption ?? "DataMatrix code");
    }

    /// <summary>
    /// Adds a QR Code placed at its module size rather than stretched to the column.
    /// </summary>
    internal static IContent QrCode(
        this IContent content,
        QrCode code,
        BarcodeDimensions dimensions,
        double? moduleWidth = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null,
        BarcodePrintSettings? print = null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(code);
        double module = MatrixModule(dimensions, moduleWidth, ref print, "QR code");
        const int quietZone = 4;
        return content.Add(new MatrixElement("QrCode", code.Modules, quietZone, module * (code.Modules.Width + (2 * quietZone)), caption, align, color, dimensions: dimensions, print: print)).Alt(caption ?? "QR code");
    }

    private static double MatrixModule(BarcodeDimensions dimensions, double? moduleWidth, ref BarcodePrintSettings? print, string symbology)
    {
        System.ArgumentNullException.ThrowIfNull(dimensions);
        // A non-zero minimum height marks a table for linear barcodes. Such a table is rejected
        // instead of checked against a matrix module.
        if (dimensions.MinimumHeight != 0)
        {
            throw new System.ArgumentException(
                $"The dimensions {dimensions.Name} are for linear barcodes; a {symbology} takes a table of two-dimensional symbols, such as BarcodeDimensions.Gs1Healthcare.", nameof(dimensions));
        }

        // The validated default is written back through ref. That way the MatrixElement always
        // gets settings, and its own check follows SizeCheck instead of falling back to Warn.
        print = (print ?? BarcodePrintSettings.Default).Validated();
        double module = print.Snap(Size(moduleWidth, dimensions.TargetModuleWidth), dimensions);
        // Only Error throws here, at build time. A Warn is reported later, when MatrixElement
        // measures.
        if (print.SizeCheck == BarcodeSizeCheck.Error)
        {
            System.Collections.Generic.IReadOnlyList<string>? violations = dimensions.Check(module);
            if (violations is not null && violations.Count > 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(moduleWidth), $"The {symbology} is outside its dimensions. " + string.Join(" ", violations));
            }
        }

        return module;
    }

    /// <summary>
    /// Adds a PDF417 placed by <paramref name="moduleWidth"/>; the row height is the encoder's and identical for every row.
    /// </summary>
    public static IContent Pdf417(
        this IContent content,
        string text,
        double? moduleWidth = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null)
    {
        Pdf417 symbol = Barcodes.Pdf417.Encode(text);
        return content.Pdf417(symbol, moduleWidth, caption, align, color, null, text).Alt(caption ?? Describe("PDF417 code", text));
    }

    /// <summary>
    /// Adds a prepared PDF417. <paramref name="moduleWidth"/> is the width of one bar; the row height is <see cref="Pdf417.RowHeight"/> module widths.
    /// </summary>
    internal static IContent Pdf417(
        this IContent content,
        Pdf417 symbol,
        double? moduleWidth = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null,
        BarcodePrintSettings? print = null,
        string? data = null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(symbol);
        // Without print settings, the module is used exactly as given.
        print = print?.Validated();
        double module = Size(moduleWidth, DefaultModuleWidth);
        module = print?.Snap(module) ?? module;
        const int quietZone = 2;
        double width = module * (symbol.Modules.Width + (2 * quietZone));
        // PDF417 gets no dimensions, so its size is never checked against a table. Each row is
        // drawn RowHeight modules tall.
        return content.Add(new MatrixElement("PDF417", symbol.Modules, quietZone, width, caption, align, color, symbol.RowHeight, null, print, data: data)).Alt(caption ?? "PDF417 code");
    }

    /// <summary>
    /// Adds an Aztec code placed at its intrinsic size.
    /// </summary>
    public static IContent Aztec(
        this IContent content,
        string text,
        double? size = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null)
    {
        Aztec symbol = Barcodes.Aztec.Encode(text);
        return content.Aztec(symbol, size, caption, align, color, null, text).Alt(caption ?? Describe("Aztec code", text));
    }

    /// <summary>
    /// Adds a prepared Aztec code.
    /// </summary>
    internal static IContent Aztec(
        this IContent content,
        Aztec symbol,
        double? size = null,
        string? caption = null,
        Align? align = null,
        PdfColor? color = null,
        BarcodePrintSettings? print = null,
        string? data = null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(symbol);
        return content.Add(new MatrixElement("Aztec", symbol.Modules, 1, Size(size, DefaultAztecSize), caption, align, color, print: print?.Validated(), data: data)).Alt(caption ?? "Aztec code");
    }

    /// <summary>
    /// Adds a one-dimensional barcode whose widths follow <paramref name="moduleWidth"/> and whose height is <paramref name="height"/>.
    /// </summary>
    /// <param name="height">The bar height; <see langword="null"/> takes the minimum height of the barcode's dimensions, or else 18 pt, or 15 % of the width when that is taller.</param>
    /// <returns>The content, to chain the next element.</returns>
    internal static IContent Barcode(
        this IContent content,
        LinearBarcode barcode,
        double? height = null,
        double? moduleWidth = null,
        bool showText = true,
        Align? align = null,
        PdfColor? color = null,
        BarcodePrintSettings? print = null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(barcode);
        print = (print ?? BarcodePrintSettings.Default).Validated();
        double module = print.Snap(Size(moduleWidth, barcode.Dimensions?.TargetModuleWidth ?? DefaultModuleWidth), barcode.Dimensions);
        // An explicit height must be positive. Without one, the height follows the module after
        // snapping.
        double barHeight = height is { } given ? BarcodeCanvas.Positive(given, nameof(height)) : DefaultHeight(barcode, module);
        print.Reduction(module, nameof(print));
        if (print.SizeCheck == BarcodeSizeCheck.Error)
        {
            System.Collections.Generic.IReadOnlyList<string>? violations = barcode.Dimensions?.Check(module, barHeight);
            if (violations is not null && violations.Count > 0)
            {
                // The error blames height when the caller gave one, and moduleWidth otherwise.
                throw new System.ArgumentOutOfRangeException(
                    height is null ? nameof(moduleWidth) : nameof(height),
                    $"The {barcode.Symbology} barcode is outside its dimensions. " + string.Join(" ", violations));
            }
        }

        // The alternative text always carries the payload, because this overload takes no caption.
        return content.Add(new LinearElement(barcode, barHeight, module, showText, align, color, print)).Alt(Describe(barcode.Symbology + " barcode", barcode.Text));
    }

    /// <summary>
    /// Adds a prepared barcode of any symbology.
    /// </summary>
    /// <remarks>
    /// <paramref name="size"/> sets the side of a QR Code, DataMatrix, Aztec or Micro QR code placed without dimensions. <paramref name="moduleWidth"/> sets a linear barcode's narrow-bar width, the module of a symbol placed by its dimensions or by rows, a maxi code's size or a two-track barcode's bar width. <paramref name="height"/> sets a linear, two-track or four-state barcode's height.
    /// </remarks>
    public static IContent Barcode(
        this IContent content,
        Barcode barcode,
        double? height = null,
        double? moduleWidth = null,
        bool showText = true,
        Align? align = null,
        PdfColor? color = null,
        BarcodePrintSettings? print = null,
        double? size = null,
        string? caption = null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(barcode);
        BarcodeDimensions? dimensions = barcode.Dimensions;
        // Any kind not listed above falls to the four-state arm.
        return barcode.Kind switch
        {
            BarcodeKind.Linear => content.Barcode(barcode.Linear, height, moduleWidth, showText, align, color, print),
            BarcodeKind.QrCode => dimensions is not null
                ? content.QrCode(barcode.Qr, dimensions, moduleWidth, caption, align, color, print)
                : content.QrCode(barcode.Qr, size, caption, align, color),
            BarcodeKind.DataMatrix => dimensions is not null
                ? content.DataMatrix((Barcodes.DataMatrix)barcode.Symbol, dimensions, moduleWidth, caption, align, color, print, barcode.Data)
                : content.DataMatrix((Barcodes.DataMatrix)barcode.Symbol, size, caption, align, color, data: barcode.Data),
            BarcodeKind.Aztec => content.Aztec((Aztec)barcode.Symbol, size, caption, align, color, data: barcode.Data),
            BarcodeKind.MicroQrCode => content.Add(new MatrixElement("Micro QR", barcode.Matrix, barcode.QuietZone, Size(size, DefaultMicroQrSize), caption, align, color, data: barcode.Data)).Alt(caption ?? "Micro QR code"),
            BarcodeKind.Pdf417 => content.Pdf417((Barcodes.Pdf417)barcode.Symbol, moduleWidth, caption, align, color, print, barcode.Data),
            BarcodeKind.MicroPdf417 => MicroPdf417(content, barcode, moduleWidth, caption, align, color, print),
            BarcodeKind.RectangularMicroQrCode or BarcodeKind.DotCode => Rectangular(content, barcode, moduleWidth, caption, align, color, print),
            BarcodeKind.MaxiCode => content.Add(new MaxiCodeElement(barcode.Matrix, Size(moduleWidth, 2.494488188976378), caption, align, color, barcode.Data)).Alt(caption ?? "MaxiCode"),
            BarcodeKind.TwoTrack => TwoTrack(content, barcode, height, moduleWidth, color),
            BarcodeKind.Stacked => Stacked(content, barcode, moduleWidth, showText, caption, align, color, print),
            _ => FourState(content, barcode, height, color),
        };
    }

    /// <summary>
    /// Places a stacked barcode as a matrix of rows, captioned with its text when asked.
    /// </summary>
    private static IContent Stacked(IContent content, Barcode barcode, double? moduleWidth, bool showText, string? caption, Align? align, PdfColor? color, BarcodePrintSettings? print)
    {
        double module = Size(moduleWidth, DefaultModuleWidth);
        // An explicit caption wins. With showText off and no caption, nothing is drawn under the
        // rows.
        string? text = caption ?? (showText ? barcode.Text : null);
        return content.Add(new MatrixElement(barcode.Symbology, barcode.Matrix, barcode.QuietZone, module * (barcode.Width + (2 * barcode.QuietZone)), text, align, color, print: print, data: barcode.Text)).Alt(Describe(barcode.Symbology + " barcode", barcode.Text ?? string.Empty));
    }

    /// <summary>
    /// Places a MicroPDF417, a stack of rows of modules, which the matrix element draws as it draws a flat PDF417.
    /// </summary>
    private static IContent MicroPdf417(IContent content, Barcode barcode, double? moduleWidth, string? caption, Align? align, PdfColor? color, BarcodePrintSettings? print)
    {
        print = print?.Validated();
        double module = Size(moduleWidth, DefaultModuleWidth);
        module = print?.Snap(module) ?? module;
        return content.Add(new MatrixElement("MicroPDF417", barcode.Matrix, barcode.QuietZone, module * (barcode.Width + (2 * barcode.QuietZone)), caption, align, color, barcode.RowHeight, print: print, data: barcode.Data)).Alt(caption ?? "MicroPDF417 code");
    }

    private static IContent Rectangular(IContent content, Barcode barcode, double? moduleWidth, string? caption, Align? align, PdfColor? color, BarcodePrintSettings? print)
    {
        print = print?.Validated();
        double module = Size(moduleWidth, DefaultModuleWidth);
        module = print?.Snap(module) ?? module;
        bool dots = barcode.Kind == BarcodeKind.DotCode;
        return content.Add(new MatrixElement(barcode.Symbology, barcode.Matrix, barcode.QuietZone, module * (barcode.Width + 2 * barcode.QuietZone), caption, align, color, print: print, dots: dots, data: barcode.Data, dotSize: barcode.DotSize)).Alt(caption ?? barcode.Symbology + " code");
    }

    /// <summary>
    /// Places a two-track barcode, drawn as its tracks with no caption.
    /// </summary>
    private static IContent TwoTrack(IContent content, Barcode barcode, double? height, double? barWidth, PdfColor? color)
    {
        ModuleMatrix matrix = barcode.Matrix;
        double heightSize = Size(height, 22.67716535433071);
        double width = Size(barWidth, Units.PointsPerMillimetre);
        return content.Add(new CanvasBarcodeElement(heightSize, (context, _) =>
        {
            // Each track gets an equal share of the height. Two tracks at the default height are
            // 11.34 pt each.
            BarcodeCanvas.DrawModules(context.Canvas, matrix, 0, 0, width, heightSize / matrix.Height, color);
            // The recorded bounds carry no quiet zone.
            Garrarix.Pdf.Layout.Engine.Rect bounds = new(0, 0, matrix.Width * width, heightSize);
            BarcodePlacements.Record(context, new PlacedBarcodeSpec(barcode.Symbology, false, width, heightSize, 0), bounds, bounds, null, null);
        })).Alt(barcode.Symbology + " barcode");
    }

    /// <summary>
    /// Places a four-state barcode, a stack of tracks of bars each of which takes one of four heights, so the matrix shape is not its shape and it needs a drawing of its own.
    /// </summary>
    private static IContent FourState(IContent content, Barcode barcode, double? height, PdfColor? color)
    {
        FourStateBarcode four = barcode.FourState;
        // Units.PointsPerMillimetre is the factor between the millimetre values in the summaries above and
        // their points. For example, 5.2 × it gives FourStateFullHeight.
        double full = Size(height, four.Geometry.Full * Units.PointsPerMillimetre);
        return content.Add(new CanvasBarcodeElement(full, (context, _) =>
        {
            BarcodeCanvas.DrawFourState(context.Canvas, four, 0, 0, full, color);
            // The pitch and the bar width scale with the chosen height, in proportion to the
            // geometry's full height.
            double pitch = four.Geometry.Pitch * full / four.Geometry.Full;
            // The width runs from the first bar's left edge to the last bar's right edge. Three
            // bars give 2 × pitch + one bar width.
            Garrarix.Pdf.Layout.Engine.Rect bounds = new(0, 0, (four.Bars.Count - 1) * pitch + (four.Geometry.Bar * full / four.Geometry.Full), full);
            BarcodePlacements.Record(context, new PlacedBarcodeSpec(four.Symbology, false, pitch, full, 0) { Data = four.Text }, bounds, bounds, null, null);
        })).Alt(Describe(four.Symbology + " barcode", four.Text));
    }

    /// <summary>
    /// The height a linear barcode takes when none is given: the minimum of its dimensions, or else 15 % of its width at the module size, but never less than 18 pt.
    /// </summary>
    internal static double DefaultHeight(LinearBarcode barcode, double moduleWidth) =>
        barcode.Dimensions?.MinimumHeightAt(moduleWidth)
        ?? System.Math.Max(MinimumLinearHeight, 0.15 * moduleWidth * (barcode.Width + (2 * barcode.QuietZone)));

    /// <summary>
    /// Builds the alternative text for a barcode element. A longer payload is cut at <see cref="MaxDescribedPayload"/> characters.
    /// </summary>
    private static string Describe(string kind, string payload) =>
        payload.Length <= MaxDescribedPayload ? $"{kind}: {payload}" : $"{kind}: {payload.AsSpan(0, MaxDescribedPayload - 1)}…";

    /// <summary>
    /// A given value must pass BarcodeCanvas.Positive. Only null takes the fallback.
    /// </summary>
    private static double Size(double? value, double fallback) => value is { } v ? BarcodeCanvas.Positive(v, nameof(value)) : fallback;

    /// <summary>
    /// Reports the printer warning of the print settings, if they have one.
    /// </summary>
    internal static void ReportPrinterFit(BarcodePrintSettings? print)
    {
        // Nothing is reported when the settings are null or carry no warning.
        if (print?.PrinterWarning is string warning)
        {
            LayoutReports.Set(print, LayoutDiagnosticKind.BarcodePrinterFit, "Barcode", warning, error: false);
        }
    }
}

/// <summary>
/// A drawing the layout places at a fixed height, used for the symbologies whose shape is not a plain module matrix.
/// </summary>
internal sealed class CanvasBarcodeElement(double height, System.Action<IDrawContext, Size> draw) : IElement
{
    /// <summary>
    /// The small tolerance keeps rounding error from wrapping a drawing whose height fits exactly.
    /// </summary>
    public SpacePlan Measure(Size available) =>
        available.Height + 1e-6 >= height ? SpacePlan.Full(available.Width, height) : SpacePlan.Wrap();

    public void Draw(IDrawContext context, Size size) => draw(context, size);
}

/// <summary>
/// A barcode layout element with the caption and alignment every barcode shares.
/// </summary>
internal abstract class BarcodeElement(Align? align, PdfColor? color) : IShrinkableElement, IElement
{
    protected const double CaptionSize = 8;
    protected const double CaptionGap = 2;

    public abstract SpacePlan MeasureShrunk(Size available);
    public abstract SpacePlan Measure(Size available);
    public abstract void Draw(IDrawContext context, Size size);

    /// <summary>Records one placed symbol with its quiet zone and, when it has one, the area of its caption below the symbol.</summary>
    protected static void Record(IDrawContext context, PlacedBarcodeSpec spec, Garrarix.Pdf.Layout.Engine.Rect bounds, Garrarix.Pdf.Layout.Engine.Rect quietZone, string? caption, double centre, double bottom)
    {
        Garrarix.Pdf.Layout.Engine.Rect? captionBounds = null;
        if (!string.IsNullOrEmpty(caption))
        {
            // Estimates the caption width at 0.6 × 8 pt per character, but never narrower than the
            // quiet-zone box. A 20-character caption gives 96 pt.
            double width = System.Math.Max(quietZone.Width, caption.Length * CaptionSize * 0.6);
            captionBounds = new Garrarix.Pdf.Layout.Engine.Rect(centre - (width / 2), bottom - CaptionGap - (CaptionSize + 1.6), width, CaptionGap + CaptionSize + 1.6);
        }

        BarcodePlacements.Record(context, spec, bounds, quietZone, captionBounds, null);
    }

    protected PdfColor Color { get; } = color ?? DeviceGray.Black;

    /// <summary>The x of the symbol within the available width: start, centre or end under the given alignment.</summary>
    protected double Left(double available, double width) => align switch
    {
        Layout.Align.Center => (available - width) / 2,
        Layout.Align.Right => available - width,
        _ => 0,
    };
}

/// <summary>
/// A barcode drawn one module per cell, such as QR Code, DataMatrix, Aztec, PDF417 and their Micro variants.
/// </summary>
internal sealed class MatrixElement(
    string name,
    ModuleMatrix modules,
    int quietZone,
    double size,
    string? caption,
    Align? align,
    PdfColor? color,
    int rowHeight = 1,
    BarcodeDimensions? dimensions = null,
    BarcodePrintSettings? print = null,
    bool dots = false,
    string? data = null,
    double dotSize = 1) : BarcodeElement(align, color)
{
    /// <summary>
    /// The smallest module a symbol may take when it is shrunk to fit.
    /// </summary>
    internal const double MinimumModule = 0.75;

    /// <summary>
    /// This must stay equal to CaptionGap + CaptionSize + 1.6, the caption height that Record
    /// reserves below the symbol. If the two drift apart, the recorded caption area no longer
    /// matches the space that was measured.
    /// </summary>
    private double CaptionHeight => string.IsNullOrEmpty(caption) ? 0 : 8 + 2 + 1.6;
    /// <summary>
    /// Height over width of the whole box, quiet zones included. The vertical quiet zone counts in
    /// modules, not in rows. For example, 10 rows of height 3 and 100 modules across with a quiet
    /// zone of 2 give (30 + 4) / 104 ≈ 0.327. A 21 × 21 QR with a quiet zone of 4 gives 29 / 29 =
    /// 1.
    /// </summary>
    private double Ratio => ((modules.Height * rowHeight) + (2d * quietZone)) / (modules.Width + (2d * quietZone));
    private int TotalModules => modules.Width + (2 * quietZone);

    public override SpacePlan Measure(Size available)
    {
        double side = Side(System.Math.Min(size, available.Width));
        double height = (side * Ratio) + CaptionHeight;
        CheckSize(side);
        return side > 0 && height <= available.Height ? SpacePlan.Full(side, height) : SpacePlan.Wrap();
    }

    /// <summary>
    /// The module-aligned edge of <paramref name="limit"/>.
    /// </summary>
    private double Side(double limit)
    {
        if (print?.DotSize is null)
        {
            return limit;
        }

        // The module is snapped, not the side. This keeps the side a whole number of modules at
        // the printer's resolution. Without a dot size, the limit is used unchanged.
        double module = print.SnapDown(limit / TotalModules);
        return module * TotalModules;
    }

    /// <summary>
    /// Reports, or rejects, a placement that is outside the dimensions it was given.
    /// </summary>
    private void CheckSize(double side)
    {
        // The printer warning is reported even when there are no dimensions or the check is
        // ignored.
        BarcodeContent.ReportPrinterFit(print);
        // Without print settings, a placement outside its dimensions is only warned about.
        BarcodeSizeCheck check = print?.SizeCheck ?? BarcodeSizeCheck.Warn;
        if (dimensions is null || check == BarcodeSizeCheck.Ignore)
        {
            return;
        }

        // Checks the module after the column has clamped the side. A narrow column that shrinks
        // the symbol below its table is therefore reported even when the requested size was fine.
        System.Collections.Generic.IReadOnlyList<string> violations = dimensions.Check(side / TotalModules);
        // A null message is passed when the placement meets its dimensions.
        string? message = violations.Count == 0 ? null
            : $"The {name} code is outside its dimensions. {string.Join(" ", violations)} Scanners may fail to read it; give it the module size of its table, or a wider column.";
        // Under Error the report is escalated instead of thrown, because this runs during
        // measuring.
        LayoutReports.Set(this, LayoutDiagnosticKind.BarcodeOutOfSpecification, name, message, error: check == BarcodeSizeCheck.Error);
    }

    public override SpacePlan MeasureShrunk(Size available)
    {
        // Unlike Measure, this also limits the side by the height left after the caption. With 100
        // pt of height, an 11.6 pt caption and Ratio 1, the side is 88.4 pt. A height below the
        // caption makes the side negative, which the clamp in the message hides.
        double side = Side(System.Math.Min(System.Math.Min(size, available.Width), (available.Height - CaptionHeight) / Ratio));
        double module = side / (modules.Width + (2 * quietZone));
        CheckSize(side);
        // Shrinking stops at 0.75 pt modules. Below that the layout throws instead of placing an
        // unreadable symbol.
        return module < MinimumModule
            ? throw new LayoutOverflowException($"The {name} code is taller than the page and would need modules of {System.Math.Max(0, module):0.##} pt to fit, below the {MinimumModule} pt that scanners need. Make the content shorter, or use a page with more room.")
            : SpacePlan.Full(side, side * Ratio + CaptionHeight);
    }

    public override void Draw(IDrawContext context, Size area)
    {
        // Uses the same formula as MeasureShrunk, so the drawn side matches what either measure
        // pass returned for this area. Change the two together.
        double side = Side(System.Math.Min(System.Math.Min(size, area.Width), (area.Height - CaptionHeight) / Ratio));
        double x = Left(area.Width, side);
        double module = side / (modules.Width + (2 * quietZone));
        // The y axis points up. The symbol box sits at the upper edge of the area and the caption
        // space lies below it. With a caption, top = 11.6 and the caption baseline lands at 1.6.
        double top = area.Height - (side * Ratio);
        if (dots)
        {
            BarcodeCanvas.DrawDots(context.Canvas, modules, x + (module * quietZone), top + (module * quietZone), module, Color, dotSize);
        }
        else
        {
            BarcodeCanvas.DrawModules(context.Canvas, modules, x + (module * quietZone), top + (module * quietZone), module, module * rowHeight, Color);
        }

        if (!string.IsNullOrEmpty(caption))
        {
            // The literals 2 and 8 repeat CaptionGap and CaptionSize, and must change with them.
            BarcodeCanvas.CenteredText(context.Canvas, caption, x + (side / 2), top - 2 - 8, 8, Color);
        }

        // The display name and the Qr and DataMatrix flags are derived from the internal name. The
        // strings "QrCode", "Micro QR", "Aztec" and "DataMatrix" passed in by BarcodeContent must
        // keep matching these.
        PlacedBarcodeSpec spec = new(name switch { "QrCode" => "QR Code", "Micro QR" => "Micro QR Code", "Aztec" => "Aztec Code", _ => name }, true, module, module * rowHeight, quietZone) { Data = data, Caption = caption, Dimensions = dimensions, Resolution = print?.Resolution, Modules = modules, Qr = name is "QrCode", DataMatrix = name is "DataMatrix" };
        // The first rectangle is the symbol alone, rows times row height. The second is the whole
        // box with its quiet zone.
        Record(context, spec, new Garrarix.Pdf.Layout.Engine.Rect(x + (module * quietZone), top + (module * quietZone), modules.Width * module, modules.Height * rowHeight * module), new Garrarix.Pdf.Layout.Engine.Rect(x, top, side, side * Ratio), caption, x + (side / 2), top);
    }

    public override string ToString() => name;
}
