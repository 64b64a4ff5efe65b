/*
 * Rearranges a document's objects for a linearized file and writes them out. Pack runs first. It
 * moves the small objects of each part into object streams and rewrites the parts and page counts
 * of the shared LinearLayout so they name the containers. It also records which shared units each
 * later page needs. BuildLinearized then gives every unit and packed member a new number and
 * serializes them once. It repeats the layout until the linearization dictionary, the first cross
 * reference and the offset width fit their reservations. The other methods number members, turn
 * them into type 2 rows and produce the object streams and both cross reference streams.
 */
namespace Garrarix.Pdf.Writing;

using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;

internal sealed partial class PdfFileWriter {
    /// <summary>Packs the small objects of each part of the linearized layout into object streams and records, for every
    /// page after the first, which shared objects it uses.</summary>
    private LinearPacking Pack(LinearGraph graph, LinearLayout layout) {
        // Swaps a part's contents in place, so the layout keeps the same list instances.
        void Replace(List<PdfObjectId> part, List<PdfObjectId> with) { part.Clear(); part.AddRange(with); }
        LinearPacking packing = new();
        // Page objects and outline objects stay out of object streams and are written as ordinary
        // objects.
        HashSet<PdfObjectId> pages = new(layout.Pages);
        HashSet<PdfObjectId> outlines = new();
        if (layout.Outlines is { } outline) {
            // Outlines holds a part, a start and a count. For any part other than 6, the range
            // indexes parts 7, 8 and 9 laid end to end. A start of 5 with Part7 holding 3 objects
            // lands on Part8's third object.
            List<PdfObjectId> section = outline.Item1 == 6 ? layout.Part6 : [.. layout.Part7, .. layout.Part8, .. layout.Part9];
            outlines.UnionWith(section.GetRange(outline.Item2, outline.Item3));
        }
        // An object is packable only if it is not a stream and its number is not -1. It must not
        // be the source's encryption object, a page or an outline object. In a page's section, no
        // thumbnail may use it.
        bool Packable(PdfObjectId id, bool pageSection) {
            return graph.Objects[id] is not PdfStream && id.Number != -1 &&
                (id.Number <= 0 || id.Number != _sourceEncryptNumber) && !pages.Contains(id) && !outlines.Contains(id) &&
                (!pageSection || !graph.HasThumbnailUser(id));
        }
        // Keeps unpackable objects in their order and appends one container per batch after them.
        // With a limit of 100, a part of 3 kept and 250 packable objects becomes 3 objects and 3
        // containers holding 100, 100 and 50.
        List<PdfObjectId> PackPart(List<PdfObjectId> ids, bool pageSection) {
            List<PdfObjectId> part = new(ids.Count);
            List<PdfObjectId> objects = new();
            foreach (PdfObjectId id in ids)
                (Packable(id, pageSection) ? objects : part).Add(id);
            for (int begin = 0; begin < objects.Count; begin += _options.MaxObjectsPerStream) {
                // The stream count grows by one per batch, so each container number steps down
                // from SyntheticObjectStreams and none repeats across parts.
                PdfObjectId container = new(SyntheticObjectStreams - packing.Streams.Count, 0);
                List<PdfObjectId> batch = objects.GetRange(begin, Math.Min(_options.MaxObjectsPerStream, objects.Count - begin));
                packing.Streams[container] = batch;
                foreach (PdfObjectId id in batch)
                    packing.ContainerOf[id] = container;
                part.Add(container);
            }
            return part;
        }
        Replace(layout.Part4, PackPart(layout.Part4, pageSection: false));
        Replace(layout.Part6, PackPart(layout.Part6, pageSection: false));
        // Each later page is packed on its own, so no container mixes objects of two pages; the
        // packed pages are then joined back into Part7.
        List<PdfObjectId> firstPage = new(layout.Part7.Count);
        int[] counts = new int[layout.Pages.Count];
        // Page 0's count is Part6's packed size; later counts become the number of units each page
        // has after packing.
        counts[0] = layout.Part6.Count;
        // position walks Part7 by the old per-page counts, which is why PageObjectCounts is
        // replaced only after the loop.
        for (int page = 1, position = 0; page < layout.Pages.Count; page++) {
            List<PdfObjectId> part = PackPart(layout.Part7.GetRange(position, layout.PageObjectCounts[page]), pageSection: true);
            position += layout.PageObjectCounts[page];
            counts[page] = part.Count;
            firstPage.AddRange(part);
        }
        Replace(layout.Part7, firstPage);
        layout.PageObjectCounts = counts;
        Replace(layout.Part8, PackPart(layout.Part8, pageSection: false));
        Replace(layout.Part9, PackPart(layout.Part9, pageSection: false));
        if (layout.Outlines is { } at) {
            if (graph.OutlinesId is { } id) {
                // Packing moved positions, so the outline root's index is found again: directly in
                // Part6, or past Part7 and Part8 as in the range read above. The count is kept
                // unchanged.
                int index = at.Item1 == 6 ? layout.Part6.IndexOf(id) : layout.Part7.Count + layout.Part8.Count + layout.Part9.IndexOf(id);
                layout.Outlines = (at.Item1, index, at.Item3);
            }
        }
        // Shared objects are indexed in the order of parts six and eight.
        Dictionary<PdfObjectId, int> containerOf = [];
        // Each unit of Part6 then Part8 gets its position in that joined order, so with 4 units in
        // Part6 the first unit of Part8 is 4.
        foreach (PdfObjectId id in layout.Part6.Concat(layout.Part8))
            containerOf[id] = containerOf.Count;
        for (int page = 1; page < layout.Pages.Count; page++) {
            List<int> shared = [];
            HashSet<int> added = [];
            // An object counts as shared only if more than one user holds it. A packed object is
            // looked up through its container. The added set lists a container once however many
            // of its members the page uses.
            foreach (PdfObjectId id in graph.ObjectsOfPage(page))
                if (graph.UserCount(id) > 1 && containerOf.TryGetValue(packing.ContainerOf.GetValueOrDefault(id, id), out int container) && added.Add(container))
                    shared.Add(container);
            layout.SharedOfPage[page] = shared;
        }
        return packing;
    }

