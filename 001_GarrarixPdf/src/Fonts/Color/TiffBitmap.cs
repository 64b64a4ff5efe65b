/*
 * Decodes the TIFF bytes of a color glyph bitmap into a PDF image XObject. Directory parses the
 * header and the first image directory. DecodeCore reads its tags, returns null for layouts
 * outside a narrow supported set, decompresses each strip into one zeroed raster and undoes
 * horizontal differencing. ToImage then expands the samples to 8-bit gray or RGB with an optional
 * alpha plane and passes them to PngBitmap.CreateImage. ReadSize and Decode turn format errors
 * into null instead of exceptions.
 */
namespace Garrarix.Pdf.Fonts.Color;

/// <summary>
/// A minimal baseline TIFF decoder for color glyph bitmaps: uncompressed, LZW, PackBits and Zip
/// strips of 1, 2, 4 or 8 bits per sample, gray, RGB or paletted, with an optional alpha sample.
/// </summary>
internal static class TiffBitmap
{
    /// <summary>
    /// Values applies this limit to the count of every tag it reads, not only the strip tags, so a
    /// forged count cannot force a huge int array.
    /// </summary>
    private const int MaxStrips = 65_536;
    /// <summary>Reads the dimensions of the image in a TIFF.</summary>
    public static (int Width, int Height)? ReadSize(ReadOnlySpan<byte> tiff)
    {
        // Only the header and two tags are parsed; a missing width or height falls back to 0 and
        // yields null.
        try
        {
            var directory = new Directory(tiff);
            var width = directory.Value(256, 0);
            var height = directory.Value(257, 0);
            return width > 0 && height > 0 ? (width, height) : null;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Decodes a TIFF into an image XObject, or returns null if the encoding is not supported.</summary>
    public static Graphics.PdfImageXObject? Decode(ReadOnlySpan<byte> tiff, long maxPixels = long.MaxValue)
    {
        try
        {
            return DecodeCore(tiff, maxPixels);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            return null;
        }
    }

    private static Graphics.PdfImageXObject? DecodeCore(ReadOnlySpan<byte> tiff, long maxPixels)
    {
        var ifd = new Directory(tiff);
        // 256/257 ImageWidth/Length, 258 BitsPerSample, 259 Compression, 262 PhotometricInterpretation,
        // 277 SamplesPerPixel, 278 RowsPerStrip, 284 PlanarConfiguration, 317 Predictor, 320 Colormap,
        // 322/323 tile geometry (not supported), 338 ExtraSamples, 273/279 StripOffsets/StripByteCounts.
        var width = ifd.Value(256, 0);
        var height = ifd.Value(257, 0);
        // Missing tags fall back to 1 bit, no compression, one sample, one strip for the whole
        // image, chunky layout, no predictor and BlackIsZero; photometric 0, 1 or 3 gives one
        // color channel and 2 gives three.
        var bits = ifd.Value(258, 1);
        var compression = ifd.Value(259, 1);
        var photometric = ifd.Value(262, 1);
        var samples = ifd.Value(277, 1);
        var rowsPerStrip = ifd.Value(278, int.MaxValue);
        var planar = ifd.Value(284, 1);
        var predictor = ifd.Value(317, 1);
        var extra = ifd.Value(338, 0);

        // 0 when the layout cannot be decoded here: photometrics other than bilevel, RGB or paletted
        // (CMYK, YCbCr, CIE L*a*b*, ...).
        var channels = photometric is 0 or 1 or 3 ? 1 :
            photometric == 2 ? 3 : 0;

        // plausibility first: a malformed file must not trigger a huge allocation
        if (
            channels == 0
            || width is <= 0 or > 4096 || height is <= 0 or > 4096
            || (long)width * height > maxPixels
            || planar != 1 || ifd.Has(322)
            || samples < channels || samples > channels + 1
            || bits is not (1 or 2 or 4 or 8)
            || bits != 8 && (samples != 1 || photometric == 2)
            || predictor is not (1 or 2) || predictor == 2 && bits != 8
            || compression is not (1 or 5 or 8 or 32773 or 32946))
            return null;
        // Strip offsets and byte counts are paired by index, so an empty list or lists of
        // different lengths reject the image.
        var offsets = ifd.Values(273);
        var byteCounts = ifd.Values(279);
        if (offsets.Length == 0 || offsets.Length != byteCounts.Length)
            return null;

        // A missing RowsPerStrip (int.MaxValue) becomes the height, meaning a single strip; zero
        // or negative becomes 1.
        rowsPerStrip = Math.Clamp(rowsPerStrip, 1, height);
        // Rows are padded to whole bytes: width 5, one sample and 2 bits give (10 + 7) / 8 = 2
        // bytes. The 4096 limit keeps sizes small: 4096 × 4 samples × 8 bits is a stride of 16384
        // bytes and 64 MiB in all.
        var stride = (width * samples * bits + 7) / 8;
        var pixels = new byte[(long)stride * height];
        // Extra strips past the last row are ignored; if there are too few strips, the remaining
        // rows stay zero.
        for (var strip = 0; strip < offsets.Length && (long)strip * rowsPerStrip < height; strip++)
        {
            var firstRow = strip * rowsPerStrip;
            // The last strip can be shorter: with height 10 and 4 rows per strip, strip 2 starts
            // at row 8 and gets 2 rows.
            var target = pixels.AsSpan(firstRow * stride, Math.Min(rowsPerStrip, height - firstRow) * stride);
            if (offsets[strip] < 0 || byteCounts[strip] < 0 || (long)offsets[strip] + byteCounts[strip] > tiff.Length)
                return null;
            var encoded = tiff.Slice(offsets[strip], byteCounts[strip]);
            switch (compression)
            {
                case 1:
                    // A short uncompressed strip fills only the front of its rows; a long one is
                    // cut to fit.
                    encoded[..Math.Min(encoded.Length, target.Length)].CopyTo(target);
                    break;
                case 5:
                    Lzw(encoded, target);
                    break;
                case 32773:
                    PackBits(encoded, target);
                    break;
                default:
                    // Only compressions 8 and 32946 reach this branch, because the earlier checks
                    // allowed no others.
                    Inflate(encoded, target);
                    break;
            }
        }

        // Each byte after the first pixel of a row adds the byte one pixel to its left, going left
        // to right so every sum uses an already restored value. Byte arithmetic wraps: 10, 5, 250
        // with one sample becomes 10, 15, 9.
        if (predictor == 2)
        {
            for (var offset = 0; offset < pixels.Length;)
            {
                for (var x = samples; x < stride; x++)
                    pixels[offset + x] += pixels[offset + x - samples];
                offset += stride;
            }
        }

        return ToImage(ifd, pixels, width, height, stride, bits, samples, photometric, extra);
    }

    /// <summary>Converts decoded raster data into an image with an optional alpha mask.</summary>
    private static Graphics.PdfImageXObject? ToImage(
        Directory ifd, byte[] pixels, int width, int height, int stride, int bits, int samples, int photometric, int extra)
    {
        // Sub-byte gray is scaled to 0..255 through this maximum: at 4 bits it is 15, so each step
        // is 17.
        var maxValue = (1 << bits) - 1;
        var gray = photometric is 0 or 1;
        var image = new byte[width * height * (gray ? 1 : 3)];
        // An alpha plane exists only when there is one sample beyond the color channels. That
        // sample is taken to be the last one in each pixel.
        var alpha = samples > (photometric == 2 ? 3 : 1) ? new byte[width * height] : null;
        var colorMap = photometric == 3 ? ifd.Values(320) : [];
        // The color map stores 2^bits red entries, then the green entries, then the blue ones,
        // each 16 bits wide; at 4 bits it needs 48 values.
        if (photometric == 3 && colorMap.Length < 3 << bits)
            return null;

        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                // The checks allow sub-byte depths only with one sample, so alpha is always null
                // there and the alpha sample is always read as a whole byte.
                var a = alpha is null ? 255 : pixels[row + samples * x + samples - 1];

                if (photometric is 0 or 1)
                {
                    // Pixel x starts at bit x × bits of the row. At 2 bits and x = 5, that is byte
                    // 1 and bit offset 2, so the byte shifts right by 8 − 2 − 2 = 4 and is masked
                    // with 3.
                    var value = (bits == 8 ? pixels[row + samples * x] : pixels[row + x * bits / 8] >> 8 - bits - x * bits % 8 & maxValue) * 255 / maxValue;
                    // WhiteIsZero is inverted. With ExtraSamples 1 (associated alpha), samples are
                    // unpremultiplied with rounding: value 64 at alpha 128 gives (16320 + 64) /
                    // 128 = 128.
                    image[index] = (byte)(photometric == 0 ? 255 - value : Unpremultiply(value, a, extra));
                }
                else if (photometric == 3)
                {
                    var value = bits == 8 ? pixels[row + samples * x] : pixels[row + x * bits / 8] >> 8 - bits - x * bits % 8 & maxValue;
                    var count = 1 << bits;
                    // Only the high byte of each 16-bit map entry is kept.
                    image[3 * index] = (byte)(colorMap[value] >> 8);
                    image[3 * index + 1] = (byte)(colorMap[count + value] >> 8);
                    image[3 * index + 2] = (byte)(colorMap[2 * count + value] >> 8);
                }
                else
                {
                    for (var channel = 0; channel < 3; channel++)
                        image[3 * index + channel] = (byte)Unpremultiply(pixels[row + samples * x + channel], a, extra);
                }

                if (alpha is not null)
                    alpha[index] = (byte)a;
            }
        }

        return PngBitmap.CreateImage(width, height, gray, image, alpha);
    }

