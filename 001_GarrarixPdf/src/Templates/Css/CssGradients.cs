using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// Turns the six CSS gradient functions into the PDF shadings a background
/// paints with.
/// </summary>
internal static class CssGradients
{
    /// <summary>The start and end of an axis, in unit space, for a side given as
    /// -1, 1 or 0 (none).</summary>
    internal static (double Start, double End) AxisEnds(int direction) => direction switch
    {
        -1 => (1, 0),
        1 => (0, 1),
        _ => (0.5, 0.5),
    };
    /// <summary>True for the six gradient functions.</summary>
    public static bool IsGradient(CssComponent component) => component.FunctionName is "linear-gradient" or "repeating-linear-gradient"
        or "radial-gradient" or "repeating-radial-gradient" or "conic-gradient" or "repeating-conic-gradient";

    /// <summary>Builds the shading a gradient function paints with: a linear, radial
    /// or conic gradient with its shape and colour stops, positioned as the CSS
    /// directions and positions dictate, repeating where it says so.</summary>
    public static PdfBrush Brush(CssComponent gradient)
    {
        var name = gradient.FunctionName ?? throw new FormatException($"'{gradient}' is not a gradient.");
        // The repeating forms share their drawing with the plain forms and differ only by this
        // flag.
        var repeating = name.StartsWith("repeating-", StringComparison.Ordinal);
        var args = Arguments(gradient.Children);
        // The first argument is a head only when it does not read as a colour stop:
        // linear-gradient(red, blue) has none, linear-gradient(45deg, red, blue) has one.
        var head = IsStop(args[0]) ? null : args[0];
        // Only the conic forms accept angle stop positions.
        var stops = Stops(head == null ? args : args.Skip(1).ToList(), gradient, angles: name.EndsWith("conic-gradient", StringComparison.Ordinal));

        try
        {
            // The brush constructors signal bad input with ArgumentException; it is rewrapped so
            // callers handle one exception type for every gradient problem.
            return name switch
            {
                "linear-gradient" or "repeating-linear-gradient" => Linear(head, stops, repeating, gradient),
                "radial-gradient" or "repeating-radial-gradient" => Radial(head, stops, repeating, gradient),
                _ => Conic(head, stops, repeating, gradient),
            };
        }
        catch (ArgumentException ex)
        {
            throw new FormatException($"'{gradient}' cannot be drawn: {ex.Message}", ex);
        }
    }

    /// <summary>7.8.2: an axial gradient along an axis given by a direction, to
    /// keywords or an angle; repeating lifts the colours' period out until the
    /// two ends carry equal colours and paints with repeat spread.</summary>
    private static PdfLinearGradientBrush Linear(List<CssComponent>? head, List<PdfColorStop> stops, bool repeating, CssComponent whole)
    {
        // Unit space has y running upwards, so (0, 1) to (0, 0) runs top to bottom, the CSS
        // default.
        var axis = (X0: 0d, Y0: 1d, X1: 0d, Y1: 0d);
        if (head is { Count: > 0 })
        {
            if (head[0].IsIdent("to"))
            {
                axis = Direction(head.Skip(1).ToList(), whole);
            }
            else if (head.Count == 1)
            {
                // An angle follows CSS's clockwise-from-north convention: zero is
                // bottom to top (north), a quarter turn is left to right (east).
                var gradient = PdfLinearGradientBrush.AtAngle(90 - Angle(head[0], whole), stops.ToArray());
                // Only the axis is kept from this brush; the stops are applied below, after any
                // repeat.
                axis = (gradient.X0, gradient.Y0, gradient.X1, gradient.Y1);
            }
            else
            {
                throw new FormatException($"'{CssComponent.ToCss(head)}' in '{whole}' is not a direction; write an angle such as 45deg, or to right, to bottom left.");
            }
        }

        (List<PdfColorStop> Stops, double Offset, double Scale) repeat = repeating ? Repeat(stops) : (stops, 0, 1);
        // With stops from 0.2 to 0.5 the period is 0.3, so the axis starts 20% along and ends 50%
        // along the full one.
        var dx = axis.X1 - axis.X0;
        var dy = axis.Y1 - axis.Y0;
        var x = axis.X0 + (dx * repeat.Offset);
        var y = axis.Y0 + (dy * repeat.Offset);
        return new PdfLinearGradientBrush(x, y, x + (dx * repeat.Scale), y + (dy * repeat.Scale), repeat.Stops) { Units = PdfGradientUnits.BoundingBox, Spread = repeating ? PdfGradientSpread.Repeat : PdfGradientSpread.Pad };
    }

