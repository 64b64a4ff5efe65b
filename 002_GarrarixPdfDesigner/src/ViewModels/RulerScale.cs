/*
 * Computes ruler ticks for a chosen unit and zoom. MajorStep picks the smallest labelled step
 * whose on-screen length reaches a minimum spacing. Divisions then splits that step into as many
 * minor intervals as stay at least MinMinorSpacing apart. Ticks walks the visible range from an
 * origin and classes each tick as major, middle or minor. Positions are in points times scale, and
 * ValueAt turns a position back into a unit value.
 */
using System.Globalization;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

public readonly record struct RulerTick(double Position, RulerTickKind Kind, string? Label);

public static class RulerScale
{
    public const double MinMajorSpacing = 36;
    public const double MinInchMajorSpacing = 54;
    public const double MinMinorSpacing = 3.5;
    public const int MaxTicks = 20_000;
    static readonly double[] DecimalSteps = [0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000];
    static readonly double[] InchSteps = [0.125, 0.25, 0.5, 1, 2, 5, 10, 20, 50, 100];

    public static double PointsPerUnit(MeasureUnit unit) => unit switch
    {
        MeasureUnit.Millimetre => 72.0 / 25.4,
        MeasureUnit.Centimetre => 72.0 / 2.54,
        MeasureUnit.Inch => 72,
        _ => 1
    };

    public static double MajorStep(MeasureUnit unit, double scale)
    {
        var steps = unit == MeasureUnit.Inch ? InchSteps : DecimalSteps;
        var size = PointsPerUnit(unit) * (double.IsFinite(scale) && scale > 0 ? scale : 1);
        // Millimetre and point rulers skip fractional steps. For millimetres at scale 1, size is
        // about 2.835, and the first step reaching 36 points is 20, at 56.7.
        var minimum = unit is MeasureUnit.Millimetre or MeasureUnit.Point
            ? 1
            : steps[0];
        var space = unit == MeasureUnit.Inch ? MinInchMajorSpacing : MinMajorSpacing;
        foreach (var step in steps)
            if (step >= minimum && step * size >= space)
                return step;
        // If even the largest step is too short on screen, the largest is used anyway.
        return steps[^1];
    }

    public static int Divisions(MeasureUnit unit, double step, double scale)
    {
        var size = step * PointsPerUnit(unit) * (double.IsFinite(scale) && scale > 0 ? scale : 1);
        // Inch steps up to 1 split into eighths, quarters or halves, so 0.5 offers 4, 2, 2, 1.
        // Other steps split by their leading digit, so a step of 20 offers 4, 2, 1. Counts that
        // round to 0 are skipped by the check below.
        int[] options = unit == MeasureUnit.Inch && step <= 1
            ? [(int)Math.Round(step * 8), (int)Math.Round(step * 4), (int)Math.Round(step * 2), 1]
            : LeadingDigit(step) switch { 1 => [10, 5, 2, 1], 2 => [4, 2, 1], _ => [5, 1] };
        foreach (var count in options)
            if (count >= 1 && size / count >= MinMinorSpacing)
                return count;
        return 1;
    }

    public static IReadOnlyList<RulerTick> Ticks(MeasureUnit unit, double scale, double zero, double from, double to)
    {
        if (!double.IsFinite(scale) || scale <= 0 || !double.IsFinite(zero) || !double.IsFinite(from) || !double.IsFinite(to) || to <= from)
            return [];
        var major = MajorStep(unit, scale);
        var divisions = Divisions(unit, major, scale);
        var spacing = major / divisions * PointsPerUnit(unit) * scale;
        // Indices count from the origin, so labels line up with zero; ticks before the origin get
        // negative indices.
        var first = (long)Math.Ceiling((from - zero) / spacing);
        var last = (long)Math.Floor((to - zero) / spacing);
        // Caps the list at MaxTicks + 1 entries.
        if (last - first > MaxTicks)
            last = first + MaxTicks;
        var ticks = new List<RulerTick>((int)Math.Max(0, last - first + 1));
        for (var index = first; index <= last; index++)
        {
            var position = zero + index * spacing;
            // C# remainders of negative indices are negative or zero, so these zero tests still
            // catch multiples, and major labels come out negative. Middle ticks appear only for an
            // even division count; with 10 divisions, index 5 is middle.
            if (index % divisions == 0)
                ticks.Add(new(position, RulerTickKind.Major, Format(index / divisions * major)));
            else if (divisions % 2 == 0 && index % (divisions / 2) == 0)
                ticks.Add(new(position, RulerTickKind.Middle, null));
            else
                ticks.Add(new(position, RulerTickKind.Minor, null));
        }
        return ticks;
    }

    public static double ValueAt(double position, MeasureUnit unit, double scale, double zero) =>
        scale <= 0 ? 0 : (position - zero) / scale / PointsPerUnit(unit);

    public static string Format(double value)
    {
        var rounded = Math.Round(value, 3);
        // Rounding to 3 places and mapping -0 to 0 keeps tiny negative values from printing as
        // "-0".
        return (rounded == 0 ? 0 : rounded).ToString("0.###", CultureInfo.InvariantCulture);
    }

    static int LeadingDigit(double step)
    {
        var value = step;
        while (value >= 10) value /= 10;
        while (value < 1) value *= 10;
        // Reduces a step to its first digit, for example 0.2 to 2 and 500 to 5; rounding absorbs
        // floating error left by the repeated multiply and divide.
        return (int)Math.Round(value);
    }
}
