namespace Garrarix.Pdf.Layout;

/// <summary>Where a break continues the content.</summary>
public enum BreakTo
{
    /// <summary>None.</summary>
    None,
    /// <summary>Next.</summary>
    Next,
    /// <summary>Any.</summary>
    Any,
    /// <summary>Left.</summary>
    Left,
    /// <summary>Right.</summary>
    Right,
    /// <summary>Either.</summary>
    Either,
}
