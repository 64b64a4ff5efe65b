namespace Garrarix.Pdf.Layout;

/// <summary>The style a border line is drawn in.</summary>
public enum BorderStyle
{
    /// <summary>Solid.</summary>
    Solid,
    /// <summary>Dashed.</summary>
    Dashed,
    /// <summary>Dotted.</summary>
    Dotted,
    /// <summary>Double line.</summary>
    DoubleLine,
    /// <summary>Groove.</summary>
    Groove,
    /// <summary>Ridge.</summary>
    Ridge,
    /// <summary>Inset.</summary>
    Inset,
    /// <summary>Outset.</summary>
    Outset,
    /// <summary>Gradient.</summary>
    Gradient,
    /// <summary>Advanced.</summary>
    Advanced,
}