    /// <summary>7.8.3: a radial gradient whose shape keyword, <c>circle</c> or
    /// <c>ellipse</c>, is accepted, its centre given after a leading <c>at</c>,
    /// its extent named by a size keyword (farthest-corner when none is given);
    /// repeating places the period between a focus radius and an outer radius
    /// and spreads with repeat.</summary>
    private static PdfRadialGradientBrush Radial(List<CssComponent>? head, List<PdfColorStop> stops, bool repeating, CssComponent whole)
    {
        var (cx, cy) = (0.5, 0.5);
        var size = "farthest-corner";
        if (head != null)
        {
            var at = head.FindIndex(c => c.IsIdent("at"));
            // The shape and size words are those before at; everything after at is the centre.
            var shape = at < 0 ? head : head.Take(at).ToList();
            if (at >= 0)
            {
                (cx, cy) = Position(head.Skip(at + 1).ToList(), whole);
            }
            foreach (var c in shape)
            {
                if (c.IsIdent("circle") || c.IsIdent("ellipse")) continue;
                var keyword = c.Is(CssTokenKind.Ident) ? c.Token.Value.ToLowerInvariant() : null;
                // A later size keyword replaces an earlier one.
                if (keyword is "closest-side" or "farthest-side" or "closest-corner" or "farthest-corner") size = keyword;
                else throw new FormatException($"'{c}' in '{whole}' is not read; write the shape as circle or ellipse, a size keyword such as closest-side or farthest-corner, and the centre after at.");
            }
        }
        // Distances are in unit space: a centred gradient has farthest-corner √0.5 ≈ 0.707 and
        // closest-side 0.5.
        double Corner(double sx, double sy) => Math.Sqrt(((sx - cx) * (sx - cx)) + ((sy - cy) * (sy - cy)));
        var axes = new[] { cx, 1 - cx, cy, 1 - cy };
        var corners = new[] { Corner(0, 0), Corner(1, 0), Corner(0, 1), Corner(1, 1) };
        var radius = size switch
        {
            "closest-side" => axes.Min(),
            "farthest-side" => axes.Max(),
            "closest-corner" => corners.Min(),
            _ => corners.Max(),
        };
        // A centre on an edge gives closest-side 0, and one on a corner gives closest-corner 0;
        // percentages beyond the box can make a side distance negative, which this also refuses.
        if (radius <= 0) throw new FormatException($"The centre of '{whole}' lies on the edge, so the gradient has no size; move it inwards or use a farthest size.");

        (List<PdfColorStop> Stops, double Offset, double Scale) repeat = repeating ? Repeat(stops) : (stops, 0, 1);
        // Radius 0.5 with stops from 0.2 to 0.5 gives focus radius 0.1 and outer radius 0.35, so
        // the period fills the ring between them.
        return new PdfRadialGradientBrush(cx, cy, radius * (repeat.Offset + repeat.Scale), repeat.Stops) { Units = PdfGradientUnits.BoundingBox, FocusRadius = radius * repeat.Offset, Spread = repeating ? PdfGradientSpread.Repeat : PdfGradientSpread.Pad };
    }

