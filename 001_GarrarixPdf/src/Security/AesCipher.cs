using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Security;

/// <summary>AES as PDF uses it: fixed-size blocks, in the two modes a PDF reaches for, with no padding unless asked.</summary>
/// <remarks>
/// Two implementations sit behind this: the platform's, and a managed one used where the platform has none.
/// Every failure here carries the data's sizes.
/// </remarks>
internal abstract class AesCipher : IDisposable
{
	/// <summary>The AES block size, 128 bits.</summary>
	public const int BlockBytes = 16;

	/// <summary>Whether AES comes from the managed implementation because the platform provides none.</summary>
	/// <remarks>
	/// The browser target throws <see cref="PlatformNotSupportedException"/> building the platform's AES, so it gets the managed one.
	/// </remarks>
	internal static bool UsesManaged => OperatingSystem.IsBrowser();

	/// <summary>
	/// Creates an AES cipher for a PDF key.
	/// </summary>
	/// <param name="key">The key; its length selects the AES-128, -192 or -256 variant.</param>
	/// <returns>The cipher.</returns>
	/// <exception cref="CryptographicException"><paramref name="key"/> is not 16, 24 or 32 bytes long.</exception>
	public static AesCipher Create(ReadOnlySpan<byte> key)
	{
		// This is the only key check: the managed cipher takes its round count from the length and
		// would turn a 20-byte key into 11 rounds instead of failing.
		if (key.Length is not (16 or 24 or 32))
		{
			throw new CryptographicException($"An AES key has 16, 24 or 32 bytes, not {key.Length}.");
		}

		// The choice follows the platform on every call, so code above this never picks an
		// implementation itself.
		return UsesManaged ? new ManagedAesCipher(key) : new SystemAesCipher(key);
	}

	/// <summary>Writes the CBC encryption of <paramref name="data"/> into <paramref name="destination"/>, PKCS #7 padded when asked.</summary>
	/// <param name="data">The data; any length, with padding, only a whole number of blocks without it.</param>
	/// <param name="iv">The 16-byte initial vector, written ahead of the data by the stream format and not by this.</param>
	/// <param name="destination">A buffer of at least <see cref="BlockBytes" /> more than a whole number used for <paramref name="data"/>'s blocks.</param>
	/// <param name="padding"><see cref="PaddingMode.None"/> or <see cref="PaddingMode.PKCS7"/>.</param>
	/// <returns>The number of bytes used in <paramref name="destination"/>.</returns>
	public int EncryptCbc(ReadOnlySpan<byte> data, ReadOnlySpan<byte> iv, Span<byte> destination, PaddingMode padding)
	{
		// The length rounded down to whole blocks. For example, 37 bytes give 32, leaving 5 for
		// the padded final block.
		int blocks = data.Length - (data.Length % BlockBytes);
		if (padding is PaddingMode.None)
		{
			// Without padding, a partial block has nowhere to go, so it is refused rather than cut
			// short.
			if (blocks != data.Length)
			{
				throw new CryptographicException($"AES data of {data.Length} bytes is not a whole number of blocks.");
			}

			EncryptCbcBlocks(data, iv, destination);
			return data.Length;
		}

		// Any padding other than PKCS #7 throws here, before anything is written to destination.
		EnsurePkcs7(padding);

		// On an exact multiple, such as 32 bytes, all of data is encrypted here and the padding
		// becomes a whole extra block.
		EncryptCbcBlocks(data.Slice(0, blocks), iv, destination);
		Span<byte> padded = stackalloc byte[BlockBytes];
		data.Slice(blocks).CopyTo(padded);
		// Each padding byte holds the padding's length. For example, 5 leftover bytes get 11 bytes
		// of 0x0B, and none left over gives 16 bytes of 0x10.
		padded.Slice(data.Length - blocks).Fill((byte)(BlockBytes - (data.Length - blocks)));
		// The padded block chains on the last ciphertext block already in destination, or on the
		// IV when data is under a block, so the output matches one CBC pass over the padded
		// message.
		EncryptCbcBlocks(padded, blocks is 0 ? iv : destination.Slice(blocks - BlockBytes, BlockBytes), destination.Slice(blocks, BlockBytes));
		// The stack buffer held plaintext, so it is wiped before returning.
		padded.Clear();
		// Always exactly one block past the whole blocks: 37 bytes give 48, 32 give 48, and 0
		// gives 16.
		return blocks + BlockBytes;
	}

