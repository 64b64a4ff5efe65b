/*
 * Reads a PDF's bytes from a seekable stream whose content begins at an origin, so offset 0 maps
 * to that origin. Each read moves the stream position and loops until the request is filled or the
 * stream ends. This happens under a lock, since concurrent reads would otherwise move the shared
 * position under each other.
 */
namespace Garrarix.Pdf.FileStructure;

/// <summary>A PDF read from a seekable stream, starting at a given origin in it.</summary>
internal sealed class StreamByteSource : PdfByteSource
{
    private readonly Stream _stream;
    private readonly long _origin;
    private readonly Lock _sync = new();
    private long _bytesRead;

    public StreamByteSource(Stream stream, long origin)
    {
        _stream = stream;
        _origin = origin;
        // An origin at or past the stream's end gives 0, so every read returns empty.
        Length = Math.Max(0, stream.Length - origin);
    }

    public override long Length { get; }

    public override long BytesRead => Interlocked.Read(ref _bytesRead);

    public override ReadOnlyMemory<byte> Read(long offset, int count)
    {
        if (offset >= Length || count <= 0)
        {
            return ReadOnlyMemory<byte>.Empty;
        }

        var buffer = new byte[(int)Math.Min(count, Length - offset)];
        // The memory covers only the bytes actually filled, which is fewer than allocated if the
        // stream ends early.
        return buffer.AsMemory(0, ReadInto(offset, buffer));
    }

    public override int ReadInto(long offset, Span<byte> destination)
    {
        if (offset >= Length)
        {
            return 0;
        }

        destination = destination[..(int)Math.Min(destination.Length, Length - offset)];
        var filled = 0;
        using (_sync.EnterScope())
        {
            _stream.Position = _origin + offset;
            while (filled < destination.Length)
            {
                var read = _stream.Read(destination[filled..]);
                if (read == 0)
                {
                    break;
                }

                filled += read;
            }
        }

        // Counts bytes actually delivered, added after the lock is released.
        Interlocked.Add(ref _bytesRead, filled);
        return filled;
    }
}
