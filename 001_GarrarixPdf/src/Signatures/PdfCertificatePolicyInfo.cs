using System.Formats.Asn1;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>The certificate-management view of a <see cref="PdfSignatureInfo"/>: whether the
/// signing certificate claims qualified status, and whether its <c>extKeyUsage</c> authorises
/// it to sign documents.
/// </summary>
/// <remarks>
/// ETSI EN 319 412-5 (RFC 3739) <c>QcStatements</c> and RFC 5280
/// <c>ExtKeyUsage</c> are read straight from the certificate, without a second
/// ASN.1 dependency - they are small, fixed structures.  The OIDs a signature
/// policy cares about are exposed by name rather than by repeatedly writing
/// the same few dotted strings.
/// </remarks>
public sealed record PdfCertificatePolicyInfo(
    IReadOnlyList<string> Policies,
    IReadOnlyList<string> ExtendedKeyUsages,
    IReadOnlyList<string> QcStatements)
{
    /// <summary>ETSI EN 319 412-5 <c>id-etsi-qcs-QcCompliance</c>: the certificate was issued
    /// as qualified under eIDAS.</summary>
    public const string QcCompliance = "0.4.0.1862.1.1";

    /// <summary><c>id-etsi-qcs-QcSSCD</c>: the private key sits on a qualified signature or seal
    /// creation device.</summary>
    public const string QcSscd = "0.4.0.1862.1.4";

    /// <summary>RFC 5280 <c>id-kp-documentSigning</c>.</summary>
    public const string DocumentSigning = "1.3.6.1.5.5.7.3.36";

    /// <summary>Common CA mistake: an email certificate is not a document-signing certificate.</summary>
    public const string EmailProtection = "1.3.6.1.5.5.7.3.4";

    /// <summary>Adobe Authentic Documents Trust EKU.</summary>
    public const string AdobeAuthenticDocuments = "1.2.840.113583.1.1.5";

    /// <summary>Microsoft document-signing EKU.</summary>
    public const string MicrosoftDocumentSigning = "1.3.6.1.4.1.311.10.3.12";

    /// <summary>RFC 5280 <c>anyExtendedKeyUsage</c>, which is broader than document signing.</summary>
    public const string AnyExtendedKeyUsage = "2.5.29.37.0";

    /// <summary>
    /// This caps the OIDs read from one extension. A list of 300 keeps the first 256 and drops the
    /// rest without error.
    /// </summary>
    private const int MaxOids = 256;

    private static readonly string[] SigningUsages =
    {
        DocumentSigning, EmailProtection, AdobeAuthenticDocuments, MicrosoftDocumentSigning, AnyExtendedKeyUsage,
    };

    /// <summary>RFC 5280 <c>id-kp-documentSigning</c>, or a Microsoft or Adobe document-signing
    /// key use. <c>anyExtendedKeyUsage</c> is visible to callers but does not count.</summary>
    public bool AllowsDocumentSigning
        => ExtendedKeyUsages.Contains(DocumentSigning)
           || ExtendedKeyUsages.Contains(AdobeAuthenticDocuments)
           || ExtendedKeyUsages.Contains(MicrosoftDocumentSigning);

    /// <summary>Whether the signing certificate self-declares a <c>QcCompliance</c> statement. The private key
    /// may nevertheless be stored outside the qualified device.</summary>
    public bool IsQualified => QcStatements.Contains(QcCompliance);

    /// <summary>Whether the declared <c>QcSSCD</c> assertion is present.</summary>
    public bool IsOnQualifiedDevice => QcStatements.Contains(QcSscd);

    /// <summary><c>certificatePolicies</c>, <c>extKeyUsage</c> and <c>qcStatements</c> decoded
    /// from raw extension bytes. Bytes after the first element are ignored, since the reader
    /// stops there rather than demanding the value be the whole buffer.</summary>
    [UnsupportedOSPlatform("browser")]
    internal static PdfCertificatePolicyInfo Read(X509Certificate2 certificate)
        => Read(certificate.Extensions.Select(
            extension => (extension.Oid?.Value ?? "", extension.RawData)));

    /// <summary>
    /// Only the three extensions below are decoded and all others are ignored. A repeated extension
    /// appends its values again, so the lists can hold duplicates.
    /// </summary>
    internal static PdfCertificatePolicyInfo Read(
        IEnumerable<(string Oid, byte[] Data)> extensions)
    {
        var policies = new List<string>();
        var keyUsages = new List<string>();
        var statements = new List<string>();

        foreach (var (oid, data) in extensions)
        {
            try
            {
                switch (oid)
                {
                    case "2.5.29.32":
                        // certificatePolicies is a SEQUENCE OF PolicyInformation. Only each
                        // policyIdentifier is kept, and qualifiers are not read.
                        ReadFirstOids(data, policies);
                        break;

                    case "2.5.29.37":
                        ReadOids(data, keyUsages);
                        break;

                    case "1.3.6.1.5.5.7.1.3":
                        // qcStatements holds QCStatement SEQUENCEs. Only each statementId is kept,
                        // and statementInfo is not read.
                        ReadFirstOids(data, statements);
                        break;
                }
            }
            catch (AsnContentException)
            {
                // One unreadable extension does not invalidate the others.
            }
        }

        // With none of the three extensions every list is empty, so IsQualified,
        // IsOnQualifiedDevice and AllowsDocumentSigning are all false.
        return new PdfCertificatePolicyInfo(policies, keyUsages, statements);
    }

    /// <summary>Plain SEQUENCE OF OID - <c>ExtKeyUsageSyntax</c> and its kin.</summary>
    internal static void ReadOids(byte[] data, List<string> target)
    {
        var reader = new AsnReader(data, AsnEncodingRules.BER)
            .ReadSequence();

        // OIDs are gathered locally first, so a malformed element midway throws before anything
        // reaches target.
        var found = new List<string>();
        for (var i = 0; reader.HasData && i < MaxOids; i++)
        {
            found.Add(reader.ReadObjectIdentifier());
        }

        target.AddRange(found);
    }

    /// <summary>
    /// Each element is itself a SEQUENCE whose first field is an OID, and nothing after that OID is
    /// read. This reader demands DER, while ReadOids accepts BER.
    /// </summary>
    private static void ReadFirstOids(byte[] data, List<string> target)
    {
        var reader = new AsnReader(data, AsnEncodingRules.DER)
            .ReadSequence();

        for (var i = 0; reader.HasData && i < MaxOids; i++)
        {
            target.Add(reader.ReadSequence().ReadObjectIdentifier());
        }
    }
}
