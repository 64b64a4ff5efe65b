namespace Garrarix.Pdf.Charts;

/// <summary>
/// The categories of a chart spread over equal bands between two positions. The bands run from <see cref="Start"/>
/// towards the end, so a scale given from top to bottom has a negative <see cref="BandWidth"/>.
/// </summary>
public sealed class BandScale
{
    /// <summary>Spreads <paramref name="count"/> bands from <paramref name="start"/> to <paramref name="end"/>.</summary>
    public BandScale(int count, double start, double end)
    {
        Count = Math.Max(0, count);
        Start = start;
        End = end;
        BandWidth = Count == 0 ? end - start : (end - start) / Count;
    }

    /// <summary>The number of bands.</summary>
    public int Count { get; }

    /// <summary>Where the first band starts.</summary>
    public double Start { get; }

    /// <summary>Where the last band ends.</summary>
    public double End { get; }

    /// <summary>The width of one band, negative when the bands run downwards or leftwards.</summary>
    public double BandWidth { get; }

    /// <summary>Where band <paramref name="index"/> starts.</summary>
    public double BandStart(int index) => Start + index * BandWidth;

    /// <summary>The middle of band <paramref name="index"/>.</summary>
    public double Center(int index) => Start + (index + 0.5) * BandWidth;
}
