using Microsoft.Win32.SafeHandles;

namespace Garrarix.Pdf.FileStructure;

/// <summary>A PDF opened from the file system without loading it.</summary>
/// <remarks>
/// While reads keep arriving one right after the last, each one fetches a window ahead of it, and windows grow —
/// each up to twice the one before it, between <see cref="MinReadAheadBytes"/> and <see cref="MaxReadAheadBytes"/> —
/// so a file read front to back costs one larger request per window rather than one per object. A read anywhere
/// else fetches exactly what it asked for.
/// </remarks>
internal sealed class FileByteSource : PdfByteSource
{
    /// <summary>The window a first sequential read keeps behind it.</summary>
    internal const int MinReadAheadBytes = 16 * 1024;

    /// <summary>The largest window sequential reads are allowed to grow to.</summary>
    internal const int MaxReadAheadBytes = 64 * 1024;

    /// <summary>The farthest past the last read a request may start and still count as carrying on from it.</summary>
    /// <remarks>
    /// An object parsed after its own header costs a read of a few bytes at a time; what gets buffered is the window
    /// those steps add up to, not the steps' own sizes.
    /// </remarks>
    private const int InOrderGapBytes = 4 * 1024;

    /// <summary>How far back a read may start without restarting what it has built up.</summary>
    /// <remarks>
    /// Finding where a token starts means stepping back to tell its start apart from whatever precedes it; doing that
    /// across a window boundary must not be taken for a seek away from the read that built the window.
    /// </remarks>
    private const int InOrderOverlapBytes = 512;

    private readonly SafeFileHandle _handle;
    private readonly Lock _sync = new();
    private byte[] _ahead = [];
    private long _aheadStart;
    private int _aheadLength;
    private long _bytesRead;
    private long _reads;
    /// <summary>
    /// -1 means no read has happened yet, so the first read never counts as carrying on.
    /// </summary>
    private long _lastEnd = -1;
    /// <summary>
    /// This is 0 when not carrying on. Doubling 0 clamps up to the minimum, so windows run 16K,
    /// 32K, 64K, 64K.
    /// </summary>
    private int _aheadBytes;

    public FileByteSource(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        // Other processes may write or delete the file while it is open. Length is measured once,
        // so later growth is never read.
        _handle = File.OpenHandle(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.None);
        Length = RandomAccess.GetLength(_handle);
    }

    /// <summary>The file's full path.</summary>
    public string Path { get; }

    public override long Length { get; }

    public override long BytesRead => Interlocked.Read(ref _bytesRead);

    /// <summary>The number of reads serviced by the underlying file.</summary>
    /// <remarks>
    /// Reads served from the read-ahead window count neither here nor toward <see cref="BytesRead"/>; only the
    /// underlying reads that filled it do.
    /// </remarks>
    internal long Reads => Interlocked.Read(ref _reads);

    public override ReadOnlyMemory<byte> Read(long offset, int count)
    {
        ObjectDisposedException.ThrowIf(_handle.IsClosed, this);
        if (offset >= Length || count <= 0)
        {
            return ReadOnlyMemory<byte>.Empty;
        }

        // The length never exceeds count, so the cast is safe.
        var length = (int)Math.Min(count, Length - offset);

        byte[] buffer;
        int filled;
        using (_sync.EnterScope())
        {
            // A read that starts near where the previous one stopped, a little before or a little after, carries on
            // from it and is worth fetching a window for.
            var carryingOn = _lastEnd >= 0 &&
                offset >= _lastEnd - InOrderOverlapBytes &&
                offset <= _lastEnd + InOrderGapBytes;
            // This is updated on window hits too, so reads served from the window keep the
            // sequence going.
            _lastEnd = offset + length;

            // A hit leaves the window size and both counters unchanged.
            if (offset >= _aheadStart && offset + length <= _aheadStart + _aheadLength)
            {
                return _ahead.AsSpan((int)(offset - _aheadStart), length).ToArray();
            }

            // Each window doubles the one before it while reads carry on; a read that stops carrying on falls back
            // to exactly what it asked for.
            _aheadBytes = carryingOn ? Math.Clamp(_aheadBytes * 2, MinReadAheadBytes, MaxReadAheadBytes) : 0;
            // A request at least as large as the window skips it and is read directly below. That
            // read happens outside the lock and leaves the current window in place.
            if (length < _aheadBytes)
            {
                // The window is cut short at the end of the file.
                var window = new byte[(int)Math.Min(_aheadBytes, Length - offset)];
                // This read happens under the lock, so other readers wait for the window to fill.
                var fetched = Fill(offset, window);
                _ahead = window;
                _aheadStart = offset;
                _aheadLength = fetched;
                // If the file shrank, fewer bytes than requested come back.
                return window.AsSpan(0, Math.Min(length, fetched)).ToArray();
            }
        }

        buffer = new byte[length];
        filled = Fill(offset, buffer);
        return buffer.AsMemory(0, filled);
    }

    private int Fill(long offset, Span<byte> target)
    {
        var filled = 0;
        while (filled < target.Length)
        {
            var read = RandomAccess.Read(_handle, target[filled..], offset + filled);
            // Every underlying call is counted, including the final one that returns 0.
            Interlocked.Increment(ref _reads);
            // Zero means the file ended before Length. The short count is returned rather than
            // thrown.
            if (read == 0)
            {
                break;
            }

            filled += read;
        }

        Interlocked.Add(ref _bytesRead, filled);
        return filled;
    }

    public override int ReadInto(long offset, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_handle.IsClosed, this);
        // This read bypasses the window and does not update _lastEnd, so it neither uses nor
        // breaks a sequence.
        return offset >= Length ? 0 : Fill(offset, destination[..(int)Math.Min(destination.Length, Length - offset)]);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _handle.Dispose();
        }

        base.Dispose(disposing);
    }
}
