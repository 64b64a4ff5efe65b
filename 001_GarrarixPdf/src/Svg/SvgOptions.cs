/*
 * Holds the limits given to the SVG parser and renderer as init-only properties, so an instance
 * cannot change once built and the shared Default can be reused. Validate checks only that no
 * limit is negative, so zero passes. SvgException derives from FormatException, so handlers for
 * FormatException also catch it.
 */
namespace Garrarix.Pdf.Svg;

// Bounds on work and memory while parsing SVG.
// Every limit is a count or an area, never a duration.
public sealed class SvgOptions
{
    /// <summary>
    /// Built with every property at its initializer value.
    /// </summary>
    public static SvgOptions Default { get; } = new();

    public long MaxCharacters { get; init; } = 16_000_000;

    public int MaxElements { get; init; } = 100_000;

    public int MaxPathSegments { get; init; } = 1_000_000;

    public long MaxTotalPathSegments { get; init; } = 2_000_000;

    public long MaxTotalPathCharacters { get; init; } = 16_000_000;

    public int MaxUseDepth { get; init; } = 16;

    public int MaxDepth { get; init; } = 256;

    public int MaxCssRules { get; init; } = 4096;

    public long MaxCssMatchSteps { get; init; } = 50_000_000;

    public long MaxRenderedPathSegments { get; init; } = 10_000_000;

    public long MaxImagePixels { get; init; } = 25_000_000;

    public long MaxTotalImagePixels { get; init; } = 50_000_000;

    /// <summary>
    /// Int limits widen to long when passed to NotNegative, so one check serves both types, and the
    /// first negative limit in this order throws.
    /// </summary>
    internal void Validate()
    {
        NotNegative(MaxCharacters, nameof(MaxCharacters));
        NotNegative(MaxElements, nameof(MaxElements));
        NotNegative(MaxPathSegments, nameof(MaxPathSegments));
        NotNegative(MaxTotalPathSegments, nameof(MaxTotalPathSegments));
        NotNegative(MaxTotalPathCharacters, nameof(MaxTotalPathCharacters));
        NotNegative(MaxUseDepth, nameof(MaxUseDepth));
        NotNegative(MaxDepth, nameof(MaxDepth));
        NotNegative(MaxCssRules, nameof(MaxCssRules));
        NotNegative(MaxCssMatchSteps, nameof(MaxCssMatchSteps));
        NotNegative(MaxRenderedPathSegments, nameof(MaxRenderedPathSegments));
        NotNegative(MaxImagePixels, nameof(MaxImagePixels));
        NotNegative(MaxTotalImagePixels, nameof(MaxTotalImagePixels));
    }

    private static void NotNegative(long value, string name)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(name, value, "An SvgOptions limit must not be negative.");
    }
}

public sealed class SvgException : FormatException
{
    public SvgException(string message) : base(message) { }

    public SvgException(string message, Exception inner) : base(message, inner) { }

    public SvgException() { }
}
