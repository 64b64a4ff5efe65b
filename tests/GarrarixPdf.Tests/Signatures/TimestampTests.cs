using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Signatures;
using Garrarix.Pdf.Stubs;

namespace GarrarixPdf.Tests.Signatures;

/// <summary>Time-stamps from an authority on loopback (openssl ts behind the stand-in of stubs/).</summary>
public sealed class TimestampTests
{
    private static readonly byte[] Signed = "the signature value"u8.ToArray();
    /// <summary>
    /// The authority is sent the hash of Signed, so Covers is checked against the unhashed bytes.
    /// </summary>
    private static readonly byte[] Hash = SHA256.HashData(Signed);

    [Fact]
    public async Task Token_FromLoopbackAuthority_CoversTheHash()
    {
        using var tsa = new LoopbackTimestampAuthority();
        using var http = new HttpClient();
        var client = new Rfc3161TimestampClient(tsa.Endpoint, http) { TrustedRoots = [tsa.Root] };

        byte[] token = await client.GetTokenAsync(Hash, CancellationToken.None);

        var decoded = TimestampToken.Decode(token);
        Assert.True(decoded.Covers(Signed));
        Assert.False(decoded.Covers("another value"u8));
        // The five-minute window allows for clock differences between the test and the authority.
        Assert.InRange(decoded.Time, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddMinutes(5));
        Assert.Equal(tsa.Authority.Thumbprint, decoded.Verify()!.Thumbprint);
    }

    [Fact]
    public async Task Authority_NotChainingToATrustedRoot_IsRefused()
    {
        using var tsa = new LoopbackTimestampAuthority();
        using var other = new LoopbackTimestampAuthority();
        using var http = new HttpClient();
        // Trusting only the other authority's root leaves this token's signer unchained, so the
        // client throws.
        var client = new Rfc3161TimestampClient(tsa.Endpoint, http) { TrustedRoots = [other.Root] };

        var refused = await Assert.ThrowsAsync<CryptographicException>(() => client.GetTokenAsync(Hash, CancellationToken.None).AsTask());

        Assert.Contains("does not chain to a trusted root", refused.Message);
    }
}
