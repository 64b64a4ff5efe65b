namespace Garrarix.Pdf.Layout;

/// <summary>Whether placed content is drawn in front of or behind the flow.</summary>
public enum ZOrder
{
    /// <summary>In front.</summary>
    InFront,
    /// <summary>Behind.</summary>
    Behind,
}