	/// <summary>A new array holding the AES-CBC encryption of <paramref name="data"/>.</summary>
	/// <param name="data">The data, padded as <paramref name="padding"/> says.</param>
	/// <param name="iv">The 16-byte initial vector.</param>
	/// <param name="padding"><see cref="PaddingMode.None"/> or <see cref="PaddingMode.PKCS7"/>.</param>
	/// <returns>The encrypted bytes.</returns>
	public byte[] EncryptCbc(ReadOnlySpan<byte> data, ReadOnlySpan<byte> iv, PaddingMode padding)
	{
		// Sized to exactly what the span overload returns, so the array has no unused tail. For
		// example, 37 bytes give 48 and 32 bytes give 48.
		byte[] destination = new byte[padding is PaddingMode.None ? data.Length : data.Length - (data.Length % BlockBytes) + BlockBytes];
		EncryptCbc(data, iv, destination, padding);
		return destination;
	}

	/// <summary>A new array holding the AES-CBC decryption of <paramref name="data"/>.</summary>
	/// <param name="data">The data, a whole number of blocks.</param>
	/// <param name="iv">The 16-byte initial vector.</param>
	/// <param name="padding"><see cref="PaddingMode.None"/> or <see cref="PaddingMode.PKCS7"/>.</param>
	/// <returns>The decrypted bytes, with the padding removed when asked.</returns>
	public byte[] DecryptCbc(ReadOnlySpan<byte> data, ReadOnlySpan<byte> iv, PaddingMode padding)
	{
		// The padding mode is checked before the data, so an unsupported mode fails the same way
		// it does when encrypting.
		if (padding is not PaddingMode.None)
		{
			EnsurePkcs7(padding);
		}

		// Padded ciphertext needs at least one block to hold the padding. Empty data passes only
		// without padding, and then gives an empty array.
		if ((data.Length % BlockBytes is not 0) || padding is not PaddingMode.None && data.IsEmpty)
		{
			throw new CryptographicException($"AES data of {data.Length} bytes is not a whole number of blocks.");
		}

		byte[] decrypted = new byte[data.Length];
		DecryptCbcBlocks(data, iv, decrypted);
		if (padding is PaddingMode.None)
		{
			return decrypted;
		}

		// Only the last 16 bytes are read. PaddingLength throws on a bad value, so length ends up
		// from data.Length - 16 to data.Length - 1.
		int length = decrypted.Length - PaddingLength(decrypted.AsSpan(decrypted.Length - BlockBytes));
		byte[] result = decrypted.AsSpan(0, length).ToArray();
		// Once the trimmed copy exists, the full decryption, padding included, is zeroed; only
		// result leaves this method.
		CryptographicOperations.ZeroMemory(decrypted);
		return result;
	}

	/// <summary>How many bytes of PKCS #7 padding end <paramref name="last"/>, a block long and checked.</summary>
	/// <param name="last">The last block in a padded message.</param>
	/// <returns>The padding's length, 1 to 16.</returns>
	public static int PaddingLength(ReadOnlySpan<byte> last)
	{
		// The last byte names the padding length. It must be 1 to 16, and every byte it covers
		// must equal it, so a block ending …03 03 03 passes and one ending …02 03 03 throws.
		byte value = last[last.Length - 1];
		// The range is tested before slicing, so the slice never starts before the block.
		if (value is 0 or > BlockBytes || last[(last.Length - value)..].ContainsAnyExcept(value))
		{
			throw new CryptographicException("Padding is invalid and cannot be removed.");
		}

		return value;
	}

	/// <inheritdoc/>
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>Encrypts <paramref name="source"/> to <paramref name="destination"/> as ECB, a whole number of blocks at a time.</summary>
	/// <param name="source">The data.</param>
	/// <param name="destination">A buffer of at least the same length.</param>
	/// <remarks>
	/// ECB on its own encrypts each block the same way; it is used for the key wrap.
	/// </remarks>
	public abstract void EncryptEcb(ReadOnlySpan<byte> source, Span<byte> destination);