    /// <summary>Lays out the linearized file and returns its sections in order. The reservations for the linearization
    /// dictionary and the first cross reference section, and the width of the offsets, grow until every part fits.</summary>
    private List<ReadOnlyMemory<byte>> BuildLinearized(LinearGraph graph, LinearLayout layout, LinearPacking packing) {
        bool xrefStream = LinearizedXrefStream(_options);
        // Units of parts 7 to 9 take numbers from 1, then the main cross reference stream when
        // streams are used, then the members packed in those units; primary is thus the main
        // section's size.
        List<PdfObjectId> units = [.. layout.Part7, .. layout.Part8, .. layout.Part9];
        Dictionary<PdfObjectId, int> numbers = [];
        int next = 1;
        foreach (PdfObjectId id in units)
            numbers[id] = next++;
        int first = xrefStream ? next++ : 0;
        List<(PdfObjectId Member, int Index)> memberList = NumberMembers(units, packing, numbers, ref next);
        int primary = next;
        // The first section starts at trailer, equal to primary. It holds the linearization
        // dictionary, the first cross reference stream when used, Part4, the hint stream, Part6,
        // then their packed members, in the order the offsets below are built.
        int trailer = next++;
        int primaryStream = xrefStream ? next++ : 0;
        foreach (PdfObjectId id in layout.Part4)
            numbers[id] = next++;
        int hintStream = next++;
        foreach (PdfObjectId id in layout.Part6)
            numbers[id] = next++;
        List<(PdfObjectId Member, int Index)> sharedMemberList = NumberMembers([.. layout.Part4, .. layout.Part6], packing, numbers, ref next);
        // sharedCount is one past the last number given, so it is the whole file's Size; firstSize
        // counts the first section's entries.
        int sharedCount = next;
        // Every object is written under its new number, its references remapped the same way; a
        // unit that packs an object stream is written as that stream.
        PdfObject Remap(PdfObject value) => RemapReferences(value, numbers, 0);
        byte[] ObjectBytes(PdfObjectId id) => packing.Streams.TryGetValue(id, out List<PdfObjectId>? members)
            ? SerializeObjectStream(numbers[id], members, graph, numbers, Remap)
            : SerializeLinearized(id, graph.Objects[id], numbers[id], Remap);
        foreach (KeyValuePair<PdfObjectId, PdfObject> pair in graph.Objects)
            CollectEmbeddedFiles(pair.Value);
        // Every unit is serialized once, before the layout loop, so its bytes stay fixed while
        // only offsets and reservations change.
        List<byte[]> ordered = [.. layout.Part4.Select(ObjectBytes)];
        List<byte[]> doubtful = [.. layout.Part6.Select(ObjectBytes)];
        List<byte[]> rest = [.. units.Select(ObjectBytes)];
        // The identifier depends only on object bytes and the previous identifier, not on any
        // offset, so the loop below cannot change it.
        using (IncrementalHash engine = IncrementalHash.CreateHash(HashAlgorithmName.SHA256)) { // § 14.4
            foreach (byte[] bytes in ordered.Concat(doubtful).Concat(rest))
                engine.AppendData(bytes);
            engine.AppendData(PreviousIdentifier());
            ApplyIdentifier(engine.GetHashAndReset());
        }
        // The trailer's references are remapped to the new numbers before the identifier is added.
        PdfDictionary endOfFile = (PdfDictionary)Remap(graph.Trailer);
        if (_identifier is not null)
            endOfFile[PdfName.ID] = _identifier;
        ArrayBufferWriter<byte> head = new();
        PdfFileHeader.Write(_version, head);
        byte[] header = head.WrittenSpan.ToArray();
        long lengths = ordered.Sum(b => b.LongLength), closings = doubtful.Sum(b => b.LongLength), rests = rest.Sum(b => b.LongLength);
        int firstSize = sharedCount - trailer;
        // A classic first section opens with its own subsection header starting at trailer; the
        // stream form needs none.
        byte[] head1 = !xrefStream ? Ascii(FormattableString.Invariant($"xref\n{trailer} {firstSize}\n")) : [];
        byte[] mainFirst = Ascii(FormattableString.Invariant($"xref\n0 {primary}\n"));
        // Each classic entry takes 20 bytes, so a first section of 30 entries needs a 600-byte
        // table.
        int mainTable = xrefStream ? 0 : 20 * firstSize;
        List<(byte, long, int)> sharedRows = MemberRows(sharedMemberList, numbers), memberRows = MemberRows(memberList, numbers);
        // Reservations start at zero and the offset width at what the file needs without them;
        // each only grows between attempts.
        int lengthReservation = 0, firstReservation = 0, offsetWidth = BytesFor(header.Length + lengths + closings + rests);
        for (int attempt = 0; ; attempt++) {
            // Positions follow file order: header, the linearization dictionary's slot, the
            // classic header and table when used, the first cross reference or trailer slot, then
            // Part4 from afterLengths.
            int afterHeader = header.Length + lengthReservation, afterLengths = afterHeader + head1.Length + mainTable + firstReservation;
            long afterOrdered = afterLengths + lengths;
            // The hint stream is rebuilt each attempt from the current offsets, and its actual
            // length is used directly rather than reserved.
            byte[] hint = BuildHintStream(graph, layout, numbers, hintStream, doubtful, rest, afterOrdered, afterOrdered + closings);
            int hintReservation = hint.Length;
            // estuary is where parts 7 to 9 begin, which is also where the first page's section
            // ends (epithalamium); after is the main cross reference's offset.
            long afterHint = afterOrdered + hintReservation, estuary = afterHint + closings, after = estuary + rests;
            byte[] body = xrefStream ? MainXrefStream(first, primary, rest, estuary, after, memberRows, afterHeader, offsetWidth) :
                    MainCrossReference(mainFirst, rest, estuary, primary, afterHeader);
            // laterOffset is one byte before the main section's first entry. For a table, that is
            // the newline ending its subsection header. For a stream, it is the byte before the
            // object.
            long end = after + body.Length, epithalamium = afterHint + closings, laterOffset = xrefStream ? after - 1 : after + mainFirst.Length - 1;
            // The first section's offsets follow its numbering: the linearization dictionary right
            // after the header, then the first cross reference stream when used, then Part4, the
            // hint stream and Part6.
            List<long> offsets = [header.Length];
            if (xrefStream) offsets.Add(afterHeader);
            int primaryObject = afterLengths;
            foreach (byte[] b in ordered) { offsets.Add(primaryObject); primaryObject += b.Length; }
            offsets.Add(primaryObject); // The hint stream comes here
            primaryObject += hintReservation;
            foreach (byte[] b in doubtful) { offsets.Add(primaryObject); primaryObject += b.Length; }
            // Also passes the number of Part6's first unit, the end offset, the hint stream's
            // offset and length, the first section's end, the page count and laterOffset, padded
            // to lengthReservation.
            byte[] length = LinearizationDictionary(trailer, end, afterOrdered, hintReservation, numbers[layout.Part6[0]], epithalamium, layout.Pages.Count, laterOffset, lengthReservation);
            byte[] firstBody = xrefStream ? FirstXrefStream(primaryStream, endOfFile, sharedCount, trailer, offsets, sharedRows, after, offsetWidth, firstReservation) :
                    FirstPageTrailer(endOfFile, sharedCount, after, firstReservation);
            // A body that outgrew its slot, or an end offset needing more than offsetWidth bytes,
            // shifts every later position. The slots are enlarged and the layout recomputed, and
            // the eighteenth failing pass throws.
            if (length.Length > lengthReservation || firstBody.Length > firstReservation || BytesFor(end) > offsetWidth) {
                if (attempt > 16) throw new InvalidOperationException("The linearization parameters did not settle on a size.");
                lengthReservation = Math.Max(lengthReservation, length.Length);
                firstReservation = Math.Max(firstReservation, firstBody.Length);
                offsetWidth = Math.Max(offsetWidth, BytesFor(end));
            } else {
                // Sections are returned in file order, so their summed lengths reproduce the
                // offsets just computed.
                List<ReadOnlyMemory<byte>> sections = new(8 + ordered.Count + doubtful.Count + rest.Count) { header, length };
                if (!xrefStream) {
                    byte[] table = new byte[mainTable];
                    int position = 0;
                    foreach (long offset in offsets)
                        WriteEntry(table, ref position, offset);
                    sections.Add(head1);
                    sections.Add(table);
                }
                sections.Add(firstBody);
                sections.AddRange(ordered.Select(b => (ReadOnlyMemory<byte>)b));
                sections.Add(hint);
                sections.AddRange(doubtful.Select(b => (ReadOnlyMemory<byte>)b));
                sections.AddRange(rest.Select(b => (ReadOnlyMemory<byte>)b));
                sections.Add(body);
                return sections;
            }
        }
    }

