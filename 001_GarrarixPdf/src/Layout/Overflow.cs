namespace Garrarix.Pdf.Layout;

/// <summary>What is done with content that does not fit its area.</summary>
public enum Overflow
{
    /// <summary>Fail.</summary>
    Fail,
    /// <summary>Clip.</summary>
    Clip,
    /// <summary>Shrink to fit.</summary>
    ShrinkToFit,
    /// <summary>Repeat.</summary>
    Repeat,
}
