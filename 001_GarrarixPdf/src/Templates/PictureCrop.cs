using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// How much of a picture to cut off, measured from its own edges.
/// </summary>
/// <remarks>
/// A length counts in the picture's own points and a percentage is of the picture itself, not of the frame it is
/// fitted into. Cut the same amounts off a picture of a different size and you get a different part of it, never a
/// squashed one; to scale a whole picture, use <c>size</c> instead.
/// <para>
/// The sides are read in CSS's order, <c>top right bottom left</c>. One length cuts off all four sides, two is the
/// vertical then the horizontal, three is the top, then the right and left together, then the bottom.
/// </para>
/// </remarks>
internal readonly record struct PictureCrop(PictureCropSide Top, PictureCropSide Right, PictureCropSide Bottom, PictureCropSide Left)
{
    /// <summary>Reads <c>top right bottom left</c>, one to four of them, each a length or a percentage, for example <c>10% 0 5% 0</c>.</summary>
    public static PictureCrop Parse(string value)
    {
        // A blank value splits into no parts and is refused.
        var parts = value.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is < 1 or > 4)
        {
            throw new FormatException(
                $"'{value}' is not a crop; give one to four lengths or percentages from the top, right, bottom and left " +
                "edges, such as '10% 0 5% 0'.");
        }

        // One to four values, as in CSS: '10% 5mm' cuts 10% off the top and bottom and 5mm off the
        // right and left.
        var sides = parts.Select(Side).ToArray();
        return sides.Length switch
        {
            1 => new(sides[0], sides[0], sides[0], sides[0]),
            2 => new(sides[0], sides[1], sides[0], sides[1]),
            3 => new(sides[0], sides[1], sides[2], sides[1]),
            _ => new(sides[0], sides[1], sides[2], sides[3]),
        };
    }

    private static PictureCropSide Side(string part)
    {
        // A percentage must be finite and at least 0 but below 100. Anything else, '150%'
        // included, is read as a length by AxtValues.Length instead.
        if (part.EndsWith('%')
            && double.TryParse(part[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent)
            && double.IsFinite(percent) && percent >= 0 && percent < 100)
        {
            // Stored as a fraction, so 10% becomes 0.1. Each side is checked alone, so 60% left
            // and 60% right both pass here, and FittedPicture then finds nothing left.
            return new(percent / 100, true);
        }

        var length = AxtValues.Length(part);
        if (!double.IsFinite(length) || length < 0)
        {
            throw new FormatException(
                $"'{part}' is not a crop length; use zero or more points, a length such as 5mm, or a percentage below 100%.");
        }

        return new(length, false);
    }
}

/// <summary>
/// One edge of a <see cref="PictureCrop"/>: a length in points or the same share of the picture's own length in that
/// direction.
/// </summary>
internal readonly record struct PictureCropSide(double Value, bool Fraction)
{
    /// <summary>The number of points it cuts off, given the picture is <paramref name="size"/> points long that way.</summary>
    public double Of(double size) => Fraction ? Value * size : Value;
}
