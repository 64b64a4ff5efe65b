using System.Text;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>Reads the structured invoice back out of a PDF – the receiving half of the pair
/// whose attachment half is <see cref="EInvoiceDocuments.AttachEInvoice(PdfDocument, EInvoiceXmlDocument)"/>.
/// Covers all three formats the library writes (Factur-X / ZUGFeRD, XRechnung, Peppol BIS 3.0).</summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class EInvoiceReader
{
    internal const string ViewingCopyWarning = "The file is a viewing copy, not a hybrid e-invoice: the invoice XML is attached with the relationship Source, and the file carries no Factur-X or ZUGFeRD metadata and no attachment with the relationship Alternative or Data.";

    /// <summary>The file names an invoice is conventionally attached under.</summary>
    internal static readonly string[] KnownNames =
    [
        "factur-x.xml", "xrechnung.xml", "zugferd-invoice.xml", "ZUGFeRD-invoice.xml",
    ];

    /// <summary>The XMP namespaces of the Factur-X and ZUGFeRD metadata.</summary>
    internal static readonly string[] HybridXmpNamespaces =
    [
        "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#",
        "urn:zugferd:pdfa:CrossIndustryDocument:invoice:2p0#",
        "urn:ferd:pdfa:CrossIndustryDocument:invoice:1p0#",
    ];

    /// <summary>The characters used in an amount: the grouping and the decimal, in every
    /// seen combination.</summary>
    internal static readonly (string Group, string Decimal)[] Separators =
    [
        (".", ","), (",", "."), (" ", ","), ("'", "."), ("’", "."),
    ];

    /// <summary>Reads the structured invoice attached to a document.</summary>
    /// <param name="document">The document.</param>
    /// <returns>The invoice, or <see langword="null"/> when the document carries none.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is <see langword="null"/>.</exception>
    public static EmbeddedEInvoice? ReadEInvoice(this PdfDocument document) =>
        ReadEInvoice(document, null);

    /// <summary>Reads the structured invoice attached to a document.</summary>
    /// <param name="document">The document.</param>
    /// <param name="options">The read options.</param>
    /// <returns>The invoice, or <see langword="null"/> when the document carries none.</returns>
    public static EmbeddedEInvoice? ReadEInvoice(this PdfDocument document, EInvoiceReadOptions? options)
    {
        // The license is checked before the null check, so an unlicensed call fails on the license
        // even when the document is null.
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(document);

        // Read once and reused by both passes and by the viewing-copy check.
        IReadOnlyList<PdfAttachment> all = document.Attachments.All();

        // The conventional names are tried in order; the first one present as an embedded
        // file is read.
        foreach (var name in KnownNames)
        {
            // The comparison ignores case, so the two ZUGFeRD spellings match the same
            // attachments. In this pass, read and parse errors propagate instead of falling
            // through, and the result is never flagged as a viewing copy.
            var attachment = all.FirstOrDefault(a =>
                string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase) && a.IsEmbedded);
            if (attachment is not null)
            {
                var attachmentBytes = attachment.ReadAllBytes();
                return Create(
                    document,
                    attachment,
                    attachmentBytes,
                    EInvoiceXml.Read(attachmentBytes, options));
            }
        }

        // Any other embedded XML. Attachments other than supplements are tried first, and an
        // unreadable candidate is skipped.
        var candidates = all
            .Where(a => a.IsEmbedded && a.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Relationship == AFRelationship.Supplement);
        foreach (var attachment in candidates)
        {
            byte[] xml;
            try
            {
                xml = attachment.ReadAllBytes();
            }
            catch (PdfParseException)
            {
                // Only PdfParseException is skipped. Any other failure propagates.
                continue;
            }

            EInvoiceXmlDocument parsed;
            try
            {
                parsed = EInvoiceXml.Read(xml, options);
            }
            catch (EInvoiceFormatException)
            {
                continue;
            }

            // The viewing-copy check runs only for attachments found by this fallback pass.
            return Create(document, attachment, xml, parsed, isViewingCopy: IsViewingCopy(document, attachment, all));
        }

        return null;
    }

    /// <summary>Reads the structured invoice attached to an in-memory PDF.</summary>
    /// <param name="pdf">The PDF.</param>
    /// <returns>The invoice, or <see langword="null"/> when the document carries none.</returns>
    public static EmbeddedEInvoice? Read(ReadOnlyMemory<byte> pdf) => Read(pdf, null);

    /// <summary>Reads the structured invoice attached to an in-memory PDF.</summary>
    /// <param name="pdf">The PDF.</param>
    /// <param name="options">The read options.</param>
    /// <returns>The invoice, or <see langword="null"/> when the document carries none.</returns>
    public static EmbeddedEInvoice? Read(ReadOnlyMemory<byte> pdf, EInvoiceReadOptions? options)
    {
        License.Require(LicensedFeature.EInvoicing);
        // The document is disposed on return. This is fine because Create has already extracted
        // the text and computed the totals match.
        using var document = PdfDocument.Open(pdf, null);
        return ReadEInvoice(document, options);
    }

    /// <param name="pdf">The PDF.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    /// <returns>The invoice, or <see langword="null"/> when the document carries none.</returns>
    public static Task<EmbeddedEInvoice?> ReadAsync(Stream pdf, CancellationToken cancellationToken = default) =>
        ReadAsync(pdf, null, cancellationToken);

    /// <param name="pdf">The PDF.</param>
    /// <param name="options">The read options.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    /// <returns>The invoice, or <see langword="null"/> when the document carries none.</returns>
    public static async Task<EmbeddedEInvoice?> ReadAsync(
        Stream pdf,
        EInvoiceReadOptions? options,
        CancellationToken cancellationToken = default)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(pdf);
        await using var document = await PdfDocument.OpenAsync(pdf, null, cancellationToken)
            .ConfigureAwait(false);
        return ReadEInvoice(document, options);
    }

    /// <summary>
    /// The full page text is extracted on every successful read to compute VisualTotalsMatch.
    /// </summary>
    private static EmbeddedEInvoice Create(
        PdfDocument document,
        PdfAttachment attachment,
        byte[] xml,
        EInvoiceXmlDocument parsed,
        bool isViewingCopy = false) =>
        new(attachment.Name, attachment.Relationship, xml, parsed, ShowsAmount(document, parsed.Invoice.Totals.Payable), isViewingCopy);

    internal static bool IsViewingCopy(
        PdfDocument document,
        PdfAttachment invoice,
        IReadOnlyList<PdfAttachment> attachments)
    {
        // Only an invoice attached as Source can be a viewing copy.
        if (invoice.Relationship is not AFRelationship.Source)
        {
            return false;
        }

        // Any Alternative or Data attachment counts, whatever its name or type.
        bool hasDerivedInvoice = attachments.Any(a => a.Relationship
            is AFRelationship.Alternative
            or AFRelationship.Data);
        return !hasDerivedInvoice && !HasHybridXmp(document);
    }

    internal static bool HasHybridXmp(PdfDocument document)
    {
        XmpEditor? xmp;
        try
        {
            // A missing Metadata entry, or one that is not a stream, gives null and so false.
            xmp = document.File.Catalog.Get(PdfName.Metadata)?.Resolve() is PdfStream metadata
                ? XmpEditor.TryParse(metadata.ReadDecoded())
                : null;
        }
        catch (Exception exc) when (exc is not OutOfMemoryException)
        {
            // Unreadable metadata counts as no hybrid metadata. For a Source attachment this leads
            // to the viewing-copy flag.
            return false;
        }

        // One of the three properties under any of the three namespaces is enough.
        return xmp is not null && HybridXmpNamespaces.Any(ns =>
            xmp.Has(ns, "DocumentFileName")
            || xmp.Has(ns, "DocumentType")
            || xmp.Has(ns, "ConformanceLevel"));
    }

    /// <summary>Whether the text of a document shows an amount, written with any of the known
    /// group and decimal separators, in grouped or plain form.</summary>
    /// <remarks>
    /// A match counts only where it is not part of a longer number.
    /// </remarks>
    internal static bool? ShowsAmount(PdfDocument document, decimal amount)
    {
        string text;
        try
        {
            text = PdfExtractor.ExtractText(document.File, TextMode.Positional, null);
        }
        catch (Exception exc) when (exc is not OutOfMemoryException)
        {
            return null;
        }

        // No extractable text is reported as null, the same as an extraction failure, not as a
        // mismatch.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // No-break and thin spaces are read as plain spaces.
        var normalized = NormalizeSpaces(text);

        // The minus sign stays "-" for every separator pair.
        var invariant = System.Globalization.NumberFormatInfo.InvariantInfo;
        foreach (var (group, decimalSeparator) in Separators)
        {
            var format = new System.Globalization.NumberFormatInfo
            {
                NumberGroupSeparator = group,
                NumberDecimalSeparator = decimalSeparator,
                NegativeSign = invariant.NegativeSign,
            };
            // For 1234.5 with (".", ","), N2 gives "1.234,50" and F2 gives "1234,50". With (" ",
            // ","), N2 gives "1 234,50".
            if (ContainsNumber(normalized, amount.ToString("N2", format), group, decimalSeparator)
                || ContainsNumber(normalized, amount.ToString("F2", format), group, decimalSeparator))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool ContainsNumber(string text, string number, string group, string decimalSeparator)
    {
        // ',' and '.' always count as separators, in addition to the pair's own characters. For
        // the space pair, a space between digits also continues a number.
        bool IsSeparator(char c) =>
            c is ',' or '.'
            || group.Contains(c, StringComparison.Ordinal)
            || decimalSeparator.Contains(c, StringComparison.Ordinal);

        // Advancing by one also finds overlapping occurrences.
        for (int i = text.IndexOf(number, StringComparison.Ordinal); i >= 0;
            i = text.IndexOf(number, i + 1, StringComparison.Ordinal))
        {
            int leftIndex = i - 1;
            int rightIndex = i + number.Length;
            // "234,50" inside "1.234,50" is rejected because '.' follows the digit '1'. "234,50."
            // at the end of a sentence is accepted because no digit follows the '.'.
            bool leftContinues = leftIndex >= 0
                && (char.IsAsciiDigit(text[leftIndex])
                    || IsSeparator(text[leftIndex]) && leftIndex >= 1 && char.IsAsciiDigit(text[leftIndex - 1]));
            bool rightContinues = rightIndex < text.Length
                && (char.IsAsciiDigit(text[rightIndex])
                    || IsSeparator(text[rightIndex]) && rightIndex + 1 < text.Length
                        && char.IsAsciiDigit(text[rightIndex + 1]));
            if (!leftContinues && !rightContinues)
            {
                return true;
            }
        }

        return false;
    }

    private static string NormalizeSpaces(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // U+00A0 (no-break space), U+2009 (thin space) and U+202F (narrow no-break space)
            // become ' ', so they match the (" ", ",") grouping.
            bool isSeparatingSpace = c is '\u00A0' or '\u2009' or '\u202F';
            builder.Append(isSeparatingSpace ? ' ' : c);
        }

        return builder.ToString();
    }
}
