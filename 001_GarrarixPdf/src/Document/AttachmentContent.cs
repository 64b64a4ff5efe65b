using System.IO;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The bytes of a file to attach: in memory, in a file on disk, or in a stream. Content that can be read
/// again (bytes and files) need not be held in memory while the document is saved: it is compressed again
/// as the file is written.
/// </summary>
public abstract class AttachmentContent
{
    private protected AttachmentContent()
    {
    }

    /// <summary>Whether the content can be read more than once.</summary>
    public abstract bool CanReadAgain { get; }

    /// <summary>Opens the content for reading from its start.</summary>
    public abstract Stream Open();

    /// <summary>
    /// Checks that the content still has the <paramref name="size"/> bytes it had when it was attached; a file
    /// that was changed since throws.
    /// </summary>
    internal virtual void CheckUnchanged(long size)
    {
    }

    /// <summary>Content held in memory. The bytes are not copied: they must not change until the document is
    /// saved.</summary>
    public static AttachmentContent FromBytes(ReadOnlyMemory<byte> bytes) => new Bytes(bytes);

    /// <summary>The content of a file on disk, read when the attachment is added and again when the document is
    /// saved.</summary>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    public static AttachmentContent FromFile(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("The file to attach does not exist.", path);
        return new DiskFile(info.FullName, info.LastWriteTimeUtc);
    }

    /// <summary>The content of a stream, read once from its current position.</summary>
    /// <param name="stream">The stream.</param>
    /// <param name="leaveOpen">Whether the stream stays open after it is read; otherwise it is disposed.</param>
    public static AttachmentContent FromStream(Stream stream, bool leaveOpen)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead)
            throw new ArgumentException("The stream cannot be read.", nameof(stream));
        return new Once(stream, leaveOpen);
    }

    private sealed class Bytes(ReadOnlyMemory<byte> bytes) : AttachmentContent
    {
        public override bool CanReadAgain => true;

        public override Stream Open() =>
            System.Runtime.InteropServices.MemoryMarshal.TryGetArray(bytes, out var segment)
                ? new MemoryStream(segment.Array!, segment.Offset, segment.Count, writable: false)
                : new MemoryStream(bytes.ToArray(), writable: false);
    }

    private sealed class DiskFile(string path, DateTime written) : AttachmentContent
    {
        public override bool CanReadAgain => true;

        public override Stream Open() => File.OpenRead(path);

        internal override void CheckUnchanged(long size)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != size || info.LastWriteTimeUtc != written)
                throw new InvalidOperationException(
                    $"The attached file \"{path}\" changed after it was added, so the saved file would be incomplete. Add the attachment again and save once more.");
        }
    }

    private sealed class Once(Stream stream, bool leaveOpen) : AttachmentContent
    {
        private bool _opened;

        public override bool CanReadAgain => false;

        public override Stream Open()
        {
            if (_opened)
                throw new InvalidOperationException("The content of a stream can be read only once.");
            _opened = true;
            return leaveOpen ? new KeepOpen(stream) : stream;
        }
    }

    /// <summary>Reads through to a stream and leaves it open when disposed.</summary>
    private sealed class KeepOpen(Stream inner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override int Read(Span<byte> buffer) => inner.Read(buffer);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            inner.ReadAsync(buffer, cancellationToken);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
