/*
 * Parses SVG paint and colour text into a record of a kind, RGB values in the unit interval, an
 * optional reference id and an alpha. Parse handles the keywords and url() references, then passes
 * anything else to TryParseColor. TryParseColor tries hex notation first, then functional
 * notation, then the named-colour table. Function components go through TryComponent, which clamps
 * them to 0..1, and hsl triples are converted by FromHsl. Shared static instances supply the fixed
 * paints for none, black, currentColor and the context paints.
 */
using System.Globalization;

namespace Garrarix.Pdf.Svg;

/// <summary>A resolved paint value: a colour, none, or a reference to a gradient.</summary>
internal readonly record struct SvgPaint(
    PaintKind Kind,
    double R, double G, double B,
    string? Reference = null, double Alpha = 1)
{
    /// <summary>
    /// Parses a presentation value: a named or hex colour (any alpha in any
    /// form), an <c>rgb()/rgba()/hsl()/hsla()</c> function with a percentage or
    /// number component, <c>currentColor</c>, or <c>url(#id)</c>. <c>inherit</c>
    /// and legacy system colours are not representable.
    /// </summary>
    public static SvgPaint? Parse(string value)
    {
        var text = value.Trim();
        // Blank or whitespace-only input yields null, which is distinct from the None paint.
        if (text.Length == 0)
        {
            return null;
        }

        // Both keywords map to the same None paint, which has zero RGB and Alpha 1.
        if (text.Equals("none", StringComparison.OrdinalIgnoreCase)
            || text.Equals("transparent", StringComparison.OrdinalIgnoreCase))
        {
            return None;
        }

        if (text.Equals("currentColor", StringComparison.OrdinalIgnoreCase))
        {
            return Current;
        }

        if (text.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
        {
            // The first ')' ends the reference and anything after it is read as a fallback, so
            // "url(#g) red" gives reference "g" with fallback red.
            var close = text.IndexOf(')', StringComparison.Ordinal);
            if (close < 0)
            {
                return null;
            }

            // Surrounding quotes and a leading '#' are stripped, so url('#grad') gives reference
            // "grad".
            var id = text[4..close].Trim().Trim('\'', '"');
            var fallback = text[(close + 1)..].Trim();
            // The fallback is parsed recursively and its RGB is copied onto the reference. A
            // fallback of none sets Alpha to 0, while any other fallback, or none at all, leaves
            // Alpha at 1.
            var paint = fallback.Length > 0 ? Parse(fallback) : null;
            return new SvgPaint(PaintKind.Reference,
                paint?.R ?? 0, paint?.G ?? 0, paint?.B ?? 0,
                id.StartsWith('#') ? id[1..] : id,
                paint is { Kind: PaintKind.None } ? 0 : 1);
        }

        // Anything left must be a plain colour, and if it is not, the result is null.
        return TryParseColor(text, out var r, out var g, out var b, out var alpha)
            ? new SvgPaint(PaintKind.Color, r, g, b, Alpha: alpha)
            : null;
    }

    /// <summary>
    /// Parses a colour value: a named or hex colour (any alpha in any form), or
    /// an <c>rgb()/rgba()/hsl()/hsla()</c> function with a percentage or number
    /// component. <c>currentColor</c> and URL references are not colours.
    /// </summary>
    public static bool TryParseColor(string text, out double r, out double g, out double b, out double alpha)
    {
        // The outputs start as opaque black before any parsing step runs.
        r = g = b = 0;
        alpha = 1;
        text = text.Trim();

        if (text.StartsWith('#'))
        {
            var hex = text.AsSpan(1);
            // Any non-hex character rejects the value before digits are parsed, so Nibble and Byte
            // only ever receive hex digits.
            if (!IsHex(hex))
            {
                return false;
            }

            switch (hex.Length)
            {
                case 3 or 4:
                    // Short forms repeat each digit, and multiplying by 17 does this: hex f (15)
                    // becomes 255. So #f80 gives r 1, g 136/255 and b 0.
                    r = Nibble(hex[0]) * 17 / 255.0;
                    g = Nibble(hex[1]) * 17 / 255.0;
                    b = Nibble(hex[2]) * 17 / 255.0;
                    alpha = hex.Length == 4 ? Nibble(hex[3]) * 17 / 255.0 : 1;
                    return true;
                case 6 or 8:
                    r = Byte(hex[..2]) / 255.0;
                    g = Byte(hex[2..4]) / 255.0;
                    b = Byte(hex[4..6]) / 255.0;
                    alpha = hex.Length == 8 ? Byte(hex[6..8]) / 255.0 : 1;
                    return true;
            }

            // Hex lengths other than 3, 4, 6 or 8, such as #12345, are rejected.
            return false;
        }

        // The check open > 0 requires a function name before the '('.
        var open = text.IndexOf('(', StringComparison.Ordinal);
        if (open > 0 && text.EndsWith(')'))
        {
            var name = text[..open].Trim().ToLowerInvariant();
            // Commas, spaces and slashes all act as separators, so "rgb(255 0 0 / 50%)" and
            // "rgba(255,0,0,0.5)" both split into four parts.
            var parts = text[(open + 1)..^1].Split(
                [',', ' ', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length is < 3 or > 4)
            {
                return false;
            }

            // The fourth part is alpha, read against a scale of 1, so 0.5 and 50% both give 0.5.
            if (parts.Length == 4 && !TryComponent(parts[3], 1, out alpha))
            {
                return false;
            }

            if (name is "rgb" or "rgba")
            {
                // rgb numbers are read against 255, so 128 gives about 0.502 and 50% gives 0.5.
                return TryComponent(parts[0], 255, out r)
                    && TryComponent(parts[1], 255, out g)
                    && TryComponent(parts[2], 255, out b);
            }

            if (name is "hsl" or "hsla")
            {
                // Trailing 'd', 'e' and 'g' characters are trimmed from the hue, and saturation
                // and lightness are read against 100. For hsl(120, 100%, 50%), hue becomes 1/3, q
                // is 1 and p is 0, which yields pure green.
                if (SvgLength.TryNumber(parts[0].TrimEnd("deg".ToCharArray()), out var hue)
                    && TryComponent(parts[1], 100, out var s)
                    && TryComponent(parts[2], 100, out var l))
                {
                    (r, g, b) = FromHsl(hue, s, l);
                    return true;
                }

                return false;
            }

            // Function names other than rgb, rgba, hsl and hsla fail.
            return false;
        }

        // The table returns a colour packed as 0xRRGGBB, and each byte is shifted out and divided
        // by 255.
        if (SvgNamedColors.TryGet(text, out var rgb))
        {
            r = ((rgb >> 16) & 0xFF) / 255.0;
            g = ((rgb >> 8) & 0xFF) / 255.0;
            b = (rgb & 0xFF) / 255.0;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A colour component: a percentage against 100% or a number against
    /// <paramref name="scale"/>, clamped to the unit interval.
    /// </summary>
    private static bool TryComponent(string text, double scale, out double value)
    {
        // A percentage ignores scale, so 50% is 0.5 whatever the channel.
        if (text.EndsWith('%'))
        {
            var ok = SvgLength.TryNumber(text[..^1], out var percent);
            value = Math.Clamp(percent / 100.0, 0, 1);
            return ok;
        }

        var numberOk = SvgLength.TryNumber(text, out var number);
        value = Math.Clamp(number / scale, 0, 1);
        return numberOk;
    }

    private static (double R, double G, double B) FromHsl(double hue, double s, double l)
    {
        static double Channel(double p, double q, double t)
        {
            // t is wrapped once into 0..1, then mapped piecewise: rising over the first sixth,
            // flat at q up to one half, falling until two thirds, and p after that.
            t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
            return t < 1.0 / 6 ? p + (q - p) * 6 * t
                : t < 1.0 / 2 ? q
                : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6
                : p;
        }

        // Hue is wrapped into 0..360 even when it is negative, then normalised, so -120 becomes
        // 240 and then 2/3.
        hue = ((hue % 360) + 360) % 360 / 360;
        // q is the upper bound of the channel range and p is its mirror around l; the three
        // channels sample hue offset by a third either way.
        var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        var p = 2 * l - q;
        return (Channel(p, q, hue + 1.0 / 3), Channel(p, q, hue), Channel(p, q, hue - 1.0 / 3));
    }

    private static bool IsHex(ReadOnlySpan<char> text)
    {
        foreach (var c in text)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The parse cannot throw here because IsHex has already accepted every digit.
    /// </summary>
    private static int Nibble(char c) => int.Parse($"{c}", NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    private static int Byte(ReadOnlySpan<char> c) => int.Parse(c, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only Black holds a real colour. The other paints carry zero RGB and Alpha 1 and are told
    /// apart by Kind alone.
    /// </summary>
    public static SvgPaint None { get; } = new(PaintKind.None, 0, 0, 0);
    public static SvgPaint Black { get; } = new(PaintKind.Color, 0, 0, 0);
    public static SvgPaint Current { get; } = new(PaintKind.CurrentColor, 0, 0, 0);
    public static SvgPaint ContextFill { get; } = new(PaintKind.ContextFill, 0, 0, 0);
    public static SvgPaint ContextStroke { get; } = new(PaintKind.ContextStroke, 0, 0, 0);
}