    /// <summary>Converts a premultiplied sample to the straight one of a PDF image.</summary>
    private static int Unpremultiply(int value, int alpha, int extra) =>
        extra == 1 && alpha != 255 ? alpha == 0 ? 0 : Math.Min(255, (value * 255 + alpha / 2) / alpha) : value;

    /// <summary>TIFF 6.0 PackBits.</summary>
    private static void PackBits(ReadOnlySpan<byte> source, Span<byte> target)
    {
        // A control byte from 0 to 127 copies control + 1 literal bytes. A control from −1 to −127
        // repeats the next byte 1 − control times, so −3 gives 4 copies. −128 does nothing. Every
        // write is clipped to the target.
        int sourceIndex = 0, targetIndex = 0;
        while (sourceIndex < source.Length && targetIndex < target.Length)
        {
            sbyte control = (sbyte)source[sourceIndex++];
            if (control >= 0)
            {
                var count = Math.Min(Math.Min(control + 1, source.Length - sourceIndex), target.Length - targetIndex);
                source.Slice(sourceIndex, count).CopyTo(target.Slice(targetIndex));
                // The source advances by the full literal length even when clipped, so a truncated
                // literal ends the loop.
                sourceIndex += control + 1;
                targetIndex += count;
            }
            else if (control != -128 && sourceIndex < source.Length)
            {
                var count = Math.Min(1 - control, target.Length - targetIndex);
                target.Slice(targetIndex, count).Fill(source[sourceIndex++]);
                targetIndex += count;
            }
        }
    }

