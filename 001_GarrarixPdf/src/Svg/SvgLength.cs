using System.Globalization;

namespace Garrarix.Pdf.Svg;

/// <summary>
/// SVG lengths and coordinate lists. Absolute and font-relative units
/// (CSS pixels are 1/96 inch, so one is 0.75 points); percentages
/// against whatever the caller checked.
/// </summary>
internal static class SvgLength
{
    /// <summary>CSS pixels per point: the point's 1/72 of an inch is 4/3 pixels.</summary>
    public const double PixelsPerPoint = 96.0 / 72.0;

    /// <summary>
    /// The widest magnitude a rendered coordinate or length may carry;
    /// anything larger is rejected. Deliberately far inside
    /// <c>float</c>'s own ~3.4e38.
    /// </summary>
    public const double MaxMagnitude = 1e9;

    /// <summary>
    /// Whether <paramref name="value"/> is finite and within
    /// <see cref="MaxMagnitude"/>: the gate applied to a coordinate or
    /// length before the engine sees it.
    /// </summary>
    public static bool InRange(double value) => double.IsFinite(value) && Math.Abs(value) <= MaxMagnitude;

    /// <summary>
    /// One length, resolved to rendered pixels; false on nonsense or a
    /// magnitude past <see cref="MaxMagnitude"/>.
    /// </summary>
    public static bool TryParse(string? text, double fontSize, double reference, out double value)
    {
        // Every false return leaves value at 0.
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var span = text.AsSpan().Trim();
        var end = span.Length;
        while (end > 0 && (char.IsAsciiLetter(span[end - 1]) || span[end - 1] == '%')) end--;
        if (!TryNumber(span[..end], out var number)) return false;
        var unit = span[end..];
        double scale;
        if (unit.IsEmpty || unit.Equals("px", StringComparison.OrdinalIgnoreCase)) scale = 1;
        else if (unit.Equals("pt", StringComparison.OrdinalIgnoreCase)) scale = PixelsPerPoint;
        else if (unit.Equals("pc", StringComparison.OrdinalIgnoreCase)) scale = 96.0 / 6;
        else if (unit.Equals("mm", StringComparison.OrdinalIgnoreCase)) scale = 96.0 / 25.4;
        else if (unit.Equals("cm", StringComparison.OrdinalIgnoreCase)) scale = 96.0 / 2.54;
        else if (unit.Equals("in", StringComparison.OrdinalIgnoreCase)) scale = 96;
        else if (unit.Equals("em", StringComparison.OrdinalIgnoreCase)) scale = fontSize;
        else if (unit.Equals("ex", StringComparison.OrdinalIgnoreCase)) scale = fontSize / 2;
        else if (unit.SequenceEqual("%")) scale = reference / 100;
        else return false;
        // Checked again after scaling, since an in-range number can overflow once scaled: 1e9in is
        // 9.6e10 px. "10pt" gives 10 × 4/3 ≈ 13.33 px.
        value = number * scale;
        return InRange(value);
    }

    /// <summary>
    /// <see cref="TryParse"/> over a fallback: the gate every site that
    /// cannot honour an unparseable length already has, without the
    /// out-parameters.
    /// </summary>
    public static double Parse(string? text, double fontSize, double reference, double fallback) =>
        TryParse(text, fontSize, reference, out var value) ? value : fallback;

    /// <summary>
    /// Invariant culture makes '.' the decimal point in any locale. "NaN" and "Infinity" parse but
    /// fail InRange.
    /// </summary>
    public static bool TryNumber(ReadOnlySpan<char> text, out double value) =>
        double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && InRange(value);

    public static bool TryNumber(string? text, out double value) => TryNumber(text.AsSpan(), out value);

    /// <summary>A coordinate list — commas and whitespace both — stopping at the first unparseable number.</summary>
    public static double[] Numbers(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        // A minus sign does not separate, so "1-2" is one token that fails to parse.
        var parts = text.Split([',', ' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        var numbers = new List<double>(parts.Length);
        foreach (var part in parts)
        {
            // Stops rather than skips, so "10 20,x 30" gives [10, 20] and 30 never moves into an
            // earlier slot.
            if (!TryNumber(part, out var n)) break;
            numbers.Add(n);
        }
        return numbers.ToArray();
    }
}
