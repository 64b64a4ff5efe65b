namespace Garrarix.Pdf.Layout;

/// <summary>The kind of a shape.</summary>
public enum ShapeKind
{
    /// <summary>Rectangle.</summary>
    Rectangle,
    /// <summary>Ellipse.</summary>
    Ellipse,
    /// <summary>Polygon.</summary>
    Polygon,
    /// <summary>Path.</summary>
    Path,
    /// <summary>Speech bubble.</summary>
    SpeechBubble,
}
