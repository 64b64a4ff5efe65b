namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The payload of a <see cref="PeppolEnvelopedDocument"/>: the invoice
/// itself being wrapped. This is orthogonal to <see cref="PeppolEnvelope"/>,
/// which holds the routing/identification metadata.
/// </summary>
/// <param name="Data">Raw payload bytes.</param>
/// <param name="MimeType">For example <c>application/xml</c>,
/// <c>text/plain</c>, <c>application/pdf</c>.</param>
/// <param name="Kind">Whether <paramref name="Data"/> is natural-language text
/// vs opaque bytes.</param>
public sealed record PeppolEnvelopeContent(
    PeppolEnvelopeContentKind Kind,
    string MimeType,
    ReadOnlyMemory<byte> Data)
{
    /// <summary>
    /// The name of the text encoding of <see cref="Data"/>, for example
    /// <c>iso-8859-1</c>, when known.
    /// </summary>
    public string? Encoding { get; init; }

    /// <summary>
    /// The payload as text, decoded from <see cref="Data"/> as strict UTF-8:
    /// invalid byte sequences throw rather than substituting.
    /// </summary>
    /// <returns>The decoded text, or <see cref="string.Empty"/> when
    /// <see cref="Kind"/> is not <see cref="PeppolEnvelopeContentKind.Text"/>.</returns>
    public string Text =>
        Kind == PeppolEnvelopeContentKind.Text ? StrictUtf8.GetString(Data.Span) : string.Empty;

    /// <summary>
    /// Shared by FromText and Text so the bytes written and read use the same rules. Invalid input
    /// throws both ways: an unpaired surrogate in FromText, malformed bytes in Text. Its preamble
    /// is empty, so it never supplies a byte-order mark.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Builds binary content.</summary>
    public static PeppolEnvelopeContent FromBinary(ReadOnlyMemory<byte> data, string mimeType, string? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(mimeType);
        // Encoding is recorded but never used for decoding: Binary content always yields an empty
        // Text.
        return new PeppolEnvelopeContent(PeppolEnvelopeContentKind.Binary, mimeType, data) { Encoding = encoding };
    }

    /// <summary>Builds text content, encoding <paramref name="text"/>
    /// as UTF-8 up-front so <see cref="Text"/> is well-defined.</summary>
    public static PeppolEnvelopeContent FromText(string text, string mimeType)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(mimeType);
        // Encoding stays null here even though the bytes are UTF-8, so two contents with the same
        // text compare equal only if both leave Encoding unset.
        return new PeppolEnvelopeContent(PeppolEnvelopeContentKind.Text, mimeType, StrictUtf8.GetBytes(text));
    }

    /// <summary>Compares kind, MIME type, encoding and the payload bytes.</summary>
    public bool Equals(PeppolEnvelopeContent? other) =>
        other is not null
        && Kind == other.Kind
        && MimeType == other.MimeType
        && Encoding == other.Encoding
        && Data.Span.SequenceEqual(other.Data.Span);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(Kind, MimeType, Encoding, Data.Length);
}
