namespace Garrarix.Pdf.Designer.Editing;

using System;
using System.Globalization;

/// <summary>
/// Millimetres for people, points for PDF. The design surface shows lengths in millimetres;
/// the document stores points (a millimetre is exactly 72/25.4 points).
/// </summary>
public static class Lengths
{
    /// <summary>Points in one millimetre (72 / 25.4 — the inch is a definition).</summary>
    public const double PointsPerMillimetre = 72d / 25.4;

    /// <summary>
    /// Reads a length the way a person writes one — <c>mm</c>, <c>cm</c>, <c>in</c> and
    /// <c>pt</c> are allowed; a bare number is points. The result is always points.
    /// </summary>
    public static bool TryParse(string? text, out double points)
    {
        // On failure, points is always 0.
        points = 0;

        var s = text?.Trim();

        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        // The suffixes cannot overlap, so their order does not matter. Examples: "10mm" is about
        // 28.35 pt, "2cm" about 56.69 pt, "1in" is 72 pt.
        var (number, perUnit) = s switch
        {
            _ when s.EndsWith("mm", StringComparison.OrdinalIgnoreCase) => (s[..^2], PointsPerMillimetre),
            _ when s.EndsWith("cm", StringComparison.OrdinalIgnoreCase) => (s[..^2], PointsPerMillimetre * 10),
            _ when s.EndsWith("in", StringComparison.OrdinalIgnoreCase) => (s[..^2], 72d),
            _ when s.EndsWith("pt", StringComparison.OrdinalIgnoreCase) => (s[..^2], 1d),
            _ => (s, 1d),                               // a bare number is points
        };

        // The number is trimmed so that "10 mm" parses. Values such as "Infinity" and "NaN" parse
        // but are not finite, so they are refused. Negative lengths pass.
        if (!double.TryParse(number.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
        {
            return false;
        }

        points = value * perUnit;

        return true;
    }

    /// <summary>Points as the user reads them: millimetres, at most one decimal. <c>8mm</c>, <c>95.5mm</c> — always suffixed.</summary>
    public static string ToMillimetres(double points) =>
        Math.Round(points / PointsPerMillimetre, 1)
            .ToString("0.#", CultureInfo.InvariantCulture) + "mm";
}
