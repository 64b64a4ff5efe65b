using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The rules for storing an attachment that every save path shares: the name and MIME checks,
/// the file's checksum, and the compression limit.
/// </summary>
internal static class AttachmentWriter
{
    /// <summary>Compressed content up to this size is kept in memory; larger content that can be read again is compressed again when the file is written.</summary>
    internal const int InMemoryBytes = 1 << 22;
    /// <summary>
    /// 81,920 bytes, which stays under the 85,000-byte size at which .NET puts an array on the
    /// large object heap.
    /// </summary>
    private const int ChunkSize = 80 * 1024;

    /// <summary>
    /// Checks the name, content, relationship, MIME type and preset rules of an attachment.
    /// Returns the MIME type that will be stored.
    /// </summary>
    public static string Validate(Attachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        if (string.IsNullOrEmpty(attachment.Name) || attachment.Name.Length > 255)
            throw new ArgumentException("An attachment needs a name of 1 to 255 characters.", nameof(attachment));
        if (attachment.Content is null)
            throw new ArgumentException("An attachment needs content.", nameof(attachment));
        if (!Enum.IsDefined(attachment.Relationship))
            throw new ArgumentException($"Unknown relationship {attachment.Relationship}.", nameof(attachment));
        var mime = attachment.MimeType ?? AttachmentMimeTypes.FromFileName(attachment.Name);
        // The type is stored as a PDF name in /Subtype, so only 0x21 to 0x7E are allowed; a space
        // (0x20) or any control character fails.
        if (mime.Length is 0 || mime.Any(c => c <= 0x20 || c > 0x7E))
            throw new ArgumentException($"The MIME type \"{mime}\" must be printable ASCII without spaces.", nameof(attachment));

        // The preset's rules, applied once, before anything is encoded or compressed. An invalid
        // attachment fails here, not after a slow write that could be megabytes of work for one
        // that was bound to be refused.
        var preset = attachment.Preset;
        if (preset is not null)
        {
            var problems = preset.Validate(attachment);
            // A null or empty list from the preset means the attachment passes.
            if (problems is not null && problems.Count > 0)
                throw new ArgumentException(string.Join(" ", problems), nameof(attachment));
        }
        return mime;
    }

    public static PdfReference Write(PdfDocument document, Attachment attachment)
    {
        var mime = Validate(attachment);
        using var encoder = new Encoder(document.File.Limits.MaxAttachmentBytes, attachment.Content, document.File.Limits);
        using (var input = attachment.Content.Open())
        {
            var buffer = new byte[ChunkSize];
            int read;
            while ((read = input.Read(buffer)) > 0)
                encoder.Append(buffer.AsSpan(0, read));
        }
        return Store(document, attachment, mime, encoder);
    }

    /// <summary>
    /// Stores an attachment through <paramref name="add"/> instead of through
    /// <see cref="PdfDocument"/>, keeping the compressed content in memory.
    /// </summary>
    public static PdfReference Write(Attachment attachment, long maxBytes, Func<PdfObject, PdfReference> add)
    {
        var mime = Validate(attachment);
        // There is no document here, so the ratio cap comes from the default limits. Because the
        // content is kept in memory, it is limited only by the sink's single-array cap.
        using var encoder = new Encoder(maxBytes, attachment.Content, PdfLimits.Default, keepInMemory: true);
        using (var input = attachment.Content.Open())
        {
            var buffer = new byte[ChunkSize];
            int read;
            while ((read = input.Read(buffer)) > 0)
                encoder.Append(buffer.AsSpan(0, read));
        }
        return Store(add, attachment, mime, encoder);
    }

    public static async ValueTask<PdfReference> WriteAsync(PdfDocument document, Attachment attachment, CancellationToken cancellationToken)
    {
        var mime = Validate(attachment);
        using var encoder = new Encoder(document.File.Limits.MaxAttachmentBytes, attachment.Content, document.File.Limits);
        var input = attachment.Content.Open();
        await using (input.ConfigureAwait(false))
        {
            var buffer = new byte[ChunkSize];
            int read;
            // Only reading can be cancelled. Compressing each chunk and storing the result run
            // synchronously.
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                encoder.Append(buffer.AsSpan(0, read));
        }
        return Store(document, attachment, mime, encoder);
    }

