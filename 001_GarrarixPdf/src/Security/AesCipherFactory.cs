namespace Garrarix.Pdf.Security;

/// <summary>Makes the AES cipher of a key; <see cref="AesCipher.Create"/> is the one used unless another is given.</summary>
internal delegate AesCipher AesCipherFactory(ReadOnlySpan<byte> key);
