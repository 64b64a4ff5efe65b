using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Decoding;

/// <summary>
/// The built-in /Crypt filter with no /Name or with /Name /Identity: the data is not
/// encrypted, so it passes through unchanged. Any other crypt filter name needs the
/// document's security handler.
/// </summary>
internal sealed class IdentityCryptFilter : IPdfStreamFilter {
    /// <summary>The shared instance.</summary>
    public static IdentityCryptFilter Instance { get; } = new();

    /// <inheritdoc />
    public IReadOnlyList<PdfName> Names { get; } = [PdfName.Crypt];

    /// <inheritdoc />
    public Stream Decode(Stream encoded, PdfDictionary decodeParameters) {
        ArgumentNullException.ThrowIfNull(encoded);
        // Without /Name, or with /Name /Identity, the data passes through. Any other name throws
        // NotSupportedException, which PdfStreamDecoder.Open turns into an UnsupportedFilter
        // error.
        PdfName name = decodeParameters?.GetName(PdfName.Of("Name"u8));
        if (name is not null && !name.Equals("Identity"u8)) {
            throw new NotSupportedException(
                $"The /{name} crypt filter needs the file's security handler: open the file with its password or certificate.");
        }
        // The same stream is returned unwrapped, so disposing the chain disposes it directly.
        return encoded;
    }
}
