namespace Garrarix.Pdf.Layout;

/// <summary>The outline text wraps around a float by.</summary>
public enum FloatShape
{
    /// <summary>Rectangle.</summary>
    Rectangle,
    /// <summary>Ellipse.</summary>
    Ellipse,
    /// <summary>Square.</summary>
    Square,
    /// <summary>Polygon.</summary>
    Polygon,
}
