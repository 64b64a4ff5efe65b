namespace Garrarix.Pdf.Layout.Letters;

/// <summary>The parity mark of an OMR code.</summary>
public enum OmrParity
{
    /// <summary>None.</summary>
    None,
    /// <summary>Even.</summary>
    Even,
    /// <summary>Odd.</summary>
    Odd,
}
