/*
 * Reads the color space signature and a readable description from raw ICC profile bytes, with all
 * integers big-endian. Description scans the tag table for a "desc" entry and decodes either an
 * ASCII text description or the first record of a multi-localized Unicode tag. It returns an empty
 * string whenever data is missing, truncated or of another type.
 */
using System.Buffers.Binary;
using System.Text;

namespace Garrarix.Pdf.Tools;

/// <summary>ICC profile headers and description tags.</summary>
internal static class IccProfiles
{
    /// <summary>
    /// Bytes 16 to 19 hold a four-character signature whose padding spaces are trimmed.
    /// </summary>
    public static string ColorSpace(ReadOnlySpan<byte> profile) =>
        profile.Length >= 20 ? Encoding.ASCII.GetString(profile.Slice(16, 4)).Trim() : string.Empty;

    public static string Description(ReadOnlySpan<byte> profile)
    {
        if (profile.Length < 132)
            return string.Empty;
        // The count is capped at 1000 so a corrupt value cannot drive a long loop, and the loop
        // also stops once an entry runs past the data.
        var tagCount = (int)Math.Min(ReadUInt32(profile, 128), 1000u);
        for (var i = 0; i < tagCount; i++)
        {
            // Each tag entry is 12 bytes: signature, offset and length. For example, the third
            // entry starts at 132 + 24 = 156.
            var entry = 132 + i * 12;
            if (entry + 12 > profile.Length)
                break;
            if (!profile.Slice(entry, 4).SequenceEqual("desc"u8))
                continue;
            var offset = ReadUInt32(profile, entry + 4);
            var length = ReadUInt32(profile, entry + 8);
            // The sum is checked in ulong so a huge offset cannot wrap. A bad first "desc" entry
            // ends the search instead of continuing.
            if (offset + (ulong)length > (ulong)profile.Length || length < 12)
                return string.Empty;
            var tag = profile.Slice((int)offset, (int)length);
            if (tag.Slice(0, 4).SequenceEqual("desc"u8))
            {
                // The ASCII count stored at byte 8 is clamped to the bytes after the 12-byte tag
                // header.
                var size = (int)Math.Min(ReadUInt32(tag, 8), (uint)(tag.Length - 12));
                return Encoding.ASCII.GetString(tag.Slice(12, size)).TrimEnd('\0').Trim();
            }
            if (tag.Slice(0, 4).SequenceEqual("mluc"u8) && tag.Length >= 28)
            {
                if (ReadUInt32(tag, 8) == 0) // number of mluc records
                    return string.Empty;
                // Only the first record is read: its length is at byte 20 and its offset, relative
                // to the tag start, is at byte 24.
                var size = (long)ReadUInt32(tag, 20);
                var valueOffset = (long)ReadUInt32(tag, 24);
                if (valueOffset + size > tag.Length)
                    return string.Empty;
                return Encoding.BigEndianUnicode.GetString(tag.Slice((int)valueOffset, (int)size)).TrimEnd('\0').Trim();
            }
            return string.Empty;
        }
        return string.Empty;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
}
