using System.Buffers;
using System.Security.Cryptography;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Writing;

/// <summary>
/// An output that counts the bytes written through it and can hash them.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Position"/> counts every byte advanced; <see cref="Unflushed"/> counts the bytes
/// advanced since the last <see cref="ResetUnflushed"/>.
/// </para>
/// </remarks>
internal sealed class PdfOutput : IBufferWriter<byte>
{
    /// <summary>The number of unflushed bytes at which a flush is due.</summary>
    public const int FlushThreshold = 64 * 1024;

    private readonly IBufferWriter<byte> _inner;
    private IncrementalHash? _hash;
    /// <summary>
    /// Advance hashes the first count bytes of this buffer. Callers must follow the usual order:
    /// GetMemory or GetSpan, write, then Advance.
    /// </summary>
    private Memory<byte> _last; // the buffer _inner handed out last, for the hash

    public PdfOutput(IBufferWriter<byte> inner) => _inner = inner;

    public long Position { get; private set; }

    public long Unflushed { get; private set; }

    /// <summary>
    /// Everything advanced from here on also feeds a SHA-256 hash.
    /// </summary>
    public void StartHash() => _hash ??= IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    /// <summary>Appends the salt, reads the 32-byte result, and stops hashing.</summary>
    public byte[] FinishHash(ReadOnlySpan<byte> salt)
    {
        // Called first so that, when hashing never started, the result is the SHA-256 of the salt
        // alone.
        StartHash();
        _hash!.AppendData(salt);
        var result = _hash.GetHashAndReset();
        // The next StartHash begins a fresh hash.
        _hash.Dispose();
        _hash = null;
        return result;
    }

    /// <summary>The hash of what was written so far, without the salt; empty when not hashing.</summary>
    public byte[] CurrentHash() => _hash?.GetCurrentHash() ?? [];

    public void Advance(int count)
    {
        _hash?.AppendData(_last.Span[..count]);
        _last = default;
        _inner.Advance(count);
        // Position also counts bytes written before StartHash. Those bytes are never hashed.
        Position += count;
        Unflushed += count;
    }

    public Memory<byte> GetMemory(int sizeHint = 0) => _last = _inner.GetMemory(sizeHint);

    // While hashing, the buffer must be Memory-backed so its written prefix can be hashed after
    // Advance.
    public Span<byte> GetSpan(int sizeHint = 0) =>
        _hash is null ? _inner.GetSpan(sizeHint) : GetMemory(sizeHint).Span;

    /// <summary>
    /// Position is not affected.
    /// </summary>
    public void ResetUnflushed() => Unflushed = 0;
}
