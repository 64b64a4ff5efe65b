namespace Garrarix.Pdf.Barcodes;

/// <summary>The kind of payment reference a Swiss QR-bill carries.</summary>
public enum QrBillReferenceType
{
    /// <summary>No reference (NON).</summary>
    None,

    /// <summary>A 27-digit QR reference (QRR).</summary>
    QrReference,

    /// <summary>An ISO 11649 creditor reference (SCOR).</summary>
    CreditorReference,
}
