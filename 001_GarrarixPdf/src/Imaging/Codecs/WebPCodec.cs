/*
 * Decodes a RIFF WebP container into image frames. Decode checks the header, clamps the RIFF size
 * to the buffer and splits the payload into chunks. It then either decodes one still image or
 * composites every ANMF frame onto a shared canvas. Both paths get packed ARGB pixels from
 * DecodeImageChunks and split them into RGB samples plus an optional alpha plane in ToFrame,
 * charging a budget from the options as they go. Any ICC profile and EXIF orientation are attached
 * to every frame afterwards.
 */
namespace Garrarix.Pdf.Imaging.Codecs;

using System.Buffers.Binary;
using System.Linq;
using Garrarix.Pdf.Imaging.WebP;

/// <summary>
/// WebP, both of its lossy (VP8) and lossless (VP8L) forms, after RFC 9649.
/// An alpha plane rides along as the frame's <see cref="ImageFrame.Alpha"/>,
/// and animation unpacks to one frame per ANMF chunk.
/// </summary>
internal sealed class WebPCodec : IImageCodec
{
    /// <summary>
    /// Construction goes only through Instance; the class has no instance fields, so the one object
    /// serves every call.
    /// </summary>
    private WebPCodec()
    {
    }

    public static WebPCodec Instance { get; } = new();

    public string Name => "WebP";

    /// <summary>
    /// Twelve bytes are needed: "RIFF", a 4-byte size, then "WEBP" at offset 8.
    /// </summary>
    public bool CanDecode(ReadOnlySpan<byte> header)
        => header.Length >= 12 && header.StartsWith("RIFF"u8) && header.Slice(8, 4).SequenceEqual("WEBP"u8);

    public IReadOnlyList<ImageFrame> Decode(ReadOnlyMemory<byte> data, ImageDecodeOptions options)
    {
        if (!CanDecode(data.Span))
            throw new InvalidDataException("The data is not a WebP file.");

        // The RIFF size counts the bytes after its first 8, so adding 8 gives the file length.
        // Clamping to 12..data.Length keeps an over-claimed size inside the buffer: a size field
        // of 100 on a 90-byte buffer gives 90, and chunks are read from the 78 bytes after the
        // header.
        int size = (int)Math.Clamp(8L + BinaryPrimitives.ReadUInt32LittleEndian(data.Span[4..]), 12, data.Length);
        var chunks = ReadChunks(data.Slice(12, size - 12));

        // A missing ICCP chunk leaves icc empty, which the final Select treats as "no profile".
        ReadOnlyMemory<byte> icc = Find(chunks, "ICCP") is { } profile ? profile : default;
        var budget = options.CreateBudget();

        // Any ANMF chunk selects the animation path; otherwise the single still frame is wrapped
        // in a one-element list.
        var frames = Find(chunks, "ANMF") is not null
            ? DecodeAnimation(chunks, options, budget)
            : [DecodeStill(chunks, options, budget)];

        ImageOrientation orientation = Find(chunks, "EXIF") is { } exif
            ? ExifReader.ReadOrientation(exif.Span)
            : ImageOrientation.Normal;

        // Frames pass through unchanged only when there is neither a profile nor a non-normal
        // orientation; otherwise each is rebuilt with the same metadata.
        return [.. frames
            .Select(f => icc.IsEmpty && orientation == ImageOrientation.Normal
                ? f
                : WithMetadata(f, icc, orientation))];
    }

    private static ImageFrame WithMetadata(ImageFrame frame, ReadOnlyMemory<byte> icc, ImageOrientation orientation)
        => new(frame.Width, frame.Height, frame.Format, frame.BitsPerComponent, frame.Samples)
        {
            Alpha = frame.Alpha,
            AlphaBitsPerComponent = frame.AlphaBitsPerComponent,
            IccProfile = icc,
            Orientation = orientation,
        };

    private static ImageFrame DecodeStill(List<(string Id, ReadOnlyMemory<byte> Data)> chunks, ImageDecodeOptions options, ImageDecodeBudget budget)
    {
        budget.AddFrame();
        var (argb, width, height, hasAlpha) = DecodeImageChunks(chunks, options);
        // The reservation is 4 bytes of ARGB plus 3 of RGB per pixel, and 1 more for alpha: a
        // 100×100 image with alpha reserves 80,000 bytes.
        budget.Reserve(argb.Length * (hasAlpha ? 8L : 7L));
        return ToFrame(argb, width, height, hasAlpha);
    }

