using System.Globalization;
using Garrarix.Pdf.Barcodes;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Resolves a print <c>resolution</c> name to a dot size, and fits barcode measures to whole printer dots.
/// </summary>
internal static class TemplatePrinters
{
    /// <summary>The lowest resolution accepted, in dots per inch.</summary>
    internal const int MinimumResolution = 72;

    /// <summary>The highest resolution accepted, in dots per inch.</summary>
    internal const int MaximumResolution = 4800;

    private const double PointsPerInch = 72d;

    /// <summary>
    /// 72 points per inch divided by 25.4 millimetres per inch.
    /// </summary>
    private const double PointsPerMillimeter = 2.834645669291339;

    /// <summary>
    /// Reads a resolution such as <c>203 dpi</c> and turns it into a dot size. A printer name registered with the
    /// element registry wins over a plain resolution; <c>none</c> yields no printer.
    /// </summary>
    internal static bool TryFind(TemplateElementRegistry registry, string name, out BarcodePrintSettings? printer)
    {
        string trimmed = name.Trim();
        // "none" is tested before the registry, so a printer registered under that name is never
        // reached.
        if (trimmed.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            printer = null;
            return true;
        }

        // Registered names are tried before the numeric parse, so a registered name takes
        // precedence over reading it as a plain resolution.
        BarcodePrintSettings? resolved = registry.ResolvePrinter(trimmed);
        if (resolved is not null)
        {
            printer = resolved;
            return true;
        }

        // Spaces are dropped first so "203 dpi" and "203dpi" read alike; NumberStyles.None then
        // rejects signs, separators and any other whitespace, and a bare "dpi" leaves an empty
        // string that fails to parse.
        string spelled = trimmed.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (spelled.EndsWith("dpi", StringComparison.OrdinalIgnoreCase))
        {
            spelled = spelled[..^3];
        }

        if (int.TryParse(spelled, NumberStyles.None, CultureInfo.InvariantCulture, out int resolution)
            && resolution is >= MinimumResolution and <= MaximumResolution)
        {
            printer = BarcodePrintSettings.ForPrinter(resolution, 0d, BarcodeSizeCheck.Warn);
            return true;
        }

        printer = null;
        return false;
    }

    /// <summary>Words a rejected print resolution, listing what could have been meant instead.</summary>
    internal static string Unknown(string name) =>
        $"'{name}' is no printer. Use a resolution from {MinimumResolution} to {MaximumResolution} dpi such as "
        + "'203 dpi', a printer name that an element package registers, or 'none'.";

    /// <summary>
    /// Fixes a measure, in dots, that passes a dimension: row heights, quiet zones and bar heights.
    ///
    /// The return is (dots, points, withinBounds, note). <c>withinBounds</c> is false when no whole number of dots
    /// satisfies both bounds; the nearest value is still returned, and <c>note</c> explains the adjustment.
    /// </summary>
    internal static (int Count, double Points, bool WithinBounds, string? Note) Fit(
        string name,
        int resolution,
        double minimum,
        double target,
        double maximum)
    {
        // Expects a resolution TryFind accepted, so a dot is positive and finite. At 203 dpi a dot
        // is 72/203 ≈ 0.3547 pt; a 1 mm (2.835 pt) minimum needs ceil(7.99) = 8 dots, which is
        // 1.001 mm.
        double pointsPerDot = PointsPerInch / resolution;
        // Max(1, ...) keeps at least one dot even for a zero or tiny target.
        int asked = Math.Max(1, (int)Math.Round(target / pointsPerDot));

        // Keep as much of what was asked for as the bounds still allow: the smallest count that clears the minimum
        // first, then the largest the maximum permits once that minimum holds.
        int chosen = asked;
        if (chosen * pointsPerDot < minimum - 1e-6)
        {
            // The 1e-6 slack stops a bound that is an exact whole number of dots from gaining or
            // losing a dot through rounding error.
            chosen = (int)Math.Ceiling((minimum / pointsPerDot) - 1e-6);
        }
        else if (chosen * pointsPerDot > maximum + 1e-6)
        {
            // With a maximum under one dot this still yields 1, which the check below then reports
            // as out of bounds.
            chosen = Math.Max(1, (int)Math.Floor((maximum / pointsPerDot) + 1e-6));
        }

        double points = chosen * pointsPerDot;
        // False when no whole number of dots lies between the bounds, for example when the minimum
        // exceeds the maximum.
        bool fits = points >= minimum - 1e-6 && points <= maximum + 1e-6;

        string? note = null;
        if (!fits)
        {
            note = string.Create(
                CultureInfo.InvariantCulture,
                $"{name}: no whole number of dots at {resolution} dpi lies in {Mm(minimum)} mm to {Mm(maximum)} mm; "
                + $"the nearest is {chosen} dots ({Mm(points)} mm).");
        }
        else if (chosen != asked)
        {
            note = string.Create(
                CultureInfo.InvariantCulture,
                $"{name}: {Mm(minimum)} mm to {Mm(maximum)} mm is reachable at {resolution} dpi only with {chosen} "
                + $"dots ({Mm(points)} mm), not with the {Mm(target)} mm asked for.");
        }

        return (chosen, points, fits, note);
    }

    /// <summary>Names a rule after its symbology and dimension, so a failure says which side of the label broke.</summary>
    internal static string RuleName(string kind, BarcodeDimensions dimensions) => kind + " (" + dimensions.Name + ")";

    /// <summary>Renders points as millimetres for a diagnostic.</summary>
    internal static string Mm(double points) =>
        (points / PointsPerMillimeter).ToString("0.###", CultureInfo.InvariantCulture);
}
