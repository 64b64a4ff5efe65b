namespace Garrarix.Pdf.Charts;

/// <summary>Where a chart's legend stands.</summary>
public enum LegendPosition
{
    /// <summary>No legend.</summary>
    None,
    /// <summary>Above the plot.</summary>
    Top,
    /// <summary>Right of the plot.</summary>
    Right,
    /// <summary>Below the plot.</summary>
    Bottom,
}
