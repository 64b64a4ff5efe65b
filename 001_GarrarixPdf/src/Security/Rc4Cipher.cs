using System.Security.Cryptography;

namespace Garrarix.Pdf.Security;

/// <summary>The RC4 keystream: its state carries over from one <see cref="Apply"/> to the next.</summary>
internal sealed class Rc4Cipher
{
    private readonly byte[] _state = new byte[256];
    private int _i;
    private int _j;

    /// <summary>Runs the key schedule of <paramref name="key"/>.</summary>
    public Rc4Cipher(ReadOnlySpan<byte> key)
    {
        if (key.IsEmpty)
            throw new ArgumentException("An RC4 key has at least one byte.", nameof(key));
        for (var i = 0; i < 256; i++)
            _state[i] = (byte)i;
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + _state[i] + key[i % key.Length]) & 0xFF;
            (_state[i], _state[j]) = (_state[j], _state[i]);
        }
    }

    /// <summary>XORs <paramref name="input"/> with the next keystream bytes into <paramref name="output"/>.</summary>
    public void Apply(ReadOnlySpan<byte> input, Span<byte> output)
    {
        for (var k = 0; k < input.Length; k++)
        {
            _i = (_i + 1) & 0xFF;
            _j = (_j + _state[_i]) & 0xFF;
            (_state[_i], _state[_j]) = (_state[_j], _state[_i]);
            output[k] = (byte)(input[k] ^ _state[(_state[_i] + _state[_j]) & 0xFF]);
        }
    }

    /// <summary>Clears the keystream state.</summary>
    public void Clear()
    {
        CryptographicOperations.ZeroMemory(_state);
        _i = _j = 0;
    }
}
