namespace Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Graphics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// A transform: the CSS <c>transform</c> declaration as one string, or rotations and a perspective
/// distance from which it is built. Immutable.
/// </summary>
internal sealed record TransformSpec(
    string Css, double RotateX, double RotateY, double Rotate, double Perspective, string Origin, bool BackfaceVisible)
{
    /// <summary>
    /// The matrix in CSS space, about the transform origin, for an element occupying
    /// <paramref name="box"/>.
    /// </summary>
    public PdfMatrix3D Matrix(Rect box)
    {
        // Both message parts are built before the try, so the wrap below and the range check after
        // it name the same transform and element.
        string Source = Css is null ? "The rotation" : $"The transform '{Css}'";
        // Invariant formatting keeps the decimal point fixed whatever the current culture is, so a
        // 612.5-wide box always reads "612.5 x ...".
        string Box = FormattableString.Invariant($"its element ({box.Width:0.##} x {box.Height:0.##} pt at {box.X:0.##}, {box.Y:0.##})");
        PdfMatrix3D Result;
        try
        {
            PdfMatrix3D M;
            if (Css is not null)
            {
                // Percentages and lengths in the declaration resolve against the real box here.
                // The same string was checked against a 100 x 100 box when the spec was created.
                M = PdfMatrix3D.ParseCss(Css, box.Width, box.Height);
            }
            else
            {
                // CSS multiplies vectors on the left, so a point in the element is
                // X-turned, then Y-turned, then Z-turned: the matrices go in that order.
                M = PdfMatrix3D.RotationX(RotateX) * PdfMatrix3D.RotationY(RotateY) * PdfMatrix3D.RotationZ(Rotate);

                // A declaration carries its own perspective in the string; the distance only
                // applies to the rotations.
                if (Perspective > 0)
                {
                    // Zero means no perspective, so the factor is skipped. Create never lets a
                    // negative distance through.
                    M *= PdfMatrix3D.PerspectiveFrom(Perspective);
                }
            }

            // The origin resolves against the element's box.
            (double originX, double originY) = TransformOrigin.Resolve(Origin, box);
            // The origin's Z is always 0 here. A third origin value is checked but never moves the
            // matrix.
            Result = M.WithOrigin(originX, originY, 0);
        }
        catch (FormatException Null)
        {
            // The parser's message names the error; this one names the element.
            throw new InvalidOperationException(
                FormattableString.Invariant($"{Source} does not fit {Box}: {Null.Message}"), Null);
        }

        // A matrix with entries out of range is rejected here, with a message that names the
        // transform and its element.
        if (!CssTransformParser.InRange(Result))
        {
            // This sits outside the try, so this message is not wrapped again as a format error.
            throw new InvalidOperationException(FormattableString.Invariant(
                $"{Source} is too large for {Box}: its matrix has entries beyond ±{1e12:0}, the range of numbers a page can hold. Use smaller lengths, scales or percentages."));
        }

        return Result;
    }

    public static TransformSpec Create(
        string? css, double rotateX, double rotateY, double rotate, double perspective, string? origin, bool backfaceVisible)
    {
        // Validated now, so a bad string is a parameter error with its own name. A percentage or
        // length in the expression is resolved against the element's box when the matrix is built.
        if (css is not null)
        {
            try
            {
                // The 100 x 100 box only lets percentages resolve so the syntax can be checked.
                // The matrix is discarded, and Matrix checks the range again against the real box.
                PdfMatrix3D.ParseCss(css, 100, 100);
            }
            catch (FormatException Null)
            {
                throw new ArgumentException(Null.Message, nameof(css), Null);
            }
        }

        // Rotations may be any finite angle. Infinity and NaN are rejected here with the
        // argument's name.
        ContentBuilder.Finite(rotateX, nameof(rotateX));
        ContentBuilder.Finite(rotateY, nameof(rotateY));
        ContentBuilder.Finite(rotate, nameof(rotate));
        // 0 (no perspective) is accepted: the matrix builder then omits the factor.
        Distance(perspective, nameof(perspective));
        // Validated here for the same reason: the message names the argument.
        TransformOrigin.Check(origin, nameof(origin));

        return new TransformSpec(css, rotateX, rotateY, rotate, perspective, origin, backfaceVisible);
    }

    /// <summary>
    /// A perspective distance, shared by both specs: non-negative and at most 1e12 points.
    /// </summary>
    internal static void Distance(double value, string name)
    {
        // The 1e12 cap matches the range limit that Matrix applies to the built matrix.
        ContentBuilder.NonNegative(value, name);
        if (value > 1e12)
        {
            throw new ArgumentOutOfRangeException(name, value, $"A perspective distance must be within {1e12:0} points.");
        }
    }
}