    /// <summary>TIFF Compression 8 and 32946: a zlib stream.</summary>
    private static void Inflate(ReadOnlySpan<byte> source, Span<byte> target)
    {
        // ZLibStream expects a zlib header. ReadAtLeast without throwing leaves the rest of the
        // target zero when the stream ends early.
        using var memory = new MemoryStream(source.ToArray());
        using var stream = new System.IO.Compression.ZLibStream(memory, System.IO.Compression.CompressionMode.Decompress);
        stream.ReadAtLeast(target, target.Length, throwOnEndOfStream: false);
    }

    /// <summary>TIFF 6.0 LZW: MSB bit order, a clear code 256 and end code 257.</summary>
    private static void Lzw(ReadOnlySpan<byte> source, Span<byte> target)
    {
        // Each code stores the code before it, its last byte and its string length, so a string is
        // rebuilt backwards by following prefix links.
        Span<short> prefix = stackalloc short[4096];
        Span<byte> suffix = stackalloc byte[4096];
        Span<short> length = stackalloc short[4096];
        for (var code = 0; code < 256; code++)
        {
            prefix[code] = -1;
            suffix[code] = (byte)code;
            length[code] = 1;
        }

        // The buffer holds the unread bits in its low end; codes are taken from the most
        // significant unread bits first.
        int buffer = 0, bits = 0, next = 0, written = 0;
        var codeSize = 9;
        var available = 258;
        var previous = -1;
        byte first = 0;

        while (written < target.Length)
        {
            while (bits < codeSize && next < source.Length)
            {
                buffer = buffer << 8 | source[next++];
                bits += 8;
            }

            // Running out of input ends decoding, and the rest of the strip stays zero.
            if (bits < codeSize)
                return;
            var code = buffer >> bits - codeSize & (1 << codeSize) - 1;
            bits -= codeSize;

            if (code == 256) // clear code
            {
                codeSize = 9;
                available = 258;
                previous = -1;
                continue;
            }
            if (code == 257)
                return;

            int cur;
            // A code equal to the next free one is the string of the previous code plus that
            // string's own first byte. Any higher code ends decoding.
            if (code < available)
                cur = code;
            else if (code == available && previous >= 0)
                cur = previous;
            else
                return;

            // Right after a clear, only codes below 256 can reach this point, so the code's suffix
            // is the byte itself.
            if (previous < 0)
            {
                first = suffix[code];
                target[written++] = first;
                previous = code;
                continue;
            }
            var size = length[cur];
            var printable = code == available;
            var children = written + size;
            var walker = cur;
            // The string is written from its last byte backwards, and bytes that fall past the
            // target are dropped.
            for (var pos = children - 1; walker >= 0; pos--)
            {
                if (pos < target.Length)
                    target[pos] = suffix[walker];
                walker = prefix[walker];
            }
            // The first byte just written becomes the suffix of the new table entry built from the
            // previous code.
            first = target.Length > written ? target[written] : first;
            if (printable && children < target.Length)
                target[children] = first;
            written = Math.Min(target.Length, children + (printable ? 1 : 0));

            // Once the table holds 4096 codes it stops growing, and later codes reuse existing
            // entries until a clear code arrives.
            if (available < 4096)
            {
                prefix[available] = (short)previous;
                suffix[available] = first;
                length[available] = (short)(length[previous] + 1);
                available++;
            }
            // TIFF's early change: the code width grows one code before the table fills it.
            if (available >= (1 << codeSize) - 1 && codeSize < 12)
                codeSize++;
            previous = code;
        }
    }

