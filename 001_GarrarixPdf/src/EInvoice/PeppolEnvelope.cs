namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The Peppol Standard Business Document Header (SBDH) envelope: the
/// routing and identification metadata that accompanies an invoice on the
/// Peppol network. Pair a payload with one of these in a
/// <see cref="PeppolEnvelopedDocument"/>.
/// </summary>
public sealed record PeppolEnvelope
{
    /// <summary>
    /// SBDH header version. Defaults to <c>1.0</c>.
    /// </summary>
    public string HeaderVersion { get; init; } = "1.0";

    /// <summary>
    /// The sender's (supplier's) Peppol participant identifier.
    /// </summary>
    public required PeppolParticipantId Sender { get; init; }

    /// <summary>
    /// The receiver's Peppol participant identifier.
    /// </summary>
    public required PeppolParticipantId Receiver { get; init; }

    /// <summary>
    /// The document identification standard.
    /// </summary>
    public required string Standard { get; init; }

    /// <summary>
    /// The version of <see cref="Standard"/>.
    /// </summary>
    public required string TypeVersion { get; init; }

    /// <summary>
    /// The document type, for example <c>Invoice</c>.
    /// </summary>
    public required string Type { get; init; }

    /// <summary>Globally unique identification of a message instance.</summary>
    public required string InstanceId { get; init; }

    /// <summary>Timestamp of the instance document creation.</summary>
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>What document type (e.g.
    /// <c>urn:oasis:names:specification:ubl:schema:xsd:Invoice-2::Invoice</c>
    /// or
    /// <c>urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2::CreditNote</c>).</summary>
    public required string DocumentTypeId { get; init; }

    /// <summary>Defaults to <c>busdox-docid-qns</c>, Peppol's standard
    /// document-type identifier scheme.</summary>
    public string? DocumentTypeScheme { get; init; } = "busdox-docid-qns";

    /// <summary>For example <c>urn:fdc:peppol.eu:2017:poacc:billing:01:1.0</c>.</summary>
    public required string ProcessId { get; init; }

    /// <summary>Defaults to <c>cenbii-procid-ubl</c>.</summary>
    public string? ProcessScheme { get; init; } = "cenbii-procid-ubl";

    /// <summary>ISO country code of the receiver.</summary>
    public required string CountryC1 { get; init; }

    /// <summary>Optional recipient of message level status (MLS) responses.</summary>
    public PeppolParticipantId? MlsTo { get; init; }

    /// <summary>Optional message level status (MLS) type.</summary>
    public string? MlsType { get; init; }

    /// <summary>
    /// Additional optional <c>BusinessScope/Scope</c> entries.
    /// </summary>
    public IReadOnlyList<PeppolEnvelopeScope> Attributes { get; init; } = [];

    /// <summary>Compares all fields, including the offset of
    /// <see cref="CreatedAt"/> and the entries of <see cref="Attributes"/>.</summary>
    public bool Equals(PeppolEnvelope? other) =>
        other is not null
        && HeaderVersion == other.HeaderVersion
        && Sender == other.Sender
        && Receiver == other.Receiver
        && Standard == other.Standard
        && TypeVersion == other.TypeVersion
        && Type == other.Type
        && InstanceId == other.InstanceId
        && CreatedAt == other.CreatedAt
        && CreatedAt.Offset == other.CreatedAt.Offset
        && DocumentTypeId == other.DocumentTypeId
        && DocumentTypeScheme == other.DocumentTypeScheme
        && ProcessId == other.ProcessId
        && ProcessScheme == other.ProcessScheme
        && CountryC1 == other.CountryC1
        && MlsTo == other.MlsTo
        && MlsType == other.MlsType
        && Attributes.SequenceEqual(other.Attributes);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(Sender, Receiver, InstanceId, DocumentTypeId, ProcessId, CountryC1, Attributes.Count);
}

/// <summary>
/// A <c>Scope</c> element of the SBDH's <c>BusinessScope</c>: a free
/// key/value property, without needing a new bespoke field on the envelope
/// for every property.
/// </summary>
/// <param name="Key">The Scope <c>Type</c> attribute, for example
/// <c>DOCUMENTID</c>.</param>
/// <param name="Value">The element's text content.</param>
public sealed record PeppolEnvelopeScope(string Key, string? Value = null)
{
    /// <summary>The Scope <c>Instance</c> attribute; a stable,
    /// machine-readable classification of <see cref="Value"/>.</summary>
    public string? Scheme { get; init; }
}
