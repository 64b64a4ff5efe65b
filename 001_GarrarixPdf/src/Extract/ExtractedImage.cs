using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.Images;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract;

/// <summary>An image drawn on a page, with its placement and a way to recover the picture itself.</summary>
public sealed class ExtractedImage
{
    private readonly PdfDictionary _dictionary;
    private readonly System.ReadOnlyMemory<byte> _encoded;
    private readonly ColorSpaceInfo _colorSpace;
    private readonly PdfStreamDecoder _decoder;
    /// <summary>
    /// This stays null until settled. ToImageFile settles it for codec-encoded data, and
    /// IsMaskedCodec settles it otherwise.
    /// </summary>
    private bool? _maskedCodec;

    internal ExtractedImage(int pageNumber, int index, PdfRectangle bounds, PdfMatrix transform,
        PdfDictionary dictionary, System.ReadOnlyMemory<byte> encoded, ColorSpaceInfo colorSpace,
        string resourceName, bool isInline, PdfStreamDecoder? decoder = null)
    {
        PageNumber = pageNumber;
        Index = index;
        Bounds = bounds;
        Transform = transform;
        _dictionary = dictionary;
        _encoded = encoded;
        _colorSpace = colorSpace;
        _decoder = decoder ?? PdfStreamDecoder.Default;
        ResourceName = resourceName;
        IsInline = isInline;

        // A missing entry reads as 0. Clamping before the cast keeps negative or oversized values
        // inside the int range.
        Width = (int)Math.Clamp(PdfValue.Number(dictionary.Get(PdfName.Of("Width")), 0), 0, int.MaxValue);
        Height = (int)Math.Clamp(PdfValue.Number(dictionary.Get(PdfName.Of("Height")), 0), 0, int.MaxValue);
        IsImageMask = dictionary.Get(PdfName.Of("ImageMask")) is PdfBoolean mask && mask.Value;
        // A stencil is always one bit per sample whatever the dictionary says. Otherwise a missing
        // entry means 8.
        BitsPerComponent = IsImageMask ? 1 : (int)PdfValue.Number(dictionary.Get(PdfName.BitsPerComponent), 8d);
        Filters = ImageConverter.FilterNames(dictionary);
        // For a stencil, any ColorSpace entry is ignored.
        ColorSpace = IsImageMask ? "ImageMask" : DescribeColorSpace(dictionary.Get(PdfName.Of("ColorSpace")));
        // Only a stream counts as a soft mask.
        HasSoftMask = dictionary.Get(PdfName.Of("SMask")) is PdfStream;
        var maskEntry = dictionary.Get(PdfName.Of("Mask"));
        // A stream is a stencil mask and an array gives colour-key ranges. Any other value counts
        // as no mask.
        HasMask = maskEntry is PdfStream || maskEntry is PdfArray;
    }

    /// <summary>The page this image was drawn on, one-based.</summary>
    public int PageNumber { get; }

    // The marked content scope open at the paint.
    internal MarkedContentInfo? Marked { get; init; }

    internal PdfDictionary Dictionary => _dictionary;

    /// <summary>The image's index among those on its own page, in the order the content stream paints them.</summary>
    public int Index { get; }

    /// <summary>The rectangle the drawn image covers, in page space.</summary>
    public PdfRectangle Bounds { get; }

    /// <summary>The matrix the content stream applied when Painting this image; its unit square becomes <see cref="Bounds"/>.</summary>
    public PdfMatrix Transform { get; }

    /// <summary>The painted bounds clipped by every clip active at the paint.</summary>
    internal PdfRectangle? VisibleBounds { get; init; }

    /// <summary>The regions the page clipped by when the image was painted.</summary>
    internal ClipRegion[]? ClipShapes { get; init; }

    /// <summary>The width the image was placed at, in points.</summary>
    public double PlacedWidth => Math.Sqrt((Transform.A * Transform.A) + (Transform.B * Transform.B));

    /// <summary>The height the image was placed at, in points.</summary>
    public double PlacedHeight => Math.Sqrt((Transform.C * Transform.C) + (Transform.D * Transform.D));

    /// <summary>The image's width in pixels, as its dictionary records them.</summary>
    public int Width { get; }

    /// <summary>The image's height in pixels, as its dictionary records them.</summary>
    public int Height { get; }

    /// <summary>The number of bits each color component occupies, where that is uniform.</summary>
    public int BitsPerComponent { get; }

    /// <summary>Describes the image's color space: a device space by name, <c>Indexed</c>, a named space such as <c>ICCBased</c>, or <c>ImageMask</c> for a stencil that stores no color at all.</summary>
    public string ColorSpace { get; }

    /// <summary>The filters the embedded data is encoded with, in the order they apply.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Filters { get; }

