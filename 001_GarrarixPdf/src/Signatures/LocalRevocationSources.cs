using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The revocation evidence for a signature: OCSP responses and CRLs, as DER. Embed
/// it when signing for long-term validation, so the signature can still be checked
/// once the CA is gone; a viewer then needs no network to validate.
/// </summary>
public sealed record PdfRevocationData(
    IReadOnlyList<byte[]> OcspResponses,
    IReadOnlyList<byte[]> Crls)
{
    /// <summary>No revocation data.</summary>
    public static PdfRevocationData Empty { get; } = new([], []);

    /// <summary>
    /// True only when both lists have no entries, as with Empty.
    /// </summary>
    public bool IsEmpty => OcspResponses.Count == 0 && Crls.Count == 0;
}

/// <summary>
/// Revocation evidence held locally, for networks that resolve nothing: the
/// evidence is brought in as data rather than fetched. Non-conforming responses
/// are refused at construction.
/// </summary>
public sealed class StaticRevocationSource : IRevocationSource
{
    /// <summary>
    /// Each entry keeps its decoded form beside the exact bytes supplied, so matching uses the
    /// decoded form while GetAsync hands out the original bytes unchanged.
    /// </summary>
    private readonly List<(CrlInfo Info, byte[] Der)> _crls = [];
    private readonly List<(OcspInfo Info, byte[] Der)> _ocsp = [];

    public StaticRevocationSource(
        IEnumerable<byte[]> crls, IEnumerable<byte[]>? ocspResponses = null)
    {
        // A null list counts as empty. Each entry is decoded once here, so a malformed one fails
        // the constructor rather than a later signing.
        foreach (var crl in crls ?? [])
        {
            _crls.Add((CrlInfo.TryDecode(crl)
                ?? throw new ArgumentException("An entry is not a DER-encoded CRL.", nameof(crls)), crl));
        }

        foreach (var ocsp in ocspResponses ?? [])
        {
            _ocsp.Add((OcspInfo.TryDecode(ocsp)
                ?? throw new ArgumentException("An entry is not a successful basic OCSP response.", nameof(ocspResponses)), ocsp));
        }
    }

    public ValueTask<PdfRevocationData> GetAsync(
        X509Certificate2 certificate, X509Certificate2 issuer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(issuer);

        // Only evidence matching the certificate is returned; no match gives empty lists, not an
        // error. A duplicate input is returned as often as it was supplied.
        var crls = _crls.Where(c => c.Info.IsFor(certificate)).Select(c => c.Der).ToList();
        // OCSP matching needs the issuer too, because an OCSP response identifies a certificate
        // through its issuer's name and key.
        var ocsp = _ocsp.Where(o => o.Info.Find(certificate, issuer) is not null).Select(o => o.Der).ToList();
        return ValueTask.FromResult(new PdfRevocationData(ocsp, crls));
    }
}

