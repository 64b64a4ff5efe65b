using System.Buffers;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Security;

/// <summary>
/// Deferred stream data decrypted as it is opened: the encrypted bytes are read from their source
/// once and deciphered, so a key that does not fit fails at once.
/// </summary>
internal sealed class DecryptingStreamData : IDeferredStreamData
{
    private readonly IDeferredStreamData _source;
    private readonly byte[] _plain;

    private DecryptingStreamData(IDeferredStreamData source, byte[] plain)
    {
        _source = source;
        _plain = plain;
    }

    /// <summary>Reads <paramref name="source"/> and deciphers it with <paramref name="method"/> for object <paramref name="id"/>.</summary>
    /// <exception cref="System.Security.Cryptography.CryptographicException">The data does not decrypt.</exception>
    public static DecryptingStreamData Open(PdfSecurityHandler handler, CryptMethod method, PdfObjectId id, IDeferredStreamData source)
    {
        var encrypted = new ArrayBufferWriter<byte>((int)Math.Clamp(source.Length, 1, Array.MaxLength));
        foreach (var _ in source.WriteTo(encrypted))
        {
        }
        return new DecryptingStreamData(source, handler.Decrypt(method, id, encrypted.WrittenSpan));
    }

    public long Length => _plain.Length;

    public bool CanReadAt => true;

    public bool ReadsOpenFile => _source.ReadsOpenFile;

    public void CheckSource() => _source.CheckSource();

    public IEnumerable<bool> WriteTo(IBufferWriter<byte> output)
    {
        output.Write(_plain);
        yield return true;
    }

    public int ReadAt(long position, Span<byte> destination)
    {
        if (position >= _plain.Length)
            return 0;
        var count = (int)Math.Min(destination.Length, _plain.Length - position);
        _plain.AsSpan((int)position, count).CopyTo(destination);
        return count;
    }
}
