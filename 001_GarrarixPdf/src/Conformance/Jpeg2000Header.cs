using System.Buffers.Binary;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// The header facts of a JPEG 2000 image - a JP2/JPX file or a bare codestream:
/// component count, bit depths and colour specifications.
/// </summary>
internal sealed class Jpeg2000Header
{
    // Upper bound on the boxes walked, so malformed input cannot keep the walk going.
    private const int MaxBoxes = 4096;

    private Jpeg2000Header(int channels, int[] bitDepths,
        List<Jpeg2000ColorSpec> colorSpecs, bool bareCodestream)
    {
        Channels = channels;
        BitDepths = bitDepths;
        ColorSpecs = colorSpecs;
        IsBareCodestream = bareCodestream;
    }

    /// <summary>Components, from the image-header box or <c>SIZ</c>'s component count.</summary>
    public int Channels { get; }

    /// <summary>
    /// Precision per component - the <c>bpcc</c> box, the image header's depth applied
    /// to every component, or <c>SIZ</c>'s <c>Ssiz</c> fields. Empty when the image
    /// header gives no usable single depth and there is no <c>bpcc</c> box.
    /// </summary>
    public int[] BitDepths { get; }

    /// <summary>Every colour-specification box, in the order they appear.</summary>
    public List<Jpeg2000ColorSpec> ColorSpecs { get; }

    /// <summary>
    /// Whether the bytes began with <c>FF4F FF51</c> rather than a <c>jP  </c> signature -
    /// a bare codestream like this carries no boxes at all, so there is nothing to
    /// assert about colour for it.
    /// </summary>
    public bool IsBareCodestream { get; }

    /// <param name="data">The image bytes, from the signature or the codestream's <c>FF4F</c> on.</param>
    /// <returns>
    /// Null when the buffer does not begin with a JPEG 2000 signature or codestream,
    /// or its boxes or <c>SIZ</c> marker cannot be read.
    /// </returns>
    public static Jpeg2000Header? TryRead(ReadOnlySpan<byte> data)
    {
        // SOC followed directly by SIZ: no boxes, so there are never any colour specifications.
        if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0x4F && data[2] == 0xFF && data[3] == 0x51)
            return ReadSiz(data, perComponent: null, colorSpecs: new List<Jpeg2000ColorSpec>(), bare: true);

