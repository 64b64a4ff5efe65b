namespace Garrarix.Pdf.Layout.Engine;

/// <summary>How an inline object is aligned in its line.</summary>
public enum InlineAlign
{
    /// <summary>Baseline.</summary>
    Baseline,
    /// <summary>Middle.</summary>
    Middle,
    /// <summary>Text top.</summary>
    TextTop,
    /// <summary>Text bottom.</summary>
    TextBottom,
}