/// <summary>
/// Retrieves revocation evidence from the certificate's own responder entries:
/// OCSP from the authority information access, and CRLs from the distribution
/// points as <see cref="Mode"/> asks.
///
/// <para>On a machine with no network, use <see cref="StaticRevocationSource"/>
/// instead; if this source cannot reach anyone, it returns no evidence.</para>
/// </summary>
[UnsupportedOSPlatform("browser")]
public sealed class HttpRevocationSource(HttpClient http, RevocationMode mode = RevocationMode.EmbedOcspThenCrl)
    : IRevocationSource
{
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes.
    /// </summary>
    public const long DefaultMaxResponseSize = 16 * 1024 * 1024;

    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));

    private long maxResponseSize = DefaultMaxResponseSize;

    public RevocationMode Mode { get; } = mode;

    /// <summary>The largest response read from a responder; default 16 MB.</summary>
    public long MaxResponseSize
    {
        get => maxResponseSize;
        init
        {
            // Values below 1 are refused; a limit of 1 still refuses any body longer than one
            // byte.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            maxResponseSize = value;
        }
    }

    public async ValueTask<PdfRevocationData> GetAsync(
        X509Certificate2 certificate, X509Certificate2 issuer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(issuer);

        var ocsp = new List<byte[]>();
        var crls = new List<byte[]>();

        // Every mode except EmbedCrl tries OCSP. URLs are tried in certificate order, the first
        // usable response ends the loop, and later responders are not contacted.
        if (Mode != RevocationMode.EmbedCrl)
        {
            foreach (var url in CertificateUrls.Ocsp(certificate))
            {
                var response = await TryOcspAsync(url, certificate, issuer, cancellationToken).ConfigureAwait(false);
                if (response is not null)
                {
                    ocsp.Add(response);
                    break;
                }
            }
        }

        // CRLs are asked for when they are what was requested, or as a fallback when
        // OCSP gave nothing.
        if (Mode is RevocationMode.EmbedCrl or RevocationMode.EmbedOcspAndCrl
            || (Mode == RevocationMode.EmbedOcspThenCrl && ocsp.Count == 0))
        {
            // As with OCSP, the first distribution point yielding a decodable CRL ends the loop.
            foreach (var url in CertificateUrls.CrlDistributionPoints(certificate))
            {
                var crl = await TryCrlAsync(url, cancellationToken).ConfigureAwait(false);
                if (crl is not null)
                {
                    crls.Add(crl);
                    break;
                }
            }
        }

        // If no responder answered usefully, both lists are empty and the result reports IsEmpty
        // rather than throwing.
        return new PdfRevocationData(ocsp, crls);
    }

    private async Task<byte[]?> TryOcspAsync(
        Uri url, X509Certificate2 certificate, X509Certificate2 issuer, CancellationToken cancellationToken)
    {
        try
        {
            using var content = new ByteArrayContent(OcspRequest.Create(certificate, issuer));
            content.Headers.ContentType = new("application/ocsp-request");
            using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            // ResponseHeadersRead leaves the body unread, so HttpBodies can refuse an oversized
            // one before buffering it.
            using var response = await _http
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            // A failed status counts as no answer, so the next URL is tried.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var body = await HttpBodies.ReadAsync(
                response, MaxResponseSize, "OCSP responder", cancellationToken).ConfigureAwait(false);
            // The responder is not trusted to answer for this certificate; only
            // the evidence that names the right one is a finding.
            return OcspInfo.TryDecode(body)?.Find(certificate, issuer) is null ? null : body;
        }
        catch (HttpRequestException)
        {
            // Only network failures become "no answer"; cancellation and an oversized body still
            // propagate to the caller.
            return null;
        }
    }

    private async Task<byte[]?> TryCrlAsync(Uri url, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A failed status throws HttpRequestException here, which the catch below turns into
            // null, the same outcome as the OCSP path.
            response.EnsureSuccessStatusCode();
            var body = await HttpBodies.ReadAsync(
                response, MaxResponseSize, "CRL distribution point", cancellationToken).ConfigureAwait(false);
            // CRLs may be published as PEM as well as DER.
            body = CertificateUrls.FromPem(body, "X509 CRL") ?? body;
            // The bytes returned are DER whether the server sent PEM or DER.
            return CrlInfo.TryDecode(body) is null ? null : body;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }
}

/// <summary>
/// Reads the revocation-evidence URLs from certificate extensions: OCSP from the
/// authority information access, CRLs from the distribution points.
/// </summary>
internal static class CertificateUrls
{
    /// <summary>Authority information access ('1.3.6.1.5.5.7.1.1').</summary>
    public static IReadOnlyList<Uri> Ocsp(X509Certificate2 certificate) =>
        AccessUrls(certificate, "1.3.6.1.5.5.7.48.1");

    /// <summary>The issuer certificates a PKI publishes, for chain building.</summary>
    public static IReadOnlyList<Uri> CaIssuers(X509Certificate2 certificate) =>
        AccessUrls(certificate, "1.3.6.1.5.5.7.48.2");

    public static IReadOnlyList<Uri> CrlDistributionPoints(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions["2.5.29.31"];
        return extension is null ? [] : CrlDistributionPoints(extension.RawData);
    }

