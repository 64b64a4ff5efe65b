namespace Garrarix.Pdf.Layout;

/// <summary>What is drawn behind text to keep it readable over a picture.</summary>
public enum TextBackdrop
{
    /// <summary>None.</summary>
    None,
    /// <summary>Auto.</summary>
    Auto,
    /// <summary>Box.</summary>
    Box,
    /// <summary>Outline.</summary>
    Outline,
    /// <summary>Shadow.</summary>
    Shadow,
}