	/// <summary>Decrypts <paramref name="source"/> to <paramref name="destination"/> as ECB, a whole number of blocks at a time.</summary>
	/// <param name="source">The data.</param>
	/// <param name="destination">A buffer of at least the same length.</param>
	/// <remarks>
	/// ECB on its own decrypts each block the same way; it is used for the key unwrap.
	/// </remarks>
	public abstract void DecryptEcb(ReadOnlySpan<byte> source, Span<byte> destination);

	/// <summary>Encrypts <paramref name="source"/> into <paramref name="destination"/> as CBC, a whole number of blocks at a time and trusting the sizes given.</summary>
	/// <param name="source">The data.</param>
	/// <param name="iv">The 16-byte initial vector, written ahead of the data by the stream format and not by this.</param>
	/// <param name="destination">A buffer of at least the length of <paramref name="source"/>.</param>
	public abstract void EncryptCbcBlocks(ReadOnlySpan<byte> source, ReadOnlySpan<byte> iv, Span<byte> destination);

	/// <summary>Decrypts <paramref name="source"/> into <paramref name="destination"/> as CBC, a whole number of blocks at a time and trusting the sizes given.</summary>
	/// <param name="source">The data.</param>
	/// <param name="iv">The 16-byte initial vector, written ahead of the data by the stream format and not by this.</param>
	/// <param name="destination">A buffer of at least the length of <paramref name="source"/>.</param>
	public abstract void DecryptCbcBlocks(ReadOnlySpan<byte> source, ReadOnlySpan<byte> iv, Span<byte> destination);
	
	/// <summary>Disposes what does not dispose on its own.</summary>
	/// <param name="disposing">Whether this is called from <see cref="Dispose()"/>.</param>
	protected abstract void Dispose(bool disposing);

	/// <summary>
	/// Rejects every other padding mode rather than treating it as PKCS #7.
	/// </summary>
	private static void EnsurePkcs7(PaddingMode padding)
	{
		if (padding is not PaddingMode.PKCS7)
		{
			throw new CryptographicException($"Only PKCS #7 padding or none is used, not {padding}.");
		}
	}
}

/// <summary>AES from the platform's implementation, used where the platform has one.</summary>
internal sealed class SystemAesCipher : AesCipher
{
	private readonly Aes _aes;

	/// <param name="key">The key.</param>
	public SystemAesCipher(ReadOnlySpan<byte> key)
	{
		_aes = Aes.Create();
		// Aes.Key takes an array, so the span is copied; the caller's key memory is not kept.
		_aes.Key = key.ToArray();
	}

	/// <inheritdoc/>
	public override void EncryptEcb(ReadOnlySpan<byte> source, Span<byte> destination) =>
		_aes.EncryptEcb(source, destination, PaddingMode.None);

	/// <inheritdoc/>
	public override void DecryptEcb(ReadOnlySpan<byte> source, Span<byte> destination) =>
		_aes.DecryptEcb(source, destination, PaddingMode.None);

	/// <inheritdoc/>
	public override void EncryptCbcBlocks(ReadOnlySpan<byte> source, ReadOnlySpan<byte> iv, Span<byte> destination) =>
		_aes.EncryptCbc(source, iv, destination, PaddingMode.None);

	/// <inheritdoc/>
	public override void DecryptCbcBlocks(ReadOnlySpan<byte> source, ReadOnlySpan<byte> iv, Span<byte> destination) =>
		_aes.DecryptCbc(source, iv, destination, PaddingMode.None);

	/// <inheritdoc/>
	protected override void Dispose(bool disposing)
	{
		// The platform object is released only on the disposing path.
		if (disposing)
		{
			_aes.Dispose();
		}
	}
}

/// <summary>AES written out here, used where the platform has none: the Browser target has no AES provider.</summary>
/// <remarks>
/// <para>Key and state are big-endian words, one column per word, and the T tables let a round be four lookups and a round key per column
/// rather than sixteen byte operations apiece. Decryption uses the equivalent inverse cipher, with InvMixColumns applied to the middle round keys.</para>
/// </remarks>
internal sealed class ManagedAesCipher : AesCipher
{
	/// <summary>The substitution box, FIPS 197's construction computed once rather than typed as a 256 entry table.</summary>
	/// <remarks>
	/// The inverse in GF(2⁸), computed as a power, followed by the box's affine transform.
	/// </remarks>
	private static readonly byte[] SBox = new byte[256];

