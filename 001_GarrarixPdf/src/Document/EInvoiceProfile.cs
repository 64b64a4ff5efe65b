namespace Garrarix.Pdf.Document;

/// <summary>The e-invoice profiles a document can carry: the Factur-X/ZUGFeRD profiles, the German and Peppol CIUS and Order-X.</summary>
public enum EInvoiceProfile
{
    /// <summary>Factur-X MINIMUM: the header and totals only.</summary>
    Minimum,

    /// <summary>Factur-X BASIC WL: the header, parties and totals, without lines.</summary>
    BasicWL,

    /// <summary>Factur-X BASIC: with simple lines.</summary>
    Basic,

    /// <summary>Factur-X EN 16931 (COMFORT): the European core invoice.</summary>
    EN16931,

    /// <summary>Factur-X EXTENDED: beyond the core invoice.</summary>
    Extended,

    /// <summary>XRechnung, the German CIUS.</summary>
    XRechnung,

    /// <summary>Peppol BIS Billing 3.0.</summary>
    Peppol,

    /// <summary>The 2026 edition of the European core invoice.</summary>
    En16931_2026,

    /// <summary>XRechnung 3.0 on the 2026 edition of the core invoice.</summary>
    XRechnung3_0_2026,

    /// <summary>XRechnung with the Factur-X BASIC content.</summary>
    XRechnungBasic,

    /// <summary>Order-X, the order message of the Factur-X family.</summary>
    OrderX,
}
