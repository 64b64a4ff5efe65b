using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The samples of a picture's image, read just far enough to answer what colour it paints at one point.
/// <see cref="Backdrops.Choose"/> needs this to pick an effect for the ground behind a block.
/// </summary>
/// <remarks>
/// Held as the raw samples and decoded a pixel at a time. Only gray, RGB and CMYK device, ICC-based and
/// calibrated spaces are answered, together with indexed pictures over one of those.
/// </remarks>
internal sealed class BackdropPixels
{
    private readonly ReadOnlyMemory<byte> _samples;
    private readonly ReadOnlyMemory<byte> _alpha;
    private readonly int _components;
    private readonly int _bits;
    private readonly int _rowBytes;
    private readonly IReadOnlyList<double> _decode;
    private readonly PdfColorSpace _space;
    private readonly ReadOnlyMemory<byte> _palette;
    private readonly int _paletteComponents;

    private BackdropPixels(PdfImageXObject image, PdfColorSpace space, ReadOnlyMemory<byte> samples, ReadOnlyMemory<byte> alpha)
    {
        Width = image.Width;
        Height = image.Height;
        _space = space;
        _samples = samples;
        _alpha = alpha;
        _components = space.ComponentCount;
        _bits = image.BitsPerComponent;
        // This is the bytes per row, rounded up to a whole byte. For example, 10 pixels × 3
        // components × 1 bit is 30 bits, which gives 4 bytes. The long keeps the product from
        // overflowing.
        _rowBytes = (int)(((long)Width * _components * _bits + 7) / 8);
        _decode = image.Decode;
        // For an indexed picture, each pixel is one palette index. The palette entries have the
        // base space's component count.
        if (space is IndexedColorSpace indexed)
        {
            _palette = indexed.Lookup;
            _paletteComponents = indexed.BaseSpace.ComponentCount;
        }
    }

    /// <summary>Pixels across.</summary>
    public int Width { get; }

    /// <summary>Pixels down.</summary>
    public int Height { get; }

    /// <summary>Reads <paramref name="image"/>, or null when it cannot be answered from (see the class comment).</summary>
    public static BackdropPixels? Read(PdfImageXObject image)
    {
        // Stencil masks, pictures without a colour space or with an empty size, unusual bit
        // depths, unreadable spaces and samples that cannot be fetched all give null.
        if (image.IsStencilMask || image.ColorSpace is not { } space || image.Width <= 0 || image.Height <= 0 || image.BitsPerComponent is not (1 or 2 or 4 or 8 or 16) || !Readable(space) || !image.TryGetSamples(out var samples))
        {
            return null;
        }
        var rows = ((long)image.Width * space.ComponentCount * image.BitsPerComponent + 7) / 8;
        // Too few bytes for every row is rejected here, so Sample never indexes past the end.
        if (samples.Length < rows * image.Height)
        {
            return null;
        }
        // The picture's own 8-bit soft mask is its alpha where it has the same size; otherwise none is kept.
        var alpha = default(ReadOnlyMemory<byte>);
        // Alpha is kept only when it holds at least one byte per pixel.
        if (image.SoftMask is { } mask && mask.BitsPerComponent == 8 && mask.Width == image.Width && mask.Height == image.Height && mask.TryGetSamples(out var bytes) && bytes.Length >= (long)image.Width * image.Height)
        {
            alpha = bytes;
        }
        return new(image, space, samples, alpha);
    }

    /// <summary>
    /// The WCAG relative luminance the picture paints at pixel (<paramref name="x"/>, <paramref name="y"/>), rows
    /// counted from the top; null where its soft mask leaves the pixel fully transparent.
    /// </summary>
    public double? Luminance(int x, int y)
    {
        if (!_alpha.IsEmpty && _alpha.Span[(y * Width) + x] == 0)
        {
            return null;
        }
        var max = (1 << _bits) - 1;
        Span<double> components = stackalloc double[4];
        if (_paletteComponents > 0)
        {
            // An indexed pixel's decode range maps the sample onto an index, 0 to 2^bits − 1 by default.
            var index = _decode.Count >= 2 ? (int)Math.Round(_decode[0] + (Sample(x, y, 0) * (_decode[1] - _decode[0]) / max)) : Sample(x, y, 0);
            var palette = _palette.Span;
            var entries = palette.Length / _paletteComponents;
            index = Math.Clamp(index, 0, Math.Max(0, entries - 1));
            if (entries == 0)
            {
                return null;
            }
            for (var c = 0; c < _paletteComponents; c++)
            {
                components[c] = palette[(index * _paletteComponents) + c] / 255d;
            }
            return Backdrops.Luminance(components[.._paletteComponents]);
        }
        for (var c = 0; c < _components; c++)
        {
            // Without a decode array each component runs from 0 to 1.
            var low = _decode.Count >= (2 * c) + 2 ? _decode[2 * c] : 0d;
            var high = _decode.Count >= (2 * c) + 2 ? _decode[(2 * c) + 1] : 1d;
            components[c] = Math.Clamp(low + (Sample(x, y, c) * (high - low) / max), 0d, 1d);
        }
        return Backdrops.Luminance(components[.._components]);
    }

    /// <summary>True for the spaces <see cref="Read"/> can decode.</summary>
    private static bool Readable(PdfColorSpace space) => space is IndexedColorSpace indexed
        ? indexed.BaseSpace.ComponentCount is 1 or 3 or 4 && indexed.BaseSpace is not IndexedColorSpace
        : space is DeviceColorSpace or IccBasedColorSpace or CalGrayColorSpace or CalRgbColorSpace && space.ComponentCount is 1 or 3 or 4;

    /// <summary>The raw value of one component, before any decode range is applied.</summary>
    private int Sample(int x, int y, int component)
    {
        var samples = _samples.Span;
        if (_bits == 8)
        {
            return samples[(y * _rowBytes) + (x * _components) + component];
        }
        if (_bits == 16)
        {
            var offset = (y * _rowBytes) + (((x * _components) + component) * 2);
            // 16-bit samples are stored high byte first.
            return (samples[offset] << 8) | samples[offset + 1];
        }
        // Below 8 bits, samples are packed from the most significant bit. The bit position is a
        // long so large rows cannot overflow it.
        var bit = (long)((x * _components) + component) * _bits;
        var word = samples[(int)((y * _rowBytes) + (bit / 8))];
        // For example, with 4 bits the sample at bit 0 needs shift 4 and the one at bit 4 needs
        // shift 0.
        var shift = 8 - _bits - (int)(bit % 8);
        return (word >> shift) & ((1 << _bits) - 1);
    }
}
