using System.Buffers.Binary;

namespace Garrarix.Pdf.Imaging.Codecs;

/// <summary>Reads what the codecs need from EXIF data: the orientation tag (0x0112) of the first image directory.</summary>
internal static class ExifReader
{
    /// <summary>
    /// The orientation EXIF data states, with or without the <c>Exif\0\0</c> prefix of a JPEG
    /// APP1 segment; <see cref="ImageOrientation.Normal"/> where it states none or is damaged.
    /// </summary>
    public static ImageOrientation ReadOrientation(ReadOnlySpan<byte> exif)
    {
        if (exif.StartsWith("Exif\0\0"u8))
        {
            exif = exif[6..];
        }
        // The TIFF header: the byte order, 42, and the offset of the first directory.
        if (exif.Length < 8)
        {
            return ImageOrientation.Normal;
        }
        bool little = exif[0] == (byte)'I' && exif[1] == (byte)'I';
        if (!little && !(exif[0] == (byte)'M' && exif[1] == (byte)'M'))
        {
            return ImageOrientation.Normal;
        }
        static ushort U16(ReadOnlySpan<byte> data, bool little, int at) =>
            little ? BinaryPrimitives.ReadUInt16LittleEndian(data[at..]) : BinaryPrimitives.ReadUInt16BigEndian(data[at..]);
        static uint U32(ReadOnlySpan<byte> data, bool little, int at) =>
            little ? BinaryPrimitives.ReadUInt32LittleEndian(data[at..]) : BinaryPrimitives.ReadUInt32BigEndian(data[at..]);
        if (U16(exif, little, 2) != 42)
        {
            return ImageOrientation.Normal;
        }
        long directory = U32(exif, little, 4);
        if (directory < 8 || directory + 2 > exif.Length)
        {
            return ImageOrientation.Normal;
        }
        int count = U16(exif, little, (int)directory);
        for (int i = 0; i < count; i++)
        {
            long entry = directory + 2 + 12L * i;
            if (entry + 12 > exif.Length)
            {
                break;
            }
            // Orientation is one SHORT, stored in the first two bytes of the value field.
            if (U16(exif, little, (int)entry) == 0x0112 && U16(exif, little, (int)entry + 2) == 3)
            {
                int value = U16(exif, little, (int)entry + 8);
                return value is >= 1 and <= 8 ? (ImageOrientation)value : ImageOrientation.Normal;
            }
        }
        return ImageOrientation.Normal;
    }
}
