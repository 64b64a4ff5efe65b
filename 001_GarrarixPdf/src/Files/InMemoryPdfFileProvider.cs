namespace Garrarix.Pdf.Files;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A provider that holds its files in memory. Paths are matched exactly after their
/// separators are normalized: this is a key lookup, not a file system.
/// </summary>
public sealed class InMemoryPdfFileProvider : IPdfFileProvider
{
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive: "A.png" and "a.png" are different files.
    /// </summary>
    private readonly ConcurrentDictionary<string, PdfFileData> _files =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The references that are present.
    /// </summary>
    public IReadOnlyCollection<string> References => [.. _files.Keys];

    /// <summary>
    /// Adds, or replaces, a file. The media type is taken from the reference's extension
    /// when <paramref name="mediaType"/> is not given.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="reference"/> is <see langword="null"/> or empty.
    /// </exception>
    public InMemoryPdfFileProvider Add(string reference, ReadOnlyMemory<byte> data, string? mediaType = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(reference);

        // The normalized key becomes the data's Reference, so Read returns that spelling and not
        // the one passed in. The media type also comes from the key's extension.
        var key = Normalize(reference);
        // An existing entry under the same key is overwritten.
        _files[key] = new PdfFileData(key, data, mediaType ?? PdfMediaTypes.FromExtension(key));
        return this;
    }

    /// <summary>
    /// Adds, or replaces, a file held as text. It is encoded as UTF-8.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="text"/> is <see langword="null"/>.
    /// </exception>
    public InMemoryPdfFileProvider Add(string reference, string text, string? mediaType = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Add(reference, Encoding.UTF8.GetBytes(text), mediaType);
    }

    /// <summary>
    /// Removes a file. Reports whether it was present.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="reference"/> is <see langword="null"/>.
    /// </exception>
    public bool Remove(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // Uses the same normalization as Add, so any spelling Add accepted is found here.
        return _files.TryRemove(Normalize(reference), out _);
    }

    /// <inheritdoc />
    public ValueTask<PdfFileData?> ReadAsync(string reference, CancellationToken cancellationToken = default)
    {
        // Only cancellation is checked; the lookup itself is synchronous.
        cancellationToken.ThrowIfCancellationRequested();
        return new ValueTask<PdfFileData?>(Read(reference));
    }

    /// <inheritdoc />
    public PdfFileData? Read(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        // A missing key yields null, not an exception.
        return _files.GetValueOrDefault(Normalize(reference));
    }

    // A path may be typed with either kind of slash and with leading './'; the same file
    // must be found under either. A reference with a scheme is kept as it is: a URL's
    // path and a data URI's base64 are data.
    private static string Normalize(string reference)
    {
        // Only backslashes in scheme-less references are rewritten.
        var path = PdfFileReference.SchemeOf(reference) is null
            ? reference.Replace('\\', '/')
            : reference;

        // Every leading './' is dropped.
        while (path.StartsWith("./", StringComparison.Ordinal))
        {
            // "././a.png" becomes "a.png". A leading "../" and inner segments are left as written.
            path = path[2..];
        }

        return path;
    }
}