/// <summary>
/// The 3D scene an element sets up for its children: the perspective distance, the perspective
/// origin, and whether the children keep their 3D placement.
/// </summary>
internal sealed record SceneSpec(double Distance, string? Origin, bool Preserve3D)
{
    /// <summary>
    /// The perspective matrix in CSS space, about the perspective origin resolved against
    /// <paramref name="box"/>; identity when there is no perspective.
    /// </summary>
    public PdfMatrix3D Matrix(Rect box)
    {
        // Only zero reaches this through Create, but a record built directly may hold any value.
        // Every non-positive distance means no perspective.
        if (Distance <= 0)
        {
            return PdfMatrix3D.Identity;
        }

        (double originX, double originY) = TransformOrigin.Resolve(Origin, box);
        return PdfMatrix3D.PerspectiveFrom(Distance).WithOrigin(originX, originY, 0);
    }

    public static SceneSpec Create(double distance, string? origin, bool preserve3D)
    {
        TransformSpec.Distance(distance, nameof(distance));
        TransformOrigin.Check(origin, nameof(origin));
        return new SceneSpec(distance, origin, preserve3D);
    }
}

/// <summary>
/// The origin geometry shared by <see cref="TransformSpec"/> and <see cref="SceneSpec"/>:
/// keywords, percentages of the box and absolute CSS lengths.
/// </summary>
internal static class TransformOrigin
{
    /// <summary>
    /// Validates an <c>origin</c> spelling at construction, so a bad string is a parameter error
    /// with the parameter's name rather than an element error in the build.
    /// </summary>
    public static void Check(string? origin, string parameter)
    {
        // A null origin resolves to the box's centre, so there is nothing to check.
        if (origin is null)
        {
            return;
        }

        try
        {
            // The 100 x 100 box only exercises parsing. A percentage cannot go out of range on it,
            // but an absolute length beyond 1e12 points is still rejected.
            Resolve(origin, new Rect(0, 0, 100, 100));
        }
        catch (FormatException Null)
        {
            throw new ArgumentException(Null.Message, parameter, Null);
        }
    }

    /// <summary>
    /// The origin's (x, y) position, offset from the box's top left (y down, points). Spelled as
    /// one or two horizontal/vertical positions, where an unnamed position is horizontal unless a
    /// named one already claimed that axis: keywords (left, right, top, bottom, center) or lengths
    /// (%, pt, px, mm, cm, in, pc: CSS units at 96 px per inch). An omitted axis is centered. A
    /// third value, a Z offset, is checked but does not move the origin; more are rejected.
    /// </summary>
    public static (double X, double Y) Resolve(string? origin, Rect box)
    {
        // Whitespace alone counts as no origin, the same as null.
        if (origin is null || string.IsNullOrWhiteSpace(origin))
        {
            return (box.X + box.Width / 2, box.Y + box.Height / 2);
        }

        // Runs of whitespace count as one separator, so "left   top" has two words.
        string[] Words = origin.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (Words.Length > 3)
        {
            // An origin holds at most an X, a Y and a Z offset.
            throw new FormatException($"An origin has one to three values, not {Words.Length}: '{origin}'.");
        }

        // Named axes are resolved by keyword, so '50% top' and 'top 50%' read the same, and an
        // unnamed position is horizontal as long as the horizontal one is unclaimed.
        string? Horizontal = null;
        string? Vertical = null;
        var Unnamed = new List<string>();
        // Only the first two words are positions. A third is the Z offset.
        foreach (string Word in Words.Take(2))
        {
            // Keywords match without regard to case. "center" is treated as unnamed, so "top
            // center" puts center on the horizontal axis.
            switch (Word.ToLowerInvariant())
            {
                case "left" or "right":
                    if (Horizontal is not null)
                    {
                        throw new FormatException($"'{origin}' names two horizontal positions.");
                    }
                    Horizontal = Word;
                    break;
                case "top" or "bottom":
                    if (Vertical is not null)
                    {
                        throw new FormatException($"'{origin}' names two vertical positions.");
                    }
                    Vertical = Word;
                    break;
                default:
                    Unnamed.Add(Word);
                    break;
            }
        }

        // Unnamed positions go first then second, each into the axis named ones left unclaimed.
        foreach (string Word in Unnamed)
        {
            // Both words together never claim more than two axes, so an unnamed word is never
            // dropped. "10pt left" reads as "left 10pt", with 10pt vertical.
            if (Horizontal is null)
            {
                Horizontal = Word;
            }
            else if (Vertical is null)
            {
                Vertical = Word;
            }
        }

        // The optional Z offset does not move the origin in the plane, but it must be a valid
        // length.
        if (Words.Length == 3)
        {
            // Only CssLength is used for Z, so a percentage or keyword there is rejected. "50%"
            // fails because '%' is not taken as a unit.
            CssLength(Words[2], origin);
        }

        return (box.X + Axis(Horizontal, box.Width, "left", "right", origin),
                box.Y + Axis(Vertical, box.Height, "top", "bottom", origin));
    }

