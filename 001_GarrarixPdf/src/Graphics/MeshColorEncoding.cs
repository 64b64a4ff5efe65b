namespace Garrarix.Pdf.Graphics;

using System.Buffers.Binary;

/// <summary>How a mesh vertex' colour components are packed into bytes.</summary>
/// <remarks>
/// Indexed spaces write their index in one byte (the same convention inline images
/// use); every other space gets two bytes per component, mapped onto that component's
/// decode range so no precision gets lost.
/// </remarks>
internal readonly struct MeshColorEncoding
{
    private readonly PdfColorSpace _space;

    public MeshColorEncoding(PdfColorSpace space)
    {
        _space = space;
        Count = space.ComponentCount;
        Bits = space is IndexedColorSpace ? 8 : 16;
    }

    public int Count { get; }

    public int Bits { get; }

    /// <summary>
    /// An RGB space packs into 3 × 16 / 8 = 6 bytes per vertex; the destination given to Write must
    /// hold this many.
    /// </summary>
    public int Bytes => Count * Bits / 8;

    public void WriteDecode(Span<double> decode)
    {
        for (int i = 0; i < Count; i++)
        {
            // Indexed colours decode over 0 to 255, so the stored index comes back unchanged
            // rather than being mapped onto the space's range.
            if (Bits == 8)
            {
                decode[2 * i] = 0;
                decode[2 * i + 1] = (1 << Bits) - 1;
            }
            else
            {
                (double low, double high) = _space.GetRange(i);
                decode[2 * i] = low;
                decode[2 * i + 1] = high;
            }
        }
    }

    public void Write(PdfColor color, Span<byte> destination)
    {
        if (Bits == 8)
        {
            destination[0] = (byte)Math.Clamp(Math.Round(color[0]), 0, 255);
            return;
        }

        for (int i = 0; i < Count; i++)
        {
            (double low, double high) = _space.GetRange(i);
            // Maps low onto 0 and high onto 65535: in a 0 to 1 range, 0.5 gives 32767.5, which
            // rounds to 32768.
            double value = (color[i] - low) / (high - low) * ushort.MaxValue;
            BinaryPrimitives.WriteUInt16BigEndian(destination[(2 * i)..], (ushort)Math.Round(value));
        }
    }
}
