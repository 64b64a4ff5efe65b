namespace Garrarix.Pdf.Barcodes;

/// <summary>The identifier scheme a digital product passport link follows.</summary>
public enum PassportIdentifierScheme
{
    /// <summary>A GS1 Digital Link web address.</summary>
    Gs1DigitalLink,

    /// <summary>An ISO/IEC 15459 unique identifier under a web domain.</summary>
    Iso15459,

    /// <summary>Any other absolute web address.</summary>
    IdentificationLink,
}