    private static double Axis(string? value, double size, string start, string end, string origin)
    {
        if (value is null)
        {
            return size / 2;
        }

        string Word = value.ToLowerInvariant();
        if (Word == start)
        {
            return 0;
        }

        if (Word == end)
        {
            return size;
        }

        // The original spelling is passed on; units are lowercased where they are read.
        return Word == "center" ? size / 2 : Length(value, size, origin);
    }

    /// <summary>
    /// A position on one axis: a percentage of <paramref name="reference"/>, or a CSS length.
    /// </summary>
    private static double Length(string value, double reference, string origin)
    {
        ReadOnlySpan<char> Value = value.AsSpan();
        // A percentage takes its share of the axis: "25%" on a 200-pt-wide box gives 50 pt.
        if (Value.EndsWith("%".AsSpan()))
        {
            if (!double.TryParse(
                    Value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out double Percent)
                || !double.IsFinite(Percent))
            {
                throw new FormatException($"'{value}' is not a percentage in the origin '{origin}'.");
            }

            // A large box times a large percentage can exceed the limit even when both are finite.
            return InRange(Percent / 100 * reference, value, origin);
        }

        return CssLength(value, origin);
    }

    /// <summary>
    /// A CSS length in points: pt (or no unit), px (0.75 pt), mm, cm, in or pc. Percentages are
    /// not accepted here.
    /// </summary>
    private static double CssLength(string value, string origin)
    {
        ReadOnlySpan<char> Value = value.AsSpan().Trim();
        int UnitStart = Value.Length;
        // The unit is the run of trailing ASCII letters. "1e3" has no unit and reads as 1000 pt,
        // while "12e" gets the unknown unit "e".
        while (UnitStart > 0 && char.IsAsciiLetter(Value[UnitStart - 1]))
        {
            UnitStart--;
        }

        // A number part like "1e400" parses to infinity, which the finiteness test rejects. A bare
        // "NaN" or "Infinity" is all letters, so its number part is empty and fails to parse.
        if (!double.TryParse(Value[..UnitStart], NumberStyles.Float, CultureInfo.InvariantCulture, out double Number)
            || !double.IsFinite(Number))
        {
            throw new FormatException($"'{value}' is not a position in the origin '{origin}'; use left, center, right, top, bottom, a length or a percentage.");
        }

        string Unit = Value[UnitStart..].ToString().ToLowerInvariant();
        // At 96 px and 72 pt per inch: "10px" is 7.5 pt and "10mm" is about 28.35 pt.
        double Points = Unit switch
        {
            "pt" or "" => Number,
            "px" => Number * 0.75,
            "mm" => Number * 72 / 25.4,
            "cm" => Number * 72 / 2.54,
            "in" => Number * 72,
            "pc" => Number * 12,
            _ => throw new FormatException($"Unknown length unit '{Unit}' in the origin '{origin}'.")
        };
        return InRange(Points, value, origin);
    }

    /// <summary>
    /// A resolved length within ±1e12 points; anything else is rejected.
    /// </summary>
    private static double InRange(double points, string value, string origin)
    {
        // The negated test also rejects NaN, which fails every comparison.
        if (!(Math.Abs(points) <= 1e12))
        {
            throw new FormatException($"'{value}' is out of range in the origin '{origin}': a length must be within ±{1e12:0} points.");
        }

        return points;
    }
}

/// <summary>
/// Converts a CSS-space matrix (y down) to PDF space (y up) for a page of the given height.
/// </summary>
/// <remarks>
/// The matrix is conjugated with the axis flip, which is its own inverse.
/// </remarks>
internal static class LayoutSpace
{
    public static PdfMatrix3D ToPdf(PdfMatrix3D layout, double pageHeight)
    {
        // Flip sends y to pageHeight - y: on an 842-pt page, layout y 100 becomes PDF y 742.
        // Applying it twice returns y, so one matrix serves on both sides.
        var Flip = PdfMatrix3D.Scaling(1, -1, 1) * PdfMatrix3D.Translation(0, pageHeight, 0);
        // The matrix carries a PDF point into layout space, applies the layout transform, and
        // flips the result back.
        return Flip * layout * Flip;
    }
}
