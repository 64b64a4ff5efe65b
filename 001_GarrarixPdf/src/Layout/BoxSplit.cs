namespace Garrarix.Pdf.Layout;

/// <summary>How a boxed block is drawn where a page break splits it.</summary>
public enum BoxSplit
{
    /// <summary>None.</summary>
    None,
    /// <summary>Open.</summary>
    Open,
    /// <summary>Closed.</summary>
    Closed,
    /// <summary>Never.</summary>
    Never,
}
