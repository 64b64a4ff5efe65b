namespace Garrarix.Pdf.Charts;

/// <summary>How a sparkline draws its values.</summary>
public enum SparklineStyle
{
    /// <summary>A line through the values.</summary>
    Line,
    /// <summary>A line with the area under it filled.</summary>
    Area,
    /// <summary>A bar per value.</summary>
    Bar,
    /// <summary>A bar up for each positive value and down for each negative one, all of one height.</summary>
    WinLoss,
}
