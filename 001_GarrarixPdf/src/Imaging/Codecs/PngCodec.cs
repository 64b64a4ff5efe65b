using System.Buffers.Binary;
using System.IO.Compression;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Imaging.Codecs;

/// <summary>Decodes PNG, including 1/2/4/16-bit depths, indexed colour and Adam7
/// interlacing. Opaque, non-interlaced images keep their compressed data and become a
/// Flate image dictionary with a PNG predictor; everything else is decoded to pixels.</summary>
internal sealed class PngCodec : IImageCodec
{
    /// <summary>
    /// Single shared instance; the private constructor below keeps callers from creating others,
    /// and the codec holds no per-image state.
    /// </summary>
    public static PngCodec Instance { get; } = new();

    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Upper limit on the inflated size of an embedded ICC profile, which is 8 MiB; ReadIccProfile
    /// drops any profile that grows past it.
    /// </summary>
    internal const int MaxIccProfileBytes = 8 * 1024 * 1024;

    private PngCodec()
    {
    }

    public string Name => "PNG";

    /// <summary>
    /// Only the eight-byte signature is checked, so a header shorter than eight bytes is never
    /// accepted.
    /// </summary>
    public bool CanDecode(ReadOnlySpan<byte> header) => header.StartsWith(Signature);

    /// <summary>
    /// Parses the chunks first, then picks one of two outputs: the passthrough frame, which reuses
    /// the compressed IDAT bytes as they stand, or a frame built from fully decoded pixels. Each
    /// path returns exactly one frame.
    /// </summary>
    public IReadOnlyList<ImageFrame> Decode(ReadOnlyMemory<byte> data, ImageDecodeOptions options)
    {
        var info = ReadChunks(data, options);
        var channels = Channels(info.ColourType);

        // Keep the file's own IDATs and wrap them with a PNG predictor instead of
        // re-filtering when there is nothing to split off or de-interlace.
        bool alpha = info.Transparency.Length > 0
            || info.ColourType is PngColourType.GrayscaleAlpha or PngColourType.RgbAlpha;
        var space = info.ColourType switch
        {
            PngColourType.Grayscale or PngColourType.GrayscaleAlpha => ImagePixelFormat.Gray,
            PngColourType.Indexed => ImagePixelFormat.Indexed,
            _ => ImagePixelFormat.Rgb
        };
        // An indexed image cannot be shown without its palette, so this fails before either output
        // path is built.
        if (info.ColourType == PngColourType.Indexed && info.Palette.Length == 0)
        {
            throw new InvalidDataException("The PNG uses a palette but has no PLTE chunk.");
        }

        // Passthrough needs rows stored one after another with no alpha to separate out. PDF
        // predictor 15 tells the reader that each row carries its own PNG filter byte, which
        // matches the IDAT layout exactly.
        if (!alpha && info.Interlace == 0)
        {
            var decodeParms = new PdfDictionary
            {
                [PdfName.Predictor] = PdfInteger.Of(15),
                [PdfName.Colors] = PdfInteger.Of(channels),
                [PdfName.BitsPerComponent] = PdfInteger.Of(info.BitDepth),
                [PdfName.Columns] = PdfInteger.Of(info.Width)
            };
            var passthrough = new ImagePassthrough(PdfName.FlateDecode, info.ImageData, decodeParms);
            // The callback decodes the pixels only when a consumer asks for them, so the
            // passthrough path never inflates the data up front.
            return
            [
                new ImageFrame(info.Width, info.Height, space, info.BitDepth, passthrough,
                    () => DecodePixels(info).Pixels)
                {
                    Palette = info.Palette,
                    IccProfile = info.IccProfile,
                    HorizontalResolution = info.Dpi.X,
                    VerticalResolution = info.Dpi.Y
                }
            ];
        }

        // Interlaced images and images with any alpha source end up here; the returned alpha is
        // null when Split finds nothing to separate.
        var (pixels, alphaChannel, alphaBits) = DecodePixels(info);
        return
        [
            new ImageFrame(info.Width, info.Height, space, info.BitDepth, new ReadOnlyMemory<byte>(pixels))
            {
                Palette = info.Palette,
                Alpha = alphaChannel,
                AlphaBitsPerComponent = alphaBits,
                IccProfile = info.IccProfile,
                HorizontalResolution = info.Dpi.X,
                VerticalResolution = info.Dpi.Y
            }
        ];
    }

