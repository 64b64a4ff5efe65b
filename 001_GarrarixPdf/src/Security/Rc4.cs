using System;

namespace Garrarix.Pdf.Security;

/// <summary>RC4, which PDF still uses for its older encryption.</summary>
internal static class Rc4
{
	/// <summary>Applies RC4 to <paramref name="data"/> under <paramref name="key"/> in a new array.</summary>
	/// <param name="key">The key.</param>
	/// <param name="data">The data.</param>
	/// <returns>The result.</returns>
	/// <remarks>
	/// Decryption is this exact call too, since decrypting is a keystream XOR again.
	/// </remarks>
	public static byte[] Apply(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data)
	{
		byte[] output = new byte[data.Length];
		Apply(key, data, output);
		return output;
	}

	/// <summary>Applies RC4 to <paramref name="data"/> under <paramref name="key"/> into a caller-provided buffer.</summary>
	/// <param name="key">The key.</param>
	/// <param name="data">The data.</param>
	/// <param name="output">A buffer of <c>data.Length</c> bytes, overwritten with the result.</param>
	public static void Apply(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data, Span<byte> output)
	{
		// A new state for each call, so every call starts the keystream from its beginning.
		Rc4Cipher cipher = new(key);
		cipher.Apply(data, output);
		// The keystream state is cleared once output has been written.
		cipher.Clear();
	}
}
