namespace Garrarix.Pdf.Charts;

/// <summary>How the series of a bar, line or area chart are put together.</summary>
public enum StackMode
{
    /// <summary>Each series stands on its own.</summary>
    None,
    /// <summary>Each series stands on the ones before it.</summary>
    Stacked,
    /// <summary>Stacked, each category scaled to a hundred percent.</summary>
    Percent,
}