    /// <summary>7.9.8: a wheel running clockwise from the north, turned by the
    /// from angle, centred after <c>at</c>; the stops are mirrored and reversed
    /// into the drawing order the shader wants.</summary>
    private static PdfConicGradientBrush Conic(List<CssComponent>? head, List<PdfColorStop> stops, bool repeating, CssComponent whole)
    {
        var (cx, cy) = (0.5, 0.5);
        var fromAngle = 0d;
        if (head != null)
        {
            var at = head.FindIndex(c => c.IsIdent("at"));
            var rest = at < 0 ? head : head.Take(at).ToList();
            if (at >= 0)
            {
                (cx, cy) = Position(head.Skip(at + 1).ToList(), whole);
            }
            // Only the exact pair from and an angle is read before at; anything else before at is
            // refused.
            if (rest.Count == 2 && rest[0].IsIdent("from"))
            {
                fromAngle = Angle(rest[1], whole);
            }
            else if (rest.Count > 0)
            {
                throw new FormatException($"'{CssComponent.ToCss(rest)}' in '{whole}' is not read; write from and an angle, such as from 90deg, and the centre after at.");
            }
        }
        // Red 0 and blue 0.25 become blue 0.75 and red 1, keeping the offsets ascending.
        var drawing = stops.Select(s => s with { Offset = 1 - s.Offset }).Reverse().ToList();
        // The same 90-minus conversion as a linear angle turns CSS's clockwise-from-north into the
        // brush's start angle.
        return new PdfConicGradientBrush(cx, cy, drawing) { Units = PdfGradientUnits.BoundingBox, StartAngle = 90 - fromAngle, Spread = repeating ? PdfGradientSpread.Repeat : PdfGradientSpread.Pad };
    }

    /// <summary>Lifts a repeating gradient's period out of its stops, so its first
    /// stop sits at 0 and its last at 1 of the returned list, with the shape's
    /// unit-space placement: the period's starting offset along the axis and the
    /// period's length. A period of no length is refused.</summary>
    private static (List<PdfColorStop> Stops, double Offset, double Scale) Repeat(List<PdfColorStop> stops)
    {
        var first = stops[0].Offset;
        var period = stops[stops.Count - 1].Offset - first;
        // Equal first and last offsets, such as red 10%, blue 10%, would divide by zero below.
        if (period <= 1e-9) throw new FormatException("A repeating gradient needs its last stop beyond its first, such as red 0%, blue 10%.");
        // Stops at 0.2, 0.35 and 0.5 become 0, 0.5 and 1, with offset 0.2 and scale 0.3.
        return (stops.Select(s => s with { Offset = (s.Offset - first) / period }).ToList(), first, period);
    }

    /// <summary>4.2's to keyword and side keywords: one to two sides; the axis
    /// runs to the side or to the corner at the compass, north being bottom to
    /// top.</summary>
    private static (double X0, double Y0, double X1, double Y1) Direction(List<CssComponent> parts, CssComponent whole)
    {
        // Each axis may be set once: a second side on the same axis fails its when guard and falls
        // to the error.
        int horizontal = 0, vertical = 0;
        foreach (var part in parts)
        {
            switch (part.Is(CssTokenKind.Ident) ? part.Token.Value.ToLowerInvariant() : null)
            {
                case "left" when horizontal == 0: horizontal = -1; break;
                case "right" when horizontal == 0: horizontal = 1; break;
                // Top is +1 because unit-space y grows upwards, so the axis ends at y = 1.
                case "top" when vertical == 0: vertical = 1; break;
                case "bottom" when vertical == 0: vertical = -1; break;
                default: throw new FormatException($"'{CssComponent.ToCss(parts)}' after to in '{whole}' is not a side or corner; write to right, to bottom or to top left.");
            }
        }
        if (horizontal == 0 && vertical == 0) throw new FormatException($"to in '{whole}' needs a side or corner, such as to right.");
        // to right gives x 0 to 1 and y 0.5 to 0.5; to top left gives x 1 to 0 and y 0 to 1.
        return (AxisEnds(horizontal).Start, AxisEnds(vertical).Start, AxisEnds(horizontal).End, AxisEnds(vertical).End);
    }

