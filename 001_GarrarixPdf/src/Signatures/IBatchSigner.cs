namespace Garrarix.Pdf.Signatures;

/// <summary>
/// A signer that signs many hashes in one call, such as a remote signing service that asks the holder
/// once for a whole batch of documents.
/// </summary>
public interface IBatchSigner : ISigner
{
    /// <summary>Signs every hash, returning one signature value a hash, in the same order.</summary>
    ValueTask<IReadOnlyList<byte[]>> SignHashesAsync(IReadOnlyList<ReadOnlyMemory<byte>> hashes, CancellationToken cancellationToken);
}