    /// <summary>
    /// Compresses the content again into a new embedded-file stream. The MIME type and the
    /// modification date come from the caller when given, otherwise from <paramref name="old"/>;
    /// the creation date is taken from <paramref name="old"/>.
    /// </summary>
    public static PdfStream Reencode(PdfDocument document, AttachmentContent content, PdfStream? old, string? mimeType, DateTimeOffset? modified)
    {
        ArgumentNullException.ThrowIfNull(content);
        using var encoder = new Encoder(document.File.Limits.MaxAttachmentBytes, content, document.File.Limits);
        using (var input = content.Open())
        {
            var buffer = new byte[ChunkSize];
            int read;
            while ((read = input.Read(buffer)) > 0)
                encoder.Append(buffer.AsSpan(0, read));
        }
        var oldParameters = old?.Dictionary.GetDictionary(AttachmentNames.Params);
        // The caller's type comes first, then the old stream's /Subtype, then
        // application/octet-stream.
        var mime = mimeType ?? old?.Dictionary.GetName(PdfName.Subtype)?.ToString() ?? "application/octet-stream";
        // A value the caller gave wins, otherwise what the stream already had is kept. A date
        // the old stream could not itself read is not kept.
        return encoder.ToStream(mime,
            PdfDates.Parse(oldParameters?.Get(AttachmentNames.CreationDate)),
            modified ?? PdfDates.Parse(oldParameters?.Get(AttachmentNames.ModDate)));
    }

    /// <summary>
    /// The /F value, for readers that do not know /UF: the name as it is when it can be stored
    /// without UTF-16, otherwise printable ASCII with every other character replaced by an
    /// underscore.
    /// </summary>
    public static PdfString FileNameString(string name)
    {
        var ascii = new PdfString(name);
        // A leading FE FF byte-order mark means the text could only be stored as UTF-16BE, so an
        // ASCII copy is needed.
        if (!ascii.Bytes.StartsWith(new byte[] { 0xFE, 0xFF }))
            return ascii;
        var safe = new StringBuilder(name.Length);
        // This works per UTF-16 unit, so "Résumé.pdf" becomes "R_sum_.pdf", and a character
        // outside the BMP becomes two underscores.
        foreach (var c in name)
            safe.Append(c is >= ' ' and <= '~' ? c : '_');
        return new PdfString(Encoding.ASCII.GetBytes(safe.ToString()));
    }

