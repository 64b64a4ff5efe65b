using System.Security.Cryptography;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Gets time-stamp tokens from a time-stamping authority: the caller's hook for which authority is asked
/// and how.
/// </summary>
public interface ITimestampClient
{
    /// <summary>The digest algorithm the hashes handed in are made with.</summary>
    HashAlgorithmName HashAlgorithm { get; }

    /// <summary>Gets a time-stamp token (a DER-encoded CMS SignedData) over a hash made with <see cref="HashAlgorithm"/>.</summary>
    ValueTask<byte[]> GetTokenAsync(ReadOnlyMemory<byte> hash, CancellationToken cancellationToken);
}
