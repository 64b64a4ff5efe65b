using System.Collections.Immutable;

namespace Garrarix.Pdf.Tools;

/// <summary>Which rewrites <see cref="PdfFile.OptimizeAsync"/> performs.</summary>
public sealed record PdfOptimizeOptions
{
    /// <summary>
    /// Each threshold defaults to 1.5 times its target: 300 and 450, 600 and 900. An image drawn at
    /// 400 dpi is left alone, and one at 500 dpi is rewritten at 300. The Screen and Smallest
    /// presets keep the same ratio, with 150 and 225, and 96 and 144. Only the presets tie a
    /// threshold to its target, because each setter checks its own value alone.
    /// </summary>
    private readonly double imageDpi = 300;
    private readonly double imageDpiThreshold = 450;
    /// <summary>
    /// By default a bilevel image keeps twice the resolution of other images, 600 against 300.
    /// </summary>
    private readonly double bilevelDpi = 600;
    private readonly double bilevelDpiThreshold = 900;
    /// <summary>
    /// Like the resolutions above, this default skips its init check, so it must already lie
    /// between 1 and 100.
    /// </summary>
    private readonly int jpegQuality = 85;

    /// <summary>Every rewrite at its default, tuned for printing.</summary>
    public static PdfOptimizeOptions Default { get; } = new();

    /// <summary>The same as <see cref="Default"/>.</summary>
    public static PdfOptimizeOptions Print => Default;

    /// <summary>Rewrites that cannot change a single pixel.</summary>
    public static PdfOptimizeOptions Lossless { get; } = new() { CropImages = false, ResampleImages = false, JpegImages = false };

    /// <summary>Everything, for a file destined for a screen.</summary>
    public static PdfOptimizeOptions Screen { get; } = new() { ImageDpi = 150, ImageDpiThreshold = 225, JpegQuality = 75 };

    /// <summary>Everything, for a size the file must not exceed, and the metadata goes too.</summary>
    public static PdfOptimizeOptions Smallest { get; } = new() { ImageDpi = 96, ImageDpiThreshold = 144, JpegQuality = 60, RemoveMetadata = true };

    /// <summary>Whether the step is switched on.</summary>
    public bool IsOn(PdfOptimizeStep step) => step switch
    {
        PdfOptimizeStep.RemoveUnusedObjects => RemoveUnusedObjects,
        PdfOptimizeStep.ObjectStreams => ObjectStreams,
        PdfOptimizeStep.RecompressStreams => RecompressStreams,
        PdfOptimizeStep.RemoveDuplicates => RemoveDuplicates,
        PdfOptimizeStep.MergeFontSubsets => MergeFontSubsets,
        PdfOptimizeStep.RemoveThumbnails => RemoveThumbnails,
        PdfOptimizeStep.CropImages => CropImages,
        PdfOptimizeStep.ResampleImages => ResampleImages,
        PdfOptimizeStep.JpegImages => JpegImages,
        PdfOptimizeStep.RemoveMetadata => RemoveMetadata,
        _ => throw new ArgumentOutOfRangeException(nameof(step), step, "Not an optimize step."),
    };

    /// <summary>Removing objects nothing in the file refers to.</summary>
    public bool RemoveUnusedObjects { get; init; } = true;

    /// <summary>Packing objects into compressed object streams.</summary>
    public bool ObjectStreams { get; init; } = true;

    /// <summary>Running flate again over a structure, a font or a colour map.</summary>
    public bool RecompressStreams { get; init; } = true;

    /// <summary>Collapsing two objects holding the same bytes into one.</summary>
    public bool RemoveDuplicates { get; init; } = true;

    /// <summary>Merging font subsets embedded repeatedly, so the same font is not carried several times over.</summary>
    public bool MergeFontSubsets { get; init; } = true;

    /// <summary>Dropping the small preview thumbnails the file carries.</summary>
    public bool RemoveThumbnails { get; init; } = true;

    /// <summary>Removing the parts of an image that lie outside what is drawn.</summary>
    public bool CropImages { get; init; } = true;

    /// <summary>Replacing each image rendered above <see cref="ImageDpiThreshold"/>.</summary>
    public bool ResampleImages { get; init; } = true;

    /// <summary>The resolution images are rewritten at, in dots per inch as drawn.</summary>
    public double ImageDpi
    {
        get => imageDpi;
        init
        {
            // A with expression runs this accessor too, so a copy of a preset given a zero or
            // negative dpi throws as well.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            imageDpi = value;
        }
    }

    /// <summary>
    /// The resolution an image must exceed before it is rewritten; at or below it the image is
    /// left alone.
    /// </summary>
    public double ImageDpiThreshold
    {
        get => imageDpiThreshold;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            imageDpiThreshold = value;
        }
    }

    /// <summary>The resolution a bilevel image is rewritten at; see <see cref="ImageDpi"/>.</summary>
    public double BilevelDpi
    {
        get => bilevelDpi;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            bilevelDpi = value;
        }
    }

    /// <summary>The resolution a bilevel image must exceed to be rewritten; see <see cref="ImageDpiThreshold"/>.</summary>
    public double BilevelDpiThreshold
    {
        get => bilevelDpiThreshold;
        init
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            bilevelDpiThreshold = value;
        }
    }

    /// <summary>Whether an image renders as JPEG.</summary>
    public bool JpegImages { get; init; } = true;

    /// <summary>The quality an image renders as JPEG at, 1 to 100.</summary>
    public int JpegQuality
    {
        get => jpegQuality;
        init
        {
            // Both ends are inclusive, so 1 and 100 pass while 0 and 101 throw.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 100);
            jpegQuality = value;
        }
    }

    /// <summary>False, to leave an image that reproduces a screen alone.</summary>
    public bool JpegForScreenshots { get; init; }

    /// <summary>Dropping the document metadata, such as the producer and the title.</summary>
    public bool RemoveMetadata { get; init; }
}
