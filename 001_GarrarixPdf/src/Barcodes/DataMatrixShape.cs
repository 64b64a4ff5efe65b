namespace Garrarix.Pdf.Barcodes;

/// <summary>The shapes a Data Matrix symbol may take.</summary>
public enum DataMatrixShape
{
    /// <summary>The smallest symbol, square or rectangular.</summary>
    Any,

    /// <summary>Square symbols only.</summary>
    Square,

    /// <summary>Rectangular symbols only.</summary>
    Rectangle,
}
