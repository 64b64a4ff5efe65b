using Garrarix.Pdf.Objects;
using System;
using System.Buffers;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Security;

/// <summary>
/// An output stream's encryptor: it hands out a buffer, encrypts what is written into it and writes the ciphertext to the output. RC4
/// keeps its state between chunks; AES holds back an incomplete 16-byte block, writes the 16-byte IV ahead of the first, and applies PKCS#7 on Complete.
/// </summary>
internal sealed class StreamEncryptor : IBufferWriter<byte>, IDisposable
{
    private const int BlockBytes = 16;
    private const int BufferBytes = 64 * 1024;

    private readonly IBufferWriter<byte> _output;
    private readonly Rc4Cipher? _rc4;
    private readonly AesCipher? _aes;
    private int _pending;
    private readonly byte[] _chain = new byte[BlockBytes];

    private byte[] _buffer = new byte[BufferBytes];
    private byte[] _encrypted = new byte[BufferBytes];

    private StreamEncryptor(IBufferWriter<byte> output, Rc4Cipher? rc4, AesCipher? aes)
    {
        _output = output;
        _rc4 = rc4;
        _aes = aes;
    }

    /// <summary>An RC4 string or stream.</summary>
    public static StreamEncryptor ForRc4(ReadOnlySpan<byte> key, IBufferWriter<byte> output) => new(output, new Rc4Cipher(key), null);

    /// <summary>An AES-CBC string or stream: writes a random IV to the output immediately.</summary>
    public static StreamEncryptor ForAes(byte[] key, IBufferWriter<byte> output, AesCipherFactory? factory = null)
    {
        var encryptor = new StreamEncryptor(output, null, (factory ?? AesCipher.Create).Invoke(key));
        RandomNumberGenerator.Fill(encryptor._chain);
        output.Write(encryptor._chain);
        return encryptor;
    }

    public void Advance(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, _buffer.Length - _pending);
        _pending += count;
        Encrypt();
    }

    public Memory<byte> GetMemory(int sizeHint = 0)
    {
        Reserve(sizeHint);
        return _buffer.AsMemory(_pending);
    }

    public Span<byte> GetSpan(int sizeHint = 0)
    {
        Reserve(sizeHint);
        return _buffer.AsSpan(_pending);
    }

    /// <summary>Encrypts what remains - for AES, with PKCS#7 padding - and writes it.</summary>
    public void Complete()
    {
        if (_aes is not null)
        {
            int written = _aes.EncryptCbc(_buffer.AsSpan(0, _pending), _chain, _encrypted, PaddingMode.PKCS7);
            _output.Write(_encrypted.AsSpan(0, written));
            _pending = 0;
        }
    }

    public void Dispose()
    {
        _aes?.Dispose();
        _rc4?.Clear();
        // The buffers held the caller's plaintext and its ciphertext.
        CryptographicOperations.ZeroMemory(_buffer);
        CryptographicOperations.ZeroMemory(_encrypted);
    }

    private void Reserve(int sizeHint)
    {
        int need = _pending + Math.Max(sizeHint, 1);
        if (need <= _buffer.Length)
        {
            return;
        }
        // The old buffers are zeroed before they are dropped.
        int size = Math.Max(need, _buffer.Length * 2);
        var grown = new byte[size];
        _buffer.CopyTo(grown, 0);
        CryptographicOperations.ZeroMemory(_buffer);
        _buffer = grown;
        CryptographicOperations.ZeroMemory(_encrypted);
        _encrypted = new byte[size];
    }

    private void Encrypt()
    {
        if (_rc4 is not null)
        {
            _rc4.Apply(_buffer.AsSpan(0, _pending), _encrypted);
            _output.Write(_encrypted.AsSpan(0, _pending));
            _pending = 0;
            return;
        }
        int whole = _pending - _pending % BlockBytes;
        if (whole > 0)
        {
            _aes!.EncryptCbcBlocks(_buffer.AsSpan(0, whole), _chain, _encrypted);
            _encrypted.AsSpan(whole - BlockBytes, BlockBytes).CopyTo(_chain);
            _output.Write(_encrypted.AsSpan(0, whole));
            _buffer.AsSpan(whole, _pending - whole).CopyTo(_buffer);
            _pending -= whole;
        }
    }
}
