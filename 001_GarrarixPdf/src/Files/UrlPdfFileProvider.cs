namespace Garrarix.Pdf.Files;

using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A provider that fetches <c>http:</c> and <c>https:</c> URLs. Put it in a <see cref="DefaultPdfFileProvider"/>
/// to turn loading from URLs on.
/// </summary>
public sealed class UrlPdfFileProvider : IPdfFileProvider
{
    private readonly HttpClient _client;

    /// <summary>
    /// Fetches through <paramref name="client"/>, or through a client of its own.
    /// </summary>
    public UrlPdfFileProvider(HttpClient? client = null) => _client = client ?? new HttpClient();

    /// <summary>
    /// The largest response read, in bytes. 64 megabytes by default.
    /// </summary>
    public long MaxBytes { get; init; } = 64L * 1024 * 1024;

    /// <inheritdoc />
    public async ValueTask<PdfFileData?> ReadAsync(string reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        if (PdfFileReference.KindOf(reference) != PdfFileReferenceKind.Url)
            return null;
        try
        {
            using var response = await _client.GetAsync(reference, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // A missing resource is no file; any other failure is an error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > MaxBytes)
                throw TooLarge(reference);
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var copy = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                if (copy.Length + read > MaxBytes)
                    throw TooLarge(reference);
                copy.Write(buffer, 0, read);
            }
            return new PdfFileData(reference, copy.ToArray(), response.Content.Headers.ContentType?.MediaType);
        }
        catch (HttpRequestException exception)
        {
            throw new PdfFileAccessException(reference, "'" + reference + "' could not be fetched: " + exception.Message, exception);
        }
    }

    /// <inheritdoc />
    public PdfFileData? Read(string reference) =>
        Task.Run(() => ReadAsync(reference).AsTask()).GetAwaiter().GetResult();

    private PdfFileAccessException TooLarge(string reference) =>
        new(reference, "'" + reference + "' is larger than " + MaxBytes + " bytes.");
}
