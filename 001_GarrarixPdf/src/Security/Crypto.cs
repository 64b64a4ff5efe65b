using System;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Security;

/// <summary>PDF's block ciphers, hashes and random numbers, from wherever this platform keeps them.</summary>
/// <remarks>
/// On most targets AES and MD5 are the platform's. The Browser target has no AES provider and its MD5 is replaced by the managed
/// <see cref="Security.Md5"/>, so both come from managed code there. The AES modes PDF needs are an unpadded ECB block cipher for the
/// key wrap, and CBC with an explicit initial vector, padded or not.
/// </remarks>
internal static class Crypto
{
	/// <summary>What a browser build names where it must be named.</summary>
	/// <remarks>
	/// Certificate security handlers need RSA or elliptic-curve keys, which the base class library does not provide in the browser; the add-on is the browser's replacement.
	/// </remarks>
	public const string BrowserMessage = "Certificate encryption with a .NET certificate key needs RSA or elliptic-curve keys, which the .NET base class library does not provide "
		+ "in browser WebAssembly. In the browser, use the add-on engine with a Web Crypto key: decrypt(pdf, { key }) and encrypt(pdf, { recipients }). "
		+ "Password encryption works there too.";

	/// <summary>Whether this target needs the managed <see cref="Security.Md5"/>.</summary>
	internal static bool UsesManagedHashes => OperatingSystem.IsBrowser();