    private static (uint[] Pixels, int Width, int Height, bool HasTransparency) DecodeImageChunks(List<(string Id, ReadOnlyMemory<byte> Data)> chunks, ImageDecodeOptions options)
    {
        // A lossless image is self-contained, alpha included. A lossy image is
        // a VP8 key frame plus an optional separate ALPH plane.
        if (Find(chunks, "VP8L") is { } lossless)
        {
            var (pixels, losslessWidth, losslessHeight, hasAlpha) = Vp8LDecoder.Decode(lossless, options);
            // A lossless frame gets alpha if the decoder reports it or any pixel has an alpha byte
            // below 255.
            return (pixels, losslessWidth, losslessHeight, hasAlpha || HasTransparency(pixels));
        }

        if (Find(chunks, "VP8 ") is not { } vp8)
            throw new InvalidDataException("The WebP file contains no VP8 or VP8L image.");

        // The lossy decoder yields 3 bytes (R, G, B) per pixel, which the loop below reads at i *
        // 3.
        var (rgb, width, height) = Vp8Decoder.Decode(vp8.Span, options);

        byte[]? alpha = null;
        if (Find(chunks, "ALPH") is { } alph)
            alpha = DecodeAlpha(alph, width, height);

        var result = new uint[width * height];
        for (int i = 0; i < result.Length; i++)
        {
            // Without an ALPH plane every pixel is packed fully opaque.
            uint a = (uint)(alpha != null ? alpha[i] : 255);
            result[i] = (a << 24) | ((uint)rgb[i * 3] << 16) | ((uint)rgb[i * 3 + 1] << 8) | rgb[i * 3 + 2];
        }

        // For lossy images the transparency flag is just whether an ALPH chunk was present, not
        // whether any value is below 255.
        return (result, width, height, alpha != null);
    }

    private static bool HasTransparency(uint[] pixels)
    {
        foreach (uint pixel in pixels)
            if (pixel < 0xFF000000u)
                return true;
        return false;
    }

    /// <summary>
    /// Decodes an ALPH chunk to one byte per pixel. The plane is raw or
    /// VP8L-compressed, and may be filtered; the filter defines how each
    /// stored pixel combines with its neighbours, so it has to be undone
    /// after decoding rather than before.
    /// </summary>
    internal static byte[] DecodeAlpha(ReadOnlyMemory<byte> chunk, int width, int height)
    {
        if (chunk.Length < 1)
            throw new InvalidDataException("The WebP alpha chunk is empty.");

        // Bits 0–1 hold the compression and bits 2–3 the filter: a flag byte of 0x05 means
        // lossless compression with the horizontal filter.
        int flags = chunk.Span[0];
        int compression = flags & 3;
        int filter = (flags >> 2) & 3;

        var alpha = new byte[width * height];

        switch (compression)
        {
            case 0: // raw
                // A short raw plane fills only its leading pixels; the rest stay 0, fully
                // transparent.
                chunk.Span[1..Math.Min(chunk.Length, 1 + alpha.Length)].CopyTo(alpha);
                break;

            case 1: // lossless: one plane of green-coded VP8L.
                // The alpha is carried in the green channel, bits 8–15 of each ARGB value, which
                // the shift and byte cast extract.
                var plane = Vp8LDecoder.DecodeHeaderless(chunk[1..], width, height);
                for (int i = 0; i < alpha.Length; i++)
                    alpha[i] = (byte)(plane[i] >> 8);
                break;

            default:
                throw new InvalidDataException($"WebP alpha compression {compression} is not supported.");
        }

        Unfilter(alpha, width, height, filter);
        return alpha;
    }