	/// <summary>The inverse substitution box.</summary>
	private static readonly byte[] InvSBox = new byte[256];

	/// <summary>Encryption as one 32-bit word per state byte: SubBytes and MixColumns for one column.</summary>
	private static readonly uint[] Te = new uint[256];

	/// <summary>Decryption as one 32-bit word per state byte: InvSubBytes and InvMixColumns for one column.</summary>
	private static readonly uint[] Td = new uint[256];

	/// <summary>Encryption's round keys, four words per round plus the initial four.</summary>
	private readonly uint[] _encryptKeys;

	/// <summary>The number of rounds, 10, 12 or 14 by key length.</summary>
	private readonly int _rounds;

	/// <summary>Decryption's round keys, the inverse equivalent cipher's InvMixColumns already applied to the middle rounds.</summary>
	private uint[]? _decryptKeys;

	/// <summary>
	/// Te and Td read SBox and InvSBox, so the first loop must finish before the second starts.
	/// </summary>
	static ManagedAesCipher()
	{
		for (int i = 0; i < 256; i += 1)
		{
			// 0 has no inverse and is taken as 0.
			byte inverse = i is 0 ? (byte)0 : Power((byte)i, 254);
			// Rijndael's affine transform: each bit is the XOR of itself with its next four cyclically, XORed with 0b0110_0011.
			int substituted = inverse ^ RotateByte(inverse, 1) ^ RotateByte(inverse, 2) ^ RotateByte(inverse, 3) ^ RotateByte(inverse, 4) ^ 0x63;
			// SBox is a permutation, so each value is reached exactly once and InvSBox ends up
			// fully filled.
			SBox[i] = (byte)substituted;
			InvSBox[substituted] = (byte)i;
		}

		// This loop reads InvSBox at any index, which is only complete after the whole first loop.
		// That is why the two loops cannot be merged.
		for (int value = 0; value < 256; value += 1)
		{
			// Each table entry is one substituted byte times a column of the mix matrix, row 0 in the most significant byte:
			// {02 01 01 03} for MixColumns, {0e 09 0d 0b} for InvMixColumns.
			byte forward = SBox[value];
			// For a substituted byte s, the entry holds 2s, s, s, 3s from row 0 down: the first
			// column of MixColumns.
			Te[value] = ((uint)Multiply(forward, 2) << 24) | ((uint)forward << 16) | ((uint)forward << 8) | Multiply(forward, 3);
			byte back = InvSBox[value];
			// For an inverse-substituted byte b, the entry holds 14b, 9b, 13b, 11b: the first
			// column of InvMixColumns.
			Td[value] = ((uint)Multiply(back, 14) << 24) | ((uint)Multiply(back, 9) << 16) | ((uint)Multiply(back, 13) << 8) | Multiply(back, 11);
		}
	}

	/// <param name="key">The key; must be 16, 24 or 32 bytes.</param>
	public ManagedAesCipher(ReadOnlySpan<byte> key)
	{
		// 4, 6 or 8 key words give 10, 12 or 14 rounds, and 44, 52 or 60 round-key words.
		int words = key.Length / 4;
		_rounds = words + 6;
		int total = 4 * (_rounds + 1);
		_encryptKeys = new uint[total];
		for (int i = 0; i < words; i += 1)
		{
			// Big-endian words make word i column i, with row 0 in its most significant byte.
			_encryptKeys[i] = BinaryPrimitives.ReadUInt32BigEndian(key.Slice(4 * i));
		}

		// rcon starts at 1 and doubles in the field at each use: 1, 2, 4 … 0x80, then 0x1B and
		// 0x36.
		uint rcon = 1;
		for (int i = words; i < total; i += 1)
		{
			uint word = _encryptKeys[i - 1];
			// The first word of each key-length group gets RotWord, SubWord and the round
			// constant.
			if (i % words is 0)
			{
				// RotWord moves the first byte to the end, a left rotation of the big-endian word.
				word = SubWord(BitOperations.RotateLeft(word, 8)) ^ (rcon << 24);
				rcon = Multiply((byte)rcon, 2);
			}
			else if (words > 6 && i % words is 4)
			{
				word = SubWord(word);
			}

			// Each new word depends on the one a whole key length back, so the words must be
			// filled in order.
			_encryptKeys[i] = _encryptKeys[i - words] ^ word;
		}
	}

