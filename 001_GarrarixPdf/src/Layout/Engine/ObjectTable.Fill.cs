using System.Buffers;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

internal partial class ObjectTable
{
    /// <summary>
    /// Writes every object not yet written, then the cross-reference and the trailer, into
    /// <paramref name="write"/>'s output. It goes one step at a time, so a caller writing to a
    /// stream can take the full segments away between the steps.
    /// </summary>
    private IEnumerable<int> Fill(FileWrite write, PdfReference root, PdfReference? info)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(root);
        write.Start(_count);
        var output = write.Output;
        // Object streams and the cross-reference stream take the numbers after the table's own.
        var entries = new XrefEntry[_count + 1];

        for (; write.Next < _count; write.Next++)
        {
            var number = write.Next + 1;
            // Without object streams every object is written in place; with them, only the streams
            // and the numbers never set are, and the others wait to be packed.
            if (write.ObjectStreams && At(write.Next).Value is not (PdfStream or null))
            {
                write.Packed.Add(number);
                continue;
            }

            entries[number] = new XrefEntry(false, output.WrittenCount, 0);
            WriteInPlace(output, number);
            yield return number;
        }

        var trailer = new PdfDictionary { { PdfName.Root, root } };
        if (info is not null)
        {
            trailer[PdfName.Info] = info;
        }

        if (!write.ObjectStreams)
        {
            trailer[PdfName.ID] = Identifier(write);
            WriteXrefTable(output, entries, trailer);
            yield break;
        }

        using var buffers = new ObjectStreamBuffers();
        var next = _count;
        var streams = new List<(int Number, int Offset)>(write.Direct);
        Array.Resize(ref entries, _count + 1 + (write.Packed.Count + ObjectsPerStream - 1) / ObjectsPerStream);
        for (var start = 0; start < write.Packed.Count; start += ObjectsPerStream)
        {
            next++;
            streams.Add((next, output.WrittenCount));
            WriteObjectStream(output, next, write.Packed, start, entries, buffers);
            yield return next;
        }

        foreach (var number in write.Packed)
        {
            At(number - 1) = new Entry(Released, null);
        }

        // Objects written in place above are type 1 at the offsets in entries; those written by
        // WriteReady are listed in streams.
        trailer[PdfName.ID] = Identifier(write);
        WriteXrefStream(output, entries, streams, next + 1, trailer, buffers);
    }

    /// <summary>Writes object <paramref name="number"/> where the output stands, and lets it go.</summary>
    private void WriteInPlace(SegmentedBufferWriter output, int number)
    {
        ref var entry = ref At(number - 1);
        WriteObjectHeader(output, number);
        if (entry.Value is null)
        {
            // A number reserved and never set stands for the null object.
            output.Write("null"u8);
        }
        else
        {
            WriteValue(output, entry);
        }

        output.Write("\nendobj\n"u8);
        entry = new Entry(Released, null);
        _passed = number;
    }

    /// <summary>The file identifier, twice: the one given, or one hashed from the bytes written up to here.</summary>
    private static PdfArray Identifier(FileWrite write)
    {
        var id = write.Identifier ?? write.Output.HashPrefix();
        return new PdfArray(new PdfString(id, true), new PdfString(id, true));
    }
}
