using System.IO.Compression;
using Garrarix.Pdf.Imaging.Codecs;

namespace Garrarix.Pdf.Imaging;

/// <summary>A rasterized PDF page: RGBA, 8 bits per channel, ready for a PNG or a raster pipeline.</summary>
public sealed class RenderedPage
{
    /// <summary>Creates a raster page, validating the stride against <paramref name="rgba"/>'s length.</summary>
    /// <param name="width">The pixel width; positive.</param>
    /// <param name="height">The pixel height; positive.</param>
    /// <param name="rgba"><paramref name="width"/> × <paramref name="height"/> × 4 bytes.</param>
    /// <param name="dpi">The resolution; defaults to 72 — one user unit per pixel.</param>
    public RenderedPage(int width, int height, ReadOnlyMemory<byte> rgba, double dpi = 72)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // The negated comparison also rejects NaN, which fails every comparison; IsFinite then
        // rejects infinity.
        if (!(dpi > 0) || !double.IsFinite(dpi))
        {
            throw new ArgumentOutOfRangeException(
                nameof(dpi), dpi, "The resolution is a positive number of dots per inch.");
        }
        // The multiply is done in long so large pages cannot overflow int. Example: 1000×800 needs
        // 3,200,000 bytes.
        if (rgba.Length != (long)width * height * 4)
        {
            throw new ArgumentException(
                $"A {width} × {height} RGBA page has {(long)width * height * 4} bytes, not {rgba.Length}.",
                nameof(rgba));
        }

        Width = width;
        Height = height;
        Rgba = rgba;
        Dpi = dpi;
    }

    /// <summary>The pixel width.</summary>
    public int Width { get; }

    /// <summary>The pixel height.</summary>
    public int Height { get; }

    /// <summary>The pixels: <see cref="Width"/> × <see cref="Height"/> × 4 bytes, one row after another, no padding.</summary>
    public ReadOnlyMemory<byte> Rgba { get; }

    /// <summary>The resolution, in dots per inch: 72, the user-space default, unless the renderer said otherwise.</summary>
    public double Dpi { get; }

    /// <summary>Encodes the page as an 8-bit RGBA PNG, truecolour with alpha, at the optimal compression level.</summary>
    public byte[] ToPng() => PngWriter.Encode(Rgba.Span, Width, Height, 4, 8, default, CompressionLevel.Optimal);
}
