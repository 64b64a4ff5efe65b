using System.Buffers;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Security.Cryptography;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The indirect objects a document has made, with the numbers they were given.</summary>
/// <remarks>
/// <para>Numbers are assigned here, and only here. A <see cref="PdfReference"/> is issued when an
/// object is asked for - before it has been built, and sometimes before any of its fields has a
/// value - and every reference to it then carries that number. If two document objects reserved
/// numbers independently they would collide, and everything that refers to either of them would
/// refer to the wrong one. Keeping one counter keeps the numbers unique; doing the writing here too
/// keeps every reference knowing where its target starts.</para>
/// <para>Entries do not live in one array that grows. They live in segments of 2048 objects, so
/// adding an object never copies the ones before it. Entries are marked as released once they are
/// written out; anything that has already gone will not be read or set again, and throws if it is.</para>
/// </remarks>
internal sealed partial class ObjectTable
{
    private readonly List<Entry[]> _segments = new();
    private int _count;
    /// <summary>
    /// Highest number WriteReady has moved past. A stream may not be set at or below it, because
    /// that number is already listed for packing and streams are never packed.
    /// </summary>
    private int _passed;

    /// <summary>How many indirect objects a stream written alongside the document gathers together.</summary>
    internal const int ObjectsPerStream = 100;

    /// <summary>
    /// <c>%PDF-1.7</c>, then a comment line of four bytes above 127 so the file reads as binary.
    /// </summary>
    private static ReadOnlySpan<byte> Header => new byte[]
    {
        0x25, 0x50, 0x44, 0x46, 0x2D, 0x31, 0x2E, 0x37, 0x0A, 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A
    };

    public PdfReference Add(PdfObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Append(new Entry(value, null));
    }

    public int Count => _count;

    public PdfObject? Get(PdfReference reference)
    {
        // Numbers start at 1, so object n sits at index n - 1.
        var v = At(reference.Id.Number - 1).Value;
        return ReferenceEquals(v, Released)
            ? throw new InvalidOperationException($"Object {reference.Id.Number} was already written to the file and let go of.")
            : v as PdfObject;
    }

    private const int SegmentLength = 2048;

    /// <summary>
    /// A default entry is unset and may still become a stream, so WriteReady stops at it until it
    /// is set.
    /// </summary>
    public PdfReference Reserve() => Append(default);

    /// <summary>Like <see cref="Reserve"/>, for an object that will not be a stream, so it can be packed before it is set.</summary>
    public PdfReference ReserveObject() => Append(new Entry(null, null, true));

    public void Set(PdfReference reference, PdfObject value)
    {
        ref var e = ref At(reference.Id.Number - 1);
        if (ReferenceEquals(e.Value, Released) ||
            (reference.Id.Number <= _passed && value is PdfStream))
        {
            throw new InvalidOperationException($"Object {reference.Id.Number} was already written to the file.");
        }

        // Keeps the flag given at reservation, so a slot packed early stays marked as not a
        // stream.
        e = new Entry(value, null, e.NotStream);
    }

    public void Set(PdfReference reference, IObjectWriter writer, object state)
    {
        ref var e = ref At(reference.Id.Number - 1);
        if (ReferenceEquals(e.Value, Released))
        {
            throw new InvalidOperationException($"Object {reference.Id.Number} was already written to the file.");
        }

        e = new Entry(state, writer, e.NotStream);
    }


    private static readonly object Released = new();

    private ref Entry At(int index)
    {
        // The unsigned compare also rejects negative indexes, such as the one number 0 gives.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint) index, (uint) _count);
        return ref _segments[index / SegmentLength][index % SegmentLength];
    }

    private static PdfReference Reference(int number) =>
        new(new PdfObjectId(number, 0), null);

    private PdfReference Append(Entry entry)
    {
        // A segment is added only when every existing one is full, so earlier entries are never
        // moved.
        if (_count == _segments.Count * SegmentLength)
        {
            _segments.Add(new Entry[SegmentLength]);
        }

        _segments[_count / SegmentLength][_count % SegmentLength] = entry;
        _count++;
        // The count after incrementing is the number, so the first object is 1 and 0 stays the
        // free head of the cross-reference.
        return Reference(_count);
    }

    private sealed class ObjectStreamBuffers : IDisposable
    {
        private readonly MemoryStream _compressed = new(8192);
        public ArrayBufferWriter<byte> Bodies { get; } = new(16 * 1024);
        public ArrayBufferWriter<byte> Index { get; } = new(1024);

        /// <summary>
        /// Deflates both parts, one after the other, into a buffer that is reused; when the result
        /// would exceed the allowed compression ratio, it is compressed again with the ratio capped.
        /// </summary>
        public ReadOnlySpan<byte> Deflate(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
        {
            _compressed.SetLength(0);
            // leaveOpen keeps the MemoryStream alive. The zlib stream must be disposed before the
            // length is read, because disposing writes the final block and checksum.
            using (var flate = new ZLibStream(_compressed, CompressionLevel.Optimal, leaveOpen: true))
            {
                flate.Write(first);
                flate.Write(second);
            }

            // Widened to long so two large lengths cannot overflow when added.
            var output = (long) first.Length + second.Length;
            if (!PdfLimits.Default.AllowsCompression(output, _compressed.Length))
            {
                _compressed.SetLength(0);
                using var guarded = RatioCappedDeflate.CreateStream(_compressed, CompressionLevel.Optimal, PdfLimits.Default);
                guarded.Write(first);
                guarded.Write(second);
            }

            // Not a copy: the span holds only until the next Deflate or Dispose.
            return _compressed.GetBuffer().AsSpan(0, (int) _compressed.Length);
        }

        public void Dispose() => _compressed.Dispose();
    }
}