    /// <summary>
    /// 4.3's two-dimensional position, one or two keywords or percentages in
    /// either order; one value is read as its axis's position and the other axis
    /// centred. Returns the position as fractions of the box.
    /// </summary>
    private static (double X, double Y) Position(List<CssComponent> parts, CssComponent whole)
    {
        double? across = null, down = null;
        var values = new List<double>();
        foreach (var part in parts)
        {
            switch (part.Is(CssTokenKind.Ident) ? part.Token.Value.ToLowerInvariant() : null)
            {
                case "left": across = 0; break;
                case "right": across = 1; break;
                case "top": down = 0; break;
                case "bottom": down = 1; break;
                // center binds no axis of its own; it fills whichever axis is still unset, as a
                // percentage does.
                case "center": values.Add(0.5); break;
                default:
                    if (part.Is(CssTokenKind.Percentage) && double.IsFinite(part.Token.Number)) values.Add(part.Token.Number / 100);
                    else throw new FormatException($"'{part}' in the position of '{whole}' is not read; write keywords such as top left or percentages such as 30% 40%.");
                    break;
            }
        }
        // Keywords claim their axis first and the remaining values fill across then down: top 30%
        // gives across 0.3, down 0. A third value is refused.
        foreach (var value in values)
        {
            if (across == null) across = value;
            else if (down == null) down = value;
            else throw new FormatException($"The position of '{whole}' has too many values; write one or two.");
        }
        // CSS's y percentage runs from the top; the PDF's y from the bottom.
        return (across ?? 0.5, 1 - (down ?? 0.5));
    }

    /// <summary>Reads an angle component in degrees, clockwise from north.</summary>
    private static double Angle(CssComponent component, CssComponent whole)
    {
        // A unitless zero is the only number accepted as an angle.
        if (component.Is(CssTokenKind.Number) && component.Token.Number == 0) return 0;
        if (!component.Is(CssTokenKind.Dimension)) throw new FormatException($"'{component}' in '{whole}' is not an angle; write for example 45deg or 0.25turn.");
        var token = component.Token;
        var degrees = token.Unit.ToLowerInvariant() switch
        {
            "deg" => token.Number,
            "turn" => token.Number * 360,
            "rad" => token.Number * 180 / Math.PI,
            "grad" => token.Number * 360 / 400,
            _ => throw new FormatException($"'{component}' in '{whole}' is not an angle; write for example 45deg or 0.25turn."),
        };
        // A finite number can still overflow once scaled, as a huge turn count times 360 does.
        return double.IsFinite(degrees) ? degrees : throw new FormatException($"'{component}' in '{whole}' is too large for an angle.");
    }

