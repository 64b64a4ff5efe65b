using System.IO.Compression;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Writing;

/// <summary>
/// How a document is written back out.
/// </summary>
public sealed record PdfSaveOptions
{
    /// <summary>
    /// One shared instance. Its properties are init-only, so use "with" to make a variation.
    /// </summary>
    public static PdfSaveOptions Default { get; } = new();

    /// <summary>Append a new body and cross-reference section; the original bytes stay intact.</summary>
    public bool Incremental { get; init; }

    /// <summary>Which cross-reference structure to write.</summary>
    public PdfXrefFormat XrefFormat { get; init; }

    /// <summary>What to do with objects stored in an object stream.</summary>
    public PdfObjectStreamMode ObjectStreams { get; init; }

    /// <summary>
    /// Objects per written object stream, between 1 and 10 000.
    /// </summary>
    public int MaxObjectsPerStream { get; init; } = 100;

    /// <summary>How hard to compress.</summary>
    public CompressionLevel CompressionLevel { get; init; } = CompressionLevel.Optimal;

    /// <summary>
    /// Whether to deflate a raw stream with no <c>/Filter</c>, creating one.
    /// </summary>
    public bool CompressUnfilteredStreams { get; init; }

    /// <summary>
    /// The version to declare in the saved file, or <see langword="null"/> to leave it unset here.
    /// </summary>
    public PdfVersion? Version { get; init; }

    /// <summary>
    /// Encrypts the saved document.
    /// </summary>
    public PdfEncryption? Encryption { get; init; }

    /// <summary>
    /// Whether to update the file identifier's second half when writing.
    /// </summary>
    public bool UpdateFileIdentifier { get; init; } = true;

    /// <summary>Whether to write a linearized file.</summary>
    public bool Linearize { get; init; }

    /// <summary>
    /// Checks only ranges and enum values. Combinations of options are not checked here.
    /// </summary>
    internal void Validate()
    {
        if (MaxObjectsPerStream is < 1 or > 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxObjectsPerStream), MaxObjectsPerStream, "Must be between 1 and 10 000.");
        }

        // Rejects integers cast to the enum that match no named value.
        if (!Enum.IsDefined(XrefFormat))
        {
            throw new ArgumentOutOfRangeException(nameof(XrefFormat), XrefFormat, "Unknown cross-reference format.");
        }

        // A Version set to its default value is refused. Null is the way to leave the version
        // unset.
        if (Version is { IsDefault: true })
        {
            throw new ArgumentOutOfRangeException(nameof(Version), "The version must not be the default (0.0) value.");
        }

        if (!Enum.IsDefined(ObjectStreams))
        {
            throw new ArgumentOutOfRangeException(nameof(ObjectStreams), ObjectStreams, "Unknown object stream mode.");
        }
    }
}
