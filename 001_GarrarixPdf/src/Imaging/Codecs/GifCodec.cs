/*
 * Decodes GIF data into RGB frames by walking its blocks in order after the screen header and
 * optional global colour table. Extension blocks are skipped, except that a graphic control
 * extension sets the disposal method and transparent index for the next image. Each image is
 * LZW-decoded, deinterlaced if flagged, and painted onto one shared RGBA screen, which Frame
 * copies out as a whole-screen snapshot. Disposal then clears or restores the screen before the
 * next image. The Byte, Slice and SubBlocks helpers advance one shared offset and throw on
 * truncated data.
 */
namespace Garrarix.Pdf.Imaging.Codecs;

/// <summary>
/// Decodes GIF (87a and 89a): LZW-compressed images on a logical screen, with global and local
/// colour tables, interlacing, a transparent index and, for animations, each frame composed on
/// the screen as its disposal method says. A frame is RGB, with an alpha channel where any of it
/// is transparent.
/// </summary>
internal sealed class GifCodec : IImageCodec
{
    public static GifCodec Instance { get; } = new();

    private GifCodec()
    {
    }

    public string Name => "GIF";

    public bool CanDecode(ReadOnlySpan<byte> header) =>
        header.StartsWith("GIF87a"u8) || header.StartsWith("GIF89a"u8);

    public IReadOnlyList<ImageFrame> Decode(ReadOnlyMemory<byte> data, ImageDecodeOptions options)
    {
        var bytes = data.Span;
        if (bytes.Length < 13 || !CanDecode(bytes))
        {
            throw new InvalidDataException("The data is not a GIF image.");
        }
        // The logical screen size is two little-endian 16-bit values at bytes 6 to 9 of the
        // header.
        int width = bytes[6] | bytes[7] << 8;
        int height = bytes[8] | bytes[9] << 8;
        options.CheckSize(width, height);
        var budget = options.CreateBudget();
        byte flags = bytes[10];
        int at = 13;
        byte[]? global = null;
        if ((flags & 0x80) != 0)
        {
            // The low three flag bits n give 2^(n+1) entries of three bytes each; for n = 7 that
            // is 3 << 8 = 768 bytes, or 256 colours.
            int size = 3 << ((flags & 7) + 1);
            global = Slice(bytes, ref at, size).ToArray();
        }

        long pixels = (long)width * height;
        // Eight bytes per pixel covers the four-byte RGBA screen plus one frame's three-byte RGB
        // and one-byte alpha arrays.
        budget.Reserve(pixels * 8);
        // The screen keeps RGBA; a pixel no frame has painted stays clear.
        var screen = new byte[pixels * 4];
        var frames = new List<ImageFrame>();
        // Both values carry from a graphic control extension to the next image only, and are reset
        // once that image has been drawn.
        int transparent = -1, disposal = 0;
        while (at < bytes.Length)
        {
            byte block = bytes[at++];
            if (block == 0x3B)
            {
                break;
            }
            if (block == 0x21)
            {
                byte label = Byte(bytes, ref at);
                // The whole sub-block chain is consumed so the offset lands after the extension;
                // only its first sub-block is examined.
                var first = SubBlocks(bytes, ref at, out var firstBlock);
                if (label == 0xF9 && firstBlock.Length >= 4)
                {
                    // Graphic control: the disposal method and the transparent index of the next image.
                    disposal = (firstBlock[0] >> 2) & 7;
                    // In the packed byte, bits 2 to 4 hold the disposal method and bit 0 says
                    // whether byte 3 holds a transparent index.
                    transparent = (firstBlock[0] & 1) != 0 ? firstBlock[3] : -1;
                }
                _ = first;
                continue;
            }
            if (block != 0x2C)
            {
                throw new InvalidDataException($"The GIF has an unknown block 0x{block:X2}.");
            }

            var descriptor = Slice(bytes, ref at, 9);
            int left = descriptor[0] | descriptor[1] << 8, top = descriptor[2] | descriptor[3] << 8;
            int w = descriptor[4] | descriptor[5] << 8, h = descriptor[6] | descriptor[7] << 8;
            byte imageFlags = descriptor[8];
            // A local colour table replaces the global one for this image alone.
            byte[]? palette = global;
            if ((imageFlags & 0x80) != 0)
            {
                palette = Slice(bytes, ref at, 3 << ((imageFlags & 7) + 1)).ToArray();
            }
            if (palette is null)
            {
                throw new InvalidDataException("A GIF image has no colour table.");
            }
            options.CheckSize(w, h);
            int minimum = Byte(bytes, ref at);
            SubBlocks(bytes, ref at, out _, collect: true, out var compressed);
            budget.AddFrame();
            budget.Reserve((long)w * h);
            // The result always has w * h entries; if the code stream ends early, the rest stay 0
            // and paint palette entry 0.
            var indices = Lzw(compressed, minimum, w * h);
            if ((imageFlags & 0x40) != 0)
            {
                indices = Deinterlace(indices, w, h);
            }

            // Disposal 3 means the screen must return to its state before this image, so it is
            // copied before painting.
            byte[]? previous = disposal == 3 ? (byte[])screen.Clone() : null;
            for (int y = 0; y < h; y++)
            {
                int sy = top + y;
                // Left and top are unsigned, so only the right and bottom edges can overflow;
                // pixels past them are cropped.
                if (sy >= height) break;
                for (int x = 0; x < w; x++)
                {
                    int sx = left + x;
                    if (sx >= width) break;
                    int index = indices[y * w + x];
                    // Transparent pixels and indices beyond the palette leave the screen as it
                    // was, letting earlier frames show through.
                    if (index == transparent || index * 3 + 2 >= palette.Length) continue;
                    int o = (sy * width + sx) * 4;
                    screen[o] = palette[index * 3];
                    screen[o + 1] = palette[index * 3 + 1];
                    screen[o + 2] = palette[index * 3 + 2];
                    screen[o + 3] = 255;
                }
            }
            // Each frame is the whole screen, not just this image's rectangle.
            frames.Add(Frame(screen, width, height));
            // Unless all frames are wanted, decoding stops after the first image.
            if (!options.AllFrames)
            {
                break;
            }
            // What the next frame is drawn over: the area cleared, the screen as it was, or kept.
            if (disposal == 2)
            {
                // Disposal 2 clears only this image's rectangle to transparent zeros; its width is
                // cut at the screen edge, becoming 0 if left lies past it.
                for (int y = top; y < Math.Min(height, top + h); y++)
                    Array.Clear(screen, (y * width + left) * 4, Math.Max(0, Math.Min(w, width - left)) * 4);
            }
            else if (previous is not null)
            {
                screen = previous;
            }
            transparent = -1;
            disposal = 0;
        }
        if (frames.Count == 0)
        {
            throw new InvalidDataException("The GIF holds no image.");
        }
        return frames;
    }