    private static void Unfilter(byte[] alpha, int width, int height, int filter)
    {
        if (filter == 0) // none
            return;

        for (int y = 0; y < height; y++)
        {
            var row = alpha.AsSpan(y * width, width);
            var above = y > 0 ? alpha.AsSpan((y - 1) * width, width) : null;

            // The first row is always undone horizontally whatever the filter, since it has no row
            // above; later rows of filter 1 start their running predictor from the pixel above
            // rather than from 0.
            if (y == 0 || filter == 1) // horizontal
            {
                int running = y > 0 ? above![0] : 0;
                for (int x = 0; x < width; x++)
                {
                    // Addition wraps modulo 256: a stored 250 with a predictor of 10 gives 4.
                    row[x] = (byte)(row[x] + running);
                    running = row[x];
                }
            }
            else if (filter == 2) // vertical
            {
                for (int x = 0; x < width; x++)
                    row[x] = (byte)(row[x] + above![x]);
            }
            else
            {
                // Gradient: left + above - above-left, kept in range.
                int left = above![0], upperLeft = above![0];
                for (int x = 0; x < width; x++)
                {
                    int current = above![x];
                    left = (byte)(row[x] + Math.Clamp(left + current - upperLeft, 0, 255));
                    upperLeft = current;
                    row[x] = (byte)left;
                }
            }
        }
    }

    private static List<ImageFrame> DecodeAnimation(List<(string Id, ReadOnlyMemory<byte> Data)> chunks, ImageDecodeOptions options, ImageDecodeBudget budget)
    {
        var vp8x = Find(chunks, "VP8X") ?? throw new InvalidDataException("An animated WebP has no VP8X chunk.");
        if (vp8x.Length < 10)
            throw new InvalidDataException("The WebP VP8X chunk is truncated.");

        var header = vp8x.Span;
        // VP8X stores width and height minus one as 24-bit little-endian values at bytes 4–6 and
        // 7–9: bytes 0x3F 0x01 0x00 mean 320.
        int canvasWidth = (header[4] | (header[5] << 8) | (header[6] << 16)) + 1;
        int canvasHeight = (header[7] | (header[8] << 8) | (header[9] << 16)) + 1;

        // The size check and reservation come before the canvas allocation; the new canvas is all
        // zero, transparent black.
        options.CheckSize(canvasWidth, canvasHeight);
        long canvasPixels = (long)canvasWidth * canvasHeight;
        budget.Reserve(canvasPixels * 4);
        var canvas = new uint[canvasPixels];
        var frames = new List<ImageFrame>();
        (int, int, int, int)? disposal = null;

        foreach (var (id, data) in chunks)
        {
            if (id != "ANMF")
                continue;

            if (data.Length < 16)
                throw new InvalidDataException("A WebP animation frame header is truncated.");

            budget.AddFrame();

            // "Background": the previous frame's rectangle returns to transparency.
            if (disposal is (int dx, int dy, int dw, int dh))
            {
                FillRect(canvas, canvasWidth, canvasHeight, dx, dy, dw, dh);
                disposal = null;
            }

            var h = data.Span;
            // The frame offsets are stored halved and the sizes minus one; byte 15 holds the
            // flags, and bytes 12–14 are not read here.
            int x = 2 * (h[0] | (h[1] << 8) | (h[2] << 16));
            int y = 2 * (h[3] | (h[4] << 8) | (h[5] << 16));
            int width = (h[6] | (h[7] << 8) | (h[8] << 16)) + 1;
            int height = (h[9] | (h[10] << 8) | (h[11] << 16)) + 1;
            byte flags = h[15];

            long frameArea = (long)width * height;
            // Besides the frame area (capped at MaxPixels), this covers the 3 RGB bytes plus 1
            // alpha byte per canvas pixel that ToFrame allocates below.
            budget.Reserve(Math.Min(frameArea, options.MaxPixels) * 4 + canvasPixels * 4);

            // Compositing uses the decoded frame's own size, not the header's width and height,
            // which only feed the budget.
            var (pixels, frameWidth, frameHeight, _) = DecodeImageChunks(ReadChunks(data[16..]), options);

            // Flag bit 1 set means the frame overwrites the canvas instead of blending onto it.
            bool blend = (flags & 2) == 0;
            // Both loops stop at the canvas's right and bottom edges, so oversized or offset
            // frames are clipped.
            for (int row = 0; row < frameHeight && y + row < canvasHeight; row++)
            {
                for (int column = 0; column < frameWidth && x + column < canvasWidth; column++)
                {
                    int at = (y + row) * canvasWidth + x + column;
                    uint source = pixels[row * frameWidth + column];
                    canvas[at] = blend ? BlendNonPremultiplied(source, canvas[at]) : source;
                }
            }

            // ToFrame copies the canvas into new arrays, so later compositing leaves already
            // emitted frames unchanged.
            frames.Add(ToFrame(canvas, canvasWidth, canvasHeight, hasAlpha: true));

            if ((flags & 1) != 0)
                disposal = (x, y, frameWidth, frameHeight);

            if (!options.AllFrames)
                break;
        }

        if (frames.Count == 0)
            throw new InvalidDataException("The animated WebP contains no frame.");

        return frames;
    }

