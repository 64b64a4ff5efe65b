using System.Buffers.Binary;
using System.Text;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// An ICC version 2.1 display profile for sRGB (IEC 61966-2-1), built from the standard's
/// primaries (adapted to the D50 connection space) and its transfer curve, for output intents
/// and <c>/DefaultRGB</c> spaces. Version 2 keeps it valid for every PDF/A and PDF/X part.
/// </summary>
internal static class SrgbProfile
{
    /// <summary>
    /// Lazy in its default mode runs Build at most once, even when Bytes is first read from several
    /// threads.
    /// </summary>
    private static readonly Lazy<byte[]> Profile = new(Build);

    /// <summary>The profile's bytes.</summary>
    public static ReadOnlyMemory<byte> Bytes => Profile.Value;

    private static byte[] Build()
    {
        // The sRGB curve: linear below 0.04045, else a 2.4 power with an offset.
        var curve = new byte[12 + 1024 * 2];
        Encoding.ASCII.GetBytes("curv").CopyTo(curve, 0);
        BinaryPrimitives.WriteUInt32BigEndian(curve.AsSpan(8), 1024);
        for (int i = 0; i < 1024; i++)
        {
            double v = i / 1023.0;
            // Entry i samples i/1023, so at i = 1023 the value is 1.0 and is stored as 65535. At v
            // = 0.5 the power branch gives about 0.214, stored as roughly 14,000.
            double linear = v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            BinaryPrimitives.WriteUInt16BigEndian(curve.AsSpan(12 + 2 * i), (ushort)Math.Round(linear * 65535));
        }

        // The three TRC tags name the same curve array, so it is stored once.
        var tags = new List<(string Signature, byte[] Data)>
        {
            ("desc", Description("sRGB IEC61966-2.1")),
            ("cprt", Text("No copyright, use freely")),
            ("wtpt", Xyz(0.9505, 1.0, 1.0891)),
            ("rXYZ", Xyz(0.4361, 0.2225, 0.0139)),
            ("gXYZ", Xyz(0.3851, 0.7169, 0.0971)),
            ("bXYZ", Xyz(0.1431, 0.0606, 0.7141)),
            ("rTRC", curve),
            ("gTRC", curve),
            ("bTRC", curve),
        };

        // The tag table follows the 128-byte header as a 4-byte count plus 12 bytes per tag; with
        // nine tags it ends at 240.
        int tableEnd = 128 + 4 + 12 * tags.Count;
        // Keys are compared by reference, so the shared curve gets one offset that all three TRC
        // entries point at.
        var offsets = new Dictionary<byte[], int>(ReferenceEqualityComparer.Instance);
        int size = tableEnd;
        foreach (var (_, data) in tags)
        {
            if (!offsets.ContainsKey(data))
            {
                offsets[data] = size;
                // Lengths round up to a multiple of 4: the 33-byte cprt tag takes 36 bytes, and
                // the padding stays zero because new arrays are zeroed.
                size += (data.Length + 3) & ~3;
            }
        }

        var profile = new byte[size];
        var span = profile.AsSpan();
        // Header fields not written here stay zero; the D50 illuminant goes at byte 68.
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)size);
        BinaryPrimitives.WriteUInt32BigEndian(span[8..], 0x02100000);
        Encoding.ASCII.GetBytes("mntrRGB XYZ ").CopyTo(span[12..]);
        Encoding.ASCII.GetBytes("acsp").CopyTo(span[36..]);
        WriteXyz(span[68..], 0.9642, 1.0, 0.8249);
        BinaryPrimitives.WriteUInt32BigEndian(span[128..], (uint)tags.Count);
        for (int i = 0; i < tags.Count; i++)
        {
            var entry = span[(132 + 12 * i)..];
            Encoding.ASCII.GetBytes(tags[i].Signature).CopyTo(entry);
            // Each entry stores the tag's offset and its unpadded length.
            BinaryPrimitives.WriteUInt32BigEndian(entry[4..], (uint)offsets[tags[i].Data]);
            BinaryPrimitives.WriteUInt32BigEndian(entry[8..], (uint)tags[i].Data.Length);
        }
        foreach (var (data, offset) in offsets)
        {
            data.CopyTo(profile, offset);
        }
        return profile;
    }

    /// <summary>A textDescriptionType: the ASCII description, with empty Unicode and ScriptCode parts.</summary>
    private static byte[] Description(string text)
    {
        // Beyond the text and its null, the array holds 8 bytes of Unicode language code and
        // count, 3 bytes of ScriptCode code and count, and a 67-byte ScriptCode field, all left
        // zero.
        var data = new byte[12 + text.Length + 1 + 8 + 3 + 67];
        Encoding.ASCII.GetBytes("desc").CopyTo(data, 0);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), (uint)text.Length + 1);
        Encoding.ASCII.GetBytes(text).CopyTo(data, 12);
        return data;
    }

    /// <summary>A textType: ASCII text ending in a null byte.</summary>
    private static byte[] Text(string text)
    {
        var data = new byte[8 + text.Length + 1];
        Encoding.ASCII.GetBytes("text").CopyTo(data, 0);
        Encoding.ASCII.GetBytes(text).CopyTo(data, 8);
        return data;
    }

    /// <summary>An XYZType holding one colour.</summary>
    private static byte[] Xyz(double x, double y, double z)
    {
        var data = new byte[20];
        Encoding.ASCII.GetBytes("XYZ ").CopyTo(data, 0);
        WriteXyz(data.AsSpan(8), x, y, z);
        return data;
    }

    private static void WriteXyz(Span<byte> target, double x, double y, double z)
    {
        // Values are s15Fixed16 numbers: 0.9642 × 65536 = 63189.8 is written as 63190.
        BinaryPrimitives.WriteInt32BigEndian(target, (int)Math.Round(x * 65536));
        BinaryPrimitives.WriteInt32BigEndian(target[4..], (int)Math.Round(y * 65536));
        BinaryPrimitives.WriteInt32BigEndian(target[8..], (int)Math.Round(z * 65536));
    }
}