    private static ImageFrame Frame(byte[] screen, int width, int height)
    {
        // Alpha is returned only when some pixel is not fully opaque.
        var rgb = new byte[(long)width * height * 3];
        var alpha = new byte[(long)width * height];
        bool clear = false;
        for (long i = 0; i < alpha.Length; i++)
        {
            rgb[i * 3] = screen[i * 4];
            rgb[i * 3 + 1] = screen[i * 4 + 1];
            rgb[i * 3 + 2] = screen[i * 4 + 2];
            alpha[i] = screen[i * 4 + 3];
            clear |= alpha[i] != 255;
        }
        return new ImageFrame(width, height, ImagePixelFormat.Rgb, 8, rgb) { Alpha = clear ? alpha : default };
    }

    /// <summary>The GIF flavour of LZW: variable code width from minimum + 1 to 12 bits, least significant bit first.</summary>
    private static byte[] Lzw(byte[] data, int minimum, int count)
    {
        // Codes below clear are single bytes, clear resets the table and end stops decoding. With
        // minimum 2, clear is 4, end is 5, new entries start at 6 and codes are 3 bits wide until
        // the table reaches 8 entries.
        if (minimum is < 2 or > 8)
        {
            throw new InvalidDataException("The GIF has an invalid LZW code size.");
        }
        var output = new byte[count];
        int clear = 1 << minimum, end = clear + 1;
        var prefix = new short[4096];
        var suffix = new byte[4096];
        var length = new short[4096];
        for (int i = 0; i < clear; i++)
        {
            prefix[i] = -1;
            suffix[i] = (byte)i;
            length[i] = 1;
        }
        int next = end + 1, width = minimum + 1, previous = -1, written = 0;
        int bits = 0, buffer = 0, position = 0;
        Span<byte> stack = stackalloc byte[4096];
        while (written < count)
        {
            // Whole bytes are shifted in above the unread bits, so codes come out least
            // significant bit first.
            while (bits < width && position < data.Length)
            {
                buffer |= data[position++] << bits;
                bits += 8;
            }
            if (bits < width)
            {
                // Data that ends mid-code stops decoding, keeping whatever was written.
                break;
            }
            int code = buffer & ((1 << width) - 1);
            buffer >>= width;
            bits -= width;
            if (code == clear)
            {
                next = end + 1;
                width = minimum + 1;
                previous = -1;
                continue;
            }
            if (code == end)
            {
                break;
            }
            int entry;
            byte firstOfEntry;
            // A code equal to next is one the decoder has not built yet; it stands for the
            // previous entry followed by that entry's own first byte.
            if (code < next)
            {
                entry = code;
            }
            else if (code == next && previous >= 0)
            {
                entry = previous;
            }
            else
            {
                throw new InvalidDataException("The GIF's LZW data is damaged.");
            }
            // The entry's bytes come out last first, through the stack.
            int depth = 0;
            // Each entry is a prefix chain ending in a root whose prefix is -1; following it
            // yields the bytes in reverse order.
            for (int c = entry; c >= 0; c = prefix[c])
            {
                stack[depth++] = suffix[c];
            }
            firstOfEntry = stack[depth - 1];
            for (int i = depth - 1; i >= 0 && written < count; i--)
            {
                output[written++] = stack[i];
            }
            if (code == next && written < count)
            {
                output[written++] = firstOfEntry;
            }
            // A new entry is added only after a previous code exists. Once 4096 entries exist,
            // codes are read at 12 bits and no more are added until a clear code.
            if (previous >= 0 && next < 4096)
            {
                prefix[next] = (short)previous;
                suffix[next] = firstOfEntry;
                length[next] = (short)(length[previous] + 1);
                next++;
                // The width grows when the next free code no longer fits, for example from 3 to 4
                // bits once next reaches 8.
                if (next == 1 << width && width < 12)
                {
                    width++;
                }
            }
            previous = code;
        }
        return output;
    }

