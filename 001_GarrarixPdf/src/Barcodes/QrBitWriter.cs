namespace Garrarix.Pdf.Barcodes;

/// <summary>A growing big-endian bit stream, as the QR symbols lay their data down.</summary>
internal sealed class QrBitWriter
{
    private readonly List<bool> _bits = [];

    /// <summary>The number of bits written.</summary>
    public int Length => _bits.Count;

    /// <summary>Appends the low <paramref name="count"/> bits of <paramref name="value"/>, most significant first.</summary>
    public void Append(int value, int count)
    {
        if (count is < 0 or > 31 || value >> count != 0)
            throw new ArgumentOutOfRangeException(nameof(value), value, $"The value does not fit in {count} bits.");
        for (int i = count - 1; i >= 0; i--) _bits.Add((value >> i & 1) != 0);
    }

    /// <summary>The bits packed into bytes, most significant bit first, the last byte padded with zeros.</summary>
    public byte[] ToBytes()
    {
        var bytes = new byte[(_bits.Count + 7) / 8];
        for (int i = 0; i < _bits.Count; i++)
            if (_bits[i]) bytes[i >> 3] |= (byte)(0x80 >> (i & 7));
        return bytes;
    }
}
