/*
 * Buffers an HTTP response body into a byte array, and throws InvalidDataException once its
 * declared size or the amount actually read passes a byte limit.
 */
using System.IO;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Reading HTTP response bodies under a hard limit: nothing else bounds a body the
/// server chooses to send.
/// </summary>
internal static class HttpBodies
{
    public static async Task<byte[]> ReadAsync(
        HttpResponseMessage response, long limit, string what, CancellationToken cancellationToken)
    {
        // A declared Content-Length over the limit fails before any of the body is read; with no
        // such header, only the running count below bounds it.
        if (response.Content.Headers.ContentLength is { } length && length > limit)
        {
            throw TooLarge(limit, what);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before each write, so the buffer never exceeds the limit: with a limit of
            // 100 and 90 bytes buffered, a 16-byte read throws, while exactly 100 passes.
            if (buffer.Length + read > limit)
            {
                throw TooLarge(limit, what);
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    private static InvalidDataException TooLarge(long limit, string what) =>
        new($"The {what} sent a response larger than {limit} bytes; raise MaxResponseSize if this is expected.");
}
