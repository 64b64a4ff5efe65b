using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The acknowledgment state of a sent invoice, as a CDAR message
/// presents it: the acknowledged document, the reception acknowledgment
/// that says whether it arrived, and the outcome that says whether what
/// arrived was accepted.
/// </summary>
internal sealed record CdarStatus
{
    /// <summary>
    /// Parameterless initializer kept explicit so the collections are never
    /// null and the presence flags start as present.
    /// </summary>
    public CdarStatus()
    {
        // These run after the property initializers and before any object initializer, so values a
        // caller sets with init replace them. A "with" copy uses the record's copy constructor and
        // keeps the source's values, not these. The constructor does not set the required members,
        // so callers must still supply BusinessProcess, AcknowledgementTypeCode and InvoiceNumber.
        Recipients = [];
        Details = [];
        // The flags start true, so a status built in code counts every section as present; a
        // section reads as absent when a caller sets its flag false.
        HasExchangedDocument = true;
        HasAcknowledgement = true;
        HasReference = true;
    }

    /// <summary>Gets the BusinessProcess property.</summary>
    public required string BusinessProcess { get; init; }
    /// <summary>Gets the GuidelineId property.</summary>
    public string? GuidelineId { get; init; }
    /// <summary>Gets the MessageId property.</summary>
    public string? MessageId { get; init; }
    /// <summary>Gets the Name property.</summary>
    public string? Name { get; init; }
    /// <summary>Gets the ExchangedDate property.</summary>
    public DateTimeOffset? ExchangedDate { get; init; }
    /// <summary>Gets the StatusDate property.</summary>
    public DateTimeOffset? StatusDate { get; init; }
    /// <summary>Gets the Sender property.</summary>
    public CdarParty? Sender { get; init; }
    /// <summary>Gets the Issuer property.</summary>
    public CdarParty? Issuer { get; init; }
    /// <summary>Gets the Recipients property.</summary>
    public IReadOnlyList<CdarParty> Recipients { get; init; } = [];
    /// <summary>Gets the AcknowledgementTypeCode property.</summary>
    public required string AcknowledgementTypeCode { get; init; }
    /// <summary>Gets the InvoiceNumber property.</summary>
    public required string InvoiceNumber { get; init; }
    /// <summary>Gets the DocumentStatus property.</summary>
    public string? DocumentStatus { get; init; }
    /// <summary>Gets the InvoiceTypeCode property.</summary>
    public string? InvoiceTypeCode { get; init; }
    /// <summary>Gets the InvoiceIssueDate property.</summary>
    public DateOnly? InvoiceIssueDate { get; init; }
    /// <summary>Gets the StatusCode property.</summary>
    public string? StatusCode { get; init; }
    /// <summary>Gets the InvoiceIssuer property.</summary>
    public CdarParty? InvoiceIssuer { get; init; }
    /// <summary>Gets the Details property.</summary>
    public IReadOnlyList<CdarDetail> Details { get; init; } = [];
    /// <summary>Gets the HasExchangedDocument property.</summary>
    public bool HasExchangedDocument { get; init; } = true;
    /// <summary>Gets the HasAcknowledgement property.</summary>
    public bool HasAcknowledgement { get; init; } = true;
    /// <summary>Gets the HasReference property.</summary>
    public bool HasReference { get; init; } = true;
}
