namespace Garrarix.Pdf.Licensing
{
    /// <summary>
    /// A point on the twisted Edwards curve -x^2 + y^2 = 1 + d x^2 y^2 (d = -121665/121666)
    /// that Ed25519 is defined over, in extended coordinates (X : Y : Z : T) with
    /// x = X/Z, y = Y/Z, x y = T/Z (Hisil et al.).
    /// </summary>
    /// <remarks>
    /// Only what signature verification needs: decoding a public key, decoding R, adding,
    /// doubling, multiplying by a scalar, and comparing in a cofactored way. A verification
    /// touches only public values, so nothing here is constant-time.
    /// </remarks>
    internal readonly struct EdwardsPoint
    {
        /// <summary>
        /// Extended coordinates: x = X/Z, y = Y/Z, and T = XY/Z holds for every point built here.
        /// </summary>
        private readonly FieldElement _x;
        private readonly FieldElement _y;
        private readonly FieldElement _z;
        private readonly FieldElement _t;

        private EdwardsPoint(FieldElement x, FieldElement y, FieldElement z, FieldElement t)
        {
            _x = x;
            _y = y;
            _z = z;
            _t = t;
        }

        /// <summary>
        /// (0, 1) in extended form: X = 0, Y = 1, Z = 1, T = 0.
        /// </summary>
        public static EdwardsPoint Identity
            => new(FieldElement.Zero, FieldElement.One, FieldElement.One, FieldElement.Zero);

        public static EdwardsPoint Base => Curve.BasePoint;

        /// <summary>
        /// Decodes a 32-byte encoding per RFC 8032 5.1.3. False unless the bytes name a point
        /// of the curve whose y is below p (the non-canonical twins are separate encodings of
        /// the same point and must not be accepted as distinct keys).
        /// </summary>
        public static bool TryDecode(ReadOnlySpan<byte> encoded, out EdwardsPoint point)
        {
            point = default;
            if (encoded.Length != Ed25519.PublicKeyLength || !IsCanonicalY(encoded))
                return false;

            // The top bit of the last byte carries the sign of x; y is the remaining 255 bits.
            bool signBit = encoded[31] >> 7 != 0;
            FieldElement y = FieldElement.FromBytes(encoded);

            // x^2 = (y^2 - 1) / (d y^2 + 1)
            FieldElement ySquared = y.Square();
            FieldElement numerator = ySquared - FieldElement.One;
            FieldElement denominator = Curve.D * ySquared + FieldElement.One;

            // u v^3 (u v^7)^((p-5)/8) is the candidate root; Ed25519 has p = 5 (mod 8).
            FieldElement v3 = denominator.Square() * denominator;
            FieldElement v7 = v3.Square() * denominator;
            FieldElement x = numerator * v3 * (numerator * v7).Pow(FieldElement.Exponents.PMinus5Over8);

            FieldElement check = denominator * x.Square();
            // If v x^2 = u, the candidate is the root. If v x^2 = -u, multiplying by sqrt(-1)
            // gives it. Otherwise y names no curve point.
            if (!check.ValueEquals(numerator))
            {
                if (!check.ValueEquals(-numerator))
                    return false;
                x *= Curve.SqrtMinusOne;
            }

            // x = 0 with the sign bit set names no point (RFC 8032).
            if (x.IsZero && signBit)
                return false;

            // The root is negated when needed, so that its low bit matches the encoded sign.
            if (x.IsNegative != signBit)
                x = -x;

            // Z = 1, so T is simply x y.
            point = new EdwardsPoint(x, y, FieldElement.One, x * y);
            return true;
        }

        public void Encode(Span<byte> destination)
        {
            // The inversion brings the point back to affine form (Z = 1) before encoding.
            FieldElement zInverse = _z.Invert();
            FieldElement x = _x * zInverse;
            FieldElement y = _y * zInverse;

            y.ToBytes(destination);
            if (x.IsNegative)
            {
                // The sign of x goes into the top bit, which y's 255-bit encoding leaves clear.
                ref byte topByte = ref destination[31];
                topByte |= 0x80;
            }
        }

        /// <summary>
        /// p and q are the same point when X1 Z2 = X2 Z1 and Y1 Z2 = Y2 Z1 - no inversion.
        /// </summary>
        public bool PointEquals(EdwardsPoint other)
            => (_x * other._z).ValueEquals(other._x * _z) && (_y * other._z).ValueEquals(other._y * _z);

        /// <summary>p + q, for points over a curve with a = -1 (the add-2008-hwcd-3 formulas).</summary>
        public static EdwardsPoint operator +(EdwardsPoint p, EdwardsPoint q)
        {
            // 2d is precomputed in Curve.TwoD, which saves one multiplication per addition.
            FieldElement a = (p._y - p._x) * (q._y - q._x);
            FieldElement b = (p._y + p._x) * (q._y + q._x);
            FieldElement c = p._t * Curve.TwoD * q._t;
            FieldElement zz = p._z * q._z;
            FieldElement d = zz + zz;

            FieldElement e = b - a;
            FieldElement f = d - c;
            FieldElement g = d + c;
            FieldElement h = b + a;

            return new EdwardsPoint(e * f, g * h, f * g, e * h);
        }

        /// <summary>
        /// Negating x negates T as well, keeping T = XY/Z.
        /// </summary>
        public static EdwardsPoint operator -(EdwardsPoint p)
            => new(-p._x, p._y, p._z, -p._t);

        /// <summary>p + p (the dbl-2008-hwcd formulas with a = -1).</summary>
        public EdwardsPoint Double()
        {
            // Doubling does not read T, yet it still produces a valid T for the next addition.
            FieldElement xx = _x.Square();
            FieldElement yy = _y.Square();
            FieldElement zz = _z.Square();
            FieldElement zz2 = zz + zz;
            FieldElement xx_plus_yy = xx + yy;

            FieldElement e = xx_plus_yy - (_x + _y).Square();
            FieldElement f = xx - yy;
            FieldElement g = zz2 + f;

            return new EdwardsPoint(e * g, f * xx_plus_yy, g * f, e * xx_plus_yy);
        }

        /// <summary>
        /// [scalar] * this, by MSB-first double-and-add. Only public values pass through it.
        /// </summary>
        public EdwardsPoint Multiply(ReadOnlySpan<byte> scalar)
        {
            // An empty scalar yields the identity.
            EdwardsPoint result = Identity;
            for (int bit = scalar.Length * 8 - 1; bit >= 0; bit--)
            {
                result = result.Double();
                if ((scalar[bit >> 3] >> (bit & 7) & 1) != 0)
                    result += this;
            }

            return result;
        }

        /// <summary>
        /// <paramref name="a"/> times <paramref name="p"/> plus <paramref name="b"/> times
        /// <paramref name="q"/>, in one ladder with p + q precomputed (Shamir's trick).
        /// </summary>
        public static EdwardsPoint MultiplyAndAdd(
            ReadOnlySpan<byte> a, EdwardsPoint p, ReadOnlySpan<byte> b, EdwardsPoint q)
        {
            EdwardsPoint pq = p + q;
            EdwardsPoint result = Identity;

            // 64 * 4 = 256 bit positions: both scalars are read as 32 little-endian bytes, so both
            // must be at least that long.
            for (int bit = Ed25519.SignatureLength * 4 - 1; bit >= 0; bit--)
            {
                result = result.Double();

                // Bit n is bit (n & 7) of byte n >> 3, little-endian.
                int ai = a[bit >> 3] >> (bit & 7) & 1;
                int bi = b[bit >> 3] >> (bit & 7) & 1;

                // With both bits set, one addition of the precomputed p + q replaces two.
                if (ai != 0 && bi != 0)
                    result += pq;
                else if (ai != 0)
                    result += p;
                else if (bi != 0)
                    result += q;
            }

            return result;
        }

        /// <summary>Three doublings: the cofactorless check becomes cofactored.</summary>
        public EdwardsPoint MultiplyByCofactor() => Double().Double().Double();

        /// <summary>
        /// The encoding's y is "y mod p" and may exceed p; refuse those rather than reduce
        /// them, so each point has one accepted encoding.
        /// </summary>
        private static bool IsCanonicalY(ReadOnlySpan<byte> encoded)
        {
            // Only the single pattern 0x7F, then thirty 0xFF, then the low byte can reach p =
            // 2^255 - 19; any other top or middle byte is below p.
            if ((encoded[31] & 0x7F) != 0x7F || encoded[1..31].ContainsAnyExcept((byte)0xFF))
                return true;

            // A low byte below 237 keeps y below p.
            return encoded[0] < 0xED;
        }

        /// <summary>
        /// The curve's constants, computed rather than transcribed: d = -121665/121666 and
        /// sqrt(-1) = 2^((p-1)/4).
        /// </summary>
        private static class Curve
        {
            /// <summary>The encoding of x = 15112221349535400772501151409588531511454012693041857206046113283949847762202, y = 4/5.</summary>
            private static EdwardsPoint DecodeBase()
            {
                // This builds the base point's encoding and decodes it with the same routine used
                // for keys.
                Span<byte> encoded = stackalloc byte[Ed25519.PublicKeyLength];
                encoded.Fill(0x66);
                encoded[0] = 0x58;
                TryDecode(encoded, out EdwardsPoint point);
                return point;
            }

            /// <summary>
            /// d is computed as -121665 times the inverse of 121666 in the field.
            /// </summary>
            public static readonly FieldElement D = -FieldElement.FromSmall(121665) * FieldElement.FromSmall(121666).Invert();

            public static readonly FieldElement TwoD = D + D;

            public static readonly FieldElement SqrtMinusOne = FieldElement.FromSmall(2).Pow(FieldElement.Exponents.PMinus1Over4);

            /// <summary>
            /// Static fields initialise in textual order: D and SqrtMinusOne, which decoding uses,
            /// are ready before this line runs.
            /// </summary>
            public static readonly EdwardsPoint BasePoint = DecodeBase();
        }
    }
}
