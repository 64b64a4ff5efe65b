using System.Diagnostics.CodeAnalysis;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A linear barcode as it sits on the page.
/// </summary>
/// <inheritdoc cref="Code128" path="/remarks" />
internal sealed class LinearElement(LinearBarcode barcode, double height, double moduleWidth,
    bool showText, Align? align, PdfColor? color, BarcodePrintSettings? print = null) : BarcodeElement(align, color)
{
    private readonly LinearBarcode _barcode = barcode;
    private readonly double _height = height;
    private readonly double _moduleWidth = moduleWidth;
    private readonly bool _showText = showText;
    private readonly BarcodePrintSettings _print = print ?? BarcodePrintSettings.Default;

    /// <summary>
    /// The quiet zone counts on both sides: 95 bar modules with an 11-module zone span 117 modules.
    /// </summary>
    private int TotalModules => _barcode.Width + 2 * _barcode.QuietZone;
    private int BearerModules => _barcode.Bearers == BearerBars.None ? 0 : _barcode.BearerWidth;
    /// <summary>
    /// Only a full frame adds width, one bearer on each side; top and bottom bearers add height
    /// alone.
    /// </summary>
    private int OuterModules => TotalModules + (_barcode.Bearers == BearerBars.Frame ? 2 * BearerModules : 0);

    // The caption's size follows the module width, kept between 6 and 12 pt.
    private double TextSize => System.Math.Clamp(ModuleWidth(double.PositiveInfinity) * 9, 6, 12);
    private double TextHeight => _showText ? 2 + TextSize : 0;

    public override SpacePlan Measure(Size available)
    {
        double module = ModuleWidth(available.Width);
        double width = module * OuterModules;
        double height = _height + 2 * BearerModules * module + TextHeight;
        CheckSize(module, _height);
        // The size check runs here as well, so a symbol that fits is still reported when it is
        // outside its dimensions. A zero width, from no modules or no room, asks for a wrap.
        return width > 0 && height <= available.Height ? SpacePlan.Full(width, height) : SpacePlan.Wrap();
    }

    public override SpacePlan MeasureShrunk(Size available)
    {
        double module = ModuleWidth(available.Width);
        double width = module * OuterModules;
        double bearers = 2 * BearerModules * module;
        // The bars give way to a page that cannot hold them, down to the height scanners need;
        // the caption keeps its room.
        double height = System.Math.Min(_height, available.Height - TextHeight - bearers);
        CheckSize(module, height);
        // Scanners get at least 18 pt, or 15% of the width when that is more; 200 pt of width
        // needs 30 pt of bars. A designed height below this is still accepted, since the test uses
        // the smaller of the two.
        double minimum = System.Math.Max(18, 0.15 * width);
        // The height can go negative when the caption and bearers alone overflow the page; the
        // message shows that as 0.
        if (height < System.Math.Min(minimum, _height))
            throw new LayoutOverflowException(
                $"The {_barcode.Symbology} barcode is taller than the page and would need bars of " +
                $"{System.Math.Max(0, height):0.##} pt to fit, below the {minimum:0.##} pt that scanners need. " +
                "Make the content shorter, or use a page with more room.");
        return width > 0 ? SpacePlan.Full(width, height + bearers + TextHeight) : SpacePlan.Wrap();
    }

    public override void Draw(IDrawContext context, Size area)
    {
        double module = ModuleWidth(area.Width);
        double width = module * OuterModules;
        double left = Left(area.Width, width);
        // The bars sit down from the top, with the caption and the bearers under them.
        double bearers = BearerModules * module;
        // This is the same height that MeasureShrunk planned, so drawing fills exactly the space
        // it was given.
        double bars = System.Math.Min(_height, area.Height - TextHeight - 2 * bearers);
        double top = area.Height - bearers - bars;
        double frame = _barcode.Bearers == BearerBars.Frame ? bearers : 0;

        double reduction = _print.Reduction(module, "print");
        // The bars are shifted by half the reduction only when no printer resolution is set.
        double shift = _print.Resolution is null ? reduction / 2 : 0;

        // x of the first bar, past any frame bearer and the left quiet zone.
        double origin = left + frame + module * _barcode.QuietZone;
        PlacedBarcodeSpec spec = new(_barcode.Symbology, TwoDimensional: false, module, bars, _barcode.QuietZone)
        {
            Data = _barcode.Text,
            Caption = _showText ? _barcode.Text : null,
            Dimensions = _barcode.Dimensions,
            Resolution = _print.Resolution
        };
        RetailLayout? retail = _showText ? _barcode.Retail : null;
        // The placement is recorded before anything is drawn, including on the retail path that
        // returns early.
        BarcodePlacements.Record(context, spec, new Rect(origin, top, _barcode.Width * module, bars),
            new Rect(left + frame, top, TotalModules * module, bars),
            _showText ? new Rect(left, top - bearers - TextHeight, width, TextHeight) : null,
            bearers > 0 ? new Rect(left, top - bearers, width, bars + 2 * bearers) : null);
        if (_showText && retail is not null)
        {
            DrawRetail(context.Canvas, retail, origin, top, module, bars, reduction, shift);
            // The retail path draws its own digits and draws no bearers.
            return;
        }
        BarcodeCanvas.DrawBars(context.Canvas, _barcode, origin, top, module, bars, Color, reduction, shift);
        if (bearers > 0)
            DrawBearers(context.Canvas, left, top - bearers, width, bars + 2 * bearers, bearers);
        if (_showText)
            BarcodeCanvas.CenteredText(context.Canvas, _barcode.Text, left + width / 2,
                top - bearers - 2 - TextSize * 0.75, TextSize, Color);
    }

    /// <summary>
    /// A retail symbol's caption: its digits numbered in groups, with the guard bars and, for the
    /// symbologies that have one, the supplement set on its own digits and shorter guards.
    /// </summary>
    private void DrawRetail(PdfCanvas canvas, RetailLayout retail, double first, double bottom,
        double module, double bars, double reduction, double shift)
    {
        // The main bars stand on the symbol's bottom; the guard bars reach further down, beside
        // the digits.
        double top = bottom + bars;
        // The guards reach halfway into the caption band; at 9 pt text they stop 6.5 pt below the
        // bars, and the baseline sits 8.75 pt below them.
        double baseline = bottom - 2 - TextSize * 0.75;
        double guardTop = bottom - 2 - TextSize * 0.5;
        BarcodeCanvas.DrawBars(canvas, _barcode, first, bottom, module, bars, Color, reduction, shift,
            from: 0, to: retail.MainWidth);
        // Each guard is drawn only from guardTop up to the bars' bottom, so it lengthens the main
        // bars downward.
        foreach ((int from, int to) in retail.Guards)
            BarcodeCanvas.DrawBars(canvas, _barcode, first, guardTop, module, bottom - guardTop, Color,
                reduction, shift, from, to);
        foreach (RetailText group in retail.Groups)
        {
            // Only EAN-8 and UPC-E set their outside digits smaller, at 80%.
            double size = group.Outside && retail.Kind is RetailSymbology.Ean8 or RetailSymbology.UpcE
                ? TextSize * 0.8
                : TextSize;
            BarcodeCanvas.CenteredText(canvas, group.Text, first + group.Centre * module, baseline, size,
                Color);
        }
        if (retail.AddOn is { } addOn)
        {
            // The supplement stands to the right of the main symbol; its bars stop short of the top
            // to leave room for its digits above them.
            double addOnTop = top - 2 - TextSize;
            // A to of int.MaxValue runs the supplement's bars to the symbol's last module.
            BarcodeCanvas.DrawBars(canvas, _barcode, first, guardTop, module, addOnTop - guardTop, Color,
                reduction, shift, from: retail.AddOnStart, to: int.MaxValue);
            // The supplement digits are centred between its first module and the end of the bars.
            double addOnCentre = first + (retail.AddOnStart + _barcode.Width) / 2.0 * module;
            BarcodeCanvas.CenteredText(canvas, addOn, addOnCentre, top - TextSize * 0.75, TextSize, Color);
        }
    }

    public override string ToString() => _barcode.Symbology;

    private void DrawBearers(PdfCanvas canvas, double x, double y, double width, double height, double thickness)
    {
        // The fill colour is set inside a saved state so it does not leak into later drawing.
        canvas.SaveState().SetFillColor(Color);
        canvas.Rectangle(x, y, width, thickness)
              .Rectangle(x, y + height - thickness, width, thickness);
        // Only a frame adds the side bars; otherwise just the top and bottom bearers are filled.
        if (_barcode.Bearers == BearerBars.Frame)
            canvas.Rectangle(x, y, thickness, height)
                  .Rectangle(x + width - thickness, y, thickness, height);
        canvas.Fill().RestoreState();
    }

    // The module width the symbol is drawn with: the designed one where there is that much room,
    // less where there is not, snapped down to the printer.
    private double ModuleWidth(double available)
    {
        // With 117 modules, 300 pt of room keeps a 1 pt designed module, while 100 pt gives 0.855
        // pt, which is then snapped down.
        double module = available / OuterModules;
        return module >= _moduleWidth ? _moduleWidth : _print.SnapDown(module);
    }

    private void CheckSize(double module, double bars)
    {
        // The printer fit is reported even when the size check is ignored or there are no
        // dimensions.
        BarcodeContent.ReportPrinterFit(_print);
        if (_print.SizeCheck == BarcodeSizeCheck.Ignore || _barcode.Dimensions is null)
            return;
        IReadOnlyList<string> problems = _barcode.Dimensions.Check(module, bars);
        string? message = problems.Count == 0 ? null :
            $"The {_barcode.Symbology} barcode {_barcode.Text} is outside its dimensions. " +
            $"{string.Join(" ", problems)} Scanners may fail to read it; give it the sizes of its table, or a wider column.";
        // When there are no problems, the message passed is null.
        LayoutReports.Set(this, LayoutDiagnosticKind.BarcodeOutOfSpecification, "Barcode", message,
            error: _print.SizeCheck == BarcodeSizeCheck.Error);
    }
}
