namespace Garrarix.Pdf.Files;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Composes the built-in providers: data URIs, URLs when configured, and the local file
/// system. A <c>data:</c> reference is decoded here and never reaches the other providers.
/// </summary>
public sealed class DefaultPdfFileProvider : IPdfFileProvider
{
    /// <summary>
    /// This is the default; the init accessor replaces it. The value matches
    /// PdfDataUri.DefaultMaxBytes.
    /// </summary>
    private readonly long maxDataUriBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Composes a provider. Without <paramref name="urls"/> a URL is an error, not a fetch.
    /// </summary>
    public DefaultPdfFileProvider(IPdfFileProvider files, IPdfFileProvider? urls = null)
    {
        Files = files;
        Urls = urls;
    }

    /// <summary>
    /// The local file system provider.
    /// </summary>
    public IPdfFileProvider Files { get; }

    /// <summary>
    /// The URL loader, or <see langword="null"/> when loading from URLs is off.
    /// </summary>
    public IPdfFileProvider? Urls { get; }

    /// <summary>
    /// The largest decoded size a data URI may have. Sixteen megabytes by default.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="value"/> is negative.
    /// </exception>
    public long MaxDataUriBytes
    {
        get => maxDataUriBytes;
        init
        {
            // Zero is allowed: then only a data URI with an empty payload decodes.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            maxDataUriBytes = value;
        }
    }

    /// <summary>
    /// Composes local file loading over the working directory.
    /// </summary>
    public static DefaultPdfFileProvider ForWorkingDirectory() =>
        new(new PhysicalPdfFileProvider(Directory.GetCurrentDirectory()));

    /// <inheritdoc />
    public ValueTask<PdfFileData?> ReadAsync(string reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // This is checked before dispatch, so a data URI, which is decoded synchronously, still
        // honors cancellation.
        cancellationToken.ThrowIfCancellationRequested();

        // file: URIs, other schemes and paths all go to Files. A URL throws when Urls is null. A
        // null Files yields null rather than throwing.
        return PdfFileReference.KindOf(reference) switch
        {
            PdfFileReferenceKind.Data => new(Decode(reference, MaxDataUriBytes)),
            PdfFileReferenceKind.Url => (Urls
                ?? throw UrlsOff(reference)).ReadAsync(reference, cancellationToken),
            _ => Files?.ReadAsync(reference, cancellationToken) ?? new ValueTask<PdfFileData?>((PdfFileData?)null),
        };
    }

    /// <inheritdoc />
    public PdfFileData? Read(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        return PdfFileReference.KindOf(reference) switch
        {
            PdfFileReferenceKind.Data => Decode(reference, MaxDataUriBytes),
            PdfFileReferenceKind.Url => (Urls ?? throw UrlsOff(reference)).Read(reference),
            _ => Files?.Read(reference),
        };
    }

    /// <summary>
    /// A bad data URI surfaces as PdfFileAccessException, so callers catch one type for every kind
    /// of reference. The reference is shortened in both the message and the result.
    /// </summary>
    internal static PdfFileData Decode(string reference, long maxBytes)
    {
        if (!PdfDataUri.TryParse(reference, maxBytes, out var uri, out var problem))
        {
            throw new PdfFileAccessException(
                Shorten(reference),
                "The data URI '" + Shorten(reference) + "' is not valid: " + problem);
        }

        return new PdfFileData(Shorten(reference), uri.Data, uri.MediaType);
    }

    // A data URI can be kilobytes long; messages and file names show only its start.
    internal static string Shorten(string reference) =>
        reference.Length > 64 && PdfFileReference.KindOf(reference) == PdfFileReferenceKind.Data
            ? reference[..48] + "…"
            : reference;

    /// <summary>
    /// The message names every way to turn URL loading on, so it is actionable from any entry
    /// point.
    /// </summary>
    private static PdfFileAccessException UrlsOff(string reference) => new PdfFileAccessException(
        reference,
        "'" + reference + "' is a URL, and URL loading is off. Turn it on with a "
            + "UrlPdfFileProvider in DefaultPdfFileProvider, UseUrlLoading in "
            + "Garrarix.Pdf.Hosting, or --allow-url in the CLI.");
}
