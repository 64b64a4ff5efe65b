using System.Buffers.Binary;

namespace Garrarix.Pdf.Fonts.TrueType;

/// <summary>Writing simple glyf glyphs.</summary>
internal sealed partial class TrueTypeOutlines
{
    /// <summary>
    /// Encodes a simple glyph: the header with the points' bounds, the contour end indices, the
    /// instructions, then the flags and the x and y deltas, each delta in one byte where it fits.
    /// </summary>
    private static byte[] EncodeSimple(int[] contourEnds, GlyphPoint[] points, byte[] instructions)
    {
        var flags = new List<byte>(points.Length);
        var xs = new List<byte>(points.Length * 2);
        var ys = new List<byte>(points.Length * 2);
        int lastX = 0, lastY = 0;
        foreach (var point in points)
        {
            int x = (int)Math.Round(point.X), y = (int)Math.Round(point.Y);
            byte flag = point.OnCurve ? (byte)1 : (byte)0;
            flag |= Delta(x - lastX, xs, shortBit: 2, sameBit: 16);
            flag |= Delta(y - lastY, ys, shortBit: 4, sameBit: 32);
            flags.Add(flag);
            lastX = x;
            lastY = y;
        }

        var box = Bounds(points);
        var result = new byte[10 + 2 * contourEnds.Length + 2 + instructions.Length + flags.Count + xs.Count + ys.Count];
        var span = result.AsSpan();
        BinaryPrimitives.WriteInt16BigEndian(span, (short)contourEnds.Length);
        BinaryPrimitives.WriteInt16BigEndian(span[2..], (short)box.XMin);
        BinaryPrimitives.WriteInt16BigEndian(span[4..], (short)box.YMin);
        BinaryPrimitives.WriteInt16BigEndian(span[6..], (short)box.XMax);
        BinaryPrimitives.WriteInt16BigEndian(span[8..], (short)box.YMax);
        var at = 10;
        foreach (var end in contourEnds)
        {
            BinaryPrimitives.WriteUInt16BigEndian(span[at..], (ushort)end);
            at += 2;
        }
        BinaryPrimitives.WriteUInt16BigEndian(span[at..], (ushort)instructions.Length);
        at += 2;
        instructions.CopyTo(span[at..]);
        at += instructions.Length;
        flags.ToArray().CopyTo(span[at..]);
        at += flags.Count;
        xs.ToArray().CopyTo(span[at..]);
        at += xs.Count;
        ys.ToArray().CopyTo(span[at..]);
        return result;
    }

    // A zero delta is written as "same" with no bytes, a delta within ±255 as one byte with its
    // sign in the same bit, anything else as a signed 16-bit value.
    private static byte Delta(int delta, List<byte> output, byte shortBit, byte sameBit)
    {
        if (delta == 0) return sameBit;
        if (delta is >= -255 and <= 255)
        {
            output.Add((byte)Math.Abs(delta));
            return (byte)(shortBit | (delta > 0 ? sameBit : 0));
        }
        output.Add((byte)(delta >> 8));
        output.Add((byte)delta);
        return 0;
    }
}