	/// <summary>Encrypts with AES-CBC into a new array.</summary>
	/// <param name="key">The AES key.</param>
	/// <param name="iv">The 16-byte initial vector.</param>
	/// <param name="data">The data.</param>
	/// <param name="padding"><see cref="PaddingMode.None"/> for data already a whole number of blocks such as a key.</param>
	/// <param name="factory">Makes the AES cipher; <see langword="null"/> for <see cref="AesCipher.Create"/>.</param>
	/// <returns>The encrypted bytes.</returns>
	public static byte[] AesCbcEncrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data, PaddingMode padding, AesCipherFactory? factory = null)
	{
		using AesCipher cipher = (factory ?? AesCipher.Create)(key);
		// The cipher is disposed on return, so the key schedule lasts one call and is expanded
		// again on every call.
		return cipher.EncryptCbc(data, iv, padding);
	}

	/// <summary>Encrypts with AES-CBC into a caller-provided buffer; no per-call heap allocation.</summary>
	/// <param name="key">The AES key.</param>
	/// <param name="iv">The 16-byte initial vector.</param>
	/// <param name="data">The data.</param>
	/// <param name="destination">A buffer large enough for the encrypted bytes, padding included.</param>
	/// <param name="padding"><see cref="PaddingMode.None"/> for data already a whole number of blocks such as a key.</param>
	/// <param name="factory">Makes the AES cipher; <see langword="null"/> for <see cref="AesCipher.Create"/>.</param>
	/// <returns>The number of bytes used in <paramref name="destination"/>.</returns>
	public static int AesCbcEncrypt(
		ReadOnlySpan<byte> key,
		ReadOnlySpan<byte> iv,
		ReadOnlySpan<byte> data,
		Span<byte> destination,
		PaddingMode padding,
		AesCipherFactory? factory = null)
	{
		using AesCipher cipher = (factory ?? AesCipher.Create)(key);
		return cipher.EncryptCbc(data, iv, destination, padding);
	}

	/// <summary>Decrypts with AES-CBC.</summary>
	/// <param name="key">The AES key.</param>
	/// <param name="iv">The 16-byte initial vector.</param>
	/// <param name="data">The data, a whole number of blocks.</param>
	/// <param name="padding"><see cref="PaddingMode.None"/> or <see cref="PaddingMode.PKCS7"/>.</param>
	/// <param name="factory">Makes the AES cipher; <see langword="null"/> for <see cref="AesCipher.Create"/>.</param>
	/// <returns>The decrypted bytes, with the padding removed when asked.</returns>
	/// <exception cref="CryptographicException">The data is not a whole number of blocks, or its padding is invalid.</exception>
	public static byte[] AesCbcDecrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data, PaddingMode padding, AesCipherFactory? factory = null)
	{
		using AesCipher cipher = (factory ?? AesCipher.Create)(key);
		return cipher.DecryptCbc(data, iv, padding);
	}

	/// <summary>Encrypts whole blocks with AES-ECB, no padding.</summary>
	/// <param name="key">The AES key.</param>
	/// <param name="data">The data, a whole number of blocks.</param>
	/// <param name="factory">Makes the AES cipher; <see langword="null"/> for <see cref="AesCipher.Create"/>.</param>
	/// <returns>The encrypted bytes.</returns>
	public static byte[] AesEcbEncrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data, AesCipherFactory? factory = null)
	{
		using AesCipher cipher = (factory ?? AesCipher.Create)(key);
		// The length is not checked here; the ECB call handles whole blocks only.
		byte[] destination = new byte[data.Length];
		cipher.EncryptEcb(data, destination);
		return destination;
	}

	/// <summary>Decrypts whole blocks with AES-ECB, no padding.</summary>
	/// <param name="key">The AES key.</param>
	/// <param name="data">The data, a whole number of blocks.</param>
	/// <param name="factory">Makes the AES cipher; <see langword="null"/> for <see cref="AesCipher.Create"/>.</param>
	/// <returns>The decrypted bytes.</returns>
	public static byte[] AesEcbDecrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data, AesCipherFactory? factory = null)
	{
		using AesCipher cipher = (factory ?? AesCipher.Create)(key);
		byte[] destination = new byte[data.Length];
		cipher.DecryptEcb(data, destination);
		return destination;
	}

	/// <summary>MD5, where the platform's is there and the managed one where it is not.</summary>
	/// <param name="data">The data.</param>
	/// <returns>The 16-byte digest.</returns>
	public static byte[] Md5(ReadOnlySpan<byte> data) => UsesManagedHashes ? Security.Md5.HashData(data) : MD5.HashData(data);

	/// <summary>Cryptographically random bytes.</summary>
	/// <param name="count">The number of bytes.</param>
	/// <returns>The bytes, fresh every call.</returns>
	public static byte[] Random(int count) => RandomNumberGenerator.GetBytes(count);

	/// <summary>Wraps a key with the AES key wrap (RFC 3394).</summary>
	/// <param name="kek">The wrapping key.</param>
	/// <param name="keyData">The value, a whole number of 64-bit blocks.</param>
	/// <returns>The value with its 8 byte check value in front.</returns>
	public static byte[] AesKeyWrap(ReadOnlySpan<byte> kek, ReadOnlySpan<byte> keyData)
	{
		// n counts 64-bit blocks. A 16-byte key gives n = 2 and a 24-byte result.
		int n = keyData.Length / 8;
		byte[] a = new byte[keyData.Length + 8];
		Span<byte> block = stackalloc byte[16];

		// The first 8 bytes of a are the register A, starting from the default value. Each later 8
		// bytes is one R[i].
		KeyWrapIv.CopyTo(a);
		keyData.CopyTo(a.AsSpan(8));
		using AesCipher cipher = AesCipher.Create(kek);
		try
		{
			// 6 passes of n steps each; the counter t = n·j + i runs from 1 to 6n.
			for (int j = 0; j < 6; j += 1)
			{
				for (int i = 1; i <= n; i += 1)
				{
					a.AsSpan(0, 8).CopyTo(block);
					a.AsSpan(8 * i, 8).CopyTo(block.Slice(8));
					// Encrypts A followed by R[i] as one 16-byte block, in place.
					cipher.EncryptEcb(block, block);
					block.Slice(0, 8).CopyTo(a);
					// A takes the high half of the block, XORed with the big-endian counter.
					XorCounter(a.AsSpan(0, 8), (ulong)((n * j) + i));
					block.Slice(8).CopyTo(a.AsSpan(8 * i, 8));
				}
			}
		}
		finally
		{
			CryptographicOperations.ZeroMemory(block);
		}

		return a;
	}

	/// <summary>Checks and reverses <see cref="AesKeyWrap" />.</summary>
	/// <param name="kek">The wrapping key.</param>
	/// <param name="wrapped">The wrapped bytes, including the check value.</param>
	/// <returns>The value, or <see langword="null"/> when the input is too short or the check value does not come out.</returns>
	public static byte[]? AesKeyUnwrap(ReadOnlySpan<byte> kek, ReadOnlySpan<byte> wrapped)
	{
		// 24 bytes is the least that holds the check value plus two 64-bit blocks.
		if (wrapped.Length < 24 || wrapped.Length % 8 is not 0)
		{
			return null;
		}

		// One block is the check value. For example, 24 bytes give n = 2 and a 16-byte key.
		int n = (wrapped.Length / 8) - 1;
		byte[] key = new byte[n * 8];
		Span<byte> a = stackalloc byte[8];
		Span<byte> block = stackalloc byte[16];
		wrapped.Slice(0, 8).CopyTo(a);
		wrapped.Slice(8).CopyTo(key);
		using AesCipher cipher = AesCipher.Create(kek);
		try
		{
			// The exact reverse of the wrap: passes and blocks run backward, so the counter falls
			// from 6n to 1.
			for (int j = 5; j >= 0; j -= 1)
			{
				for (int i = n; i >= 1; i -= 1)
				{
					a.CopyTo(block);
					// The counter is XORed back into A before decrypting, undoing the XOR the wrap
					// applied after encrypting.
					XorCounter(block.Slice(0, 8), (ulong)((n * j) + i));
					key.AsSpan(8 * (i - 1), 8).CopyTo(block.Slice(8));
					cipher.DecryptEcb(block, block);
					block.Slice(0, 8).CopyTo(a);
					block.Slice(8).CopyTo(key.AsSpan(8 * (i - 1), 8));
				}
			}

			// The comparison time does not depend on where the bytes differ.
			if (!CryptographicOperations.FixedTimeEquals(a, KeyWrapIv))
			{
				// A wrong wrapping key and damaged input look the same here: the recovered bytes
				// are zeroed, and null comes back instead of an exception.
				CryptographicOperations.ZeroMemory(key);
				return null;
			}

			return key;
		}
		finally
		{
			CryptographicOperations.ZeroMemory(block);
		}
	}

	// The key wrap's default initial value.
	private static ReadOnlySpan<byte> KeyWrapIv => [0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6, 0xA6];

	private static void XorCounter(Span<byte> a, ulong t)
	{
		// t is XORed big-endian across the 8 bytes, so t = 1 changes only the last byte.
		for (int i = 7; i >= 0; i -= 1)
		{
			a[i] ^= (byte)t;
			t >>= 8;
		}
	}
}