    /// <summary>Numbers the members of every object stream among the units and lists each with its container and its index.</summary>
    private static List<(PdfObjectId Member, int Index)> NumberMembers(List<PdfObjectId> units, LinearPacking packing, Dictionary<PdfObjectId, int> numbers, ref int next) {
        List<(PdfObjectId, int)> list = [];

        // Members are numbered consecutively, container by container in the units' order. The rows
        // line up with the numbers that follow the preceding entries. Each tuple holds the
        // container and the member's index, not the member.
        foreach (PdfObjectId id in units) {
            if (packing.Streams.TryGetValue(id, out List<PdfObjectId>? batch)) {
                for (int i = 0; i < batch.Count; i++) {
                    numbers[batch[i]] = next++;
                    list.Add((id, i));
                }
            }
        }
        return list;
    }

    /// <summary>Turns each member into a cross reference stream row of type 2: its container's number and its index.</summary>
    private static List<(byte, long, int)> MemberRows(List<(PdfObjectId Member, int Index)> members, Dictionary<PdfObjectId, int> numbers) {
        // Each row's field is the container's new number, so every container must already be in
        // numbers.
        return members.Select(member => ((byte)2, (long)numbers[member.Member], member.Index)).ToList();
    }

    /// <summary>An object stream (§ 7.5.7): its objects' numbers and offsets in it, then the objects themselves, remapped
    /// like any other object of the document.</summary>
    private byte[] SerializeObjectStream(int number, List<PdfObjectId> members, LinearGraph graph, Dictionary<PdfObjectId, int> numbers, Func<PdfObject, PdfObject> remap) {
        // body collects the header of number and offset pairs, and entries holds the serialized
        // objects. Offsets count from the start of the objects, and First is the header's length.
        // With members 12 and 13 and a first object of 6 bytes with its newline, the header is "12
        // 0 13 6\n" and First is 10.
        ArrayBufferWriter<byte> entries = new(), body = new();
        for (int i = 0; i < members.Count; i++) {
            PdfObjectWriter.WriteInteger(body, numbers[members[i]]);
            body.Write(" "u8);
            PdfObjectWriter.WriteInteger(body, entries.WrittenCount);
            body.Write(i == members.Count - 1 ? "\n"u8 : " "u8);
            PdfObjectWriter.Write(entries, remap(graph.Objects[members[i]]));
            entries.Write("\n"u8);
        }

        byte[] content = new byte[body.WrittenCount + entries.WrittenCount];
        body.WrittenSpan.CopyTo(content);
        entries.WrittenSpan.CopyTo(content.AsSpan(body.WrittenCount));
        PdfDictionary dictionary = new() {
            { PdfName.Type, PdfName.ObjStm },
            { PdfName.N, PdfInteger.Of(members.Count) },
            { PdfName.First, PdfInteger.Of(body.WrittenCount) },
            { PdfName.Filter, PdfName.FlateDecode },
        };
        byte[] data = Deflate(content, _options.CompressionLevel);
        // Encryption is applied to the compressed data under the stream's own new number.
        if (_crypt is not null) data = _crypt.EncryptObjectStream(new PdfObjectId(number, 0), data);
        ArrayBufferWriter<byte> writer = new();
        WriteObjectHeader(writer, number, 0);
        PdfObjectWriter.WriteStream(writer, dictionary, data, 0);
        writer.Write("\nendobj\n"u8);
        return writer.WrittenSpan.ToArray();
    }

