using System.Collections.Immutable;

namespace Garrarix.Pdf.Tools;

/// <summary>Settings for <see cref="PdfFile.ShrinkAsync"/>.</summary>
public sealed record PdfShrinkOptions
{
    /// <summary>
    /// Field initializers skip the init checks, so these defaults must already stay within them:
    /// every scale above 0 and at most 1, every quality from 1 to 100.
    /// </summary>
    private readonly IReadOnlyList<double> scales = [0.75, 0.5, 0.35, 0.25];
    private readonly int minimumPixels = 32;
    private readonly IReadOnlyList<int> jpegQualities = [80, 60];
    private readonly PdfOptimizeOptions optimize;

    /// <summary>Scale factors to try, gentlest first.</summary>
    public IReadOnlyList<double> Scales
    {
        get => scales;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            // A NaN scale fails both comparisons and is rejected as well. An empty list passes.
            if (value.Any(s => s is not (> 0 and <= 1)))
            {
                throw new ArgumentException("Every scale must be above 0 and at most 1.", nameof(value));
            }

            scales = value;
        }
    }

    /// <summary>The smallest width or height, in pixels, a whole raster image may drop to.</summary>
    public int MinimumPixels
    {
        get => minimumPixels;
        init
        {
            // Zero or less throws, so 1 is the lowest allowed value.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            minimumPixels = value;
        }
    }

    /// <summary>JPEG qualities to try when a page still misses the target.</summary>
    public IReadOnlyList<int> JpegQualities
    {
        get => jpegQualities;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            // Both ends are allowed, so 1 and 100 pass. An empty list passes as well.
            if (value.Any(q => q is < 1 or > 100))
            {
                throw new ArgumentException("Every JPEG quality must be between 1 and 100.", nameof(value));
            }

            jpegQualities = value;
        }
    }

    /// <summary>The optimize pass, which shrinks the file before any image is re-rendered.</summary>
    public PdfOptimizeOptions Optimize
    {
        get => optimize;
        init => optimize = value;
    }
}