    /// <summary>
    /// Samples per pixel for each colour type. The default arm covers RgbAlpha, since ReadHeader
    /// has already rejected any unknown type.
    /// </summary>
    private static int Channels(int colourType) => colourType switch
    {
        PngColourType.Grayscale or PngColourType.Indexed => 1,
        PngColourType.Rgb => 3,
        PngColourType.GrayscaleAlpha => 2,
        _ => 4
    };

    /// <summary>
    /// Walks the chunks in file order, starting just after the signature. Each chunk is a four-byte
    /// big-endian length, a four-byte type, the body and a four-byte CRC. The CRC is skipped and
    /// never verified, and any chunk type not handled below is ignored.
    /// </summary>
    private static PngInfo ReadChunks(ReadOnlyMemory<byte> data, ImageDecodeOptions options)
    {
        var file = data.Span;
        int offset = Signature.Length;
        PngInfo? withoutData = null;
        var idat = new List<ReadOnlyMemory<byte>>();
        ReadOnlyMemory<byte> palette = default, trns = default, iccp = default;
        (double X, double Y) dpi = default;

        // At least a length and a type must remain for another chunk to be read; any trailing
        // bytes shorter than that are left unread.
        while (offset + 8 <= file.Length)
        {
            uint length = BinaryPrimitives.ReadUInt32BigEndian(file[offset..]);
            var kind = file.Slice(offset + 4, 4);
            int body = offset + 8;
            // A length above int.MaxValue, or one that runs past the end of the data, is treated
            // as truncation. The long cast stops the bounds sum from overflowing.
            if (length > int.MaxValue || (long)body + length > file.Length)
            {
                // A truncated final IDAT is common in the wild; use what we have.
                if (kind.SequenceEqual("IDAT"u8))
                {
                    idat.Add(data[body..]);
                }
                break;
            }
            var chunk = data.Slice(body, (int)length);
            offset = body + (int)length + 4; // skip CRC

            if (kind.SequenceEqual("IHDR"u8))
            {
                // If more than one IHDR appears, the last one read wins.
                withoutData = ReadHeader(chunk.Span, options);
            }
            else if (kind.SequenceEqual("PLTE"u8))
            {
                // Keeps at most 256 entries and trims the body to whole RGB triples. For example,
                // a body of 770 bytes keeps 768 and one of 100 keeps 99.
                palette = chunk[..(Math.Min(chunk.Length, 256 * 3) / 3 * 3)];
            }
            else if (kind.SequenceEqual("tRNS"u8))
            {
                trns = chunk;
            }
            else if (kind.SequenceEqual("IDAT"u8))
            {
                idat.Add(chunk);
            }
            else if (kind.SequenceEqual("iCCP"u8))
            {
                // A malformed or oversized profile comes back empty, so the image still decodes
                // without it.
                iccp = ReadIccProfile(chunk.Span);
            }
            else if (kind.SequenceEqual("pHYs"u8) && chunk.Length >= 9)
            {
                var bytes = chunk.Span;
                // Unit byte 1 means pixels per metre; multiplying by 0.0254 converts to pixels per
                // inch, so 2835 becomes about 72. A pHYs with any other unit leaves the resolution
                // at zero.
                if (bytes[8] == 1) // metre
                {
                    dpi = (BinaryPrimitives.ReadUInt32BigEndian(bytes) * 0.0254,
                        BinaryPrimitives.ReadUInt32BigEndian(bytes[4..]) * 0.0254);
                }
            }
            else if (kind.SequenceEqual("IEND"u8))
            {
                break;
            }
        }

        if (withoutData is null)
        {
            throw new InvalidDataException("The PNG has no IHDR chunk.");
        }
        if (idat.Count == 0)
        {
            throw new InvalidDataException("The PNG has no image data (IDAT).");
        }
        // Most files have a single IDAT, which can be used verbatim; only copy when
        // there are several.
        ReadOnlyMemory<byte> stream;
        // When there is only one IDAT its slice of the input is used without a copy; when there
        // are several, their bodies are joined in file order into a single zlib stream.
        if (idat.Count == 1)
        {
            stream = idat[0];
        }
        else
        {
            var joined = new byte[idat.Sum(c => c.Length)];
            int pos = 0;
            foreach (var c in idat)
            {
                var bytes = c.Span;
                bytes.CopyTo(joined.AsSpan(pos));
                pos += c.Length;
            }
            stream = joined;
        }

        // tRNS for colour types with their own alpha is ignored by the PDF model.
        if (withoutData.ColourType is PngColourType.GrayscaleAlpha or PngColourType.RgbAlpha
            || withoutData.ColourType == PngColourType.Grayscale && trns.Length < 2
            || withoutData.ColourType == PngColourType.Rgb && trns.Length < 6)
        {
            trns = default;
        }

        // The `with` copy keeps the header values and adds the chunk data. A palette is kept only
        // for indexed images.
        return withoutData with
        {
            Palette = withoutData.ColourType == PngColourType.Indexed ? palette : default,
            Transparency = trns,
            IccProfile = iccp,
            Dpi = dpi,
            ImageData = stream
        };
    }

