using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>Reads a <see cref="Stream"/> into a <see cref="byte"/> array, refusing past a cap.</summary>
/// <remarks>
/// <para>
/// <see cref="MemoryStream.ToArray"/> is bounded by
/// <see cref="int.MaxValue"/> bytes, so an unbounded copy from an
/// attacker-influenced stream aborts with <see cref="OutOfMemoryException"/>
/// rather than a catchable error.
/// </para>
/// </remarks>
public static class LimitedStreamReader
{
    /// <summary>Reads up to <paramref name="maxBytes"/> bytes of <paramref name="stream"/>.</summary>
    /// <param name="stream">The stream to drain. Seekable streams are length
    /// checked before reading; non-seekable ones are checked as bytes arrive.</param>
    /// <param name="fileName">The file name to report in thrown exceptions.
    /// Must not be <see langword="null"/>.</param>
    /// <param name="maxBytes">The cap. Must be greater than zero and no greater
    /// than <see cref="Array.MaxLength"/>.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <exception cref="FileTooLargeException">
    /// <paramref name="stream"/> holds more than <paramref name="maxBytes"/> bytes.
    /// </exception>
    public static async Task<byte[]> ReadAllAsync(
        Stream stream,
        string fileName,
        long maxBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        // Capping at Array.MaxLength keeps the final ToArray within what a single array can hold.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxBytes, Array.MaxLength);

        // Position is subtracted so a stream that is already partly read is judged on what
        // remains. The loop below checks again either way.
        if (stream.CanSeek && stream.Length - stream.Position > maxBytes)
        {
            throw new FileTooLargeException(fileName, maxBytes);
        }

        using var buffer = new MemoryStream();
        // 81920 bytes stays below the 85,000-byte large object heap threshold.
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The check runs before the write, so the buffer never holds more than maxBytes. A
            // stream of exactly maxBytes is accepted.
            if (buffer.Length + read > maxBytes)
            {
                throw new FileTooLargeException(fileName, maxBytes);
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