    private static void FillRect(uint[] canvas, int width, int height, int x, int y, int w, int h)
    {
        // This early return keeps the Array.Clear count below from going negative; rows and
        // columns are clipped to the canvas.
        if (x >= width)
            return;

        for (int row = y; row < Math.Min(height, y + h); row++)
            Array.Clear(canvas, row * width + x, Math.Min(w, width - x));
    }

    /// <summary>
    /// Porter-Duff "over" for non-premultiplied ARGB, computed in integers,
    /// so a transparent frame is an exact no-op.
    /// </summary>
    private static uint BlendNonPremultiplied(uint source, uint destination)
    {
        uint sourceAlpha = source >> 24;
        if (sourceAlpha == 0)
            return destination;

        // The destination's alpha is weighted by the part the source leaves uncovered; a fully
        // opaque source (255) makes this 0, so the result equals the source.
        uint destinationAlpha = (destination >> 24) * (256 - sourceAlpha) >> 8;
        uint alpha = sourceAlpha + destinationAlpha;
        // Alpha is at least 1 here, so the division is defined. The channel sum is at most
        // 255·alpha, so sum·scale stays below 256·2^24 and fits in uint.
        uint scale = (0x1000000 + alpha - 1) / alpha;
        uint result = alpha << 24;

        for (int shift = 0; shift < 24; shift += 8)
        {
            uint channel = ((source >> shift & 0xFF) * sourceAlpha
                + (destination >> shift & 0xFF) * destinationAlpha) * scale >> 24;
            result |= channel << shift;
        }

        return result;
    }

    private static ImageFrame ToFrame(uint[] argb, int width, int height, bool hasAlpha)
    {
        // Samples are 3 bytes per pixel with 8 bits per component; alpha is split out only when
        // requested.
        var samples = new byte[argb.Length * 3];
        byte[]? alpha = hasAlpha ? new byte[argb.Length] : null;

        for (int i = 0; i < argb.Length; i++)
        {
            uint pixel = argb[i];
            samples[i * 3] = (byte)(pixel >> 16);
            samples[i * 3 + 1] = (byte)(pixel >> 8);
            samples[i * 3 + 2] = (byte)pixel;
            if (alpha != null)
                alpha[i] = (byte)(pixel >> 24);
        }

        return new ImageFrame(width, height, ImagePixelFormat.Rgb, 8, samples) { Alpha = alpha };
    }

    /// <summary>
    /// Returns the first chunk whose id matches exactly, including the trailing space in "VP8 ", or
    /// null when none does.
    /// </summary>
    private static ReadOnlyMemory<byte>? Find(List<(string Id, ReadOnlyMemory<byte> Data)> chunks, string id)
    {
        foreach (var (chunkId, data) in chunks)
            if (chunkId == id)
                return data;
        return null;
    }

    private static List<(string Id, ReadOnlyMemory<byte> Data)> ReadChunks(ReadOnlyMemory<byte> data)
    {
        var result = new List<(string, ReadOnlyMemory<byte>)>();
        int offset = 0;

        // Each chunk has an 8-byte header: a four-character ASCII id and a little-endian 32-bit
        // length. A length past the end is cut to what remains, and odd sizes skip one pad byte,
        // so a 5-byte chunk puts the next header 6 bytes after its data starts.
        while (offset + 8 <= data.Length)
        {
            var h = data.Span;
            string id = System.Text.Encoding.ASCII.GetString(h.Slice(offset, 4));
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(h[(offset + 4)..]);
            int start = offset + 8;
            int size = (int)Math.Min(length, data.Length - start);
            result.Add((id, data.Slice(start, size)));
            offset = start + size + (size & 1);
        }

        return result;
    }
}
