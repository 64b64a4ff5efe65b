namespace Garrarix.Pdf.Charts;

/// <summary>What the values along a chart axis are.</summary>
public enum ChartAxisType
{
    /// <summary>Decided by the chart from its data.</summary>
    Auto,
    /// <summary>Numbers on a linear scale.</summary>
    Linear,
    /// <summary>Named categories, one band each.</summary>
    Category,
    /// <summary>Dates, held as whole days since the first day of year one.</summary>
    Date,
}
