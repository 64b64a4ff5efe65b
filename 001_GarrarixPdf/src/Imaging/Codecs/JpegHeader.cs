namespace Garrarix.Pdf.Imaging.Codecs;

/// <summary>
/// Reads the metadata the PDF writer needs before a JPEG goes in as <c>DCTDecode</c>: the frame size, the
/// <c>/Adobe</c> APP14 transform, the embedded ICC profile and the DPI.
/// </summary>
internal sealed record JpegHeader(
    int Width,
    int Height,
    int Components,
    bool HasAdobe,
    int AdobeTransform,
    ReadOnlyMemory<byte> IccProfile,
    (double X, double Y) Dpi
)
{
    /// <summary>
    /// Whether the component identifiers are ASCII <c>R</c>, <c>G</c> and <c>B</c> instead of the usual
    /// <c>1 2 3</c>.
    /// </summary>
    public bool RgbComponentIds { get; init; }

    /// <summary>The orientation the EXIF data gives, <see cref="ImageOrientation.Normal"/> when there is none.</summary>
    public ImageOrientation Orientation { get; init; } = ImageOrientation.Normal;

    /// <summary>
    /// The position of the two height bytes in the frame header when the original has height 0 with its
    /// line count in a DNL marker or <c>-1</c> when this is not such a stream.
    /// </summary>
    public int DnlHeightOffset { get; init; } = -1;

    /// <summary>The frame marker the stream was opened with.</summary>
    public byte FrameMarker { get; init; } = 0xC0;

    /// <summary>The sample precision of the frame, eight bits for what PDF can take.</summary>
    public byte Precision { get; init; } = 8;

    /// <summary>Whether the stream is of a kind PDF <c>DCTDecode</c> takes with nothing redone.</summary>
    public bool CanPassThrough => Precision == 8 && FrameMarker is >= 0xC0 and <= 0xC2;

    /// <summary>
    /// Reads the header from a JPEG stream. Segments other than the ones read here, <c>DQT</c> and <c>DHT</c>
    /// among them, are walked by their length field and never looked at, the walk stopping at the frame
    /// header. Throws <see cref="InvalidDataException"/> when <paramref name="data"/>
    /// has no JPEG start of image or no frame header.
    /// </summary>
    public static JpegHeader Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
        {
            throw new InvalidDataException("The data is not a JPEG file: it does not start with SOI.");
        }

        int offset = 2;
        var hasAdobe = false;
        var adobeTransform = 0;
        (double X, double Y) dpi = default;
        ImageOrientation orientation = ImageOrientation.Normal;
        // Keyed and sorted by sequence number, so chunks join in order whatever order they arrive
        // in. A repeated sequence number keeps the last chunk seen.
        SortedDictionary<int, byte[]>? iccChunks = null;

        // Four bytes are needed for the marker and its length field.
        while (offset + 4 <= data.Length)
        {
            if (data[offset] != 0xFF)
            {
                offset++; // Not the start of a marker: skipped byte by byte.
                continue;
            }

            byte marker = data[offset + 1];
            if (marker is 0x00 or 0x01 or >= 0xD0 and <= 0xD7 or 0xFF)
            {
                offset += marker == 0xFF ? 1 : 2; // A stuffed byte, a fill byte or a marker without a payload.
                continue;
            }

            if (marker is 0xD9 or 0xDA)
            {
                break; // The end of the image or the start of the scan data: the frame header is gone then.
            }

            int length = (data[offset + 2] << 8) | data[offset + 3];
            // A declared length running past the data is cut at the end of the data. A length
            // below 2 leaves the segment empty rather than slicing out of range.
            int end = Math.Min(data.Length, offset + 2 + length);
            int segmentStart = Math.Min(end, offset + 4);
            ReadOnlySpan<byte> segment = data.Slice(segmentStart, end - segmentStart);

            switch (marker)
            {
                case 0xE0 when segment.Length >= 12 && segment.StartsWith("JFIF\0"u8):
                    {
                        // The JFIF identifier is five bytes and the version two more, so the units
                        // byte is at 7 and the densities follow as 16-bit big-endian values.
                        int units = segment[7]; // 0 is a plain aspect ratio, 1 is dpi and 2 dots per centimetre.
                        double x = (segment[8] << 8) | segment[9];
                        double y = (segment[10] << 8) | segment[11];
                        if (units == 1)
                        {
                            dpi = (x, y);
                        }
                        else if (units == 2)
                        {
                            // Dots per centimetre become dots per inch: 118 per centimetre gives
                            // 299.72.
                            dpi = (x * 2.54, y * 2.54);
                        }
                        break;
                    }

                case 0xE1 when segment.StartsWith("Exif\0\0"u8):
                    orientation = ExifReader.ReadOrientation(segment);
                    break;

                case 0xEE when segment.Length >= 12 && segment.StartsWith("Adobe"u8):
                    hasAdobe = true;
                    // After "Adobe" come a two-byte version and two two-byte flag fields, leaving
                    // the transform byte at 11.
                    adobeTransform = segment[11];
                    break;

                // A profile split over several APP2 segments: each chunk names its sequence number and the
                // number of chunks, counted from 1, and is laid down bit for bit.
                case 0xE2 when segment.Length > 14 && segment.StartsWith("ICC_PROFILE\0"u8):
                    (iccChunks ??= [])[segment[12]] = segment[14..].ToArray();
                    break;

                // Lossless and arithmetic frames are still returned here, with CanPassThrough
                // false for them.
                case >= 0xC0 and <= 0xC3 or 0xC9 or 0xCA:
                    // Precision, height, width and component count take the first six bytes.
                    if (segment.Length < 6)
                    {
                        throw new InvalidDataException("The JPEG frame header is truncated.");
                    }

                    string? precisionError = Imaging.Jpeg.JpegDecoder.UnsupportedPrecision(marker, segment[0]);
                    if (precisionError is not null)
                    {
                        throw new InvalidDataException(precisionError);
                    }

                    int height = (segment[1] << 8) | segment[2];
                    int width = (segment[3] << 8) | segment[4];
                    // Each component takes three bytes (id, sampling, table) after the count at
                    // index 5, so the ids sit at 6, 9 and 12.
                    bool rgbIds = segment[5] == 3 && segment.Length >= 15 && segment[6] == (byte)'R'
                        && segment[9] == (byte)'G' && segment[12] == (byte)'B';

                    // A height of 0 leaves the number of lines to a DNL marker after the first scan.
                    int dnlHeightOffset = -1;
                    if (height == 0)
                    {
                        // The search starts at the end of this frame segment, since the DNL
                        // follows the first scan.
                        height = DnlHeight(data, offset + 2 + length);
                        // This is an offset into the whole of data. From the 0xFF at offset, it
                        // skips the marker byte, the two length bytes and the precision byte.
                        dnlHeightOffset = offset + 5; // The two height bytes, after the marker, length and precision bytes.
                    }

                    return new JpegHeader(width, height, segment[5], hasAdobe, adobeTransform, Join(iccChunks), dpi)
                    {
                        RgbComponentIds = rgbIds,
                        Orientation = orientation,
                        DnlHeightOffset = dnlHeightOffset,
                        FrameMarker = marker,
                        Precision = segment[0],
                    };

                // Hierarchical and arithmetic lossless frames are refused outright. Other markers
                // in this range, DHT among them, fall through and are skipped.
                case >= 0xC5 and <= 0xC7 or 0xCB or >= 0xCD and <= 0xCF:
                    throw new InvalidDataException(Garrarix.Pdf.Imaging.Jpeg.JpegDecoder.UnsupportedCoding(marker));
            }

            offset += 2 + length;
        }

        throw new InvalidDataException("The JPEG has no frame header.");
    }

    /// <summary>
    /// The number of lines given by the <c>DNL</c> marker after the first scan of <paramref name="data"/>,
    /// searched from <paramref name="from"/> on.
    /// </summary>
    private static int DnlHeight(ReadOnlySpan<byte> data, int from)
    {
        int offset = Math.Max(0, from);
        var inScanData = false;
        while (offset + 1 < data.Length)
        {
            if (data[offset] != 0xFF)
            {
                offset++;
                continue;
            }

            byte marker = data[offset + 1];
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }

            if (marker is >= 0xD0 and <= 0xD7 or 0x00)
            {
                offset += 2;
                continue;
            }

            // Once past a scan header, the first marker other than a restart or stuffed byte must
            // be the DNL. Anything else ends the search, as does too little data left to read a
            // length.
            if (inScanData && marker != 0xDC || marker == 0xD9 || offset + 3 >= data.Length)
            {
                break;
            }

            int length = (data[offset + 2] << 8) | data[offset + 3];
            if (marker == 0xDC) // DNL: the height 0 frame header's number of lines, at its very start.
            {
                // A DNL always has length 4: the two length bytes and the two line-count bytes.
                if (length != 4 || offset + 5 >= data.Length)
                {
                    break;
                }

                int height = (data[offset + 4] << 8) | data[offset + 5];
                // A DNL that itself gives 0 lines is rejected like a missing one.
                return height > 0 ? height : throw new InvalidDataException(
                    "The JPEG frame header has height 0 and no DNL marker gives the number of lines.");
            }

            inScanData = marker == 0xDA;
            offset += 2 + length;
        }

        throw new InvalidDataException("The JPEG frame header has height 0 and no DNL marker gives the number of lines.");
    }

    private static ReadOnlyMemory<byte> Join(SortedDictionary<int, byte[]>? chunks)
    {
        // The chunks are joined in the order of their sequence numbers.
        if (chunks is null || chunks.Count == 0)
        {
            // With no profile the result is an empty memory.
            return default;
        }

        byte[] profile = new byte[chunks.Values.Sum(c => c.Length)];
        int at = 0;
        foreach (byte[] chunk in chunks.Values)
        {
            chunk.CopyTo(profile, at);
            at += chunk.Length;
        }
        return profile;
    }
}
