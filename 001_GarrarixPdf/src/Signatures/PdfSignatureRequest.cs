using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The knobs for <see cref="PdfSigner.Sign(System.IO.Stream, System.IO.Stream, System.Security.Cryptography.X509Certificates.X509Certificate2, System.Collections.Generic.IReadOnlyList{System.Security.Cryptography.X509Certificates.X509Certificate2}?, PdfSignatureRequest)"/>.
/// <para>
/// For the common case — X.509 certificate plus an optional visible stamp — use that
/// overload directly. This record is the long tail: an external (HSM / smart-card)
/// signer, the collected signing time, a PAdES level.
/// </para>
/// </summary>
public sealed record PdfSignatureRequest
{
    /// <summary>The private-key provider. For an X.509 certificate use its <c>.CreateSigner()</c> extension.</summary>
    public required ISigner Signer { get; init; }

    /// <summary>
    /// Name of the existing signature-dictionary field to fill, or to create if absent.
    /// Per ISO 32000-2 7.5.5 §"Signature interoperability" each signature on a document
    /// MUST occupy a distinct field; two signatures in the same field are not interoperable.
    /// Defaults to <c>"Signature1"</c>. For visible signatures, the existing field's widget
    /// annotation supplies the rectangle and appearance; set
    /// <see cref="Rectangle"/> when the widget must be repositioned.
    /// </summary>
    public string Field { get; init; } = "Signature1";

    /// <summary>
    /// Baseline PAdES profile (ISO/TS 32002). <see cref="PadesLevel.BB"/> is the
    /// default. Additional levels add long-term-validation material.
    /// <see cref="PadesLevel.BT"/> embeds an RFC3161
    /// token as an unsigned CMS attribute, <see cref="PadesLevel.BLT"/> embeds
    /// validation data in <c>/DSS</c>, <see cref="PadesLevel.BLTA"/> adds a
    /// document timestamp.
    /// </summary>
    public PadesLevel Level { get; init; }

    /// <summary>
    /// The time-stamp authority. <b>Required</b> at <see cref="PadesLevel.BT"/> or above
    /// (<see cref="ArgumentException"/> at <see cref="PdfSigner.Sign"/> when it is
    /// missing), an external source that timestamps the payload hash. Produce one with
    /// <see cref="RemoteTimestampClient"/>, which posts a genuine RFC 3161
    /// <c>TimeStampReq</c>.
    /// </summary>
    public ITimestampClient? Timestamp { get; init; }

    /// <summary>
    /// The revocation (LTV) source. <b>Required</b> at <see cref="PadesLevel.BLT"/> or
    /// above. Produce one with <see cref="RemoteRevocationSource"/>, which fetches a
    /// genuine RFC 6960 OCSP response and CRL.
    /// </summary>
    public IRevocationSource? Revocation { get; init; }

    /// <summary>
    /// ISO 32000-2 <c>/DocMDP</c> certification: a <b>certifying</b> signature. When set,
    /// this signature — once it covers the whole file — fixes the document's permitted
    /// changes (<see cref="DocMdp.NoChanges"/>, <see cref="DocMdp.FillAndSign"/>,
    /// <see cref="DocMdp.Annotate"/>) and adds a <c>/DocMDP</c> reference
    /// (Table 252). Leave it <see langword="null"/> for an ordinary approval signature.
    /// </summary>
    public DocMdp? Permissions { get; init; }

    /// <summary>Optional <c>/Reason</c> text.</summary>
    public string? Reason { get; init; }

    /// <summary>Optional <c>/Location</c> text.</summary>
    public string? Location { get; init; }

    /// <summary>Optional <c>/ContactInfo</c> text.</summary>
    public string? ContactInfo { get; init; }

    /// <summary>
    /// Optional <c>/Name</c>. Defaults to the signer's CommonName at
    /// <see cref="PdfSigner.Sign"/>; set this to override.
    /// </summary>
    public string? SignerName { get; init; }

    /// <summary>
    /// Optional signing time. This records the signer's claim, it is not a trusted
    /// timestamp; a trusted time is established separately by the timestamp a
    /// <see cref="PadesLevel.BT"/> or higher signature requires.
    /// </summary>
    public DateTimeOffset? SigningTime { get; init; }

    /// <summary>
    /// Zero-based page of the visible legacy signature widget. Must not be negative.
    /// </summary>
    public int PageIndex { get; init; }

    /// <summary>
    /// Normalized legacy signature widget rectangle. <see langword="null"/> leaves output unchanged.
    /// </summary>
    public PdfRectangle? Rectangle { get; init; }

    /// <summary>
    /// Compatibility visible-stamp text for legacy signature appearances. It supports the
    /// tokens <c>{SignerName}</c>, <c>{Date}</c>, <c>{Reason}</c>, and
    /// <c>{Location}</c>, and is unused when <see cref="Appearance"/> is set.
    /// </summary>
    public string? AppearanceText { get; init; } =
        "Digitally signed by {SignerName}\nDate: {Date}";

    /// <summary>
    /// Lays out the visible signature through the normal retained-graphics appearance
    /// builder. The builder supplies the Unicode font and has the rectangle for the
    /// selected page. Overrides <see cref="AppearanceText"/>.
    /// </summary>
    public Action<PdfSignatureAppearance>? Appearance { get; init; }

    /// <summary>
    /// Byte budget for the reserved <c>/Contents</c> hole. A larger value only costs file
    /// size because unused hole bytes are zero padding. Set it when the default
    /// turns out small, this happens once <see cref="PadesLevel.BLT"/> embeds sizeable
    /// OCSP responses and certificate chains. Must be at least 1024.
    /// </summary>
    public int? ReservedSize { get; init; }

    /// <summary>Load/save resource limits for compatibility edits.</summary>
    public PdfOpenOptions? OpenOptions { get; init; }

    /// <summary>Optional progress/failure sink for command-line and service callers.</summary>
    public Action<string>? OnDiagnostic { get; init; }

    /// <summary>
    /// Each rule throws on its own, so a request that breaks several rules reports only the
    /// earliest failing one below.
    /// </summary>
    internal void Validate()
    {
        // Signer is required, yet an object initializer can still set it to null, so this catches
        // that.
        System.ArgumentNullException.ThrowIfNull(Signer);
        // Null and empty names are rejected. A whitespace-only name passes this check.
        System.ArgumentException.ThrowIfNullOrEmpty(Field);
        // Zero is the first page. Only negatives are rejected here; this method does not check the
        // index against the page count.
        System.ArgumentOutOfRangeException.ThrowIfNegative(PageIndex);

        // The >= comparison treats the enum as ordered, so every level declared at or after BT
        // needs a timestamp. Reordering the PadesLevel members changes which levels require one.
        if (Level >= PadesLevel.BT && Timestamp is null)
            throw new ArgumentException(
                $"PAdES {Level} needs a time-stamping authority (Timestamp).", nameof(Timestamp));

        // Levels from BLT up must pass both rules: a timestamp from the check above and a
        // revocation source from this one.
        if (Level >= PadesLevel.BLT && Revocation is null)
            throw new ArgumentException(
                $"PAdES {Level} needs a revocation source (Revocation).", nameof(Revocation));

        // Null keeps the default hole size and skips the check. 1024 itself is accepted; 1023
        // throws ArgumentOutOfRangeException.
        if (ReservedSize is { } reserved)
            System.ArgumentOutOfRangeException.ThrowIfLessThan(reserved, 1024, nameof(ReservedSize));
    }
}
