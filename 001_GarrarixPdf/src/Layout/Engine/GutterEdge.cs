namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The edge of a page the gutter is on.</summary>
public enum GutterEdge
{
    /// <summary>Left.</summary>
    Left,
    /// <summary>Right.</summary>
    Right,
}
