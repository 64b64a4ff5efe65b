using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace Garrarix.Pdf.Licensing
{
    /// <summary>
    /// The RFC 8032 Ed25519 verification this licence system relies on.
    /// <para>
    /// One question it answers - has this exact byte sequence been signed by the private
    /// key the public key corresponds to - so it stops there. Signing, key generation, and
    /// the context-carrying variant are out of scope: the private seed never enters Garrarix
    /// Pdf, and keeping verification alone keeps the hand-written surface what the test
    /// vectors actually cover.
    /// </para>
    /// <para>
    /// Verification is cofactored (the RFC's own equation) and strict about the
    /// encodings: a non-canonical point encoding or a scalar not below the group order is
    /// refused before any arithmetic runs.
    /// </para>
    /// </summary>
    internal static class Ed25519
    {
        /// <summary>Always 32.</summary>
        public const int PublicKeyLength = 32;

        /// <summary>Always 64.</summary>
        public const int SignatureLength = 64;

        public static bool Verify(
            ReadOnlySpan<byte> publicKey,
            ReadOnlySpan<byte> message,
            ReadOnlySpan<byte> signature)
        {
            // Wrong lengths are rejected before any slicing, so the ranges below always fit.
            if (publicKey.Length != PublicKeyLength || signature.Length != SignatureLength)
                return false;

            // The signature is R (32 bytes) followed by S (32 bytes).
            ReadOnlySpan<byte> encodedR = signature[..PublicKeyLength];
            ReadOnlySpan<byte> scalarS = signature[PublicKeyLength..];

            // S is checked before the points are decoded, as a cheap test. Any failure returns
            // false, never an exception.
            if (!IsBelowOrder(scalarS)
                || !EdwardsPoint.TryDecode(publicKey, out EdwardsPoint key)
                || !EdwardsPoint.TryDecode(encodedR, out EdwardsPoint r))
                return false;

            // The challenge is a 32-byte little-endian scalar below l, the form MultiplyAndAdd
            // reads.
            Span<byte> challenge = stackalloc byte[PublicKeyLength];
            Challenge(encodedR, publicKey, message, challenge);

            // [S]B - [k]A must equal R. One Shamir ladder.
            EdwardsPoint difference = EdwardsPoint.MultiplyAndAdd(scalarS, EdwardsPoint.Base, challenge, -key);

            // Both sides are multiplied by 8 before comparing, so small-order components do not
            // change the outcome.
            return difference.MultiplyByCofactor().PointEquals(r.MultiplyByCofactor());
        }

        /// <summary>k = SHA-512(R || A || M) mod l, little-endian into 32 bytes.</summary>
        internal static void Challenge(
            ReadOnlySpan<byte> encodedR,
            ReadOnlySpan<byte> publicKey,
            ReadOnlySpan<byte> message,
            Span<byte> destination)
        {
            // The hash input order is R, then A, then M; any other order gives a different k.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
            hash.AppendData(encodedR);
            hash.AppendData(publicKey);
            hash.AppendData(message);

            // SHA-512 produces 64 bytes, the same size as a signature.
            Span<byte> digest = stackalloc byte[SignatureLength];
            hash.GetHashAndReset(digest);

            ReduceModOrder(digest, destination);
        }

        /// <summary>
        /// Little-endian reduction of a big value modulo the group order. BigInteger is the
        /// right tool here and only here: this runs once per verification, where an allocation
        /// is irrelevant, and writing it by hand invites the carry bugs this avoids.
        /// </summary>
        internal static void ReduceModOrder(ReadOnlySpan<byte> value, Span<byte> destination)
        {
            // The digest is read as an unsigned little-endian value; the result is below l, which
            // is below 2^253, so it fits in 32 bytes.
            var reduced = new BigInteger(value, isUnsigned: true, isBigEndian: false) % Order;

            // The first 32 bytes are cleared first, because TryWriteBytes writes only as many
            // bytes as the value needs. Destination must hold at least 32 bytes.
            Span<byte> scratch = destination[..PublicKeyLength];
            scratch.Clear();
            reduced.TryWriteBytes(destination, out _, isUnsigned: true, isBigEndian: false);
        }

        /// <summary>
        /// S must be strictly below l; S = l or above is refused rather than reduced.
        /// </summary>
        private static bool IsBelowOrder(ReadOnlySpan<byte> s)
            => new BigInteger(s, isUnsigned: true, isBigEndian: false) < Order;

        /// <summary>The prime order l = 2^252 + 27742317777372353535851937790883648493.</summary>
        internal static readonly BigInteger Order =
            (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493", CultureInfo.InvariantCulture);
    }
}
