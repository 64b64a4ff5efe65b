using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>An element's size as declared by itself: what it wants when there is room for everything.</summary>
/// <param name="Width">The width the element wants, in points.</param>
/// <param name="Height">The height the element wants, in points.</param>
public readonly record struct Size(double Width, double Height);

/// <summary>How an element will fit in a given space: whether it fits, and what it will take if it does.</summary>
/// <remarks>See <see cref="Wrap"/>.</remarks>
public readonly record struct SpacePlan
{
    /// <summary>Whether the element fits in the space it was given.</summary>
    public bool Fits { get; }

    /// <summary>The width the element will take, in points. It is zero when it does not <see cref="Fits"/>, and
    /// never negative otherwise.</summary>
    public double Width { get; }

    /// <summary>The height the element will take, in points. It is zero when it does not <see cref="Fits"/>, and
    /// never negative otherwise.</summary>
    public double Height { get; }

    private SpacePlan(bool fits, double width, double height)
    {
        Fits = fits;
        Width = width;
        Height = height;
    }

    /// <summary>The space of an element that fits, and so will take <paramref name="width"/> by
    /// <paramref name="height"/>.</summary>
    public static SpacePlan Full(double width, double height)
    {
        // A size that is not a finite, non-negative number of points is rejected here.
        if (!double.IsFinite(width) || width < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width), width, "An element's width must be a finite number of points, zero or more.");
        }

        // IsFinite turns away NaN and both infinities, and the sign test then turns away
        // negatives. Zero passes, so an element may take no room and still fit.
        if (!double.IsFinite(height) || height < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(height), height, "An element's height must be a finite number of points, zero or more.");
        }

        // Only Full makes a plan that fits, so every fitting plan has passed both checks above.
        // Wrap is the only source of a plan that does not fit, and it is always zero by zero.
        return new SpacePlan(true, width, height);
    }

    /// <summary>The space of an element that does not fit.</summary>
    public static SpacePlan Wrap() => new(false, 0, 0);
}
