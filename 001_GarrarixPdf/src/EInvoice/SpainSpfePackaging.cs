namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The SPFE message header: the message's own identity, who they are and what they want. It has no
/// signature element of its own: the WS-Security signature over its parts is the message's
/// integrity.
/// </summary>
/// <param name="Timestamp">When the message was composed, in UTC.</param>
/// <param name="MessageId">The message's UUID, which WS-Addressing references and correlation goes by.</param>
/// <param name="SenderNif">The NIF of whoever is sending: the certificate's name and the sender block's identifier, which must agree.</param>
/// <param name="Action">Deliver it, or consult it.</param>
/// <param name="ConversationId">The document's UUID: a consultation carries the conversation of the original delivery, which is how the SPFE finds it again.</param>
/// <param name="PayloadName">The fixed name of its single attachment (<see cref="SpainSpfe.PayloadName"/>, or <see cref="SpainSpfe.QueryPayloadName"/>), under which WS-Security signs it; the layout's <c>z1:Carga</c> attachment reference must carry this name too.</param>
public sealed record SpainSpfeHeader(
    DateTimeOffset Timestamp,
    string MessageId,
    string SenderNif,
    SpainSpfeAction Action,
    string ConversationId,
    string PayloadName);

/// <summary>One invoice's own entry in a document's submission status: <c>AltaFactura</c>.</summary>
public sealed record SpainDocumentStatusEntry(
    string? InvoiceNumber,
    DateOnly? IssueDate,
    string? IssuerNif,
    string? StatusCode,
    string? Description,
    string? UniqueId,
    string? Locator);

/// <summary>
/// What a consultation (<c>GetInvoice</c>) answered: the submission status of a document and of
/// each of its invoices. <see cref="Code"/> is the document's status code, in the AEAT's own
/// numbering.
/// </summary>
public sealed record SpainDocumentStatus(
    string Id,
    DateOnly? IssueDate,
    string? Code,
    string? Description,
    IReadOnlyList<SpainDocumentStatusEntry> Documents)
{
    /// <summary>Whether every one of the document's invoices is accepted.</summary>
    public bool AllAccepted => Code == "200";
}