        // The signature box is 12 bytes, and its type sits at offset 4.
        if (data.Length < 12 || BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4)) != 0x6A502020)   // "jP  "
            return null;

        var specs = new List<Jpeg2000ColorSpec>();
        // -1 means no ihdr was seen, which selects the SIZ path below.
        int channels = -1, depth = -1;
        int[] perComponent = null;
        // Fails only when an extended box length is cut off.
        if (!ReadBoxes(data, 0, ref channels, ref depth, ref perComponent, specs,
                       out int codestream, 0))
        {
            return null;
        }

        if (channels < 0)
        {
            // No image-header box: the codestream's own markers are authoritative.
            if (codestream < 0) return null;
            // Depths from a bpcc box still replace the SIZ ones.
            return ReadSiz(data.Slice(codestream), perComponent, specs, bare: false);
        }
        // The image-header box already settled how many components there are and how
        // deep, so every Ssiz in the codestream is redundant at best.
        int[] bits = perComponent
                  ?? (depth is >= 1 and <= 38 ? Enumerable.Repeat(depth, channels).ToArray() : Array.Empty<int>());
        // An ihdr depth byte of 255 became 0 here, so BitDepths is empty unless bpcc supplied
        // depths.
        return new Jpeg2000Header(channels, bits, specs, bareCodestream: false);
    }

    /// <summary>
    /// <see href="https://www.itu.int/rec/T-REC-T.800/en">ITU-T T.800</see>
    /// </summary>
    public static int? HeaderLength(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4) return null;
        if (data[0] == 0xFF && data[1] == 0x4F && data[2] == 0xFF && data[3] == 0x51) return SizLength(data, 0);
        if (data.Length < 12) return null;
        if (BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4)) != 0x6A502020) return 12;   // "jP  "

        long offset = 0;
        for (int n = 0; n < MaxBoxes; n++)
        {
            if (offset + 8 > data.Length) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.Slice((int)offset));
            uint type = BinaryPrimitives.ReadUInt32BigEndian(data.Slice((int)offset + 4));
            int advance = 8;
            if (size == 1)
            {
                if (offset + 16 > data.Length) return null;
                // Clamped so a length above long.MaxValue cannot turn negative.
                size = (long)Math.Min(BinaryPrimitives.ReadUInt64BigEndian(data.Slice((int)offset + 8)), long.MaxValue);
                advance = 16;
            }
            if (type == 0x6A703263)   // "jp2c"
                return offset + advance <= int.MaxValue - 8 ? SizLength(data, (int)offset + advance) : null;
            // A zero or too-short size would leave offset unchanged and repeat the same box
            // forever.
            if (size == 0 || size < advance) return null;
            // Keeps offset within int, so the (int)offset casts above stay valid.
            if (size > int.MaxValue - offset) return null;   // A box too large to walk - not one we should be trusting.
            offset += size;
        }

        // Reached only after MaxBoxes boxes with no jp2c.
        return offset <= int.MaxValue ? (int)offset : null;
    }

    private static int? SizLength(ReadOnlySpan<byte> data, int start)
    {
        // Needs SOC, the SIZ marker and the two-byte Lsiz. The result is the end of the SIZ
        // segment, for example start 0 and Lsiz 47 give 51.
        if (start + 6 > data.Length) return null;
        if (data[start] != 0xFF || data[start + 1] != 0x4F || data[start + 2] != 0xFF || data[start + 3] != 0x51) return start + 4;
        return start + 4 + BinaryPrimitives.ReadUInt16BigEndian(data.Slice(start + 4));
    }
    private static bool ReadBoxes(ReadOnlySpan<byte> data, int level,
        ref int channels, ref int depth, ref int[] perComponent,
        List<Jpeg2000ColorSpec> colorSpecs, out int codestream, int count)
    {
        codestream = -1;
        int offset = 0;
        // count is passed by value, so increments inside a nested jp2h never reach the caller's
        // count.
        while (offset + 8 <= data.Length && count++ < MaxBoxes)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset));
            uint type = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + 4));
            int advance = 8;
            if (size == 1)
            {
                if (offset + 16 > data.Length) return false;
                // Values above long.MaxValue become negative and fall into the clamp below.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.Slice(offset + 8));
                advance = 16;
            }
            else if (size == 0)
            {
                // "The box extends to the end of the file" - so it must be the last one.
                size = data.Length - offset;
            }
            // Bad lengths are clamped to the rest of the buffer rather than failing, which makes
            // the box the last one read.
            if (size < advance || size > data.Length - offset)
            {
                size = data.Length - offset;
                if (size < advance) return false;
            }
            // size is at most the remaining length here, so the cast fits.
            var body = data.Slice(offset + advance, (int)(size - advance));

            switch (type)
            {
                case 0x6A703263:   // "jp2c"
                    // Offset is relative to this call's data. Nested calls discard it.
                    codestream = offset + advance;
                    return true;   // Everything after is a single codestream - there is never anything after it that matters.
                case 0x6A703268 when level == 0:   // "jp2h"
                {
                    // Recurse instead of scanning the whole buffer, or the profile bytes
                    // could answer a channel-count question instead.
                    ReadBoxes(body, 1, ref channels, ref depth, ref perComponent,
                              colorSpecs, out _, count);
                    break;
                }
                // Height 4, width 4, NC 2, BPC 1, then C, UnkC and IPR make 14 bytes. The top BPC
                // bit is the sign, so 0x07 and 0x87 both give 8. 255 means depths vary.
                case 0x69686472 when level == 1 && body.Length >= 14:   // "ihdr"
                    channels = BinaryPrimitives.ReadUInt16BigEndian(body.Slice(8));
                    depth = body[10] == 255 ? 0 : (body[10] & 127) + 1;
                    break;
                // The array length is the box length and is never checked against channels. A
                // later bpcc replaces an earlier one.
                case 0x62706363 when level == 1:   // "bpcc"
                    // Per-component depths, encoded as SIZ encodes them.
                    perComponent = new int[body.Length];
                    for (int i = 0; i < body.Length; i++) perComponent[i] = (body[i] & 127) + 1;
                    break;
                case 0x636F6C72 when level == 1 && body.Length >= 3:   // "colr"
                {
                    byte method = body[0];
                    // Bytes 0-2 are method, precedence and approximation. EnumCS follows only for
                    // method 1.
                    long enumerated = method == 1 && body.Length >= 7
                        ? BinaryPrimitives.ReadUInt32BigEndian(body.Slice(3))
                        : -1;
                    colorSpecs!.Add(new Jpeg2000ColorSpec(method, body[2], enumerated));
                    break;
                }
            }

            offset += (int)size;
        }

        // Running out of bytes or hitting MaxBoxes both succeed, with codestream left at -1.
        return true;
    }

    /// <summary>
    /// <see href="https://www.itu.int/rec/T-REC-T.800/en">ITU-T T.800</see>
    /// </summary>
    private static Jpeg2000Header? ReadSiz(ReadOnlySpan<byte> siz,
        int[] perComponent, List<Jpeg2000ColorSpec> colorSpecs, bool bare)
    {
        // Marker code (2) and length (2), then Rsiz (2), Xsiz (4), Ysiz (4).
        if (siz.Length >= 4 && siz[0] == 0xFF && siz[1] == 0x4F) siz = siz.Slice(2);
        // Marker 2, Lsiz 2, Rsiz 2 and eight 4-byte fields put Csiz at 38 and the first component
        // at 40.
        if (siz.Length < 40 || siz[0] != 0xFF || siz[1] != 0x51) return null;

        ushort components = BinaryPrimitives.ReadUInt16BigEndian(siz.Slice(38));
        // Csiz of 0 yields Channels 0 and no depths.
        var bits = new int[components];
        for (int i = 0; i < components; i++)
        {
            // Each component takes 3 bytes (Ssiz, XRsiz, YRsiz), and only Ssiz is read. A
            // truncated list returns null.
            int at = 40 + 3 * i;
            if (at >= siz.Length) return null;
            bits[i] = (siz[at] & 127) + 1;
        }
        return new Jpeg2000Header(components, perComponent ?? bits, colorSpecs, bare);
    }
}

/// <summary>
/// A <c>colr</c> box's colour specification, reduced to the method, the approximation
/// byte and the enumerated colourspace.
/// </summary>
/// <remarks>
/// The optional ICC profile bytes are left in the box unexamined - they answer a
/// different question from "is the space device-dependent".
/// </remarks>
/// <param name="Method">1 enumerated, 2 restricted ICC, 3 any ICC.</param>
/// <param name="Approximation">The box's approximation byte.</param>
/// <param name="EnumeratedColorSpace">
/// Present when <c>Method</c> is 1; -1 otherwise.
/// </param>
/// <see href="https://www.itu.int/rec/T-REC-T.801/en">ITU-T T.801</see>
internal readonly record struct Jpeg2000ColorSpec(int Method, int Approximation, long EnumeratedColorSpace);
