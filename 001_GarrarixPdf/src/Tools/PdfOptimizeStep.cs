namespace Garrarix.Pdf.Tools;

/// <summary>
/// A step of <see cref="PdfOptimize.Optimize"/>, in the order they run when saved.
/// </summary>
public enum PdfOptimizeStep
{
    /// <summary>
    /// Dropping the pages' thumbnail images.
    /// </summary>
    RemoveThumbnails,

    /// <summary>
    /// Dropping the document metadata and private application data.
    /// </summary>
    RemoveMetadata,

    /// <summary>
    /// Merging subsets of one font embedded several times.
    /// </summary>
    MergeFontSubsets,

    /// <summary>
    /// Cropping images to the part that is drawn.
    /// </summary>
    CropImages,

    /// <summary>
    /// Resampling images drawn above the threshold resolution.
    /// </summary>
    ResampleImages,

    /// <summary>
    /// Encoding continuous-tone images as JPEG.
    /// </summary>
    JpegImages,

    /// <summary>
    /// Collapsing streams that hold the same bytes.
    /// </summary>
    RemoveDuplicates,

    /// <summary>
    /// Compressing streams again with flate.
    /// </summary>
    RecompressStreams,

    /// <summary>
    /// Removing objects nothing refers to.
    /// </summary>
    RemoveUnusedObjects,

    /// <summary>
    /// Packing objects into compressed object streams.
    /// </summary>
    ObjectStreams,
}
