namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A payload paired with Peppol SBDH envelope metadata.
/// </summary>
/// <param name="Envelope">The routing/identification metadata.</param>
/// <param name="Payload">The invoice/document itself.</param>
/// <param name="Violations">Rule violations found for this document.</param>
public sealed record PeppolEnvelopedDocument(
    PeppolEnvelope Envelope,
    ReadOnlyMemory<byte> Payload,
    IReadOnlyList<EInvoiceRuleViolation> Violations)
{
    /// <summary>
    /// The typed payload content, when available.
    /// </summary>
    public PeppolEnvelopeContent? Content { get; init; }

    /// <summary>Whether no <see cref="EInvoiceSeverity.Error"/>
    /// violations are present.</summary>
    public bool IsValid => Violations.All(v => v.Severity != EInvoiceSeverity.Error);

    /// <summary>Compares the envelope, the payload bytes, the violations
    /// in order and the content.</summary>
    public bool Equals(PeppolEnvelopedDocument? other) =>
        other is not null
        && Envelope == other.Envelope
        && Payload.Span.SequenceEqual(other.Payload.Span)
        && Violations.SequenceEqual(other.Violations)
        && Content == other.Content;

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(Envelope, Payload.Length, Violations.Count);
}