    /// <summary>
    /// Checks the 13-byte IHDR body. The bit depth must be allowed for the colour type, the
    /// compression and filter method bytes must both be 0, and the interlace byte must be 0 or 1.
    /// </summary>
    private static PngInfo ReadHeader(ReadOnlySpan<byte> header, ImageDecodeOptions options)
    {
        if (header.Length < 13)
        {
            throw new InvalidDataException("The PNG IHDR chunk is too short.");
        }
        uint width = BinaryPrimitives.ReadUInt32BigEndian(header);
        uint height = BinaryPrimitives.ReadUInt32BigEndian(header[4..]);
        // The unsigned dimensions go to options.CheckSize before being cast to int below.
        options.CheckSize(width, height);

        int depth = header[8];
        int colour = header[9];
        bool depthOk = colour switch
        {
            PngColourType.Grayscale => depth is 1 or 2 or 4 or 8 or 16,
            PngColourType.Indexed => depth is 1 or 2 or 4 or 8,
            PngColourType.Rgb or PngColourType.GrayscaleAlpha or PngColourType.RgbAlpha =>
                depth is 8 or 16,
            _ => false
        };
        if (!depthOk || header[10] != 0 || header[11] != 0 || header[12] > 1)
        {
            throw new InvalidDataException($"The PNG header is invalid (colour type {colour}, " +
                                           $"bit depth {depth}, compression {header[10]}, filter {header[11]}, interlace {header[12]}).");
        }

        return new PngInfo((int)width, (int)height, depth, colour, header[12]);
    }

