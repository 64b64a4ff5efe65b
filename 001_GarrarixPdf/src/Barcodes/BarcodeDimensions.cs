namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The size limits a symbology's standard sets on a printed barcode: how wide its X-dimension - and
/// so each module in its bars and spaces - may be, and how tall the bars must stand.
/// </summary>
/// <remarks>
/// The preset values here are limits of the GS1 General Specifications.
/// </remarks>
/// <param name="Name">The standard or profile that set the figures - the message that names it when the
/// barcode is outside them.</param>
/// <param name="MinimumModuleWidth">The narrowest a module may be, in points.</param>
/// <param name="TargetModuleWidth">The module the standard's designed size is built on, in points - where a
/// symbol lands when there is room for it.</param>
/// <param name="MaximumModuleWidth">The widest a module may be and still be within specification, in points.</param>
/// <param name="MinimumHeight">The shortest the bars may be, in points - at <paramref name="TargetModuleWidth"/> when
/// <see cref="HeightScalesWithModule"/> is set.</param>
/// <param name="QuietZone">The empty border a scanner needs around the symbol, in modules.</param>
public sealed record BarcodeDimensions(string Name, double MinimumModuleWidth, double TargetModuleWidth,
    double MaximumModuleWidth, double MinimumHeight, int QuietZone)
{
    /// <summary>
    /// Points per millimetre, about 2.835. The presets are set in mm and stored in points.
    /// </summary>
    private const double Mm = 72.0 / 25.4;

    /// <summary>
    /// Whether <see cref="MinimumHeight"/> grows with the module width, in proportion to
    /// <see cref="TargetModuleWidth"/>.
    /// </summary>
    public bool HeightScalesWithModule { get; init; }

    /// <summary>The height the standard calls for at <paramref name="moduleWidth"/>, in points.</summary>
    public double MinimumHeightAt(double moduleWidth)
        => HeightScalesWithModule ? MinimumHeight * moduleWidth / TargetModuleWidth : MinimumHeight;

    /// <summary>
    /// The ways a barcode's drawn size falls outside <see cref="Name"/>: its module outside its
    /// minimum to maximum module width, or its bars lower than its height asks for. Empty when the size is within the
    /// specification.
    /// </summary>
    public IReadOnlyList<string> Check(double moduleWidth, double? height = null)
    {
        List<string> problems = new(2);
        // The 1e-6 tolerance lets a value exactly on a limit pass despite rounding in the
        // mm-to-point conversion. The invariant culture keeps the decimal point in the messages.
        if (moduleWidth < MinimumModuleWidth - 1e-6 || moduleWidth > MaximumModuleWidth + 1e-6)
            problems.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"The X-dimension of {moduleWidth / Mm:0.###} mm is outside the {MinimumModuleWidth / Mm:0.###} mm to {MaximumModuleWidth / Mm:0.###} mm of {Name}."));
        // No height means only the module is checked. Presets with a MinimumHeight of 0 can never
        // fail on height. For EAN-13 at a 0.495 mm X, 22.85 × 0.495 / 0.33 = 34.28 mm of bars are
        // needed.
        if (height is { } bars && bars < MinimumHeightAt(moduleWidth) - 1e-6)
            problems.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"The bars of {bars / Mm:0.##} mm are lower than the {MinimumHeightAt(moduleWidth) / Mm:0.##} mm that {Name} asks for at that X-dimension."));
        // The list is empty when the size is within the specification.
        return problems;
    }

    // The drawn side of a matrix symbol, in points: its standard's target module width, snapped by
    // the print settings when there are any.
    internal double MatrixSize(ModuleMatrix modules, BarcodePrintSettings? print = null)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // The quiet zone counts on both sides. A 24-module healthcare matrix is 0.380 mm × 26 =
        // 9.88 mm across, about 28 pt, when no print settings are given.
        return (print?.Snap(TargetModuleWidth, this) ?? TargetModuleWidth) * (modules.Width + 2 * QuietZone);
    }

    /// <summary>
    /// GS1's dimensional limits for logistics bars: a 0.495-1.016 mm X, and bars at least 31.75 mm high.
    /// </summary>
    public static BarcodeDimensions Gs1Logistics { get; } =
        new BarcodeDimensions(Name: "GS1 logistics", MinimumModuleWidth: 0.495 * Mm, TargetModuleWidth: 0.495 * Mm,
            MaximumModuleWidth: 1.016 * Mm, MinimumHeight: 31.75 * Mm, QuietZone: 10);

    /// <summary>The general-distribution ITF-14 bars - the same 0.495-1.016 mm X and height as the logistics
    /// symbologies.</summary>
    public static BarcodeDimensions Gs1DistributionItf14 { get; } =
        Gs1Logistics with { Name = "GS1 general distribution (ITF-14)" };

    /// <summary>
    /// GS1's dimensional limits for the EAN-13 retail bars: the X-dimension from 0.264 mm to 0.660 mm,
    /// 0.330 mm nominal, and bars at least 22.85 mm high at the nominal X, growing in proportion with the module.
    /// </summary>
    public static BarcodeDimensions Gs1RetailPos { get; } =
        new BarcodeDimensions(Name: "GS1 retail point of sale (EAN-13)", MinimumModuleWidth: 0.264 * Mm, TargetModuleWidth: 0.33 * Mm,
            MaximumModuleWidth: 0.660 * Mm, MinimumHeight: 22.85 * Mm, QuietZone: 11)
        { HeightScalesWithModule = true };

    /// <summary>GS1's dimensional limits for the EAN-8 retail bars: the same X-dimensions as the EAN-13,
    /// and bars at least 18.23 mm high at the nominal X, scaling as the EAN-13's do.</summary>
    public static BarcodeDimensions Gs1RetailPosEan8 { get; } =
        new BarcodeDimensions(Name: "GS1 retail point of sale (EAN-8)", MinimumModuleWidth: 0.264 * Mm, TargetModuleWidth: 0.33 * Mm,
            MaximumModuleWidth: 0.660 * Mm, MinimumHeight: 18.23 * Mm, QuietZone: 7)
        { HeightScalesWithModule = true };

    /// <summary>
    /// GS1's dimensional limits for the EAN-13 retail bars where they also serve general distribution:
    /// an X-dimension from 0.495 mm to 0.660 mm, 0.660 mm the target, and taller bars that scale with the module.
    /// </summary>
    public static BarcodeDimensions Gs1RetailAndDistribution { get; } =
        new BarcodeDimensions(Name: "GS1 retail and general distribution (EAN-13)", MinimumModuleWidth: 0.495 * Mm, TargetModuleWidth: 0.660 * Mm,
            MaximumModuleWidth: 0.660 * Mm, MinimumHeight: 129.5433070866142, QuietZone: 11)
        { HeightScalesWithModule = true };

    /// <summary>
    /// GS1's DataMatrix limits for regulated healthcare: a 0.254-0.495 mm X at its 0.380 mm target size.
    /// </summary>
    public static BarcodeDimensions Gs1Healthcare { get; } =
        new BarcodeDimensions(Name: "GS1 regulated healthcare (DataMatrix)", MinimumModuleWidth: 0.254 * Mm, TargetModuleWidth: 0.380 * Mm,
            MaximumModuleWidth: 0.495 * Mm, MinimumHeight: 0, QuietZone: 1);

    /// <summary>
    /// GS1's DataMatrix limits for direct part marking: a 0.254-0.615 mm X at its 0.300 mm target size.
    /// </summary>
    public static BarcodeDimensions Gs1DirectPartMarking { get; } =
        new BarcodeDimensions(Name: "GS1 direct part marking (DataMatrix)", MinimumModuleWidth: 0.254 * Mm, TargetModuleWidth: 0.300 * Mm,
            MaximumModuleWidth: 0.615 * Mm, MinimumHeight: 0, QuietZone: 1);

    /// <summary>
    /// GS1's limits for 2D symbols at retail point of sale: a 0.396-0.990 mm X at its 0.495 mm target size.
    /// </summary>
    public static BarcodeDimensions Gs1RetailPos2D { get; } =
        new BarcodeDimensions(Name: "GS1 retail point of sale (2D)", MinimumModuleWidth: 0.396 * Mm, TargetModuleWidth: 0.495 * Mm,
            MaximumModuleWidth: 0.990 * Mm, MinimumHeight: 0, QuietZone: 1);

    /// <summary>Every preset of this catalogue.</summary>
    public static IReadOnlyList<BarcodeDimensions> Presets { get; } =
        [Gs1RetailPos, Gs1RetailPosEan8, Gs1RetailAndDistribution, Gs1DistributionItf14, Gs1Logistics,
         Gs1RetailPos2D, Gs1Healthcare, Gs1DirectPartMarking];
}
