namespace Garrarix.Pdf.EInvoice;

/// <summary>The life cycle status of an invoice, as the status messages of the syntaxes report it.</summary>
public enum InvoiceStatus
{
    /// <summary>Deposited on the platform (France 200).</summary>
    Deposited,

    /// <summary>Issued by the platform (France 201).</summary>
    Issued,

    /// <summary>Received by the buyer's side (Peppol AB, France 202).</summary>
    Received,

    /// <summary>Made available to the buyer (France 203).</summary>
    MadeAvailable,

    /// <summary>Being processed (Peppol IP, France 204).</summary>
    InProcess,

    /// <summary>Accepted (Peppol AP, France 205).</summary>
    Accepted,

    /// <summary>Accepted in part or with conditions (Peppol CA, France 206).</summary>
    ConditionallyAccepted,

    /// <summary>Under query (Peppol UQ, France 207).</summary>
    UnderQuery,

    /// <summary>Suspended (France 208).</summary>
    Suspended,

    /// <summary>Completed after a suspension (France 209).</summary>
    Completed,

    /// <summary>Refused by the buyer (Peppol RE, France 210).</summary>
    Refused,

    /// <summary>Payment sent (Peppol PD, France 211).</summary>
    PaymentSent,

    /// <summary>Payment collected (France 212).</summary>
    Collected,

    /// <summary>Rejected by the platform (France 213).</summary>
    Rejected,

    /// <summary>Cancelled (France 220).</summary>
    Cancelled,

    /// <summary>The terms for an answer ran out (SDI DT).</summary>
    TermsExpired,

    /// <summary>Not paid by the due date.</summary>
    Unpaid,
}
