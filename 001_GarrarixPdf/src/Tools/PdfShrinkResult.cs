namespace Garrarix.Pdf.Tools;

/// <summary>The outcome of <see cref="PdfFile.ShrinkAsync"/>.</summary>
public sealed record PdfShrinkResult(byte[] Data, bool TargetReached, double ImageScale, int ImagesResampled)
{
    /// <summary>The shrunk file.</summary>
    public byte[] Data { get; init; } = Data;

    /// <summary>False when the target could not be reached even at the lowest settings.</summary>
    public bool TargetReached { get; init; } = TargetReached;

    /// <summary>The scale that was finally applied, in full.</summary>
    public double ImageScale { get; init; } = ImageScale;

    /// <summary>Images replaced with a rendering of themselves. Zero for a PDF with no images.</summary>
    public int ImagesResampled { get; init; } = ImagesResampled;

    /// <summary>The number of bytes in <see cref="Data"/>.</summary>
    public long Size => Data.Length;

    /// <summary>The JPEG quality that was applied, in full, or null when no image became JPEG.</summary>
    public int? JpegQuality
    {
        // Not a constructor parameter, so it stays null unless set in an object initializer or a
        // with expression. Null also means no image became JPEG.
        get;
        init;
    }

    /// <summary>What the optimize pass before this one saved.</summary>
    public PdfOptimizeResult Optimization
    {
        get;
        init;
    }

    /// <summary>Why no image could be resampled, or null.</summary>
    public string? ImagesSkippedReason
    {
        // Also outside the constructor, so it is null unless set.
        get;
        init;
    }
}
