using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Turns the bytes of a licence file into the DER certificates it holds.
/// </summary>
/// <remarks>
/// A file may be DER, PEM text, or the base64 body of PEM without its BEGIN line, and all three come out
/// of here the same way.
/// </remarks>
internal static class LicenseInput
{
    /// <summary>A licence file holds two certificates; reading stops at a third, which is enough to tell it apart.</summary>
    private const int MaxCertificates = 3;

    /// <summary>The certificates a file holds, in the order they are written: the licence, then the issuing one.</summary>
    public static List<ReadOnlyMemory<byte>> ReadCertificates(ReadOnlySpan<byte> input) => Read(input, allowBase64: true);

    /// <summary>
    /// allowBase64 is true only on the first pass. Decoded base64 is therefore read once more at
    /// most, which bounds the recursion.
    /// </summary>
    private static List<ReadOnlyMemory<byte>> Read(ReadOnlySpan<byte> input, bool allowBase64)
    {
        // A UTF-8 byte order mark is dropped before anything else.
        if (input.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) input = input[3..];

        // Only leading whitespace is dropped. What follows is left to each format.
        input = input.TrimStart(" \t\r\n"u8);
        if (input.IsEmpty) throw new FormatException("The licence is empty.");

        // 0x30 is the DER SEQUENCE tag that starts every certificate, so this first byte is what
        // tells DER from text.
        if (input[0] == 0x30)
        {
            // ToArray copies the input, so the returned memory does not refer to the caller's
            // span.
            var reader = new AsnReader(input.ToArray(), AsnEncodingRules.DER);
            var certificates = new List<ReadOnlyMemory<byte>>();
            // Values are taken whole, without checking that they are certificates. Anything after
            // the third is never read.
            while (reader.HasData && certificates.Count < MaxCertificates)
                certificates.Add(reader.ReadEncodedValue());

            return certificates;
        }

        /// Not DER, so it is either PEM text or the base64 body of it with the BEGIN line missing. Decode
        /// strictly, because a tampered PEM-looking file must be reported as damaged, not half-read.
        var text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(input);
        // Text holding a BEGIN marker is read only as PEM, never as a bare base64 body.
        if (text.Contains("-----BEGIN", StringComparison.Ordinal))
            return ReadPem(text);
        if (allowBase64)
            // The base64 body, with all whitespace taken out, is read once more as DER.
            return Read(Convert.FromBase64String(string.Concat(text.Where(static c => !char.IsWhiteSpace(c)))), allowBase64: false);

        // This is reached on the second pass, when the decoded base64 does not start as DER.
        throw new FormatException("The licence is neither PEM text nor DER certificates.");
    }

    private static List<ReadOnlyMemory<byte>> ReadPem(string text)
    {
        var certificates = new List<ReadOnlyMemory<byte>>();
        var remaining = text.AsMemory();
        // Blocks with other labels are skipped but still move the position on. Reading stops at
        // three certificates.
        while (certificates.Count < MaxCertificates && PemEncoding.TryFind(remaining.Span, out var pem))
        {
            var span = remaining.Span;
            if (span[pem.Label].SequenceEqual("CERTIFICATE"))
                certificates.Add(Convert.FromBase64String(new(span[pem.Base64Data])));

            // Each search starts after the whole previous block.
            remaining = remaining[pem.Location.End..];
        }

        // Text whose blocks hold no certificate is refused here rather than passed on as an empty
        // list.
        return certificates.Count is 0
            ? throw new FormatException("The licence text holds no certificate.")
            : certificates;
    }
}
