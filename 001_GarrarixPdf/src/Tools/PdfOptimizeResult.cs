using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// The result of optimizing the file: the written bytes and what it cost to produce them.
/// </summary>
public sealed record PdfOptimizeResult
{
    /// <summary>
    /// OriginalSize is kept apart from Data because Data is the output. For example, a
    /// 2,000,000-byte input written as 1,500,000 bytes gives Size 1,500,000 and OriginalSize
    /// 2,000,000, a saving of 500,000. When KeptOriginal is true, the two sizes are equal.
    /// </summary>
    private readonly long _originalSize;

    /// <summary>
    /// Creates the result of optimizing a file whose bytes are <paramref name="data"/>.
    /// </summary>
    internal PdfOptimizeResult(byte[] data, long originalSize)
    {
        // The array is stored as passed, not copied, so any later change the caller makes to it
        // shows through Data and Size.
        Data = data;
        // Neither size is checked against the other, so a result can report a Size larger than
        // OriginalSize.
        _originalSize = originalSize;
    }

    /// <summary>
    /// The optimized file's bytes, ready to be written out. When
    /// <see cref="KeptOriginal"/> is <see langword="true"/> these are the input's own
    /// bytes, byte for byte.
    /// </summary>
    public byte[] Data { get; }

    /// <summary>
    /// The size of <see cref="Data"/>, in bytes.
    /// </summary>
    public long Size => Data.Length;

    /// <summary>
    /// The size of the file that was optimized, in bytes.
    /// </summary>
    public long OriginalSize => _originalSize;

    /// <summary>
    /// Whether no stage shrank the file, so <see cref="Data"/> is the input's own bytes,
    /// left untouched. A document whose own file is already compact keeps its exact size
    /// and its signatures.
    /// </summary>
    public bool KeptOriginal { get; init; }

    /// <summary>
    /// How many bytes each stage that ran shaved off the output.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A stage that <em>grew</em> the file appears here as a negative number; stages that
    /// did nothing are absent. The sum of these values is the reduction from the input
    /// to the output, whether or not <see cref="KeptOriginal"/> then put the input back.
    /// </para>
    /// </remarks>
    public IReadOnlyDictionary<PdfOptimizeStep, long> BytesSaved { get; init; } = new Dictionary<PdfOptimizeStep, long>();

    /// <summary>
    /// The stages that did not run, in the order they would have, each with the reason.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An empty list means every stage ran. A stage can be skipped without the job
    /// failing: the untouched streams are copied through, so the output is valid and the
    /// optimization simply saved less.
    /// </para>
    /// </remarks>
    public IReadOnlyList<PdfOptimizeSkippedStep> SkippedSteps { get; init; } = Array.Empty<PdfOptimizeSkippedStep>();

    /// <summary>
    /// How many images were cropped to no larger than the area they render in.
    /// </summary>
    public int ImagesCropped { get; init; }

    /// <summary>
    /// How many images were downsampled.
    /// </summary>
    public int ImagesResampled { get; init; }

    /// <summary>
    /// How many images were re-encoded in place, at their own size.
    /// </summary>
    public int ImagesReencoded { get; init; }

    /// <summary>
    /// How many fonts were merged.
    /// </summary>
    public int FontsMerged { get; init; }

    /// <summary>
    /// How many streams were dropped because another carried the same bytes.
    /// </summary>
    public int DuplicatesRemoved { get; init; }

    /// <summary>
    /// How many streams were re-compressed at a higher level.
    /// </summary>
    public int StreamsRecompressed { get; init; }
}
