namespace Garrarix.Pdf.Layout.Letters;

/// <summary>A part of an address block.</summary>
public enum AddressPart
{
    /// <summary>Recipient.</summary>
    Recipient,
    /// <summary>Return address.</summary>
    ReturnAddress,
    /// <summary>Remarks.</summary>
    Remarks,
}
