using System.Net.Http.Headers;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Timestamp authority per RFC 3161: the hash is sent in a TimeStampReq over HTTP
/// and the signed response comes back.
///
/// <para>The response is checked before it is returned: that it is for the hash
/// that was asked about and carries the nonce that was sent, and that its
/// authority passes the check against <see cref="TrustedRoots"/>.</para>
///
/// <para>On a machine with no network, use <see cref="StaticTimestampClient"/>: an
/// unreachable authority makes this client throw.</para>
/// </summary>
[UnsupportedOSPlatform("browser")]
public sealed class Rfc3161TimestampClient : ITimestampClient
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes.
    /// </summary>
    public const long DefaultMaxResponseSize = 1024 * 1024;

    private readonly HttpClient _http;

    public Rfc3161TimestampClient(
        Uri endpoint,
        HttpClient http,
        HashAlgorithmName? hashAlgorithm = null,
        string? policy = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(http);
        Endpoint = endpoint;
        _http = http;
        HashAlgorithm = hashAlgorithm ?? HashAlgorithmName.SHA256;
        // Validated up front, before any request goes out.
        CmsAlgorithms.DigestOid(HashAlgorithm);
        Policy = policy;
    }

    /// <summary>Whether the signer's chain is checked against
    /// <see cref="TrustedRoots"/>.</summary>
    public bool CheckChain { get; init; } = true;

    /// <summary>The roots the signer's chain must reach.</summary>
    public IReadOnlyList<X509Certificate2>? TrustedRoots { get; init; }

    /// <summary>Whether a missing intermediate may be downloaded to complete the
    /// signer's chain.</summary>
    public bool AllowCertificateDownloads { get; init; }

    private long maxResponseSize = DefaultMaxResponseSize;

    public Uri Endpoint { get; }

    public string? Policy { get; }

    public HashAlgorithmName HashAlgorithm { get; }

    /// <summary>Largest response accepted; the body is buffered whole.</summary>
    public long MaxResponseSize
    {
        get => maxResponseSize;
        init
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            maxResponseSize = value;
        }
    }

    public async ValueTask<byte[]> GetTokenAsync(ReadOnlyMemory<byte> hash, CancellationToken cancellationToken)
    {
        // A fresh nonce is made per call. It is read back as an unsigned big-endian integer so a
        // leading high bit stays positive: a first byte of 0x80 reads as 128, not -128.
        var nonce = Rfc3161.CreateNonce();
        using var content = new ByteArrayContent(
            Rfc3161.CreateRequest(hash.Span, HashAlgorithm, nonce, Policy));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");

        using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = content };
        using var response = await _http
            .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // Unlike the revocation source, a failed status or a network error throws here, and
        // nothing is retried.
        response.EnsureSuccessStatusCode();

        var body = await HttpBodies.ReadAsync(
            response, MaxResponseSize, "time-stamping authority", cancellationToken).ConfigureAwait(false);

        var token = Rfc3161.ReadResponse(
            body.AsSpan(), hash.Span, new BigInteger(nonce, isUnsigned: true, isBigEndian: true));

        var timestamp = TimestampToken.Decode(token);
        // With CheckChain true and TrustedRoots unset, an empty list is passed rather than null;
        // null is passed only when the chain check is turned off.
        var roots = CheckChain
            ? TrustedRoots ?? []
            : null;
        Rfc3161.CheckAuthority(timestamp, roots, AllowCertificateDownloads);

        // Only the token is returned, and only after the hash, nonce and authority checks have
        // passed.
        return token;
    }
}