	/// <summary>Whether the decryption direction's round keys have been made (encryption alone does not need them).</summary>
	/// <remarks>
	/// Made on first use: a cipher that only encrypts never pays for them.
	/// </remarks>
	internal bool HasDecryptKeys => _decryptKeys is not null;

	/// <inheritdoc/>
	public override void EncryptEcb(ReadOnlySpan<byte> source, Span<byte> destination)
	{
		// Source is assumed to be whole blocks; a partial last block makes Slice throw.
		for (int offset = 0; offset < source.Length; offset += BlockBytes)
		{
			EncryptBlock(source.Slice(offset, BlockBytes), destination.Slice(offset, BlockBytes));
		}
	}

	/// <inheritdoc/>
	public override void DecryptEcb(ReadOnlySpan<byte> source, Span<byte> destination)
	{
		for (int offset = 0; offset < source.Length; offset += BlockBytes)
		{
			DecryptBlock(source.Slice(offset, BlockBytes), destination.Slice(offset, BlockBytes));
		}
	}

	/// <inheritdoc/>
	public override void EncryptCbcBlocks(ReadOnlySpan<byte> source, ReadOnlySpan<byte> iv, Span<byte> destination)
	{
		Span<byte> previous = stackalloc byte[BlockBytes];
		// Only the first 16 bytes of iv are used, and a shorter iv throws.
		iv.Slice(0, BlockBytes).CopyTo(previous);
		for (int offset = 0; offset < source.Length; offset += BlockBytes)
		{
			// previous becomes the plaintext XORed with the prior ciphertext and is encrypted in
			// place, which EncryptBlock allows.
			Xor(previous, source.Slice(offset, BlockBytes));
			EncryptBlock(previous, previous);
			// previous now holds this block's ciphertext, the chain value for the next block.
			previous.CopyTo(destination.Slice(offset, BlockBytes));
		}

		previous.Clear();
	}

	/// <inheritdoc/>
	public override void DecryptCbcBlocks(ReadOnlySpan<byte> source, ReadOnlySpan<byte> iv, Span<byte> destination)
	{
		Span<byte> previous = stackalloc byte[BlockBytes];
		Span<byte> source_block = stackalloc byte[BlockBytes];
		Span<byte> decrypted = stackalloc byte[BlockBytes];
		iv.Slice(0, BlockBytes).CopyTo(previous);
		for (int offset = 0; offset < source.Length; offset += BlockBytes)
		{
			// The ciphertext block is copied before destination is written, so decrypting in place
			// still chains on the original ciphertext.
			source.Slice(offset, BlockBytes).CopyTo(source_block);
			DecryptBlock(source_block, decrypted);
			Xor(decrypted, previous);
			decrypted.CopyTo(destination.Slice(offset, BlockBytes));
			// This block's ciphertext becomes the next block's chain value.
			source_block.CopyTo(previous);
		}

		decrypted.Clear();
	}

	/// <inheritdoc/>
	protected override void Dispose(bool disposing)
	{
		// The key schedules are plain arrays, so they are cleared whether or not disposing is
		// true.
		Array.Clear(_encryptKeys);
		if (_decryptKeys is not null)
		{
			Array.Clear(_decryptKeys);
		}
	}

	// Rotating a table entry right by whole bytes moves its column mix to another row.
	private static uint Ror(uint value, int bits) => BitOperations.RotateRight(value, bits);

	/// <summary>A byte rotated left by <paramref name="bits"/>.</summary>
	/// <param name="value">A byte (held in 0–255).</param>
	/// <param name="bits">How far to rotate.</param>
	/// <returns><paramref name="value"/> moved up <paramref name="bits"/> bits, the pieces that fell off wrapped around.</returns>
	private static int RotateByte(int value, int bits) => ((value << bits) | (value >> (8 - bits))) & 0xFF;