    /// <summary>Whether the image is a stencil, whose one-bit samples choose between painting with the fill color and leaving the backdrop untouched.</summary>
    public bool IsImageMask { get; }

    /// <summary>Whether the image carries a soft mask, which fades it rather than switching each sample on or off.</summary>
    public bool HasSoftMask { get; }

    /// <summary>Whether the image carries a hard mask, as opposed to painting its full rectangle.</summary>
    public bool HasMask { get; }

    /// <summary>Whether the image was written inline in the content stream rather than held in the resource dictionary.</summary>
    public bool IsInline { get; }

    /// <summary>The name the image was painted under, such as <c>Im0</c>; inline images have none.</summary>
    public string ResourceName { get; }

    /// <summary>The image data exactly as the file stores it, still encoded.</summary>
    public System.ReadOnlyMemory<byte> EncodedData => _encoded;

    /// <summary>A file extension that names the format <see cref="ToImageFile"/> actually produces, so a file written under this name always opens as the data inside it.</summary>
    public string SuggestedExtension => ImageConverter.Passthrough(Filters) switch
    {
        null => "png",
        _ when IsMaskedCodec => "png",
        "DCTDecode" => "jpg",
        "JPXDecode" => "jp2",
        "JBIG2Decode" => "jb2",
        _ => "png",
    };

    /// <summary>Returns the image as a file: the encoded bytes unchanged when a codec can read them on its own, otherwise a PNG.</summary>
    public byte[] ToImageFile()
    {
        var result = ImageConverter.ToFile(_dictionary, _encoded, _colorSpace,
            Width, Height, BitsPerComponent, IsImageMask, Filters, _decoder);
        // When the filters name a codec the bytes could go out through, a PNG result means a mask
        // forced conversion. Recording that keeps SuggestedExtension in step with the bytes just
        // produced.
        if (ImageConverter.Passthrough(Filters) is not null)
        {
            _maskedCodec = ImageConverter.IsPng(result);
        }
        return result;
    }

    /// <summary>Writes the image file to a stream, in the format <see cref="SuggestedExtension"/> names.</summary>
    public void Save(System.IO.Stream stream)
    {
        System.ArgumentNullException.ThrowIfNull(stream);
        // This goes through ToImageFile, which also settles the masked-codec flag.
        stream.Write(ToImageFile());
    }

    /// <summary>Writes the image file to a path, in the format <see cref="SuggestedExtension"/> names.</summary>
    public System.Threading.Tasks.Task SaveAsync(string path, System.Threading.CancellationToken cancellationToken = default) =>
        System.IO.File.WriteAllBytesAsync(path, ToImageFile(), cancellationToken);

    // Whether codec-encoded data comes out as a PNG because a mask has to be applied. Realising the file settles
    // the question, since a codec may still refuse the data it is handed; an image that cannot be realised
    // is not reported as masked.
    private bool IsMaskedCodec
    {
        get
        {
            if (_maskedCodec.HasValue)
            {
                return _maskedCodec.GetValueOrDefault();
            }
            // When neither mask path applies, the codec bytes go out untouched, so the answer is
            // known without building the file.
            if (ImageConverter.MaskedJpeg(_dictionary, _encoded, _colorSpace,
                Width, Height, IsImageMask, Filters, _decoder) is null
                && ImageConverter.MaskedCodec(_dictionary, IsImageMask, Filters, _decoder) is null)
            {
                _maskedCodec = false;
                return false;
            }
            try
            {
                // Called only once SuggestedExtension has found a codec filter, so ToImageFile
                // sets _maskedCodec as a side effect. GetValueOrDefault reads false if it somehow
                // did not.
                ToImageFile();
                return _maskedCodec.GetValueOrDefault();
            }
            catch (System.Exception ex) when (PdfValue.IsRecoverable(ex))
            {
                // Failure is cached as false so later calls do not retry the conversion.
                // Exceptions PdfValue.IsRecoverable rejects still propagate.
                _maskedCodec = false;
                return false;
            }
        }
    }

    /// <inheritdoc />
    public override string ToString() => $"{Width}×{Height} {ColorSpace} on page {PageNumber}";

    /// <summary>
    /// Indirect references are resolved first. Inline-image abbreviations map to full names, an
    /// array is named by its first element, and a null or empty value gives "Unknown".
    /// </summary>
    private static string DescribeColorSpace(PdfObject? value) => value?.Resolve() switch
    {
        PdfName name => name.ToString() switch
        {
            "G" => "DeviceGray",
            "RGB" => "DeviceRGB",
            "CMYK" => "DeviceCMYK",
            "I" => "Indexed",
            var other => other,
        },
        PdfArray array when array.Count > 0
            => PdfValue.Name(array[0]) == "I" ? "Indexed" : PdfValue.Name(array[0]) ?? "Unknown",
        _ => "Unknown",
    };
}
