/*
 * Low-level readers for structures shared by the layout tables: coverage tables, class definitions
 * and 16-bit offsets. Each reads big-endian values from a span at absolute positions, and the two
 * table readers throw InvalidDataException on any format other than 1 and 2.
 */
using System;
using System.IO;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>
/// Helpers shared by the layout readers.
/// </summary>
internal static class Otl
{
    /// <summary>
    /// Return the index of <paramref name="glyph"/> in a coverage table,
    /// or -1 if the table does not contain it.
    /// </summary>
    public static int Coverage(ReadOnlySpan<byte> data, int offset, int glyph)
    {
        ushort format = BigEndian.U16(data, offset);
        ushort count = BigEndian.U16(data, offset + 2);
        int low = 0;
        // With a zero count high starts at -1, so neither search loop runs and the glyph is
        // reported as absent.
        int high = count - 1;

        if (format == 1)
        {
            // Format 1 is a sorted glyph array searched by bisection; the result is the position
            // of the match in the array.
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                ushort value = BigEndian.U16(data, offset + 4 + 2 * mid);
                if (value < glyph)
                {
                    low = mid + 1;
                }
                else if (value > glyph)
                {
                    high = mid - 1;
                }
                else
                {
                    return mid;
                }
            }

            return -1;
        }

        if (format == 2)
        {
            // Format 2 is a sorted list of six-byte ranges (first, last, start index); the search
            // moves up when a range's last glyph is below the target and down when its first glyph
            // is above it.
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                int record = offset + 4 + 6 * mid;
                ushort first = BigEndian.U16(data, record);
                if (BigEndian.U16(data, record + 2) < glyph)
                {
                    low = mid + 1;
                }
                else if (first > glyph)
                {
                    high = mid - 1;
                }
                else
                {
                    // The index counts on from the range's start index: for a range 10 to 20
                    // starting at index 3, glyph 12 gives 5.
                    return BigEndian.U16(data, record + 4) + glyph - first;
                }
            }

            return -1;
        }

        throw new InvalidDataException(
            $"A coverage table has the unknown format {format}.");
    }

    /// <summary>
    /// Return the class <paramref name="glyph"/> belongs to, 0 if the
    /// definition does not mention it.
    /// </summary>
    public static int Class(ReadOnlySpan<byte> data, int offset, int glyph)
    {
        // Offset16 yields 0 for a null offset, so a missing definition puts every glyph in class
        // 0.
        if (offset <= 0)
        {
            return 0;
        }

        ushort format = BigEndian.U16(data, offset);
        if (format == 1)
        {
            ushort start = BigEndian.U16(data, offset + 2);
            ushort count = BigEndian.U16(data, offset + 4);
            // Format 1 covers a run of count glyphs from start: with start 40 and count 3, glyph
            // 42 reads the third entry and glyph 43 gets class 0.
            int index = glyph - start;
            return index < 0 || index >= count
                ? 0 : BigEndian.U16(data, offset + 6 + 2 * index);
        }

        if (format == 2)
        {
            ushort count = BigEndian.U16(data, offset + 2);
            int low = 0;
            int high = count - 1;
            // Format 2 searches the same six-byte range layout as coverage format 2, but the third
            // field is the class itself.
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                int record = offset + 4 + 6 * mid;
                ushort first = BigEndian.U16(data, record);
                if (BigEndian.U16(data, record + 2) < glyph)
                {
                    low = mid + 1;
                }
                else if (first > glyph)
                {
                    high = mid - 1;
                }
                else
                {
                    return BigEndian.U16(data, record + 4);
                }
            }

            return 0;
        }

        throw new InvalidDataException(
            $"A class definition table has the unknown format {format}.");
    }

    /// <summary>
    /// Read a Offset16 and turn it into an absolute position, 0 for NULL.
    /// </summary>
    public static int Offset16(ReadOnlySpan<byte> data, int baseOffset, int at)
    {
        ushort offset = BigEndian.U16(data, at);
        // The stored offset is relative to baseOffset; adding it gives a position from the start
        // of the span.
        return offset == 0 ? 0 : baseOffset + offset;
    }
}
