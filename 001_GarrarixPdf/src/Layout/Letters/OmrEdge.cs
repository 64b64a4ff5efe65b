namespace Garrarix.Pdf.Layout.Letters;

/// <summary>The edge of a sheet the marks an inserting machine reads stand along.</summary>
public enum OmrEdge
{
    /// <summary>The left edge.</summary>
    Left,
    /// <summary>The edge the machine reads first: the left edge.</summary>
    Leading = Left,
    /// <summary>The right edge.</summary>
    Right,
}