    /// <summary>Puts the rows of an interlaced image, stored in four passes, in order.</summary>
    private static byte[] Deinterlace(byte[] indices, int width, int height)
    {
        // The rows are stored pass by pass. For a height of 10 that is rows 0 and 8, then 4, then
        // 2 and 6, then 1, 3, 5, 7 and 9.
        var rows = new byte[indices.Length];
        int source = 0;
        ReadOnlySpan<(int Start, int Step)> passes = [(0, 8), (4, 8), (2, 4), (1, 2)];
        foreach (var (start, step) in passes)
        {
            for (int y = start; y < height; y += step)
            {
                Array.Copy(indices, source * width, rows, y * width, width);
                source++;
            }
        }
        return rows;
    }

    private static byte Byte(ReadOnlySpan<byte> bytes, ref int at) =>
        at < bytes.Length ? bytes[at++] : throw new InvalidDataException("The GIF is truncated.");

    private static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> bytes, ref int at, int length)
    {
        if (at + length > bytes.Length)
        {
            throw new InvalidDataException("The GIF is truncated.");
        }
        var slice = bytes.Slice(at, length);
        at += length;
        return slice;
    }

    private static int SubBlocks(ReadOnlySpan<byte> bytes, ref int at, out byte[] first) =>
        SubBlocks(bytes, ref at, out first, collect: false, out _);

    /// <summary>Reads a chain of data sub-blocks up to its empty terminator.</summary>
    private static int SubBlocks(ReadOnlySpan<byte> bytes, ref int at, out byte[] first, bool collect, out byte[] all)
    {
        // A chain with no data sub-blocks leaves first empty and returns 0.
        first = [];
        var collected = collect ? new List<byte>() : null;
        int count = 0;
        while (true)
        {
            int size = Byte(bytes, ref at);
            if (size == 0)
            {
                break;
            }
            var block = Slice(bytes, ref at, size);
            // Only the first sub-block is kept in first; with collect set, every sub-block is
            // added to all in order.
            if (count++ == 0)
            {
                first = block.ToArray();
            }
            collected?.AddRange(block);
        }
        all = collected?.ToArray() ?? [];
        return count;
    }
}