    public static IReadOnlyList<Uri> CrlDistributionPoints(byte[] value)
    {
        var urls = new List<Uri>();
        try
        {
            var points = new System.Formats.Asn1.AsnReader(value, System.Formats.Asn1.AsnEncodingRules.DER)
                .ReadSequence();
            while (points.HasData)
            {
                var point = points.ReadSequence();
                if (!point.HasData || !point.PeekTag().HasSameClassAndValue(GeneralName(0)))
                {
                    continue; // cRLIssuer alone carries no URL
                }

                var name = point.ReadSequence(GeneralName(0));
                // nameRelativeToCRLIssuer [1] holds no URI, so only fullName [0] is read.
                if (name.PeekTag().HasSameClassAndValue(GeneralName(0)))
                {
                    AddUris(name.ReadSequence(GeneralName(0)), urls); // DistributionPointName.fullName
                }
            }
        }
        catch (System.Formats.Asn1.AsnContentException)
        {
            // A malformed extension yields no further URLs.
        }

        return urls;
    }

    public static byte[]? FromPem(byte[] data, string label)
    {
        // Only data starting with '-' is treated as PEM; anything else, including an empty body,
        // returns null and the caller keeps the raw bytes.
        if (data.Length == 0 || data[0] != '-')
        {
            return null;
        }

        var text = System.Text.Encoding.ASCII.GetString(data);
        var header = $"-----BEGIN {label}-----";
        var start = text.IndexOf(header, StringComparison.Ordinal);
        var end = text.IndexOf($"-----END {label}-----", StringComparison.Ordinal);
        // Missing markers, or an END marker before BEGIN, mean the data is not PEM for this label.
        if (start < 0 || end < start)
        {
            return null;
        }

        try
        {
            // Convert.FromBase64String skips whitespace, so line breaks between the markers are
            // accepted.
            return Convert.FromBase64String(text[(start + header.Length)..end]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A malformed extension keeps the URLs collected before the fault.
    /// </summary>
    private static List<Uri> AccessUrls(X509Certificate2 certificate, string method)
    {
        var urls = new List<Uri>();
        var extension = certificate.Extensions["1.3.6.1.5.5.7.1.1"];
        if (extension is null)
        {
            return urls;
        }

        try
        {
            var descriptions = new System.Formats.Asn1.AsnReader(
                extension.RawData, System.Formats.Asn1.AsnEncodingRules.DER).ReadSequence();
            while (descriptions.HasData)
            {
                var description = descriptions.ReadSequence();
                // Each AccessDescription is read fully (method OID, then location) so the reader
                // advances even when the method does not match.
                var oid = description.ReadObjectIdentifier();
                var location = description.ReadEncodedValue();
                if (oid == method)
                {
                    // The location is a single GeneralName; wrapping it in its own reader lets
                    // AddUris handle it like a list of one.
                    AddUris(new System.Formats.Asn1.AsnReader(location, System.Formats.Asn1.AsnEncodingRules.DER), urls);
                }
            }
        }
        catch (System.Formats.Asn1.AsnContentException)
        {
            // A malformed extension yields no further URLs.
        }

        return urls;
    }

    /// <summary>HTTP and HTTPS URIs among a sequence of GeneralNames.</summary>
    private static void AddUris(System.Formats.Asn1.AsnReader names, List<Uri> urls)
    {
        // uniformResourceIdentifier is GeneralName choice [6], encoded as an IA5String.
        var uri = new System.Formats.Asn1.Asn1Tag(
            System.Formats.Asn1.TagClass.ContextSpecific, 6);
        while (names.HasData)
        {
            if (names.PeekTag().HasSameClassAndValue(uri))
            {
                // Relative URIs and schemes other than http and https, such as ldap, are dropped
                // because only HttpClient is used to fetch.
                if (Uri.TryCreate(names.ReadCharacterString(
                        System.Formats.Asn1.UniversalTagNumber.IA5String, uri),
                    UriKind.Absolute, out var url)
                    && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
                {
                    urls.Add(url);
                }
            }
            else
            {
                names.ReadEncodedValue(); // directoryName, ediPartyName: not URLs
            }
        }
    }

    /// <summary>The context-specific tag <paramref name="choice"/>.</summary>
    private static System.Formats.Asn1.Asn1Tag GeneralName(int choice) =>
        new(System.Formats.Asn1.TagClass.ContextSpecific, choice);
}
