namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The kind of drawn content a bound measures.</summary>
public enum ContentKind
{
    /// <summary>Ink.</summary>
    Ink,
    /// <summary>Graphics.</summary>
    Graphics,
    /// <summary>Border.</summary>
    Border,
    /// <summary>Box inner.</summary>
    BoxInner,
}
