/*
 * Sizes, draws and records a MaxiCode symbol on the page. Measure wraps to the next space when the
 * symbol and caption do not fit, while MeasureShrunk throws instead. Draw sets the symbol against
 * the top of its area, with the optional caption below, then records its placement.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A MaxiCode symbol as it sits on the page.
/// </summary>
/// <inheritdoc cref="MaxiCode" path="/remarks" />
internal sealed class MaxiCodeElement : BarcodeElement
{
    private readonly ModuleMatrix _modules;
    private readonly double _module;
    private readonly string? _caption;
    private readonly string? _data;

    public MaxiCodeElement(ModuleMatrix modules, double module, string? caption,
        Align? align, PdfColor? color, string? data = null)
        : base(align, color)
    {
        _modules = modules;
        _module = module;
        _caption = caption;
        _data = data;
    }

    /// <summary>
    /// A null or empty caption takes no height; any other caption takes 11.6 pt.
    /// </summary>
    private double CaptionHeight => string.IsNullOrEmpty(_caption) ? 0 : 11.6;

    // The symbol with its one-module quiet zone, and the caption under it.
    private double Width => 32.5 * _module;
    private double Height => 30.87 * _module + CaptionHeight;

    public override SpacePlan Measure(Size available)
        => Width <= available.Width && Height <= available.Height
            ? SpacePlan.Full(Width, Height)
            : SpacePlan.Wrap();

    /// <summary>
    /// Unlike Measure, this never wraps: a symbol that cannot fit stops the layout with an error.
    /// </summary>
    public override SpacePlan MeasureShrunk(Size available)
        => Width <= available.Width && Height <= available.Height
            ? SpacePlan.Full(Width, Height)
            : throw new LayoutOverflowException(
                $"The MaxiCode symbol needs {Width:0.#} × {Height:0.#} pt and does not fit on the page. " +
                "Make the content shorter, or use a page with more room.");

    public override void Draw(IDrawContext context, Size area)
    {
        double left = Left(area.Width, Width);
        // The symbol box's lower edge is placed so that the box touches the area's top edge and
        // leaves the caption's height below it.
        double top = (area.Height - Height) + CaptionHeight;
        double quiet = 1 * _module;

        BarcodeCanvas.DrawMaxiCode(context.Canvas, _modules, left + quiet, top + quiet, _module, Color);
        if (!string.IsNullOrEmpty(_caption))
            BarcodeCanvas.CenteredText(context.Canvas, _caption, left + Width / 2, top - 2 - 8,
                8, Color);
        PlacedBarcodeSpec spec = new("MaxiCode", TwoDimensional: true, _module, _module, 1)
        {
            Caption = _caption, Data = _data
        };
        // The first rect is the symbol without its one-module quiet zone, and the second is the
        // symbol with it.
        Record(context, spec, new Rect(left + quiet, top + quiet, Width - 2 * quiet, Height - CaptionHeight - 2 * quiet),
            new Rect(left, top, Width, Height - CaptionHeight), _caption, left + Width / 2, top);
    }

    public override string ToString() => "MaxiCode";
}
