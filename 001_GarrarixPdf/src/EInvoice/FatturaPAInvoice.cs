using System.Buffers;
using System.Buffers.Text;
using System.Formats.Asn1;
using System.Runtime.Versioning;
using System.Xml;
using System.Xml.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Signatures;

namespace Garrarix.Pdf.EInvoice;

/// <summary>The FatturaPA dialect: the XML invoice sent to the Italian Sistema di Interscambio (SDI).</summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class FatturaPAInvoice
{
    /// <summary>The XML namespace of FatturaPA invoices.</summary>
    public const string Namespace = "http://ivaservizi.agenziaentrate.gov.it/docs/xsd/fatture/v1.2";

    /// <summary>The format code of an invoice for private customers.</summary>
    public const string PrivateFormat = "FPR12";

    /// <summary>The format code of an invoice for a public administration.</summary>
    public const string PublicAdministrationFormat = "FPA12";

    /// <summary>A seller without a tax code.</summary>
    public const string SellerRule = "GARRARIX-FATTURAPA-SELLER";

    /// <summary>A buyer without a tax code.</summary>
    public const string BuyerRule = "GARRARIX-FATTURAPA-BUYER";

    /// <summary>A recipient without a tax code.</summary>
    public const string RecipientRule = "GARRARIX-FATTURAPA-RECIPIENT";

    /// <summary>A document rate without its tax nature.</summary>
    public const string VatRule = "GARRARIX-FATTURAPA-VAT";

    /// <summary>An invalid line text.</summary>
    public const string TextRule = "GARRARIX-FATTURAPA-TEXT";

    /// <summary>A pension fund without its rate or its tax.</summary>
    public const string PensionFundRule = "GARRARIX-FATTURAPA-CASSA";

    /// <summary>A withholding without its kind or its rate.</summary>
    public const string WithholdingRule = "GARRARIX-FATTURAPA-RITENUTA";

    /// <summary>A payment plan with more instalments than the slots of its method.</summary>
    public const string InstalmentRule = "GARRARIX-FATTURAPA-RATE";

    /// <summary>A carrier whose identifiers are missing or malformed, or incomplete details of carriage.</summary>
    public const string CarrierRule = "GARRARIX-FATTURAPA-CARRIER";

    /// <summary>A document type of credit or debit note whose correction is not declared.</summary>
    public const string TypeRule = "GARRARIX-FATTURAPA-TYPE";

    /// <summary>The bytes a signature may add to the invoice's XML beyond its character limit.</summary>
    private const int MaxSignatureOverhead = 4 * 1024 * 1024;

    /// <summary>
    /// Writes the invoice as the XML of a FatturaPA file, ready to be signed and sent to the SDI.
    /// </summary>
    /// <param name="invoice">
    /// The invoice; the recipient is given by <see cref="FatturaPAWriteOptions.RecipientCode"/> or by the
    /// buyer's <see cref="Party.Id"/>.
    /// </param>
    /// <param name="options">The options, or <c>null</c> for FatturaPA's own defaults.</param>
    public static FatturaPAWriteResult Write(Invoice invoice, FatturaPAWriteOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        options ??= FatturaPAWriteOptions.Default;
        var document = FatturaPAWriter.Write(invoice, options);
        var check = FatturaPARules.Check(invoice, options, document);
        if (options.Validate)
        {
            check.ThrowIfInvalid();
        }

        // The SDI checks run on the written tree whether or not Validate is set, so a result built
        // with Validate off still reports them.
        var sdiViolations = FatturaPASdiChecks.Check(document.Root!);
        // Both lists go into one exception, so a caller sees the model's violations and the SDI's
        // together.
        if (options.Validate && sdiViolations.Count > 0)
        {
            throw new EInvoiceValidationException(new EInvoiceValidationResult(
                EInvoiceProfile.EN16931, check.Violations.Concat(sdiViolations).ToArray()));
        }

        // Serialize before the loss check so that a FailOnLoss refusal costs no extra work beyond
        // what has already been built.
        var bytes = Serialize(document);
        // The tree just written carries no signature, hence false. The loss check compares the
        // caller's invoice with what reads back from this tree.
        var reread = FatturaPAReader.Read(document.Root!, false);
        var lossCheck = EInvoiceConversion.CompareWritten(invoice, reread.Invoice);
        if (options.FailOnLoss && lossCheck.Count > 0)
        {
            throw new EInvoiceDataLossException(lossCheck);
        }

        return new FatturaPAWriteResult(bytes, lossCheck, check, sdiViolations);
    }

    /// <summary>Checks an invoice against the FatturaPA rules without writing any XML.</summary>
    public static EInvoiceValidationResult Validate(Invoice invoice, FatturaPAWriteOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        return FatturaPARules.Check(invoice, options ?? FatturaPAWriteOptions.Default, document: null);
    }

    /// <summary>
    /// Reads a FatturaPA file: the plain XML, the XML with an enveloped signature, or a <c>.p7m</c> holding it,
    /// in DER or in base64. Whether the file is signed is reported by
    /// <see cref="FatturaPAInvoiceDocument.IsSigned"/>.
    /// </summary>
    public static FatturaPAInvoiceDocument Read(ReadOnlyMemory<byte> data, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        options ??= EInvoiceReadOptions.Default;
        // A .p7m must be opened before parsing; plain XML passes through untouched.
        var (xml, unwrapped) = Unwrap(data, options);
        using var stream = EInvoiceXmlReader.OpenRead(xml);
        var document = EInvoiceXmlReader.LoadDocument(stream, options);
        var root = document.Root;
        if (root is null || root.Name != FatturaPAWriter.Ns + "FatturaElettronica")
        {
            throw new EInvoiceFormatException(
                $"The XML is not a FatturaPA invoice: its root is {document.Root?.Name.ToString() ?? "missing"}, not {{{Namespace}}}FatturaElettronica.");
        }

        // Only a Signature element directly under the root counts as an enveloped signature.
        // Neither case verifies anything; VerifySignature does that.
        var signed = unwrapped || root.Element(XmlDsigNamespace + "Signature") is not null;
        return FatturaPAReader.Read(root, signed);
    }

    /// <summary>
    /// Signs a FatturaPA file with XAdES.
    /// </summary>
    /// <param name="xml">The file's XML.</param>
    /// <param name="request">
    /// The signature; its <see cref="XadesSignatureRequest.Profile"/> must be the default one or FatturaPa, and
    /// the file is signed with FatturaPa.
    /// </param>
    /// <param name="cancellationToken">Stops the call while a time-stamp is being obtained from its server.</param>
    [UnsupportedOSPlatform("browser")]
    public static Task<byte[]> SignAsync(
        ReadOnlyMemory<byte> xml, XadesSignatureRequest request, CancellationToken cancellationToken = default)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(request);
        // XadesBes is the request's default, so it is accepted and replaced by FatturaPa.
        if (request.Profile is not (XadesProfile.XadesBes or XadesProfile.FatturaPa))
        {
            throw new ArgumentException(
                $"A FatturaPA file is signed with the profile FatturaPa, not {request.Profile}.", nameof(request));
        }

        // The root is checked before any signing work or time-stamp request is made.
        RequireFatturaPAXml(xml);
        return XadesSigner.SignAsync(xml, request with { Profile = XadesProfile.FatturaPa }, cancellationToken);
    }

    /// <summary>
    /// Signs a FatturaPA file with CAdES: the file is enveloped, its bytes carried whole as the signature's
    /// content — the result is a <c>.p7m</c>.
    /// </summary>
    /// <param name="xml">The file's XML.</param>
    /// <param name="request">The signature, which must not be detached.</param>
    /// <param name="cancellationToken">Stops the call while a time-stamp is being obtained from its server.</param>
    [UnsupportedOSPlatform("browser")]
    public static Task<byte[]> SignAsync(
        ReadOnlyMemory<byte> xml, CadesSignatureRequest request, CancellationToken cancellationToken = default)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(request);
        if (request.Detached)
        {
            throw new ArgumentException(
                "The SDI accepts an enveloping CAdES signature (.p7m) only, not a detached one.", nameof(request));
        }

        RequireFatturaPAXml(xml);
        return CadesSigner.SignAsync(xml, request, cancellationToken);
    }

    /// <summary>
    /// Verifies the signature of a FatturaPA file: XAdES when the data is XML, CAdES otherwise.
    /// </summary>
    /// <param name="data">The signed XML or its <c>.p7m</c>.</param>
    /// <param name="options">The options, or <c>null</c> for the defaults.</param>
    [UnsupportedOSPlatform("browser")]
    public static AdesSignatureReport VerifySignature(ReadOnlyMemory<byte> data, AdesValidationOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        // Anything not starting with '<' after a BOM and whitespace goes to CAdES, including empty
        // data.
        if (!IsXml(data.Span))
        {
            return CadesValidator.Validate(data, null, options);
        }

        try
        {
            return XadesValidator.Validate(data, options);
        }
        catch (XmlException ex)
        {
            throw new EInvoiceFormatException("The FatturaPA XML is not well-formed: " + ex.Message);
        }
    }

    private static bool IsXml(ReadOnlySpan<byte> data)
    {
        // A UTF-8 byte order mark is skipped so a file saved with one is still seen as XML.
        if (data.StartsWith<byte>([0xEF, 0xBB, 0xBF]))
        {
            data = data[3..];
        }

        data = data.TrimStart(" \t\r\n"u8);
        return data.Length > 0 && data[0] == '<';
    }

    private static void RequireFatturaPAXml(ReadOnlyMemory<byte> xml)
    {
        if (!IsXml(xml.Span))
        {
            throw new EInvoiceFormatException(
                "Only FatturaPA XML is signed here; the data is not XML, such as a .p7m file.");
        }

        using var stream = EInvoiceXmlReader.OpenRead(xml);
        var document = EInvoiceXmlReader.LoadDocument(stream, EInvoiceReadOptions.Default);
        var root = document.Root;
        if (root is null || root.Name != FatturaPAWriter.Ns + "FatturaElettronica")
        {
            throw new EInvoiceFormatException(
                $"The XML is not a FatturaPA invoice: its root is {document.Root?.Name.ToString() ?? "missing"}, not" +
                $" {{{Namespace}}}FatturaElettronica.");
        }
    }

    /// <summary>
    /// The name of an SDI file: the country code, the code, and the file's progressive number. A CAdES file
    /// has <c>.p7m</c> appended.
    /// </summary>
    public static string FileName(string countryCode, string code, string progressive, bool cades = false)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentException.ThrowIfNullOrWhiteSpace(countryCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(progressive);
        // Whitespace-only input was already refused above. The progressive is neither trimmed nor
        // upper-cased, unlike the country code.
        if (progressive.Length > 5 || !progressive.All(char.IsAsciiLetterOrDigit))
        {
            throw new ArgumentException(
                "The progressive number of an SDI file name has one to five letters or digits.", nameof(progressive));
        }

        // FileName("it", " 01234567890 ", "00001", true) gives "IT01234567890_00001.xml.p7m"; the
        // code is trimmed but its case is kept.
        return $"{countryCode.Trim().ToUpperInvariant()}{code.Trim()}_{progressive}.xml" + (cades ? ".p7m" : string.Empty);
    }

    /// <summary>The namespace of XML security signatures.</summary>
    private static readonly XNamespace XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>
    /// Takes the XML out of a <c>.p7m</c> file, in DER or in base64; anything else passes through unchanged.
    /// </summary>
    private static (ReadOnlyMemory<byte> Xml, bool WasSigned) Unwrap(ReadOnlyMemory<byte> data, EInvoiceReadOptions options)
    {
        var span = data.Span;
        var start = 0;
        // Leading whitespace is skipped, so a DER or base64 body with blank lines before it is
        // still found.
        while (start < span.Length && span[start] is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ')
        {
            start++;
        }

        // DER is binary: a SignedData sequence begins with its tag 0x30.
        if (start < span.Length && span[start] == 0x30)
        {
            // The size is checked before any ASN.1 is read; it counts only the bytes from the
            // first non-blank byte.
            CheckSignatureSize("DER", span.Length - start, options.MaxCharacters);
            return (Signed(data[start..]), true);
        }

        // Base64 is text: the tag 0x30 encodes as a leading M.
        if (start < span.Length && span[start] == (byte)'M' &&
            TryBase64(span[start..], options.MaxCharacters, out var text) && text.Length > 0 && text.Span[0] == 0x30)
        {
            return (Signed(text), true);
        }

        return (data, false);
    }

    /// <summary>Takes the XML out of the CMS envelope of a <c>.p7m</c>.</summary>
    private static byte[] Signed(ReadOnlyMemory<byte> der)
    {
        try
        {
            // BER is a superset of DER, so both encodings are read. The OID is id-signedData.
            var content = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
            if (content.ReadObjectIdentifier() != "1.2.840.113549.1.7.2")
            {
                throw new EInvoiceFormatException("The data is not a CMS SignedData structure.");
            }

            // The SignedData follows inside the explicit [0] of the ContentInfo.
            var signedData = content.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
            // The version and the digest algorithms are read only to step past them.
            signedData.ReadInteger();
            signedData.ReadSetOf();
            var encapsulated = signedData.ReadSequence();
            encapsulated.ReadObjectIdentifier();
            // With no eContent, the invoice is not in the file, and there is nothing to read.
            if (!encapsulated.HasData)
            {
                throw new EInvoiceFormatException("The signature holds no FatturaPA invoice: its content is detached.");
            }

            // Only the content is taken; the certificates and signer infos after it are never read
            // here.
            return encapsulated.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadOctetString();
        }
        catch (AsnContentException ex)
        {
            throw new EInvoiceFormatException(
                "The data is neither XML nor a CAdES signature holding a FatturaPA invoice: " + ex.Message);
        }
    }

    /// <summary>
    /// Refuses a signature whose bytes could not lie within the invoice's character limit plus the signature of
    /// it, before a byte of it is decoded or read.
    /// </summary>
    private static void CheckSignatureSize(string encoding, long size, long maxCharacters)
    {
        // The limit allows four bytes per character plus 4 MiB. For example, 1,000,000 characters
        // gives 4,000,000 + 4,194,304 = 8,194,304 bytes. Where that sum would overflow a long, the
        // limit becomes long.MaxValue.
        var limit = maxCharacters > (long.MaxValue - MaxSignatureOverhead) / 4
            ? long.MaxValue
            : (maxCharacters * 4) + MaxSignatureOverhead;
        if (size > limit)
        {
            throw new EInvoiceFormatException(
                $"The {encoding} signature holds about {size} bytes, over the limit of {limit} bytes for an invoice" +
                $" of at most {maxCharacters} characters (EInvoiceReadOptions.MaxCharacters).");
        }
    }

    /// <summary>Decodes the base64 of a signature, or returns <c>false</c> when the text is not base64.</summary>
    private static bool TryBase64(ReadOnlySpan<byte> text, long maxCharacters, out ReadOnlyMemory<byte> bytes)
    {
        bytes = ReadOnlyMemory<byte>.Empty;
        var length = 0;
        // The first pass counts and vets characters without allocating, so oversized or non-base64
        // text costs no buffer.
        foreach (var value in text)
        {
            if (value is not ((byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' '))
            {
                if (!char.IsAsciiLetterOrDigit((char)value) && value is not ((byte)'+' or (byte)'/' or (byte)'='))
                {
                    return false;
                }

                length++;
            }
        }

        // The decoded size is estimated as three bytes per four characters: 1,000 characters gives
        // 750 bytes.
        CheckSignatureSize("Base64", length / 4L * 3, maxCharacters);

        var buffer = new byte[length];
        var i = 0;
        foreach (var value in text)
        {
            if (value is not ((byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' '))
            {
                // Whitespace is stripped so that line-wrapped base64 decodes as one run.
                buffer[i++] = value;
            }
        }

        // Bad padding or a length that is not a multiple of four is reported as not base64, so the
        // caller treats the data as XML.
        if (Base64.DecodeFromUtf8InPlace(buffer, out var decoded) != OperationStatus.Done)
        {
            return false;
        }

        bytes = buffer.AsMemory(0, decoded);
        return true;
    }

    private static byte[] Serialize(XDocument document)
    {
        using var stream = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            Encoding = new System.Text.UTF8Encoding(false),
            Indent = true,
            IndentChars = "  ",
            // Unix line separators, whatever the platform.
            NewLineChars = "\n"
        };
        // The writer is disposed before ToArray so its buffered output reaches the stream.
        using (var xml = XmlWriter.Create(stream, settings))
        {
            document.Save(xml);
        }

        return stream.ToArray();
    }
}
