using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// Where a chart takes its height from. Fixed heights never grow, <c>Aspect</c> derives the height from the width the layout gives it,
/// and <c>Fill</c> stretches the chart to the height of the space it is given, never below its minimum height.
/// </summary>
public readonly record struct ChartSize
{
    /// <summary>
    /// Only the three factories call this, so a height and a ratio are never both set. The default
    /// value has neither and measures 0 high; ChartContent.Chart replaces it with an aspect of 1.6.
    /// </summary>
    private ChartSize(double height, double aspectRatio, bool fill)
    {
        Height = height;
        AspectRatio = aspectRatio;
        IsFill = fill;
    }

    /// <summary>The fixed height, or the least height of a <c>Fill</c> chart; <c>0</c> when the height follows the width.</summary>
    public double Height { get; }

    /// <summary>Width divided by height, when the height follows the width; <c>0</c> otherwise.</summary>
    public double AspectRatio { get; }

    /// <summary>Whether the chart takes the height its space offers, never less than <see cref="Height"/>.</summary>
    public bool IsFill { get; }

    /// <summary>The chart keeps the given height whatever the width.</summary>
    public static ChartSize Fixed(double height) => new(ChartText.Positive(height, nameof(height)), aspectRatio: 0d, fill: false);

    /// <summary>The height is width divided by <paramref name="ratio"/>, so the chart fills the width it is given.</summary>
    public static ChartSize Aspect(double ratio) => new(height: 0d, ChartText.Positive(ratio, nameof(ratio)), fill: false);

    /// <summary>
    /// The chart takes the height of the space it is given, and at least <paramref name="minHeight"/>; where that space has no finite
    /// height, the chart is <paramref name="minHeight"/> high.
    /// </summary>
    public static ChartSize Fill(double minHeight = 120d) => new(ChartText.Positive(minHeight, nameof(minHeight)), aspectRatio: 0d, fill: true);

    /// <summary>
    /// Fill takes the larger of the minimum and a finite space height, or the minimum alone when
    /// the height is unbounded. Aspect divides the width by the ratio, so 320 wide at 1.6 gives 200
    /// high. Fixed ignores the space.
    /// </summary>
    internal double HeightFor(Size available) => IsFill ?
        // Never shorter than the minimum.
        double.IsFinite(available.Height) ? Math.Max(Height, available.Height) : Height
        : AspectRatio > 0 ? available.Width / AspectRatio
        : Height;
}
