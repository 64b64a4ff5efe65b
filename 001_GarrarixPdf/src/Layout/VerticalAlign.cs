namespace Garrarix.Pdf.Layout;

/// <summary>How content sits along the height of its box.</summary>
public enum VerticalAlign
{
    /// <summary>Top.</summary>
    Top,
    /// <summary>Middle.</summary>
    Middle,
    /// <summary>Bottom.</summary>
    Bottom,
}
