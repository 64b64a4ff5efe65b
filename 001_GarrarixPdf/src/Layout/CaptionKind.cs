namespace Garrarix.Pdf.Layout;

/// <summary>The kind of a caption, each numbered by its own counter.</summary>
public enum CaptionKind
{
    /// <summary>Figure.</summary>
    Figure,
    /// <summary>Table.</summary>
    Table,
    /// <summary>Equation.</summary>
    Equation,
    /// <summary>Listing.</summary>
    Listing,
}
