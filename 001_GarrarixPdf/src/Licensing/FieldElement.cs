using System.Buffers.Binary;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Arithmetic in the field of order 2^255 - 19 over five fifty-one-bit limbs. Every result is carried but not reduced, so the limbs of
/// two equal values can differ; only <see cref="ToBytes"/> produces the canonical form.
/// </summary>
/// <remarks>
/// Value-based: carried limbs can differ while describing the same field element, so <see cref="ValueEquals"/> compares the canonical bytes; use that, not <c>==</c>.
/// </remarks>
internal readonly struct FieldElement
{
    /// <summary>
    /// Limb i carries weight 2^(51·i). After a carry every limb is below 2^51 except limb 0, which
    /// may also hold the folded 19·carry.
    /// </summary>
    private const ulong Mask = (1UL << 51) - 1;

    /// <summary>The low limb of 2p, added before subtracting.</summary>
    private const ulong CorrectionLow = 4503599627370458UL;

    /// <summary>Each higher limb of 2p, added before subtracting.</summary>
    private const ulong CorrectionHigh = 4503599627370494UL;

    private readonly ulong _l0;
    private readonly ulong _l1;
    private readonly ulong _l2;
    private readonly ulong _l3;
    private readonly ulong _l4;

    private FieldElement(ulong l0, ulong l1, ulong l2, ulong l3, ulong l4)
    {
        _l0 = l0;
        _l1 = l1;
        _l2 = l2;
        _l3 = l3;
        _l4 = l4;
    }

    public static FieldElement Zero { get; } = default;

    public static FieldElement One { get; } = new(1, 0, 0, 0, 0);

    /// <summary>A small non-negative integer, already carried (it must be below 2^51).</summary>
    public static FieldElement FromSmall(ulong value) => new(value & Mask, value >> 51, 0, 0, 0);

    /// <summary>Decodes 32 little-endian bytes, clearing bit 255, which a field element never uses.</summary>
    public static FieldElement FromBytes(ReadOnlySpan<byte> bytes)
    {
        ulong low = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        ulong second = BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
        ulong third = BinaryPrimitives.ReadUInt64LittleEndian(bytes[16..]);
        ulong high = BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]);
        // Limb boundaries fall at bits 51, 102, 153 and 204, so each limb takes the top of one
        // word and the bottom of the next. Masking the last limb to 51 bits drops bit 255. Inputs
        // from p up to 2^255 - 1 are kept as they are and reduced only on output.
        return new FieldElement(low & Mask, (low >> 51 | second << 13) & Mask, (second >> 38 | third << 26) & Mask, (third >> 25 | high << 39) & Mask, (high >> 12) & Mask);
    }

    /// <summary>The canonical 32-byte little-endian encoding, reduced below the prime.</summary>
    public void ToBytes(Span<byte> destination)
    {
        ulong l0 = _l0, l1 = _l1, l2 = _l2, l3 = _l3, l4 = _l4;
        // Two passes are needed. The first can leave limb 0 above 2^51 from the folded carry. The
        // second brings the limbs under 2^51, so the value is below 2p.
        Carry(ref l0, ref l1, ref l2, ref l3, ref l4);
        Carry(ref l0, ref l1, ref l2, ref l3, ref l4);

        // The value is now below 2p. Adding 19 carries out of bit 255 exactly when it is p or more, and in that case the limbs of the sum,
        // with the carry dropped, are the value minus p.
        ulong t0 = l0 + 19, t1, t2, t3, t4, carry;
        // For the value p itself (limb 0 = 2^51 - 19, the rest 2^51 - 1), adding 19 ripples a
        // carry through every limb and out of the top. That leaves all limbs zero, which is p - p.
        carry = t0 >> 51; t0 &= Mask;
        t1 = l1 + carry; carry = t1 >> 51; t1 &= Mask;
        t2 = l2 + carry; carry = t2 >> 51; t2 &= Mask;
        t3 = l3 + carry; carry = t3 >> 51; t3 &= Mask;
        t4 = l4 + carry; carry = t4 >> 51; t4 &= Mask;
        if (carry != 0)
        {
            l0 = t0; l1 = t1; l2 = t2; l3 = t3; l4 = t4;
        }

        // Packing reverses FromBytes, with limbs starting at bits 0, 51, 102, 153 and 204. The
        // shifts lose nothing because each limb is now under 2^51.
        BinaryPrimitives.WriteUInt64LittleEndian(destination, l0 | l1 << 51);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..], l1 >> 13 | l2 << 38);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[16..], l2 >> 26 | l3 << 25);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[24..], l3 >> 39 | l4 << 12);
    }

    /// <summary>Whether this element is zero. Touches every byte.</summary>
    public bool IsZero
    {
        get
        {
            Span<byte> bytes = stackalloc byte[32];
            ToBytes(bytes);
            return bytes.ContainsAnyExcept((byte)0) is false;
        }
    }

    /// <summary>Whether the canonical encoding has its low bit set.</summary>
    public bool IsNegative
    {
        get
        {
            Span<byte> bytes = stackalloc byte[32];
            ToBytes(bytes);
            // Because p is odd, a non-zero x and p - x always have opposite low bits, so this bit
            // tells an element from its negation.
            return (bytes[0] & 1) is not 0;
        }
    }

    /// <summary>
    /// Whether the two elements are the same value. This compares the canonical encodings rather than the limbs, which is what makes it
    /// mean anything: equal values can be carried in different limbs. Callers must use this instead of <c>==</c>.
    /// </summary>
    public bool ValueEquals(FieldElement other)
    {
        Span<byte> mine = stackalloc byte[32];
        Span<byte> theirs = stackalloc byte[32];
        ToBytes(mine);
        other.ToBytes(theirs);
        return mine.SequenceEqual(theirs);
    }

    public static FieldElement operator +(FieldElement a, FieldElement b)
    {
        // Limbs under 2^52 sum to under 2^53, far from overflow, and one carry pass restores the
        // usual bound.
        ulong l0 = a._l0 + b._l0, l1 = a._l1 + b._l1, l2 = a._l2 + b._l2, l3 = a._l3 + b._l3, l4 = a._l4 + b._l4;
        Carry(ref l0, ref l1, ref l2, ref l3, ref l4);
        return new FieldElement(l0, l1, l2, l3, l4);
    }

    /// <summary>
    /// Subtracts without underflowing: a multiple of the prime is added first, every limb of which is large enough that no limb of the
    /// subtrahend exceeds it, so no limb goes negative and none needs a data-dependent fix-up.
    /// </summary>
    public static FieldElement operator -(FieldElement a, FieldElement b)
    {
        // Worked: Zero - One gives limb 0 = (2^52 - 38) - 1 and limbs 1-4 = 2^52 - 2. That is 2p -
        // 1, which carries to p - 1.
        ulong l0 = (a._l0 + CorrectionLow) - b._l0, l1 = (a._l1 + CorrectionHigh) - b._l1, l2 = (a._l2 + CorrectionHigh) - b._l2,
              l3 = (a._l3 + CorrectionHigh) - b._l3, l4 = (a._l4 + CorrectionHigh) - b._l4;
        Carry(ref l0, ref l1, ref l2, ref l3, ref l4);
        return new FieldElement(l0, l1, l2, l3, l4);
    }

    public static FieldElement operator -(FieldElement a) => Zero - a;

    /// <summary>
    /// The schoolbook product with the high half folded back using 2^255 = 19, done straight into five <see cref="UInt128"/>s rather than
    /// through a limb array; every limb is under 2^52, so even a folded product is under 2^109 and five of them together under 2^112,
    /// well clear of an overflow.
    /// </summary>
    public static FieldElement operator *(FieldElement a, FieldElement b)
    {
        ulong a0 = a._l0, a1 = a._l1, a2 = a._l2, a3 = a._l3, a4 = a._l4;
        ulong b0 = b._l0, b1 = b._l1, b2 = b._l2, b3 = b._l3, b4 = b._l4;
        // A term a_i·b_j with i + j ≥ 5 lands at 2^(255 + 51·(i + j - 5)), which is 19·2^(51·(i +
        // j - 5)) modulo p, so those limbs of b are pre-scaled by 19.
        ulong b1Folded = b1 * 19, b2Folded = b2 * 19, b3Folded = b3 * 19, b4Folded = b4 * 19;

        UInt128 t0 = Mul(a0, b0) + Mul(a1, b4Folded) + Mul(a2, b3Folded) + Mul(a3, b2Folded) + Mul(a4, b1Folded);
        UInt128 t1 = Mul(a0, b1) + Mul(a1, b0) + Mul(a2, b4Folded) + Mul(a3, b3Folded) + Mul(a4, b2Folded);
        UInt128 t2 = Mul(a0, b2) + Mul(a1, b1) + Mul(a2, b0) + Mul(a3, b4Folded) + Mul(a4, b3Folded);
        UInt128 t3 = Mul(a0, b3) + Mul(a1, b2) + Mul(a2, b1) + Mul(a3, b0) + Mul(a4, b4Folded);
        UInt128 t4 = Mul(a0, b4) + Mul(a1, b3) + Mul(a2, b2) + Mul(a3, b1) + Mul(a4, b0);

        ulong r0 = (ulong)t0 & Mask; t1 += (ulong)(t0 >> 51);
        ulong r1 = (ulong)t1 & Mask; t2 += (ulong)(t1 >> 51);
        ulong r2 = (ulong)t2 & Mask; t3 += (ulong)(t2 >> 51);
        ulong r3 = (ulong)t3 & Mask; t4 += (ulong)(t3 >> 51);
        // The carry out of limb 4 wraps to limb 0 times 19. t4 holds no folded terms, so its carry
        // stays under 2^57 and the product fits a ulong.
        ulong r4 = (ulong)t4 & Mask; r0 += (ulong)(t4 >> 51) * 19;
        // One more step moves limb 0's overflow into limb 1. Limb 1 may end slightly above 2^51,
        // which is still under the 2^52 bound the multiplication assumes.
        r1 += r0 >> 51; r0 &= Mask;
        return new FieldElement(r0, r1, r2, r3, r4);
    }

    public FieldElement Square() => this * this;

    /// <summary>Raises to an exponent held little-endian, most significant bit first.</summary>
    public FieldElement Pow(ReadOnlySpan<byte> exponent)
    {
        FieldElement result = One;
        // Left-to-right square-and-multiply. Squaring the initial One is harmless, and the number
        // of squarings depends only on the exponent's length.
        for (int bit = exponent.Length * 8 - 1; bit >= 0; bit--)
        {
            result = result.Square();
            // Bit n lives in byte n / 8, at position n % 8 within it.
            if (((exponent[bit >> 3] >> (bit & 7)) & 1) is not 0)
            {
                result *= this;
            }
        }

        return result;
    }

    /// <summary>The multiplicative inverse of a non-zero element: by Fermat, x^(p-2). The inverse of zero is zero.</summary>
    public FieldElement Invert() => Pow(Exponents.PMinus2);

    private static UInt128 Mul(ulong a, ulong b)
    {
        // BigMul gives the full 128-bit product, which limb products need once they pass 2^64.
        ulong high = Math.BigMul(a, b, out ulong low);
        return new UInt128(high, low);
    }

    private static void Carry(ref ulong h0, ref ulong h1, ref ulong h2, ref ulong h3, ref ulong h4)
    {
        ulong carry = h0 >> 51; h0 &= Mask;
        h1 += carry; carry = h1 >> 51; h1 &= Mask;
        h2 += carry; carry = h2 >> 51; h2 &= Mask;
        h3 += carry; carry = h3 >> 51; h3 &= Mask;
        h4 += carry; carry = h4 >> 51; h4 &= Mask;
        // The carry out of limb 4 counts multiples of 2^255, each folded back as 19. Limb 0 is
        // left unmasked, so it can exceed 2^51 by up to 19 times that carry.
        h0 += carry * 19;
    }

    internal static class Exponents
    {
        /// <summary>p - 2, for inversion.</summary>
        public static ReadOnlySpan<byte> PMinus2 => [0xEB, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x7F];

        /// <summary>(p - 5) / 8, for the square root's exponent.</summary>
        public static ReadOnlySpan<byte> PMinus5Over8 => [0xFD, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x0F];

        /// <summary>(p - 1) / 4.</summary>
        public static ReadOnlySpan<byte> PMinus1Over4 => [0xFB, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x1F];
    }
}
