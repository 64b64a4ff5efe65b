/*
 * Writes the object table out as PDF file bytes into a pooled, segmented buffer, either all at the
 * end or partly while the document is still being built. A FileWrite from BeginWrite carries the
 * state between calls. WriteReady can run repeatedly to write finished streams straight away and
 * to note every other object for packing, while FlushAsync hands filled 64 KiB segments to a
 * Stream. Write and WriteAsync then run Fill to the end, and the cross-reference goes out either
 * as a classic table or as a deflated xref stream with PNG Up prediction. Every recorded offset
 * comes from WrittenCount, which counts bytes already flushed.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The objects as a file.</summary>
internal partial class ObjectTable
{
    /// <summary>
    /// Hashing in the output buffer is switched on only when no identifier is passed.
    /// </summary>
    public static FileWrite BeginWrite(bool objectStreams, byte[]? identifier) => new(objectStreams, identifier);

    /// <summary>
    /// Writes out the streams that are ready, in order, up to the first object that is still
    /// unset, and notes the others for packing. Returns whether full segments wait to be flushed.
    /// </summary>
    public bool WriteReady(FileWrite write, int stopBefore = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Without object streams nothing is written or flushed here.
        if (!write.ObjectStreams)
        {
            return false;
        }

        // Start guards itself, so the header is written once however often this runs.
        write.Start(_count);

        var output = write.Output;

        // Next is the zero-based slot, one below the object number, while stopBefore is an object
        // number: with stopBefore 10, the loop reaches object 9 at most.
        while (write.Next < _count && write.Next + 1 < stopBefore)
        {
            ref var entry = ref At(write.Next);
            var number = write.Next + 1;
            if (entry.Value is null)
            {
                // A slot from plain Reserve may still become a stream, so the pass stops here and
                // resumes at this slot next time; a ReserveObject slot is packed now and filled in
                // later.
                if (!entry.NotStream)
                {
                    break;
                }

                write.Packed.Add(number);
            }
            else if (entry.Value is PdfStream)
            {
                // The offset is taken before the header, so it points at the object number; the
                // stream's xref row is built from it later.
                write.Direct.Add((number, output.WrittenCount));
                WriteObjectHeader(output, number);
                WriteValue(output, entry);
                output.Write("\nendobj\n"u8);
                // The Released marker makes Get and Set throw for this number from now on, and the
                // table no longer holds the stream.
                entry = new Entry(Released, null);
            }
            else
            {
                write.Packed.Add(number);
            }

            write.Next++;
            // Set refuses a stream for any number up to _passed, because those numbers are already
            // classed as packed.
            _passed = number;
        }

        return output.HasFullSegments;
    }

    public byte[] Write(PdfReference root, PdfReference? info, bool objectStreams = true, byte[]? identifier = null)
    {
        using var write = BeginWrite(objectStreams, identifier);
        // Nothing is flushed here, so every segment stays queued until ToArray joins them.
        foreach (var _ in Fill(write, root, info))
        {
        }

        return write.Output.ToArray();
    }

    public async Task WriteAsync(
        Stream stream, PdfReference root, PdfReference? info,
        bool objectStreams, byte[]? identifier, CancellationToken cancellationToken)
    {
        using var write = BeginWrite(objectStreams, identifier);
        await WriteAsync(stream, write, root, info, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes out everything not yet written, and the rest of the file with it.</summary>
    public async Task WriteAsync(
        Stream stream, FileWrite write, PdfReference root, PdfReference? info, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(write);

        var output = write.Output;

        // Between steps of Fill, whole segments go to the stream, so memory holds little beyond
        // the segment being written.
        foreach (var _ in Fill(write, root, info))
        {
            if (output.HasFullSegments)
            {
                await Flush(stream, output, cancellationToken).ConfigureAwait(false);
            }
        }

        await Flush(stream, output, cancellationToken).ConfigureAwait(false);
        // The partly filled current segment goes last; it stays rented until the FileWrite is
        // disposed.
        await stream.WriteAsync(output.Current, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Takes what <see cref="WriteReady"/> has written and clears it out.</summary>
    public static Task FlushAsync(Stream stream, FileWrite write, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(write);
        return Flush(stream, write.Output, cancellationToken);
    }

    private static async Task Flush(Stream stream, SegmentedBufferWriter output, CancellationToken cancellationToken)
    {
        // Segments come out in the order they filled, and each goes back to the pool cleared, even
        // if the write fails or is cancelled.
        while (output.TryTakeFull(out var buffer, out var length))
        {
            try
            {
                await stream.WriteAsync(buffer.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                SegmentedBufferWriter.Return(buffer);
            }
        }
    }

    private static void WriteXrefTable(SegmentedBufferWriter output, XrefEntry[] entries, PdfDictionary trailer)
    {
        // startxref must point at the byte where the xref keyword starts, counted from the header.
        var xref = output.WrittenCount;
        var invariant = CultureInfo.InvariantCulture;
        // Entry 0 is the free-list head with generation 65535; every later row is written as in
        // use with generation 0.
        Ascii(output, string.Create(invariant, $"xref\n0 {entries.Length}\n0000000000 65535 f \n"));

        var offset = new StandardFormat('D', 10);
        for (var i = 1; i < entries.Length; i++)
        {
            // Each row is exactly 20 bytes: a zero-padded 10-digit offset and a 10-byte tail, so
            // offset 15 becomes 0000000015 00000 n.
            var span = output.GetSpan(20);
            Utf8Formatter.TryFormat(entries[i].Field2, span, out var taken, offset);
            " 00000 n \n"u8.CopyTo(span[taken..]);
            output.Advance(taken + " 00000 n \n"u8.Length);
        }

        // Size goes in first and the trailer entries are copied over it, so a Size in the trailer
        // would replace it.
        var t = new PdfDictionary { { PdfName.Size, PdfInteger.Of(entries.Length) } };
        foreach (var (name, field) in trailer)
        {
            t[name] = field;
        }

        output.Write("trailer\n"u8);
        PdfObjectWriter.Write(output, t);
        Ascii(output, string.Create(CultureInfo.InvariantCulture, $"\nstartxref\n{xref}\n%%EOF\n"));
    }

    internal static int OffsetFieldBytes(long largest)
    {
        // Counts the bytes needed to hold the value, between 1 and 8: 70000 shifted by 8 is 273
        // and by 16 is 1, but by 24 it is 0, which gives 3.
        var e = 1;
        while (e < 8 && largest >> 8 * e != 0)
        {
            e++;
        }

        return e;
    }

    private static void WriteXrefStream(
        SegmentedBufferWriter output, XrefEntry[] entries, List<(int Number, int Offset)> streams,
        int number, PdfDictionary trailer, ObjectStreamBuffers buffers)
    {
        var xref = output.WrittenCount;
        // The rows run from object 0 up to the xref stream's own number, which is the highest.
        var total = number + 1;
        // Field 2 holds byte offsets and, in type 2 rows, object stream numbers below total, so
        // its width covers the larger of the two.
        var f2 = OffsetFieldBytes(Math.Max(xref, total));
        var row = 1 + f2 + 2;
        // Each row gets one extra leading byte for the PNG predictor tag.
        var stride = row + 1;
        var buffer = new byte[total * stride];
        // Row 0's third field becomes 65535, the free-list head's generation; its type and offset
        // stay zero.
        buffer[1 + f2 + 1] = 255;
        buffer[1 + f2 + 2] = 255;

        Span<byte> At(int index) => buffer.AsSpan(index * stride + 1, row);

        void Fill(Span<byte> span, byte type, long second, int third)
        {
            // The free entry the list starts with, and whatever was never assigned, are type 0 pointing at nothing.
            span[0] = type;
            for (var i = 0; i < f2; i++)
            {
                span[1 + i] = (byte) (second >> 8 * (f2 - 1 - i));
            }

            span[1 + f2] = (byte) (third >> 8);
            span[2 + f2] = (byte) third;
        }

        // Type 2 rows give the object stream's number and the index inside it, and type 1 rows
        // give a byte offset.
        for (var i = 1; i < entries.Length; i++)
        {
            Fill(
                At(i),
                entries[i].Compressed ? (byte) 2 : (byte) 1,
                entries[i].Field2,
                entries[i].Field3);
        }

        foreach (var (n, offset) in streams)
        {
            // Streams that WriteReady wrote early get type 1 rows with their recorded offsets.
            Fill(At(n), 1, offset, 0);
        }

        // The xref stream lists itself at the offset where its own header is about to be written.
        Fill(At(number), 1, xref, 0);

        // Each row the difference against the one above it, made from the back so each
        // is still intact when the next one back is past with it.
        for (var i = total - 1; i >= 0; i--)
        {
            // Every row, row 0 included, is tagged 2 for the PNG Up filter; row 0 keeps its bytes,
            // since the row above it counts as zeros.
            buffer[i * stride] = 2;
            if (i <= 0)
            {
                continue;
            }

            var theLine = At(i);
            var thePreviousLine = At(i - 1);
            for (var b = 0; b < row; b++)
            {
                // Bytes wrap modulo 256: offsets 15 and 120 in a two-byte field, 00 0F and 00 78,
                // leave 00 69 in the lower row.
                theLine[b] -= thePreviousLine[b];
            }
        }

        var dictionary = new PdfDictionary
        {
            { PdfName.Type, PdfName.XRef },
            { PdfName.Size, PdfInteger.Of(total) },
            {
                PdfName.W, new PdfArray([
                    PdfInteger.Of(1),
                    PdfInteger.Of(f2),
                    PdfInteger.Of(2)])
            }
        };
        foreach (var (name, field) in trailer)
        {
            dictionary[name] = field;
        }

        // Trailer entries can replace Type, Size or W, but Filter and DecodeParms are set after
        // them and cannot be overridden.
        dictionary[PdfName.Filter] = PdfName.FlateDecode;
        // Predictor 12 makes readers undo the Up differences; Columns is the row length without
        // its tag byte.
        dictionary[PdfName.DecodeParms] = new PdfDictionary
        {
            { PdfName.Predictor, PdfInteger.Of(12) },
            { PdfName.Columns, PdfInteger.Of(row) }
        };

        WriteObjectHeader(output, number);
        PdfObjectWriter.WriteStream(output, dictionary, buffers.Deflate(buffer, []));
        Ascii(output, string.Create(CultureInfo.InvariantCulture, $"\nendobj\nstartxref\n{xref}\n%%EOF\n"));
    }

    private static void WriteObjectHeader(IBufferWriter<byte> output, int number)
    {
        // The generation is always 0, which matches the 00000 rows of the xref table.
        PdfObjectWriter.WriteInteger(output, number);
        output.Write(" 0 obj\n"u8);
    }

    private static void WriteValue(IBufferWriter<byte> output, in Entry entry)
    {
        // With a writer attached, Value holds the state given to Set and the writer serializes it;
        // otherwise Value is the PdfObject itself.
        if (entry.Writer is { } writer)
        {
            writer.WriteObject(output, entry.Value!);
        }
        else
        {
            PdfObjectWriter.Write(output, (PdfObject) entry.Value!);
        }
    }

    private static void Ascii(SegmentedBufferWriter output, string text)
    {
        // ASCII gives one byte per character, so text.Length bytes are enough.
        var span = output.GetSpan(text.Length);
        var written = Encoding.ASCII.GetBytes(text.AsSpan(), span);
        output.Advance(written);
    }

    private void WriteObjectStream(
        SegmentedBufferWriter output, int number, List<int> packed, int start, XrefEntry[] entries, ObjectStreamBuffers buffers)
    {
        // The group is at most ObjectsPerStream numbers: with 250 packed and start 200, it holds
        // the last 50.
        var group = CollectionsMarshal.AsSpan(packed).Slice(start, Math.Min(ObjectsPerStream, packed.Count - start));

        // Their bodies, end to end; their index, each as the number and where its body starts.
        // Written into arrays the buffers keep between objects, since they are rewritten every
        // stream and never stored or returned.
        var bodies = buffers.Bodies;
        var index = buffers.Index;
        bodies.ResetWrittenCount();
        index.ResetWrittenCount();

        for (var i = 0; i < group.Length; i++)
        {
            // Index offsets are relative to the first body and count the newline after each body,
            // so bodies of 4 and 6 bytes for objects 5 and 7 give 5 0 7 5 and First 8.
            PdfObjectWriter.WriteInteger(index, group[i]);
            index.Write(" "u8);
            PdfObjectWriter.WriteInteger(index, bodies.WrittenCount);
            index.Write(i == group.Length - 1 ? "\n"u8 : " "u8);
            // At takes a zero-based slot, hence the number minus one.
            WriteValue(bodies, At(group[i] - 1));
            bodies.Write("\n"u8);
            // The object's xref row becomes type 2: this stream's number and the object's position
            // in the group.
            entries[group[i]] = new XrefEntry(true, number, i);
        }

        var dictionary = new PdfDictionary
        {
            { PdfName.Type, PdfName.ObjStm },
            { PdfName.N, PdfInteger.Of(group.Length) },
            { PdfName.First, PdfInteger.Of(index.WrittenCount) },
            { PdfName.Filter, PdfName.FlateDecode }
        };
        WriteObjectHeader(output, number);
        // The index and the bodies are deflated back to back, so First, the index length, is where
        // the bodies begin once the data is inflated.
        PdfObjectWriter.WriteStream(output, dictionary, buffers.Deflate(index.WrittenSpan, bodies.WrittenSpan));
        output.Write("\nendobj\n"u8);
    }

    /// <summary>
    /// Value is the PdfObject, a writer's state, null while only reserved, or the Released marker;
    /// NotStream records a ReserveObject and survives Set.
    /// </summary>
    private readonly record struct Entry(object? Value, IObjectWriter? Writer, bool NotStream = false);

    internal sealed class SegmentedBufferWriter : IBufferWriter<byte>, IDisposable
    {
        private const int SegmentSize = 64 * 1024;

        /// <summary>
        /// Filled pooled arrays wait here with their used lengths until TryTakeFull hands them out
        /// or ToArray copies them.
        /// </summary>
        private readonly Queue<(byte[] Buffer, int Length)> _full = new();
        /// <summary>
        /// A SHA-256 digest fed one segment at a time as each fills; it is null when hashing is off
        /// or after HashPrefix.
        /// </summary>
        private IncrementalHash? _hash;
        private byte[] _current;
        private int _used;

        /// <summary>
        /// Counts every byte from the start, including segments already handed out, so it serves as
        /// an absolute file offset.
        /// </summary>
        public int WrittenCount { get; private set; }

        public bool HasFullSegments => _full.Count > 0;


        public SegmentedBufferWriter(bool hash)
        {
            _hash = hash ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
            _current = ArrayPool<byte>.Shared.Rent(SegmentSize);
        }

        public ReadOnlyMemory<byte> Current => _current.AsMemory(0, _used);

        /// <summary>The written bytes up to here hashed - taken once they will not grow, which is when the file id needs them.</summary>
        public byte[] HashPrefix()
        {
            var hash = _hash ?? throw new InvalidOperationException("This buffer does not hash what is written.");
            // Clearing _hash makes a second call throw and stops later segments from being hashed.
            _hash = null;
            using (hash)
            {
                hash.AppendData(_current, 0, _used);
                // Earlier segments were hashed as they filled, so adding the current one covers
                // every byte so far; the first 16 of the 32 digest bytes are kept.
                return hash.GetHashAndReset()[..16];
            }
        }

        public bool TryTakeFull(out byte[] buffer, out int length)
        {
            if (_full.TryDequeue(out var segment))
            {
                (buffer, length) = segment;
                return true;
            }

            buffer = [];
            length = 0;
            return false;
        }

        public static void Return(byte[] buffer) => ArrayPool<byte>.Shared.Return(buffer, clearArray: true);

        public void Advance(int count)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(count);
            if (_used + count > _current.Length)
            {
                throw new InvalidOperationException("Advanced past the end of the buffer.");
            }

            _used += count;
            WrittenCount += count;
        }

        public Memory<byte> GetMemory(int sizeHint = 0)
        {
            // The memory returned runs to the end of the rented array, so it can be much larger
            // than the hint.
            Ensure(sizeHint);
            return _current.AsMemory(_used);
        }

        public Span<byte> GetSpan(int sizeHint = 0)
        {
            Ensure(sizeHint);
            return _current.AsSpan(_used);
        }

        public byte[] ToArray()
        {
            // Full segments are copied in the order they filled, then the current one.
            var result = GC.AllocateUninitializedArray<byte>(WrittenCount);
            var offset = 0;
            foreach (var (buffer, length) in _full)
            {
                buffer.AsSpan(0, length).CopyTo(result.AsSpan(offset));
                offset += length;
            }

            _current.AsSpan(0, _used).CopyTo(result.AsSpan(offset));
            return result;
        }

        public void Dispose()
        {
            _hash?.Dispose();
            _hash = null;
            foreach (var (buffer, _) in _full)
            {
                Return(buffer);
            }

            _full.Clear();

            // Swapping in an empty array keeps a second Dispose from returning it again.
            if (_current.Length != 0)
            {
                Return(_current);
                _current = [];
            }
        }

        private void Ensure(int sizeHint)
        {
            // A hint of zero still asks for one byte, so GetSpan never returns an empty span.
            var required = Math.Max(sizeHint, 1);
            if (_used + required <= _current.Length)
            {
                return;
            }

            _hash?.AppendData(_current, 0, _used);
            // The segment is queued with only its used length, so queued segments can be shorter
            // than 64 KiB; a request above 64 KiB rents an array at least that large.
            _full.Enqueue((_current, _used));
            _current = ArrayPool<byte>.Shared.Rent(Math.Max(SegmentSize, required));
            _used = 0;
        }
    }

    /// <summary>
    /// Field2 is a byte offset, or for a compressed object the number of its object stream; Field3
    /// is the index within that stream.
    /// </summary>
    private readonly record struct XrefEntry(bool Compressed, long Field2, int Field3);
}
