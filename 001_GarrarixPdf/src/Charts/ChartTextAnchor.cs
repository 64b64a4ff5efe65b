namespace Garrarix.Pdf.Charts;

/// <summary>Which point of a chart text stands at the position it is drawn at.</summary>
public enum ChartTextAnchor
{
    /// <summary>The start of the text.</summary>
    Start,
    /// <summary>The same as <see cref="Start"/>: the text runs right from the position.</summary>
    Left = Start,
    /// <summary>The middle of the text.</summary>
    Middle,
    /// <summary>The end of the text.</summary>
    End,
    /// <summary>The same as <see cref="End"/>: the text ends at the position.</summary>
    Right = End,
}
