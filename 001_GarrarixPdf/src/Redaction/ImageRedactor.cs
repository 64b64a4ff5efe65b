using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Redaction;

/// <summary>
/// Clears the area a redaction covers from an image's own samples. An image whose filters cannot
/// be decoded changes nothing. The areas are mapped through the inverse CTM onto the unit square,
/// which holds any image rotated or flipped as well.
/// </summary>
internal static class ImageRedactor
{
    /// <summary>
    /// This is a 256 MiB cap on the decoded samples. A larger image returns null and is never
    /// decoded.
    /// </summary>
    private const long MaxSampleBytes = 256L * 1024 * 1024;

    private static readonly PdfName WidthKey = PdfName.Of("Width");
    private static readonly PdfName HeightKey = PdfName.Of("Height");
    private static readonly PdfName ImageMaskKey = PdfName.Of("ImageMask");
    private static readonly PdfName ColorSpaceKey = PdfName.Of("ColorSpace");
    private static readonly PdfName DecodeKey = PdfName.Of("Decode");
    private static readonly PdfName SMaskKey = PdfName.Of("SMask");
    private static readonly PdfName MaskKey = PdfName.Of("Mask");

    /// <summary>Filters whose decoded output is exactly the image's samples, so a rewrite of them is lossless.</summary>
    private static readonly HashSet<string> Lossless = new(StringComparer.Ordinal)
    {
        "FlateDecode", "Fl", "LZWDecode", "LZW", "ASCIIHexDecode", "AHx",
        "ASCII85Decode", "A85", "RunLengthDecode", "RL",
    };

    /// <summary>The rewritten image, or null when it cannot be decoded or rewritten losslessly.</summary>
    public static PdfStream? TryClear(PdfDocument document, PdfStream image, PdfMatrix ctm,
        IReadOnlyList<PdfRectangle> areas)
    {
        // A singular CTM, such as one with a zero scale, has no inverse, so the areas cannot be
        // mapped onto the image.
        if (!ctm.TryInvert(out var inverse))
            return null;

        var dictionary = image.Dictionary;
        byte[] samples;
        // Only lossless filters are accepted because the cleared samples are written back
        // unfiltered. Any other filter returns null.
        if (IsLossless(dictionary.Get(PdfName.Filter)))
        {
            var cleared = Clear(image, inverse, areas);
            if (cleared == null)
                return null;
            samples = cleared;
        }
        else
            return null;

        // Sample data, its length and the decode parameters describe the encoding of the old
        // samples and would mislabel the cleared ones.
        var copy = new PdfDictionary();
        foreach (var (name, value) in dictionary)
            if (!name.Equals(PdfName.Filter) && !name.Equals(PdfName.DecodeParms)
                && !name.Equals(PdfName.Length) && !name.Equals(PdfName.DL))
                copy[name] = value;

        // The soft mask and the stencil mask are cleared over the same areas. If either fails, the
        // whole image returns null. A color-key /Mask array is not a stream and is copied as is.
        ReadOnlySpan<PdfName> images = [SMaskKey, MaskKey];
        foreach (var key in images)
            if (dictionary.Get(key) is PdfStream nested)
            {
                var cleared = TryClear(document, nested, ctm, areas);
                if (cleared == null)
                    return null;
                // The cleared mask becomes a new indirect object, and the copy refers to it.
                copy[key] = document.File.Objects.Add(cleared);
            }

        return document.ResourceWriter.CreateStream(copy, samples);
    }

    /// <summary>Whether a filter's output is the samples themselves.</summary>
    private static bool IsLossless(PdfObject? filter) => (filter?.Resolve() switch
    {
        null => true,
        PdfName name => Lossless.Contains(name.ToString()),
        PdfArray chain => chain.All(f => f.Resolve() is PdfName name && Lossless.Contains(name.ToString())),
        _ => false,
    });

