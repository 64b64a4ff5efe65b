namespace Garrarix.Pdf.Barcodes;

/// <summary>The two-dimensional component of a GS1 Composite symbol.</summary>
public enum Gs1CompositeComponent
{
    /// <summary>The smallest component that holds the data.</summary>
    Auto,

    /// <summary>CC-A, the smallest MicroPDF417-based component.</summary>
    CcA,

    /// <summary>CC-B, the larger MicroPDF417-based component.</summary>
    CcB,

    /// <summary>CC-C, the PDF417-based component, with GS1-128 only.</summary>
    CcC,
}