	/// <param name="w">A word.</param>
	/// <returns>The word's most significant byte.</returns>
	private static byte Byte3(uint w) => (byte)(w >> 24);

	/// <param name="w">A word.</param>
	/// <returns>The word's second byte.</returns>
	private static byte Byte2(uint w) => (byte)(w >> 16);

	/// <param name="w">A word.</param>
	/// <returns>The word's third byte.</returns>
	private static byte Byte1(uint w) => (byte)(w >> 8);

	/// <summary>Multiplies two polynomials in GF(2⁸), the AES field.</summary>
	/// <param name="a">A polynomial, 8 bits wide.</param>
	/// <param name="b">Another.</param>
	/// <returns><paramref name="a"/> × <paramref name="b"/> modulo x⁸ + x⁴ + x³ + x + 1 (0x11B), the field's reduction polynomial.</returns>
	/// <remarks>
	/// Bitwise: the tables this fills are 256 entries, computed once a process.
	/// </remarks>
	private static byte Multiply(byte a, byte b)
	{
		int result = 0;
		int aa = a;
		// Walks b's bits from low to high, adding the matching shift of a for each set bit.
		for (byte bb = b; bb is not 0; bb >>= 1)
		{
			if ((bb & 1) is not 0)
			{
				result ^= aa;
			}

			aa <<= 1;
			// When the shift passes 8 bits, the step is reduced by 0x11B. For example, 0x80 × 2
			// gives 0x100, which becomes 0x1B.
			if ((aa & 0x100) is not 0)
			{
				aa ^= 0x11B;
			}
		}

		return (byte)result;
	}

	/// <summary>A polynomial raised to a power in GF(2⁸) by repeated multiplication.</summary>
	/// <param name="a">The polynomial.</param>
	/// <param name="exponent">The exponent, 254 here against a non-zero <paramref name="a"/>, since GF(2⁸)'s non-zero elements form a group of order 255.</param>
	/// <returns><paramref name="a"/>^<paramref name="exponent"/>; with 254 that is the inverse of <paramref name="a"/>.</returns>
	private static byte Power(byte a, int exponent)
	{
		// 254 multiplications for each of 255 values, done once per process when the tables are
		// built.
		byte result = 1;
		for (int i = 0; i < exponent; i += 1)
		{
			result = Multiply(result, a);
		}

		return result;
	}

	/// <param name="w">A word.</param>
	/// <returns><paramref name="w"/> with <see cref="SBox" /> applied to each of its four bytes, as the key expansion uses it.</returns>
	private static uint SubWord(uint w) => ((uint)SBox[Byte3(w)] << 24) | ((uint)SBox[Byte2(w)] << 16) | ((uint)SBox[Byte1(w)] << 8) | SBox[w & 0xFF];

	/// <param name="target">The block, 16 bytes.</param>
	/// <param name="other">A block of the same length, XORed into <paramref name="target"/>.</param>
	private static void Xor(Span<byte> target, ReadOnlySpan<byte> other)
	{
		// Always 16 bytes, so both spans must be at least a block long.
		for (int i = 0; i < BlockBytes; i += 1)
		{
			target[i] ^= other[i];
		}
	}