    /// <summary>
    /// Turns a metadata value into a PDF string, number, boolean or date. Anything else is
    /// written as its invariant text.
    /// </summary>
    public static PdfObject MetadataValue(object? value) => value switch
    {
        null => new PdfString(string.Empty),
        string s => new PdfString(s),
        bool b => PdfBoolean.Of(b),
        byte or sbyte or short or ushort or int or uint or long => PdfInteger.Of(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
        float or double or decimal or ulong => new PdfReal(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
        DateTimeOffset o => PdfDates.ToPdfString(o),
        DateTime t => PdfDates.ToPdfString(t.Kind is DateTimeKind.Unspecified ? new DateTimeOffset(t, TimeSpan.Zero) : new DateTimeOffset(t)),
        IFormattable f => new PdfString(f.ToString(null, CultureInfo.InvariantCulture)),
        _ => new PdfString(value.ToString() ?? string.Empty),
    };

    private static PdfReference Store(PdfDocument document, Attachment attachment, string mime, Encoder encoder)
        => Store(document.File.Objects.Add, attachment, mime, encoder);

    private static PdfReference Store(Func<PdfObject, PdfReference> add, Attachment attachment, string mime, Encoder encoder)
    {
        // The content stream is added first because /EF needs its reference.
        var content = add(encoder.ToStream(mime, attachment.Created, attachment.Modified));
        var specification = new PdfDictionary
        {
            [PdfName.Type] = AttachmentNames.Filespec,
            [AttachmentNames.F] = FileNameString(attachment.Name),
            [AttachmentNames.UF] = new PdfString(attachment.Name),
        };
        if (!string.IsNullOrEmpty(attachment.Description))
            specification.Add(AttachmentNames.Desc, new PdfString(attachment.Description));
        // /F and /UF point to the same stream object, so the content is stored only once.
        specification.Add(AttachmentNames.EF, new PdfDictionary { [AttachmentNames.F] = content, [AttachmentNames.UF] = content });
        specification.Add(AttachmentNames.AFRelationship, Attachment.RelationshipName(attachment.Relationship));
        if (attachment.Metadata is { Count: > 0 } metadata)
        {
            // The item is a separate object referenced from /CI. Discard removes it only in that
            // form.
            var item = new PdfDictionary { [PdfName.Type] = AttachmentNames.CollectionItem };
            foreach (var (key, value) in metadata)
                item[PdfName.Of(Encoding.UTF8.GetBytes(key))] = MetadataValue(value);
            specification.Add(AttachmentNames.CI, add(item));
        }
        // The specification is added last. The reference returned is the one Guard and Discard
        // take.
        return add(specification);
    }

    /// <summary>
    /// Runs the document's attachment guard on a stored file specification, and removes the
    /// specification and its objects again when the guard refuses it.
    /// </summary>
    public static void Guard(PdfDocument document, PdfReference specification)
    {
        var guard = document.AttachmentGuard;
        if (guard is null) return;
        try
        {
            guard.Check(document, specification);
        }
        catch
        {
            // Any exception from the guard removes the specification before it is rethrown
            // unchanged.
            Discard(document, specification);
            throw;
        }
    }

    /// <summary>Removes a file specification together with its embedded file and collection item.</summary>
    internal static void Discard(PdfDocument document, PdfReference specification)
    {
        var objects = document.File.Objects;
        // If the specification does not resolve to a dictionary, only its own object number is
        // removed.
        if (specification.Resolve() is PdfDictionary dictionary)
        {
            var embedded = dictionary.GetDictionary(AttachmentNames.EF);
            if (embedded is not null)
            {
                // In what Store writes, both keys name the same object, so the same number is
                // passed twice.
                foreach (var key in new[] { AttachmentNames.F, AttachmentNames.UF })
                    if (embedded[key] is PdfReference reference)
                        objects.Remove(reference.Id.Number);
            }
            // An inline /CI dictionary goes away with the specification. Only a referenced one is
            // a separate object.
            if (dictionary[AttachmentNames.CI] is PdfReference item)
                objects.Remove(item.Id.Number);
        }
        objects.Remove(specification.Id.Number);
    }

    /// <summary>
    /// Counts the uncompressed bytes, hashes them with MD5 and deflates them into a CompressedSink,
    /// all in one pass.
    /// </summary>
    private sealed class Encoder : IDisposable
    {
        private readonly long _max;
        private readonly AttachmentContent _content;
        private readonly CompressedSink _output;
        private readonly PdfLimits _limits;
        private readonly Stream _zlib;
        private long _size;
        private readonly Md5 _md5 = new();

        public Encoder(long max, AttachmentContent content, PdfLimits limits, bool keepInMemory = false)
        {
            _max = max;
            _content = content;
            _limits = limits;
            // Content that can be read again keeps at most 4,194,304 compressed bytes in memory.
            // Anything else keeps everything, because it cannot be compressed again at save time.
            _output = new(content.CanReadAgain && !keepInMemory ? InMemoryBytes : long.MaxValue);
            _zlib = RatioCappedDeflate.CreateStream(_output, CompressionLevel.Optimal, limits);
        }

        public void Append(ReadOnlySpan<byte> chunk)
        {
            _size += chunk.Length;
            // The size is checked before hashing or compressing. With a limit of 10, chunks of 8
            // and 8 fail at 16, and the second chunk is never written.
            if (_size > _max)
            {
                _zlib.Dispose();
                throw new PdfLimitExceededException($"The attachment is larger than {_max} bytes.", "MaxAttachmentBytes", _max, -1);
            }
            _md5.Append(chunk);
            _zlib.Write(chunk);
        }

        public PdfStream ToStream(string mime, DateTimeOffset? created, DateTimeOffset? modified)
        {
            // Disposing flushes the final deflate block. Only after that are the sink's length and
            // buffer complete.
            _zlib.Dispose();
            var sum = _md5.Finish();
            var parameters = new PdfDictionary
            {
                [AttachmentNames.Size] = PdfInteger.Of(_size),
                [AttachmentNames.CheckSum] = new PdfString(sum, hex: true),
            };
            if (created is not null) parameters.Add(AttachmentNames.CreationDate, PdfDates.ToPdfString(created.Value));
            if (modified is not null) parameters.Add(AttachmentNames.ModDate, PdfDates.ToPdfString(modified.Value));
            var dictionary = new PdfDictionary
            {
                [PdfName.Type] = AttachmentNames.EmbeddedFile,
                [PdfName.Subtype] = PdfName.Of(mime),
                [PdfName.Filter] = PdfName.FlateDecode,
                [AttachmentNames.DL] = PdfInteger.Of(_size),
                [AttachmentNames.Params] = parameters,
            };
            if (_output.Buffer is { } buffer)
                return new PdfStream(dictionary, buffer.GetBuffer().AsMemory(0, (int)buffer.Length));
            // Too large to keep in memory: the content is compressed again when the file is
            // written, against the compressed length, the size and the checksum measured here.
            return new PdfStream(dictionary, new ReadAgainData(_content, _limits, _output.Length, _size, sum), null);
        }

        public void Dispose()
        {
            _zlib.Dispose();
            _output.Dispose();
        }
    }

    /// <summary>
    /// Keeps the compressed bytes in memory until they pass <c>keepUpTo</c>, then drops them
    /// and only counts. <see cref="Length"/> is always the full compressed length.
    /// </summary>
    internal sealed class CompressedSink : Stream
    {
        private long _length;

        public CompressedSink(long keepUpTo, long capacity = int.MaxValue) { _keepUpTo = keepUpTo; _capacity = capacity; Buffer = new MemoryStream(); }
        public MemoryStream? Buffer { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;
        public override long Position { get => _length; set => throw new NotSupportedException(); }
        private readonly long _keepUpTo;
        private readonly long _capacity;
        public override void Write(byte[] buffer, int offset, int count)
            => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // The length is counted even after the buffer is dropped, so it always covers every
            // compressed byte.
            _length += buffer.Length;
            if (Buffer is null) return;
            // Passing keepUpTo drops the buffer without an error, because that content is
            // compressed again at save time. This check runs first, so the error below can only
            // happen when keepUpTo is above the capacity.
            if (_length > _keepUpTo)
            {
                Buffer.Dispose();
                Buffer = null;
                return;
            }
            // A MemoryStream holds its bytes in one array, so it cannot grow past Array.MaxLength.
            if (_length > Math.Min(_capacity, Array.MaxLength))
            {
                Buffer.Dispose();
                Buffer = null;
                throw new InvalidOperationException($"The compressed attachment is larger than {Math.Min(_capacity, Array.MaxLength)} bytes, more than memory holds in one piece. Add content of this size with AttachmentContent.FromFile or FromBytes, which are compressed again while the document is saved.");
            }
            Buffer.Write(buffer);
        }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) Buffer?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Compresses the attachment's own bytes again when the file is written, and checks that
    /// they still match the length and checksum recorded when the attachment was added.
    /// </summary>
    private sealed class ReadAgainData : IDeferredStreamData
    {
        private readonly AttachmentContent _content;
        private readonly PdfLimits _limits;
        private readonly long _length, _size;
        private readonly byte[] _checksum;

        public ReadAgainData(AttachmentContent content, PdfLimits limits, long length, long size, byte[] checksum)
        { _content = content; _limits = limits; _length = length; _size = size; _checksum = checksum; }

        /// <summary>
        /// This is the compressed length measured when the attachment was added, known before
        /// anything is written.
        /// </summary>
        public long Length => _length;

        public void CheckSource() => _content.CheckUnchanged(_size);

        /// <summary>
        /// This is an iterator, so nothing runs until it is enumerated. It yields once per chunk.
        /// The final check runs only if enumeration reaches the end. Stopping early still returns
        /// the rented buffer.
        /// </summary>
        public IEnumerable<bool> WriteTo(IBufferWriter<byte> output)
        {
            // Neither output buffer grows to the length of the attachment: the deflate output is
            // counted through and passed on at once, and the rented input is returned when
            // writing stops, for whatever reason.
            var sink = new CountingWriterStream(output);
            var md5 = new Md5();
            long read = 0;
            var buffer = ArrayPool<byte>.Shared.Rent(ChunkSize);
            try
            {
                using var input = _content.Open();
                // It uses the same level and limits as the Encoder, so the same input should give
                // the same compressed length.
                using (var zlib = RatioCappedDeflate.CreateStream(sink, CompressionLevel.Optimal, _limits))
                {
                    int count;
                    // The read asks for ChunkSize bytes because a rented array can be longer than
                    // requested.
                    while ((count = input.Read(buffer, 0, ChunkSize)) > 0)
                    {
                        read += count;
                        md5.Append(buffer.AsSpan(0, count));
                        zlib.Write(buffer, 0, count);
                        yield return true;
                    }
                }
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
            // The content must be what was measured and summed when the attachment was added.
            if (read != _size || sink.Written != _length || !_checksum.AsSpan().SequenceEqual(md5.Finish()))
                throw new InvalidOperationException("An attachment's content changed after it was added, so the saved file is incomplete. Add the attachment again and save once more.");
        }
    }

    /// <summary>
    /// A write-only stream onto a buffer writer that counts the bytes passing through it.
    /// </summary>
    private sealed class CountingWriterStream : Stream
    {
        private readonly IBufferWriter<byte> _output;
        public CountingWriterStream(IBufferWriter<byte> output) => _output = output;
        public long Written { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) { _output.Write(buffer); Written += buffer.Length; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