    /// <summary>
    /// Only the first directory is read. Each entry is 12 bytes: tag, type, count, and an inline
    /// value or an offset to the values. The byte order comes from the header.
    /// </summary>
    private readonly ref struct Directory
    {
        private readonly ReadOnlySpan<byte> _data;
        private readonly bool _little;
        private readonly int _start;
        private readonly int _count;

        public Directory(ReadOnlySpan<byte> data)
        {
            if (data.Length < 8
                || !data[..4].SequenceEqual("II*\0"u8) && !data[..4].SequenceEqual("MM\0*"u8))
                throw new InvalidDataException("The data is not a TIFF file.");
            _data = data;
            _little = data[0] == 'I';
            // U32 maps values above int.MaxValue to −1, so a huge offset fails the range check
            // below.
            var offset = U32(4);
            if (offset < 8 || offset > data.Length - 2)
                throw new InvalidDataException("The TIFF directory lies outside the file.");
            _count = U16(offset);
            _start = offset + 2;
            if (_start + 12L * _count > data.Length)
                throw new InvalidDataException("The TIFF directory is truncated.");
        }

        public bool Has(int tag) => Find(tag) >= 0;

        public int Value(int tag, int fallback)
        {
            var values = Values(tag);
            return values.Length > 0 ? values[0] : fallback;
        }

        public int[] Values(int tag)
        {
            var index = Find(tag);
            if (index < 0)
                return [];
            var type = U16(index + 2);
            var count = U32(index + 4);
            // Only BYTE, SHORT and LONG types are read; any other type throws.
            var size = type switch { 1 => 1, 3 => 2, 4 => 4, _ => 0 };
            if (size == 0 || count is < 0 or > MaxStrips)
                throw new InvalidDataException($"TIFF tag {tag} has an unsupported type or count.");
            // Values that fit in 4 bytes sit inline in the entry's value field; larger ones are
            // found at the offset stored there.
            var at = size * count <= 4 ? index + 8 : U32(index + 8);
            if (at < 0 || at + (long)size * count > _data.Length)
                throw new InvalidDataException($"The values of TIFF tag {tag} lie outside the file.");
            var result = new int[count];
            for (var i = 0; i < count; i++)
                result[i] = size switch { 1 => _data[at + i], 2 => U16(at + 2 * i), _ => U32(at + 4 * i) };
            return result;
        }

        private int Find(int tag)
        {
            // This is a linear scan, so for a repeated tag the first entry wins.
            for (var i = 0; i < _count; i++)
            {
                var entry = _start + 12 * i;
                if (U16(entry) == tag)
                    return entry;
            }
            return -1;
        }

        private int U16(int at) => _little
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(_data[at..])
            : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_data[at..]);

        private int U32(int at)
        {
            var value = _little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(_data[at..])
                : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(_data[at..]);
            return value <= int.MaxValue ? (int)value : -1;
        }
    }
}