    /// <summary>The decoded samples with every area cleared, or null when the image cannot be read.</summary>
    private static byte[]? Clear(PdfStream image, PdfMatrix inverse, IReadOnlyList<PdfRectangle> areas)
    {
        var dictionary = image.Dictionary;
        var width = dictionary.GetInt(WidthKey, 0);
        var height = dictionary.GetInt(HeightKey, 0);
        var isMask = dictionary.Get(ImageMaskKey) is PdfBoolean mask && mask.Value;
        var bits = isMask ? 1 : dictionary.GetInt(PdfName.BitsPerComponent, 0);
        var components = isMask ? 1 : ColorSpaceInfo.Resolve(dictionary.Get(ColorSpaceKey), null).Components;

        if (width <= 0 || height <= 0 || components <= 0
            || bits is not (1 or 2 or 4 or 8 or 16))
            return null;

        // Rows are padded to whole bytes. For example, width 10 in RGB at 8 bits gives (240+7)/8 =
        // 30 bytes, and width 10 with 1 component at 1 bit gives (10+7)/8 = 2 bytes.
        var stride = ((long)width * components * bits + 7) / 8;
        if (stride * height > MaxSampleBytes)
            return null;

        byte[] decoded;
        try
        {
            decoded = image.ReadDecoded();
        }
        catch (Exception ex) when (PdfValue.IsRecoverable(ex) || ex is PdfParseException)
        {
            return null;
        }

        // A stream too short for every row is treated as unreadable.
        if (decoded.Length < stride * height)
            return null;

        // An image mask paints where its samples decode to 0, so the area is set to the value
        // that decodes to 1: all ones by default, zeros under Decode [1 0].
        byte fill = 0;
        if (isMask)
        {
            var decode = dictionary.Get(DecodeKey) as PdfArray;
            fill = (byte)(decode != null && decode.Count >= 1
                && PdfValue.Number(decode[0], 0) >= 1 ? 0 : 0xFF);
        }

        foreach (var area in areas)
        {
            var bounds = ContentRewriter.Bounds(inverse, area);
            // The bounds lie in the image's unit square. Each side is widened by one pixel so
            // partly covered edge pixels are cleared too. For example, Left 0.25 at width 100
            // gives floor(25)-1 = 24.
            var left = Math.Clamp((int)Math.Floor(bounds.Left * width) - 1, 0, width);
            var right = Math.Clamp((int)Math.Ceiling(bounds.Right * width) + 1, 0, width);
            // The top of the area is at the top of the image, row 0.
            var top = Math.Clamp((int)Math.Floor((1 - bounds.Top) * height) - 1, 0, height);
            var bottom = Math.Clamp((int)Math.Ceiling((1 - bounds.Bottom) * height) + 1, 0, height);
            // An area wholly outside the image, or of zero size, clamps to an empty range.
            if (left >= right || top >= bottom)
                continue;

            // Bit offsets count every component of each pixel. For example, left 3 in RGB at 8
            // bits starts at bit 72.
            var firstBit = (long)left * components * bits;
            var lastBit = (long)right * components * bits;
            // The size cap keeps row * stride below int.MaxValue, so the int casts hold.
            for (var row = top; row < bottom; row++)
                SetBits(decoded.AsSpan((int)(row * stride), (int)stride), firstBit, lastBit, fill);
        }

        return decoded;
    }

    /// <summary>Fills the bits from <paramref name="start"/> to <paramref name="end"/>.</summary>
    internal static void SetBits(Span<byte> row, long start, long end, byte fill)
    {
        for (var bit = start; bit < end;)
        {
            var index = (int)(bit >> 3);
            var shift = (int)(bit & 7);
            // Byte-aligned runs of at least 8 bits are set a whole byte at a time. The remaining
            // bits are set singly, most significant bit first. Both paths agree only when fill is
            // 0x00 or 0xFF.
            if (shift == 0 && end - bit >= 8)
            {
                row[index] = fill;
                bit += 8;
                continue;
            }
            var mask = (byte)(0x80 >> shift);
            row[index] = (byte)((row[index] & ~mask) | (fill & mask));
            bit++;
        }
    }
}
