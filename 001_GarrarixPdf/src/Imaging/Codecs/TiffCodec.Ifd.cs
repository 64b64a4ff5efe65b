using System.Buffers.Binary;

namespace Garrarix.Pdf.Imaging.Codecs;

partial class TiffCodec
{
    /// <summary>One directory, everything a page draws on. Only the first instance of each
    /// entry counts, as libtiff insists.</summary>
    private sealed class Ifd(TiffFile file, Dictionary<int, (int Type, long Count, long ValueOrOffset, int ValueOffset)> entries)
    {
        /// <summary>Presence of a tag, whatever its value.</summary>
        public bool Has(int tag) => entries.ContainsKey(tag);

        /// <summary>The first value of an entry, or the fallback when it has none.</summary>
        public uint Get(int tag, uint fallback = 0)
        {
            var values = GetArray(tag);
            return values.Length == 0 ? fallback : values[0];
        }

        /// <summary>Reads an entry's values as unsigned integers; rationals give their numerators, 64-bit values clamp.</summary>
        public uint[] GetArray(int tag)
        {
            if (!entries.TryGetValue(tag, out var entry))
                return [];
            int size = TypeSize(entry.Type);
            // 2^24 values at most, which also keeps size × count within int range.
            if (size == 0 || entry.Count > (1 << 24))    // no legal array is this long
                return [];
            int count = (int)entry.Count;
            // The value is inline when it fits; three SHORTs, 6 bytes, sit at an offset in classic
            // TIFF but inline in BigTIFF.
            long o = size * count <= file.InlineBytes ? entry.ValueOffset : entry.ValueOrOffset;
            var values = new uint[count];
            for (int i = 0; i < count; i++)
                values[i] = entry.Type switch
                {
                    1 or 2 or 6 or 7 => file.Byte(o + i),
                    3 or 8 => file.UInt16(o + i * 2),
                    4 or 9 or 13 => file.UInt32(o + i * 4),
                    // 64-bit values clamp to 32 bits
                    16 or 17 or 18 => (uint)Math.Min(0xFFFFFFFFUL, file.UInt64(o + i * 8)),
                    5 or 10 => file.UInt32(o + i * 8),
                    _ => 0
                };
            return values;
        }

        /// <summary>Reads a number array in any numeric type, per the entry's own type.</summary>
        public double[] GetNumbers(int tag)
        {
            if (!entries.TryGetValue(tag, out var entry))
                return [];
            if (entry.Count < 1 || entry.Count > 64)      // no TIFF array is longer; bogus counts must not size small allocations
                return [];
            long o;
            double[] values;
            switch (entry.Type)
            {
                // floats and doubles, inline where they fit
                case 11 or 12:
                    // A float array inline only up to InlineBytes; one double fits inline in
                    // BigTIFF only.
                    o = TypeSize(entry.Type) * entry.Count <= file.InlineBytes ? entry.ValueOffset : entry.ValueOrOffset;
                    values = new double[entry.Count];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = entry.Type == 11 ? BitConverter.Int32BitsToSingle((int)file.UInt32(o + i * 4))
                                                     : BitConverter.Int64BitsToDouble((long)file.UInt64(o + i * 8));
                    return values;
                // rationals keep the precision a fraction carries (a zero denominator gives 0)
                case 5 or 10:
                    return GetRationals(tag);
                // integer types read as their two's complement values
                case 6 or 8 or 9: { int size2 = TypeSize(entry.Type) * 8; return [.. GetArray(tag).Select(v => (double)((long)v << 64 - size2 >> 64 - size2))]; }
                default:
                    return [.. GetArray(tag).Select(v => (double)v)];
            }
        }

        /// <summary>Reads a rational array (unsigned or signed); a zero denominator reads as 0.</summary>
        public double[] GetRationals(int tag)
        {
            if (!entries.TryGetValue(tag, out var entry) || entry.Type is not (5 or 10) || entry.Count < 1
                || entry.Count > 64)
                return [];
            long o = 8L * entry.Count <= file.InlineBytes ? entry.ValueOffset : entry.ValueOrOffset;
            var values = new double[entry.Count];
            for (int i = 0; i < values.Length; i++)
            {
                uint numerator = file.UInt32(o + i * 8), denominator = file.UInt32(o + i * 8 + 4);
                // Signed rationals read both halves as signed; 0xFFFFFFFF over 2 gives -0.5.
                values[i] = denominator is 0 ? 0 : entry.Type == 10 ? (int)numerator / (double)(int)denominator : numerator / (double)denominator;
            }
            return values;
        }

        /// <summary>The first value of a rational entry, or 0 when the tag is missing, not rational or has a zero denominator.</summary>
        public double GetRational(int tag)
        {
            if (!entries.TryGetValue(tag, out var entry) || entry.Type is not (5 or 10) || entry.Count < 1)
                return 0;
            // A rational takes 8 bytes, so it is inline only in BigTIFF.
            long o = 8 <= file.InlineBytes ? entry.ValueOffset : entry.ValueOrOffset;
            uint denominator = file.UInt32(o + 4);
            return denominator is 0 ? 0 : (double)file.UInt32(o) / denominator;
        }

        /// <summary>The raw bytes of an 8-bit entry, as read from the file.</summary>
        public ReadOnlyMemory<byte> GetBytes(int tag)
        {
            // Only 1-byte types give raw bytes; an empty result means the tag is missing or of
            // another type.
            if (!entries.TryGetValue(tag, out var entry) || TypeSize(entry.Type) != 1 || entry.Count <= 0)
                return default;
            long o = entry.Count <= file.InlineBytes ? entry.ValueOffset : entry.ValueOrOffset;
            return file.Slice((o, entry.Count));
        }

        /// <summary>
        /// Unknown types have size 0, which makes GetArray return nothing for them.
        /// </summary>
        internal static int TypeSize(int type) => type switch
        {
            1 or 2 or 6 or 7 => 1,
            3 or 8 => 2,
            4 or 9 or 11 or 13 => 4,
            5 or 10 or 12 or 16 or 17 or 18 => 8,
            _ => 0
        };
    }
}
