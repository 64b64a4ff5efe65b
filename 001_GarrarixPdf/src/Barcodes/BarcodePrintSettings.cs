using System.Globalization;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// How a barcode is fitted to a printer's grid of dots.
/// </summary>
public sealed record BarcodePrintSettings
{
    /// <summary>
    /// The device the image will be printed on, in pixels per inch: 72, 96 or 144 for a web device,
    /// or the resolution of a printer.
    /// </summary>
    /// <remarks>
    /// <c>null</c>, the default, leaves module widths as they are, unsnapped.
    /// </remarks>
    public int? Resolution { get; init; }

    /// <summary>
    /// How much to take off the bars, in points, rounded to the printer's dots; zero by default.
    /// </summary>
    public double BarWidthReduction { get; init; }

    /// <summary>What to do when an image is wider than the space it was given.</summary>
    public BarcodeSizeCheck SizeCheck { get; init; }

    /// <summary>A warning about the printer, for features that have nowhere else to put one.</summary>
    internal string? PrinterWarning { get; init; }

    /// <summary>A dot, in points: 72 points to an inch.</summary>
    public double? DotSize
        => Resolution is int ppi ? 72d / ppi : null;

    /// <summary>No resolution, no reduction: module widths are used as they are.</summary>
    public static BarcodePrintSettings Default { get; } = new();

    /// <summary>The settings for a printer with the given resolution.</summary>
    public static BarcodePrintSettings ForPrinter(int dotsPerInch,
        double barWidthReduction = 0, BarcodeSizeCheck sizeCheck = BarcodeSizeCheck.Warn)
        => new BarcodePrintSettings()
        {
            Resolution = dotsPerInch,
            BarWidthReduction = barWidthReduction,
            SizeCheck = sizeCheck,
        }.Validated();

    internal BarcodePrintSettings Validated()
    {
        // DotSize divides 72 by this, so zero or a negative value would give an infinite or
        // negative dot.
        if (Resolution is int ppi && ppi <= 0)
            throw new ArgumentOutOfRangeException(nameof(Resolution), Resolution,
                "The printer resolution must be a positive number of dots per inch.");
        // NaN fails every comparison, so it would pass the sign test without its own check.
        if (double.IsNaN(BarWidthReduction) || double.IsInfinity(BarWidthReduction) || BarWidthReduction < 0)
            throw new ArgumentOutOfRangeException(nameof(BarWidthReduction), BarWidthReduction,
                "The bar width reduction must be zero or a positive, finite number of points.");
        // Any integer can be cast to the enum, so a value outside its members is refused here.
        if (!Enum.IsDefined(SizeCheck))
            throw new ArgumentOutOfRangeException(nameof(SizeCheck), SizeCheck, "Unknown size check.");
        return this;
    }

    /// <summary>
    /// The module width to actually use: the nearest whole number of dots, or, when that does not fit
    /// the <paramref name="dimensions"/>, the next dot up, else the next dot down, if either fits.
    /// </summary>
    internal double Snap(double moduleWidth, BarcodeDimensions? dimensions = null)
    {
        if (DotSize is not { } dot) return moduleWidth;
        // Math.Round sends halves to the even neighbour, and at least one dot is kept. At 300 dpi
        // a dot is 0.24 pt, so a 1 pt module is 4.17 dots, snapped to 4, which is 0.96 pt.
        double snapped = Math.Max(1, Math.Round(moduleWidth / dot));
        if (dimensions is not null)
        {
            double width = snapped * dot;
            if (dimensions.Check(width).Count > 0)
            {
                double floor = Math.Max(1, Math.Floor(moduleWidth / dot));
                double ceiling = Math.Ceiling(moduleWidth / dot);
                double down = floor * dot;
                // The dot above is tried before the dot below. If neither fits, the rounded width
                // stays although it was refused. The floor keeps the same one-dot minimum.
                snapped = dimensions.Check(ceiling * dot) is { Count: 0 }
                    ? ceiling
                    : dimensions.Check(down) is { Count: 0 }
                        ? floor
                        : snapped;
            }
        }
        return snapped * dot;
    }

    /// <summary>
    /// The limit, rounded down to a whole number of dots.
    /// </summary>
    internal double SnapDown(double limit)
        => DotSize is not { } dot ? limit : Math.Floor(limit / dot + 1e-9) * dot;

    /// <summary>
    /// The amount to take off the bars, in points, rounded to the printer's dots. It must leave
    /// something of the narrowest bar.
    /// </summary>
    internal double Reduction(double moduleWidth, string parameter = "print")
    {
        double rounded = DotSize is { } dot
            ? Math.Round(BarWidthReduction / dot) * dot
            : BarWidthReduction;
        // The reduction must be strictly less than the module, and the test uses the rounded
        // value. At 600 dpi a 0.1 pt reduction becomes one dot, 0.12 pt, which a 0.12 pt module
        // refuses.
        return rounded < moduleWidth
            ? rounded
            : throw new ArgumentOutOfRangeException(parameter, BarWidthReduction,
                $"The bar width reduction of {rounded.ToString("0.###", CultureInfo.InvariantCulture)} pt leaves nothing of the narrowest bar, which is {moduleWidth.ToString("0.###", CultureInfo.InvariantCulture)} pt wide.");
    }
}