    /// <summary>7.2: stops in order, none, one or two positions per colour; unset
    /// positions spread evenly between their set neighbours, ends defaulting to 0
    /// and 1, positions running backwards lifted to their predecessor.</summary>
    private static List<PdfColorStop> Stops(List<List<CssComponent>> groups, CssComponent whole, bool angles)
    {
        var colors = new List<PdfColor>();
        var positions = new List<double?>();
        foreach (var group in groups)
        {
            // A colour with two positions becomes two stops of that colour, drawing a solid band:
            // red 10% 20%.
            if (group.Count is < 1 or > 3) throw new FormatException($"'{CssComponent.ToCss(group)}' in '{whole}' is not a colour stop; write a colour and up to two percentages, such as #0a66a3 30%.");
            PdfColor color;
            try
            {
                color = CssValues.Color(group[0]);
            }
            catch (FormatException ex)
            {
                throw new FormatException($"'{group[0]}' in '{whole}' is not a colour: {ex.Message}", ex);
            }
            if (group.Count == 1)
            {
                colors.Add(color);
                positions.Add(null);
                continue;
            }
            foreach (var position in group.Skip(1))
            {
                if (position.Is(CssTokenKind.Percentage) && double.IsFinite(position.Token.Number))
                {
                    colors.Add(color);
                    positions.Add(position.Token.Number / 100);
                }
                else if (position.Is(CssTokenKind.Number) && position.Token.Number == 0)
                {
                    // A zero may stand bare as a length; any other measure of a
                    // colour stop position is a unit.
                    colors.Add(color);
                    positions.Add(0);
                }
                else if (angles && position.Is(CssTokenKind.Dimension))
                {
                    // The stops of conic-gradient read degrees, turns and the
                    // rest: the wheel's units, over a full turn.
                    colors.Add(color);
                    positions.Add(Angle(position, whole) / 360);
                }
                else
                {
                    throw new FormatException(angles ? $"'{position}' in '{whole}' is not read as a stop position; give a percentage or an angle, such as 40% or 90deg." : $"'{position}' in '{whole}' is not read as a stop position; give a percentage, such as 40%.");
                }
            }
        }
        if (colors.Count < 2) throw new FormatException($"'{whole}' needs at least two colours.");

        // Only unset ends take 0 and 1; a set first or last position stays as written.
        positions[0] ??= 0;
        var last = positions.Count - 1;
        positions[last] ??= 1;
        var ceiling = double.NegativeInfinity;
        // Positions are made non-decreasing: 0.5 then 0.3 becomes 0.5 then 0.5.
        for (var index = 0; index < positions.Count; index++)
        {
            if (positions[index] is { } position)
            {
                ceiling = Math.Max(ceiling, position);
                positions[index] = ceiling;
            }
        }
        // The last position is always set, so the search for the next set one stops. Unset runs
        // spread evenly: 0, unset, unset, 0.9 becomes 0, 0.3, 0.6, 0.9.
        for (var index = 1; index < positions.Count; index++)
        {
            if (positions[index] == null)
            {
                var next = index;
                while (positions[next] == null) next++;
                var low = positions[index - 1]!.Value;
                var high = positions[next]!.Value;
                for (var fill = index; fill < next; fill++) positions[fill] = low + ((high - low) * (fill - index + 1) / (next - index + 1));
            }
        }

        // Clamping comes after the spreading, so a stop at 150% pulls its unset neighbours'
        // spacing before it settles at 1.
        return colors.Select((c, i) => new PdfColorStop(Math.Clamp(positions[i]!.Value, 0, 1), c)).ToList();
    }

    /// <summary>True when an argument's components form a single colour, the mark
    /// that distinguishes the leading direction or shape from the first stop.</summary>
    private static bool IsStop(List<CssComponent> group)
    {
        // An angle or a direction or shape keyword marks a head without asking the colour reader.
        if (group.Count == 0 || group[0].Is(CssTokenKind.Dimension) || group[0].IsIdent("to") || group[0].IsIdent("from") || group[0].IsIdent("at")
            || group[0].IsIdent("circle") || group[0].IsIdent("ellipse") || group[0].IsIdent("closest-side") || group[0].IsIdent("farthest-side") || group[0].IsIdent("closest-corner") || group[0].IsIdent("farthest-corner")) return false;
        try
        {
            CssValues.Color(group[0]);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>A function's comma-separated arguments; an empty argument is a
    /// problem rather than a colour.</summary>
    private static List<List<CssComponent>> Arguments(IReadOnlyList<CssComponent> children)
    {
        // The list starts with one group, so even an empty function gives one argument, which the
        // check below then refuses. A trailing comma likewise leaves an empty last group.
        var groups = new List<List<CssComponent>> { new() };
        foreach (var component in children)
        {
            if (component.Is(CssTokenKind.Comma)) groups.Add(new List<CssComponent>());
            else if (!component.IsWhitespace) groups[^1].Add(component);
        }
        if (groups.Exists(g => g.Count == 0)) throw new FormatException("A gradient has an empty argument between two commas.");
        return groups;
    }
}