    /// <summary>The linearized file's first cross reference stream: the given offsets, then the member rows, with the trailer's
    /// keys other than Size and Prev and a Prev naming the main cross reference; padded to the reserved size.</summary>
    private byte[] FirstXrefStream(int number, PdfDictionary trailer, int size, int firstNumber,
            List<long> offsets, List<(byte Type, long Field, int Index)> memberRows, long mainXref, int offsetWidth, int reserved) {
        // Type 1 offset rows for the numbers from firstNumber come first, then the type 2 member
        // rows, matching the numbering order in BuildLinearized.
        List<(byte Type, long Field, int Index)> entries = [.. offsets.Select(offset => ((byte)1, offset, 0))];
        entries.AddRange(memberRows);
        PdfDictionary dictionary = new();
        foreach (KeyValuePair<PdfName, PdfObject> entry in trailer)
            if (!PdfName.Size.Equals(entry.Key) && !PdfName.Prev.Equals(entry.Key))
                dictionary.Add(entry.Key, entry.Value);
        // Prev carries the main cross reference's offset, linking the first section to the main
        // one.
        dictionary.Add(PdfName.Prev, PdfInteger.Of(mainXref));
        byte[] bytes = XrefStreamObject(number, size, firstNumber, entries, offsetWidth, dictionary);
        // A result larger than the reservation is returned unpadded; BuildLinearized sees the
        // excess and enlarges the slot.
        if (bytes.Length >= reserved) return bytes;
        // Otherwise pad the object with spaces up to the reservation, so the offsets laid out after it hold

        byte[] padded = new byte[reserved];
        bytes.CopyTo(padded, 0);
        padded.AsSpan(bytes.Length).Fill((byte)' ');
        return padded;
    }

    /// <summary>The main cross reference stream at the end of the linearized file: a free head entry, the offsets of the
    /// remaining objects, its own offset and the member rows, followed by a startxref naming the first cross reference.</summary>
    private byte[] MainXrefStream(int number, int count, List<byte[]> objects, long start, long position,
            List<(byte Type, long Field, int Index)> memberRows, long firstXrefOffset, int offsetWidth) {
        // The free head entry at number 0 carries generation 65535; offsets then accumulate from
        // start, one row per unit in numbering order from 1.
        List<(byte Type, long Field, int Index)> entries = [(0, 0, 65535)];
        long offset = start;
        foreach (byte[] bytes in objects) {
            entries.Add((1, offset, 0));
            offset += bytes.Length;
        }
        entries.Add((1, position, 0)); // Its own stream's offset
        entries.AddRange(memberRows);
        PdfDictionary dictionary = new();
        ArrayBufferWriter<byte> writer = new();
        writer.Write(XrefStreamObject(number, count, 0, entries, offsetWidth, dictionary));
        // startxref names the first cross reference's offset rather than this stream's.
        WriteStartXref(writer, firstXrefOffset);
        return writer.WrittenSpan.ToArray();
    }
}