	/// <param name="input">A block, 16 bytes.</param>
	/// <param name="output">A block of the same length for its result, possibly the same bytes as <paramref name="input"/>.</param>
	/// <remarks>
	/// Reads the whole block before writing a byte, which is what lets a block encrypt into itself, as CBC does here.
	/// </remarks>
	private void EncryptBlock(ReadOnlySpan<byte> input, Span<byte> output)
	{
		uint[] keys = _encryptKeys;
		// The initial AddRoundKey, using key words 0 to 3.
		uint s0 = BinaryPrimitives.ReadUInt32BigEndian(input) ^ keys[0];
		uint s1 = BinaryPrimitives.ReadUInt32BigEndian(input.Slice(4)) ^ keys[1];
		uint s2 = BinaryPrimitives.ReadUInt32BigEndian(input.Slice(8)) ^ keys[2];
		uint s3 = BinaryPrimitives.ReadUInt32BigEndian(input.Slice(12)) ^ keys[3];
		int k = 4;
		// Rounds minus one full rounds, such as 9 for a 16-byte key. The last round follows the
		// loop.
		for (int round = 1; round < _rounds; round += 1)
		{
			// ShiftRows in the indexing: row r of the new column c comes from column c + r.
			uint t0 = Te[Byte3(s0)] ^ Ror(Te[Byte2(s1)], 8) ^ Ror(Te[Byte1(s2)], 16) ^ Ror(Te[s3 & 0xFF], 24) ^ keys[k];
			uint t1 = Te[Byte3(s1)] ^ Ror(Te[Byte2(s2)], 8) ^ Ror(Te[Byte1(s3)], 16) ^ Ror(Te[s0 & 0xFF], 24) ^ keys[k + 1];
			uint t2 = Te[Byte3(s2)] ^ Ror(Te[Byte2(s3)], 8) ^ Ror(Te[Byte1(s0)], 16) ^ Ror(Te[s1 & 0xFF], 24) ^ keys[k + 2];
			uint t3 = Te[Byte3(s3)] ^ Ror(Te[Byte2(s0)], 8) ^ Ror(Te[Byte1(s1)], 16) ^ Ror(Te[s2 & 0xFF], 24) ^ keys[k + 3];
			s0 = t0;
			s1 = t1;
			s2 = t2;
			s3 = t3;
			k += 4;
		}

		// The last round has no MixColumns: it substitutes and shifts the bytes and adds the last round key.
		BinaryPrimitives.WriteUInt32BigEndian(output, LastEncrypt(s0, s1, s2, s3) ^ keys[k]);
		// The rotated argument order is ShiftRows for the final round: column c takes row r from
		// column c + r.
		BinaryPrimitives.WriteUInt32BigEndian(output.Slice(4), LastEncrypt(s1, s2, s3, s0) ^ keys[k + 1]);
		BinaryPrimitives.WriteUInt32BigEndian(output.Slice(8), LastEncrypt(s2, s3, s0, s1) ^ keys[k + 2]);
		BinaryPrimitives.WriteUInt32BigEndian(output.Slice(12), LastEncrypt(s3, s0, s1, s2) ^ keys[k + 3]);
	}

	/// <summary>Decryption's round keys: encryption's in reverse with InvMixColumns applied to the middle rounds, ready when decrypting begins.</summary>
	/// <returns>The keys, made on first use and kept.</returns>
	/// <remarks>
	/// Encryption's first round key is decryption's last and vice versa: the equivalent inverse cipher.
	/// </remarks>
	private uint[] DecryptKeys()
	{
		// Built once on first decryption and then reused; the encryption keys are never changed
		// after construction.
		if (_decryptKeys is not null)
		{
			return _decryptKeys;
		}

		uint[] total = new uint[_encryptKeys.Length];
		for (int round = 0; round <= _rounds; round += 1)
		{
			for (int i = 0; i < 4; i += 1)
			{
				// Encryption's keys taken from the last round backward, each word's InvMixColumns applied where the
				// rounds with MixColumns are applied.
				uint word = _encryptKeys[(4 * (_rounds - round)) + i];
				// The first and last decryption round keys stay as they are, because no
				// InvMixColumns sits next to them.
				if (round > 0 && round < _rounds)
				{
					// Td[SBox[x]] is InvMixColumns of x alone, because InvSBox undoes SBox inside
					// Td. So the four lookups apply InvMixColumns to the whole word.
					word = Td[SBox[Byte3(word)]] ^ Ror(Td[SBox[Byte2(word)]], 8) ^ Ror(Td[SBox[Byte1(word)]], 16) ^ Ror(Td[SBox[word & 0xFF]], 24);
				}

				total[(4 * round) + i] = word;
			}
		}

		_decryptKeys = total;
		return total;
	}

