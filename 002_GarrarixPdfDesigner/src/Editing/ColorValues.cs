using System.Globalization;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The colours a <c>color</c> value carries, in the form the picker's well reads them in.
/// </summary>
public static class ColorValues
{
    /// <summary>
    /// The lower-cased <c>#rrggbb</c> form, or <see langword="null" /> for a value that is
    /// not a colour.
    /// </summary>
    public static string? ToHex(string? value)
    {
        // Null is read as empty, which is not a colour.
        string v = (value ?? string.Empty).Trim();
        if (v.StartsWith('#'))
        {
            v = v[1..];
        }
        // After an optional '#', only 3 or 6 hex digits are accepted, so "#abcd" gives null.
        if (v.Length is not (3 or 6) || !v.All(char.IsAsciiHexDigit))
        {
            return null;
        }
        if (v.Length == 3)
        {
            // Each digit is doubled: "f0a" becomes "ff00aa".
            v = string.Concat(v.Select(c => new string(c, 2)));
        }
        return "#" + v.ToLowerInvariant();
    }

    /// <summary>The <c>#rrggbb</c> form of a colour given as hue (degrees), saturation and value (0–1).</summary>
    public static string FromHsv(double hue, double saturation, double value)
    {
        int Byte(double channel)
        {
            return (int)Math.Round(Math.Clamp(channel, 0, 1) * 255);
        }
        // Hue is wrapped into 0–360 first, negatives included, then split into six 60° sectors.
        // For example -30 becomes 330, which is sector 5.5.
        double h = (hue % 360 + 360) % 360 / 60;
        double s = Math.Clamp(saturation, 0, 1);
        double v = Math.Clamp(value, 0, 1);
        double c = v * s;
        double x = c * (1 - Math.Abs(h % 2 - 1));
        (double R, double G, double B) = (int)h switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x)
        };
        double m = v - c;
        return string.Create(CultureInfo.InvariantCulture,
            $"#{Byte(R + m):x2}{Byte(G + m):x2}{Byte(B + m):x2}");
    }

    /// <summary>The hue (degrees), saturation and value (0–1) of a <c>#rgb</c> or <c>#rrggbb</c> colour.</summary>
    public static (double Hue, double Saturation, double Value)? ToHsv(string? value)
    {
        string? hex = ToHex(value);
        if (hex is null)
        {
            return null;
        }
        double r = int.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
        double g = int.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
        double b = int.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double d = max - min;
        double hue = 0;
        if (d > 0)
        {
            // With red the largest, % 6 can come out negative. #ff0080 gives about -30.1, wrapped
            // to 329.9 below.
            hue = max == r ? 60 * (((g - b) / d) % 6)
                : max == g ? 60 * ((b - r) / d + 2)
                : 60 * ((r - g) / d + 4);
        }
        // Black gets saturation 0. Any grey gets hue 0, since d is 0.
        return ((hue + 360) % 360, max == 0 ? 0 : d / max, max);
    }
}
