namespace Garrarix.Pdf.Layout;

/// <summary>The kind of a pattern fill.</summary>
public enum PatternKind
{
    /// <summary>Lines.</summary>
    Lines,
    /// <summary>Stripes.</summary>
    Stripes,
    /// <summary>Hatch.</summary>
    Hatch,
    /// <summary>Crosshatch.</summary>
    Crosshatch,
    /// <summary>Grid.</summary>
    Grid,
    /// <summary>Dots.</summary>
    Dots,
    /// <summary>Checker.</summary>
    Checker,
    /// <summary>Guilloche.</summary>
    Guilloche,
}