    /// <summary>The embedded ICC profile is deflated after a NUL name byte; anything
    /// malformed is dropped rather than failing the whole image.</summary>
    private static ReadOnlyMemory<byte> ReadIccProfile(ReadOnlySpan<byte> body)
    {
        // After the profile name and its NUL terminator comes a compression-method byte, which
        // must be 0; the zlib stream starts right after it.
        int nul = body.IndexOf((byte)0);
        if (nul < 0 || nul + 2 > body.Length || body[nul + 1] != 0)
        {
            return default;
        }
        try
        {
            using var input = new MemoryStream(body[(nul + 2)..].ToArray());
            using var zlib = new ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = zlib.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The size limit is checked before each write, so the output never grows beyond
                // MaxIccProfileBytes.
                if (output.Length + read > MaxIccProfileBytes)
                {
                    return default;
                }
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
        {
            return default;
        }
    }

    /// <summary>Inflates and unfilters the image data, undoes Adam7 interlacing, and
    /// splits the result into its data and mask channels.</summary>
    private static (byte[] Pixels, byte[]? Alpha, int AlphaBits) DecodePixels(PngInfo info)
    {
        int channels = Channels(info.ColourType);
        int bitsPerPixel = channels * info.BitDepth;
        // Filters look one whole pixel back, but for depths below 8 bits they compare with the
        // previous byte. For example, 1-bit grey gives 1 bit per pixel, which rounds down to 0 and
        // is raised to 1.
        int bytesPerPixel = Math.Max(1, bitsPerPixel / 8);
        byte[] raw = Inflate(info);

        byte[] image;
        // Packed row length, rounded up to whole bytes. For example, width 5 at 1-bit grey gives
        // (5 + 7) / 8 = 1 byte.
        int rowBytes = (int)(((long)info.Width * bitsPerPixel + 7) / 8);
        if (info.Interlace == 0)
        {
            // Unfiltering happens in place, and each stored row is rowBytes + 1 bytes long. The
            // copy loop below then drops the leading filter byte of each row.
            Unfilter(raw, 0, info.Height, rowBytes, bytesPerPixel);
            image = new byte[rowBytes * info.Height];
            for (int row = 0; row < info.Height; row++)
            {
                raw.AsSpan(row * (rowBytes + 1) + 1, rowBytes).CopyTo(image.AsSpan(row * rowBytes));
            }
        }
        else
        {
            image = new byte[rowBytes * info.Height];
            int passOffset = 0;
            // A pass that produces no rows has no filter bytes either (the PNG spec's
            // IDAT-size formula skips it), so the walk must stay in step with the IDAT.
            ReadOnlySpan<int> start = [0, 0, 8, 8, 4, 0, 8, 8, 0, 4, 4, 8, 2, 0, 4, 4, 0, 2, 2, 4, 1, 0, 2, 2, 0, 1, 1, 2];
            // Each pass reads four table entries: column origin, row origin, column step and row
            // step. Its rows sit one after another in the inflated data, so passOffset moves
            // forward by each pass's size.
            for (int pass = 0; pass < 7; pass++)
            {
                int x0 = start[pass * 4], y0 = start[pass * 4 + 1];
                int dx = start[pass * 4 + 2], dy = start[pass * 4 + 3];
                // Ceiling division counts the columns that fall in this pass. For example, width 3
                // with origin 4 and step 8 gives (3 - 4 + 7) / 8 = 0, so that pass is skipped.
                int passWidth = (info.Width - x0 + dx - 1) / dx;
                int passHeight = (info.Height - y0 + dy - 1) / dy;
                if (passWidth <= 0 || passHeight <= 0)
                {
                    continue;
                }
                int passRowBytes = (int)(((long)passWidth * bitsPerPixel + 7) / 8);
                Unfilter(raw, passOffset, passHeight, passRowBytes, bytesPerPixel);
                for (int y = 0; y < passHeight; y++)
                {
                    var src = raw.AsSpan(passOffset + y * (passRowBytes + 1) + 1, passRowBytes);
                    var rowDest = image.AsSpan((y0 + y * dy) * rowBytes, rowBytes);
                    // When pixels are a whole number of bytes, each one is copied as a block;
                    // packed sub-byte samples are moved one at a time through SampleBits.
                    if (bitsPerPixel >= 8)
                    {
                        int pixelBytes = bitsPerPixel / 8;
                        for (int x = 0; x < passWidth; x++)
                        {
                            src.Slice(x * pixelBytes, pixelBytes)
                                .CopyTo(rowDest.Slice((x0 + x * dx) * pixelBytes, pixelBytes));
                        }
                    }
                    else
                    {
                        for (int x = 0; x < passWidth; x++)
                        {
                            SampleBits.Write(rowDest, x0 + x * dx, info.BitDepth,
                                SampleBits.Read(src, x, info.BitDepth));
                        }
                    }
                }
                passOffset += passHeight * (passRowBytes + 1);
            }
        }

        // By this point image holds every row packed to rowBytes, whether or not the source was
        // interlaced.
        return Split(info, image, rowBytes);
    }

    /// <summary>Separates the raster into colour data and an alpha channel for PNG
    /// transparency (tRNS, colour type 4/6), or returns it without one.</summary>
    private static (byte[] Pixels, byte[]? Alpha, int AlphaBits) Split(PngInfo info, byte[] image, int rowBytes)
    {
        // For colour types 4 and 6 the depth is at least 8, so rows have no padding. Pixel i
        // therefore starts at i * (colour + 1) * bytes across the whole raster.
        int pixels = info.Width * info.Height;
        switch (info.ColourType)
        {
            case PngColourType.GrayscaleAlpha:
            case PngColourType.RgbAlpha:
            {
                int colour = info.ColourType == PngColourType.GrayscaleAlpha ? 1 : 3;
                int bytes = info.BitDepth / 8;
                var data = new byte[pixels * colour * bytes];
                var alpha = new byte[pixels * bytes];
                for (int i = 0; i < pixels; i++)
                {
                    var source = image.AsSpan(i * (colour + 1) * bytes, (colour + 1) * bytes);
                    source[..(colour * bytes)].CopyTo(data.AsSpan(i * colour * bytes));
                    source[(colour * bytes)..].CopyTo(alpha.AsSpan(i * bytes));
                }
                // Alpha keeps the source depth, so 16-bit images give a 16-bit mask with both
                // bytes of each sample.
                return (data, alpha, info.BitDepth);
            }
            case PngColourType.Indexed:
                if (info.Transparency.Length > 0)
                {
                    var trns = info.Transparency.Span;
                    var alpha = new byte[pixels];
                    for (int y = 0; y < info.Height; y++)
                    {
                        var row = image.AsSpan(y * rowBytes, rowBytes);
                        for (int x = 0; x < info.Width; x++)
                        {
                            int index = SampleBits.Read(row, x, info.BitDepth);
                            // Palette indices beyond the end of the tRNS table are fully opaque.
                            alpha[y * info.Width + x] = index < trns.Length ? trns[index] : (byte)255;
                        }
                    }
                    return (image, alpha, 8);
                }
                break;
            // This case runs only when ReadChunks left a tRNS key of the required length.
            case PngColourType.Grayscale or PngColourType.Rgb when info.Transparency.Length > 0:
            {
                int colour = info.ColourType == PngColourType.Grayscale ? 1 : 3;
                Span<int> key = stackalloc int[3];
                // The key is masked to the bit depth so it can match samples read at that depth.
                // For example, at 4 bits the mask is 15.
                int mask = (1 << info.BitDepth) - 1;
                for (int c = 0; c < colour; c++)
                {
                    key[c] = BinaryPrimitives.ReadUInt16BigEndian(info.Transparency.Span[(c * 2)..]) & mask;
                }
                var alpha = new byte[pixels];
                for (int y = 0; y < info.Height; y++)
                {
                    var row = image.AsSpan(y * rowBytes, rowBytes);
                    for (int x = 0; x < info.Width; x++)
                    {
                        bool transparent = true;
                        for (int c = 0; c < colour && transparent; c++)
                        {
                            // A pixel is transparent only if every channel equals the key; the
                            // loop stops at the first channel that differs.
                            transparent = SampleBits.Read(row, x * colour + c, info.BitDepth) == key[c];
                        }
                        alpha[y * info.Width + x] = transparent ? (byte)0 : (byte)255;
                    }
                }
                return (image, alpha, 8);
            }
        }
        // Also reached by indexed images without tRNS, and by grey or RGB without a usable key,
        // which come back with no mask.
        return (image, null, 8);
    }

    private static byte[] Inflate(PngInfo info)
    {
        int channels = Channels(info.ColourType);
        int bitsPerPixel = channels * info.BitDepth;
        // The exact number of bytes the inflated stream should hold: each row carries one filter
        // byte. For example, width 10 RGB at 8 bits gives 30 + 1 = 31 bytes per row. For
        // interlaced images the sizes of all non-empty passes are added up, using the same rule
        // DecodePixels walks by.
        long size;
        if (info.Interlace == 0)
        {
            long rowBytes = ((long)info.Width * bitsPerPixel + 7) / 8;
            size = (rowBytes + 1) * info.Height;
        }
        else
        {
            size = 0;
            ReadOnlySpan<int> start = [0, 0, 8, 8, 4, 0, 8, 8, 0, 4, 4, 8, 2, 0, 4, 4, 0, 2, 2, 4, 1, 0, 2, 2, 0, 1, 1, 2];
            for (int pass = 0; pass < 7; pass++)
            {
                long passWidth = (info.Width - start[pass * 4] + start[pass * 4 + 2] - 1) / start[pass * 4 + 2];
                long passHeight = (info.Height - start[pass * 4 + 1] + start[pass * 4 + 3] - 1) / start[pass * 4 + 3];
                if (passWidth > 0 && passHeight > 0)
                {
                    size += ((passWidth * bitsPerPixel + 7) / 8 + 1) * passHeight;
                }
            }
        }

        var buffer = new byte[size];
        try
        {
            using var input = new MemoryStream(info.ImageData.ToArray(), writable: false);
            using var zlib = new ZLibStream(input, CompressionMode.Decompress);
            int total = 0;
            // Reading stops once the buffer is full, so any extra inflated data after it is
            // ignored.
            while (total < buffer.Length)
            {
                int read = zlib.Read(buffer, total, buffer.Length - total);
                if (read == 0)
                {
                    break;
                }
                total += read;
            }
            if (total < buffer.Length)
            {
                throw new InvalidDataException(
                    $"The PNG image data ends after {total} of {buffer.Length} bytes.");
            }
        }
        catch (Exception ex) when (ex is IOException
                                   || ex is InvalidDataException && !ex.Message.StartsWith("The PNG", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The PNG image data is not a valid zlib stream: " + ex.Message, ex);
        }
        return buffer;
    }

    /// <summary>Undoes PNG row filters in place.</summary>
    internal static void Unfilter(byte[] raw, int offset, int rows, int rowBytes, int bpp)
    {
        int stride = rowBytes + 1;
        for (int row = 0; row < rows; row++)
        {
            int at = offset + row * stride;
            byte filter = raw[at];
            var current = raw.AsSpan(at + 1, rowBytes);
            var above = row == 0 ? default : raw.AsSpan(at - stride + 1, rowBytes);
            switch (filter)
            {
                case 0:
                    break;
                case 1:
                    for (int i = bpp; i < rowBytes; i++)
                    {
                        // Byte addition wraps modulo 256, as PNG filters require; the first bpp
                        // bytes have nothing to their left and stay as they are.
                        current[i] += current[i - bpp];
                    }
                    break;
                case 2:
                    // On the first row the row above counts as zero, so Up leaves the bytes
                    // unchanged.
                    if (row > 0)
                    {
                        for (int i = 0; i < rowBytes; i++)
                        {
                            current[i] += above[i];
                        }
                    }
                    break;
                case 3:
                    for (int i = 0; i < rowBytes; i++)
                    {
                        int left = i < bpp ? 0 : current[i - bpp];
                        int up = row == 0 ? 0 : above[i];
                        // The average is taken in int before the cast, so left + up cannot
                        // overflow a byte.
                        current[i] += (byte)((left + up) >> 1);
                    }
                    break;
                case 4:
                    for (int i = 0; i < rowBytes; i++)
                    {
                        int left = i < bpp ? 0 : current[i - bpp];
                        int up = row == 0 ? 0 : above[i];
                        int upLeft = i < bpp || row == 0 ? 0 : above[i - bpp];
                        current[i] += (byte)Paeth(left, up, upLeft);
                    }
                    break;
                default:
                    // Any filter type other than 0 to 4 aborts decoding.
                    throw new InvalidDataException($"The PNG uses unknown row filter {filter}.");
            }
        }
    }

    /// <summary>
    /// Picks whichever of left, up and upper-left is closest to left + up - upper-left. Ties go to
    /// left, then up. For example, with a = 10, b = 20, c = 15 the prediction is 15; the distances
    /// are 5, 5 and 0, so c is chosen.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int predicted = a + b - c;
        int da = Math.Abs(predicted - a), db = Math.Abs(predicted - b), dc = Math.Abs(predicted - c);
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }

    /// <summary>
    /// Header values come from IHDR; the init properties are filled in afterwards by ReadChunks
    /// using `with`.
    /// </summary>
    private sealed record PngInfo(int Width, int Height, int BitDepth, int ColourType, int Interlace)
    {
        public ReadOnlyMemory<byte> Palette { get; init; }
        public ReadOnlyMemory<byte> Transparency { get; init; }
        public ReadOnlyMemory<byte> IccProfile { get; init; }
        public (double X, double Y) Dpi { get; init; }
        public ReadOnlyMemory<byte> ImageData { get; init; }
    }
}
