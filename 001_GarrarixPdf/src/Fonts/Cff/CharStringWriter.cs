/*
 * Turns a flat list of outline records into Type 2 charstring bytes. Write walks the records,
 * checks that each one is complete, converts every point to 16.16 fixed point with Fixed, and
 * writes it through Number as a delta from the previous point, then the record's operator byte.
 * The current point px, py carries across records, so every coordinate is relative to the one
 * before it. The output ends with endchar and comes back with the bounds, rounded outward.
 */
namespace Garrarix.Pdf.Fonts.Cff;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Encodes outline records as a Type 2 charstring. A record is a kind (0 move, 1 line,
/// 2 curve) followed by its points; moves and lines take one point, a curve takes three
/// and becomes an rrcurveto.
/// </summary>
internal static class CharStringWriter
{
    private const int RLineTo = 0x05;

    private const int RRCurveTo = 0x08;

    private const int EndChar = 0x0E;

    private const int RMoveTo = 0x15;

    /// <summary>
    /// Encodes the records with 16.16 fixed-point coordinates, and returns the charstring
    /// with the outline's bounds.
    /// </summary>
    public static CharStringResult Write(IReadOnlyList<double> records)
    {
        var output = new ArrayBufferWriter<byte>(16 + (4 * records.Count));
        // The previous point, in fixed-point units. It starts at the origin, so the first delta is
        // the first point itself.
        long px = 0, py = 0;
        var hasContour = false;

        // If no point is read, minX stays at MaxValue and the box is left as default.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        int i = 0;
        while (i < records.Count)
        {
            var kind = (int)records[i];
            var points = kind == 2 ? 3 : 1;

            // The kind is truncated to an int. A curve needs 1 + 6 values, so a curve at index i
            // fits only when i + 7 is at most the count.
            if (kind is < 0 or > 2 || (i + 1 + (2 * points)) > records.Count)
            {
                throw new InvalidDataException("An outline record is cut short.");
            }

            // An outline that does not start with a move opens its contour with a zero move.
            if (kind != 0 && !hasContour)
            {
                Number(output, 0);
                Number(output, 0);
                Operator(output, RMoveTo);
            }

            hasContour = true;

            for (var p = 0; p < points; p++)
            {
                var x = records[i + 1 + (2 * p)];
                var y = records[i + 2 + (2 * p)];
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);

                // Deltas are taken between rounded fixed values, not raw doubles, so rounding does
                // not build up: the deltas always add up to the last rounded point.
                var cx = Fixed(x);
                var cy = Fixed(y);
                Number(output, cx - px);
                Number(output, cy - py);
                px = cx;
                py = cy;
            }

            Operator(output, kind switch { 0 => RMoveTo, 1 => RLineTo, _ => RRCurveTo });
            i += 1 + (2 * points);
        }

        Operator(output, EndChar);

        // Example: points (0.5, -1.2) and (10.1, 3) give the box (0, -2, 11, 3).
        var box = minX == double.MaxValue
            ? default
            : new FontBoundingBox(
                (int)Math.Floor(minX),
                (int)Math.Floor(minY),
                (int)Math.Ceiling(maxX),
                (int)Math.Ceiling(maxY));

        return new CharStringResult(output.WrittenSpan.ToArray(), box);
    }

    private static long Fixed(double value)
    {
        var scaled = Math.Round(value * 65536.0);

        // Keeping each coordinate within ±(2^30 - 1) keeps the difference of any two inside an
        // int. The infinities also fail this test.
        if (double.IsNaN(scaled) || Math.Abs(scaled) > 1073741823.0)
        {
            throw new InvalidDataException("An outline coordinate is out of the range of a charstring number.");
        }

        return (long)scaled;
    }

    // Deltas are 16.16 fixed-point values. An integral delta that fits a short takes the
    // shortest integer form; any other is written as a 255 fixed-point number.
    private static void Number(ArrayBufferWriter<byte> output, long value)
    {
        if (value is < int.MinValue or > int.MaxValue)
        {
            throw new InvalidDataException("An outline delta is out of the range of a charstring number.");
        }

        // Zero low bits mean a whole number. Example: 3.0 is 196608, whole is 3, and it is written
        // as the single byte 142.
        if ((value & 0xFFFF) == 0)
        {
            var whole = value >> 16;

            if (whole is >= short.MinValue and <= short.MaxValue)
            {
                var i = (int)(value >> 16);

                if (i is >= -107 and <= 107)
                {
                    // Example: -107 is written as 32 and 107 as 246.
                    output.Write([(byte)(i + 139)]);
                    return;
                }
                else if (i is > 107 and <= 1131)
                {
                    // Example: 108 is written as 247, 0, and 1131 as 250, 255.
                    output.Write(
                    [
                        (byte)(((i - 108) >> 8) + 247),
                        (byte)(i - 108),
                    ]);
                    return;
                }
                else if (i is >= -1131 and < 0)
                {
                    // Example: -108 is written as 251, 0, and -1131 as 254, 255.
                    output.Write(
                    [
                        (byte)(((-i - 108) >> 8) + 251),
                        (byte)(-i - 108),
                    ]);
                    return;
                }
                else
                {
                    // Operator 28, then the value as a big-endian 16-bit two's complement number.
                    output.Write(
                    [
                        (byte)28,
                        (byte)(i >> 8),
                        (byte)i,
                    ]);
                    return;
                }
            }
        }

        // A fraction, or a whole number outside the short range, is written as 255 and four
        // big-endian bytes. Example: 0.5 is 0x8000, written as 255, 0, 0, 128, 0.
        var value32 = (int)value;
        output.Write(
        [
            (byte)255,
            (byte)(value32 >> 24),
            (byte)(value32 >> 16),
            (byte)(value32 >> 8),
            (byte)value32,
        ]);
    }

    private static void Operator(ArrayBufferWriter<byte> output, int op) => output.Write([(byte)op]);
}