	/// <summary>The decryption direction's counterpart to <see cref="EncryptBlock" />: InvShiftRows and InvSubBytes then AddRoundKey, over the reversed keywords.</summary>
	/// <param name="input">A block, 16 bytes.</param>
	/// <param name="output">A block of the same length for its result, possibly the same bytes as <paramref name="input"/>.</param>
	private void DecryptBlock(ReadOnlySpan<byte> input, Span<byte> output)
	{
		// Getting the keys may build them on the first call.
		uint[] keys = DecryptKeys();
		uint s0 = BinaryPrimitives.ReadUInt32BigEndian(input) ^ keys[0];
		uint s1 = BinaryPrimitives.ReadUInt32BigEndian(input.Slice(4)) ^ keys[1];
		uint s2 = BinaryPrimitives.ReadUInt32BigEndian(input.Slice(8)) ^ keys[2];
		uint s3 = BinaryPrimitives.ReadUInt32BigEndian(input.Slice(12)) ^ keys[3];
		int k = 4;
		// Like encryption: rounds minus one full rounds, then the final one after the loop.
		for (int round = 1; round < _rounds; round += 1)
		{
			// InvShiftRows in the indexing: row r of the new column c comes from column c - r.
			uint t0 = Td[Byte3(s0)] ^ Ror(Td[Byte2(s3)], 8) ^ Ror(Td[Byte1(s2)], 16) ^ Ror(Td[s1 & 0xFF], 24) ^ keys[k];
			uint t1 = Td[Byte3(s1)] ^ Ror(Td[Byte2(s0)], 8) ^ Ror(Td[Byte1(s3)], 16) ^ Ror(Td[s2 & 0xFF], 24) ^ keys[k + 1];
			uint t2 = Td[Byte3(s2)] ^ Ror(Td[Byte2(s1)], 8) ^ Ror(Td[Byte1(s0)], 16) ^ Ror(Td[s3 & 0xFF], 24) ^ keys[k + 2];
			uint t3 = Td[Byte3(s3)] ^ Ror(Td[Byte2(s2)], 8) ^ Ror(Td[Byte1(s1)], 16) ^ Ror(Td[s0 & 0xFF], 24) ^ keys[k + 3];
			s0 = t0;
			s1 = t1;
			s2 = t2;
			s3 = t3;
			k += 4;
		}

		// The last round has no InvMixColumns: it substitutes and shifts the bytes back and adds the last round key.
		BinaryPrimitives.WriteUInt32BigEndian(output, LastDecrypt(s0, s3, s2, s1) ^ keys[k]);
		// The reversed argument order is InvShiftRows: column c takes row r from column c - r.
		BinaryPrimitives.WriteUInt32BigEndian(output.Slice(4), LastDecrypt(s1, s0, s3, s2) ^ keys[k + 1]);
		BinaryPrimitives.WriteUInt32BigEndian(output.Slice(8), LastDecrypt(s2, s1, s0, s3) ^ keys[k + 2]);
		BinaryPrimitives.WriteUInt32BigEndian(output.Slice(12), LastDecrypt(s3, s2, s1, s0) ^ keys[k + 3]);
	}

	/// <summary>Encryption's final round: SubBytes and ShiftRows, which pick bytes but do not mix them.</summary>
	/// <param name="a">The column giving row 0.</param>
	/// <param name="b">The column giving row 1.</param>
	/// <param name="c">The column giving row 2.</param>
	/// <param name="d">The column giving row 3.</param>
	/// <remarks>
	/// Each output word takes its byte from a different input word, which for a state stored a column per word is SubBytes and ShiftRows together.
	/// </remarks>
	private static uint LastEncrypt(uint a, uint b, uint c, uint d) =>
		((uint)SBox[Byte3(a)] << 24) | ((uint)SBox[Byte2(b)] << 16) | ((uint)SBox[Byte1(c)] << 8) | SBox[d & 0xFF];

	/// <summary>Decryption's final round, the same shuffle as <see cref="LastEncrypt" /> over the box's inverse.</summary>
	/// <param name="a">The column giving row 0.</param>
	/// <param name="b">The column giving row 1.</param>
	/// <param name="c">The column giving row 2.</param>
	/// <param name="d">The column giving row 3.</param>
	private static uint LastDecrypt(uint a, uint b, uint c, uint d) =>
		((uint)InvSBox[Byte3(a)] << 24) | ((uint)InvSBox[Byte2(b)] << 16) | ((uint)InvSBox[Byte1(c)] << 8) | InvSBox[d & 0xFF];
}
