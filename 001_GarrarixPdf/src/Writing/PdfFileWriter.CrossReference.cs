/*
 * Writes the cross-reference section that ends a save, either as a classic text table with a
 * trailer dictionary or as a compressed cross-reference stream, and also packs objects into object
 * streams and prepares linearized output. Shared state is `_entries`, a map from object number to
 * cross-reference entry: object writing, including `WriteObjectStream`, fills it, and
 * `WriteCrossReference` or `WriteXrefStream` reads it to emit the rows. `WriteCrossReference`
 * settles the file identifier before it builds the trailer, and it links the free entries before
 * any row is written. For linearized saves, `PlanLinearized` builds every buffer ahead of time,
 * and `WriteLinearized` later copies them out in chunks.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Writing;

/// <summary>Serializes a loaded <see cref="PdfFile"/> back to bytes, classically (table + trailer) or
/// incrementally (appending a new section after the original file's bytes).</summary>
internal sealed partial class PdfFileWriter
{
    /// <summary>
    /// Stays null until `PlanLinearized` stores the finished buffers, so `WriteLinearized` (which
    /// dereferences it with `!`) must only run after planning.
    /// </summary>
    private List<ReadOnlyMemory<byte>>? _linearized;

    /// <summary>Adds the <c>Extensions/ADBE/ExtensionLevel 8</c> marker to the catalog when a file below
    /// PDF 2.0 is newly encrypted, unless the catalog already declares that level or a higher one.</summary>
    private PdfObject ValueFor(int number, PdfObject value)
    {
        if (_newEncryption && number == _catalogNumber && _version < PdfVersion.Pdf20 &&
            value is PdfDictionary catalog)
        {
            var key = PdfName.Of("Extensions");
            var adbe = PdfName.Of("ADBE");
            var level = PdfName.Of("ExtensionLevel");
            var extensions = catalog.GetDictionary(key);
            var marker = extensions?.Get(adbe) as PdfDictionary;
            // `GetInt` defaults to 0, so an ADBE entry without `ExtensionLevel` counts as below 8
            // and gets replaced.
            if (marker is null || marker.GetInt(level, 0) < 8)
            {
                // Fresh dictionaries are built instead of editing the loaded catalog, so the
                // in-memory file's catalog dictionary is left as it was.
                var modified = new PdfDictionary();
                if (extensions is not null)
                {
                    foreach (var (name, entry) in extensions)
                    {
                        modified.Add(name, entry);
                    }
                }

                // Overwrites any existing ADBE entry; other extension prefixes copied above are
                // kept.
                modified[adbe] = new PdfDictionary
                {
                    [PdfName.Of("BaseVersion")] = PdfName.Of("1.7"),
                    [level] = PdfInteger.Of(8),
                };
                var result = new PdfDictionary();
                foreach (var (name, entry) in catalog)
                {
                    result.Add(name, entry);
                }

                result[key] = modified;
                // Returning a different instance is how `WriteObjectStream` notices the catalog
                // changed, through its `ReferenceEquals` check.
                return result;
            }
        }

        return value;
    }

    private void WriteObjectStream(PdfOutput output, PlannedStream planned)
    {
        // Members are serialized into their own buffer first so that each offset is relative to
        // the start of member data. For example, with members 12 and 15 where the first body plus
        // its newline is 30 bytes, the index is `12 0 15 30\n` (11 bytes) and `First` is 11.
        var members = new ArrayBufferWriter<byte>();
        var offsets = new int[planned.Members.Count];
        for (var i = 0; i < planned.Members.Count; i++)
        {
            // When `Warm` yields nothing, the planned member is used as is, with `Cold` cleared.
            var member = Warm(planned.Members[i]) ?? (planned.Members[i] with { Cold = false });
            offsets[i] = members.WrittenCount;
            // A changed member never reuses its original bytes.
            var source = member.Changed ? null : member.Source;
            var value = ValueFor(member.Number, member.Value);
            // Original bytes are copied verbatim only when the source is clean, non-empty, passes
            // `PlainBody`, and `ValueFor` left the value untouched. Otherwise the value is
            // re-serialized.
            if (source is { Clean: true } && !source.Body.IsEmpty && PlainBody(source) && ReferenceEquals(value, member.Value))
            {
                members.Write(source.Body.Span);
            }
            else
            {
                PdfObjectWriter.Write(members, value);
            }

            // The separator newline is counted in the next member's offset, because offsets are
            // read from `WrittenCount` before each write.
            members.Write("\n"u8);
            // Members get compressed entries (stream number plus index) rather than byte offsets.
            _entries[member.Number] = PdfXrefEntry.Compressed(planned.Number, i);
        }

        var index = new ArrayBufferWriter<byte>();
        for (var i = 0; i < planned.Members.Count; i++)
        {
            PdfObjectWriter.WriteInteger(index, planned.Members[i].Number);
            index.Write(" "u8);
            PdfObjectWriter.WriteInteger(index, offsets[i]);
            // The pairs are space-separated, and a newline ends the last pair, right before the
            // member data begins.
            index.Write(i == planned.Members.Count - 1 ? "\n"u8 : " "u8);
        }

        var first = new byte[index.WrittenCount + members.WrittenCount];
        index.WrittenSpan.CopyTo(first);
        members.WrittenSpan.CopyTo(first.AsSpan(index.WrittenCount));

        var stream = new PdfDictionary
        {
            [PdfName.Type] = PdfName.ObjStm,
            [PdfName.N] = PdfInteger.Of(planned.Members.Count),
            [PdfName.First] = PdfInteger.Of(index.WrittenCount),
            [PdfName.Filter] = PdfName.FlateDecode,
        };
        // Compression comes before encryption because readers decrypt stream data first and then
        // apply `Filter`.
        var flated = Deflate(first, _options.CompressionLevel);
        if (_crypt is not null)
        {
            flated = _crypt.EncryptObjectStream(new PdfObjectId(planned.Number, 0), flated);
        }

        // The offset is captured before the header is written, so the entry points at the `N 0
        // obj` line.
        _entries[planned.Number] = PdfXrefEntry.InUse(output.Position, 0);
        WriteObjectHeader(output, planned.Number, 0);
        PdfObjectWriter.WriteStream(output, stream, flated);
        output.Write("\nendobj\n"u8);
    }

    private PdfDictionary BuildTrailer(int size)
    {
        // Copies the loaded trailer except for keys listed in `SectionKeys`, then adds back the
        // entries that belong to this section.
        var trailer = new PdfDictionary();
        foreach (var (key, value) in _file.Trailer)
        {
            if (Array.IndexOf(SectionKeys, key) < 0)
            {
                trailer.Add(key, value);
            }
        }

        if (_removeEncryption)
        {
            trailer.Remove(PdfName.Encrypt);
        }

        if (_newEncryption)
        {
            trailer[PdfName.Encrypt] = new PdfReference(new PdfObjectId(_encryptNumber, 0));
            // A newly encrypted file needs a two-element ID. If it lacks one, 16 random bytes are
            // used for both elements.
            var token = trailer.Get(PdfName.ID) as PdfArray;
            if (token is null || token.Count != 2)
            {
                var produced = Crypto.Random(16);
                trailer[PdfName.ID] = new PdfArray(
                [
                    PdfString.Wrap(produced, hex: true),
                    PdfString.Wrap(produced.ToArray(), hex: true),
                ]);
            }
        }

        // `_identifier` is set by `ApplyIdentifier`, which runs earlier through
        // `ChooseIdentifier`, so it overrides whatever ID came from the old trailer or was
        // generated above.
        if (_identifier is not null)
        {
            trailer[PdfName.ID] = _identifier;
        }

        trailer.Add(PdfName.Size, PdfInteger.Of(size));
        // A non-negative `_previous` adds `Prev`, chaining this section to the earlier one.
        if (_previous >= 0)
        {
            trailer.Add(PdfName.Prev, PdfInteger.Of(_previous));
        }

        return trailer;
    }

    private int ComputeSize(int highest)
    {
        // In an incremental save the size never shrinks below the old `Size` or the old highest
        // object number plus one. For example, highest 40 with an old `Size` of 57 gives 57.
        var size = highest + 1;
        if (_incremental)
        {
            size = Math.Max(size, _file.Trailer.GetInt(PdfName.Size, 0));
            size = Math.Max(size, _file.CrossReference.MaxObjectNumber + 1);
        }

        return size;
    }

    private void ChooseIdentifier(PdfOutput output)
    {
        // Feeds the previous ID's second string, or an empty span when there is none, into the
        // output's hash and passes the digest on.
        var digest = output.FinishHash(PreviousIdentifier());
        ApplyIdentifier(digest);
    }

    private ReadOnlySpan<byte> PreviousIdentifier()
    {
        return _file.Trailer.GetArray(PdfName.ID) is { Count: 2 } previous && previous.Get(1) is PdfString current
            ? current.Bytes
            : default;
    }

    private void ApplyIdentifier(byte[] hash)
    {
        var previous = _file.Trailer.GetArray(PdfName.ID);
        // An encrypted file that stays encrypted keeps its ID, since the standard security handler
        // derives keys from the first ID string.
        if ((_file.IsEncrypted && !_removeEncryption) || !_options.UpdateFileIdentifier)
        {
            return;
        }

        // Takes the first 16 bytes of the digest, so the hash must be at least that long.
        var current = new PdfString(hash.AsSpan(0, 16), hex: true);
        // The first element keeps a non-empty original first ID. With no usable original, both
        // elements become the new digest.
        var first = previous is { Count: 2 } && previous.Get(0) is PdfString original && !original.Bytes.IsEmpty ? original : current;
        _identifier = new PdfArray([first, current]);
    }

    private void WriteCrossReference(PdfOutput output)
    {
        // Runs first so that `_identifier` is set before either path calls `BuildTrailer`.
        ChooseIdentifier(output);
        if (_xrefStream)
        {
            WriteXrefStream(output);
            return;
        }

        // `startxref` must point at the `xref` keyword, so the position is taken before it is
        // written.
        var start = output.Position;
        var highest = _entries.Count == 0 ? 0 : _entries.Keys.Max();
        var size = ComputeSize(highest);
        // May add free entries to `_entries`, so it must run before the subsections are
        // enumerated.
        LinkFreeEntries();
        output.Write("xref\n"u8);
        foreach (var (first, count) in Subsections(_entries.Keys))
        {
            PdfObjectWriter.WriteInteger(output, first);
            output.Write(" "u8);
            PdfObjectWriter.WriteInteger(output, count);
            output.Write("\n"u8);
            for (var number = first; number < first + count; number++)
            {
                var entry = _entries[number];
                // Each row is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation,
                // a space, `f` or `n`, then CR LF. For example, offset 1234 in use gives
                // `0000001234 00000 n\r\n`. For free rows, the offset holds the next free number.
                var row = output.GetSpan(20);
                entry.Offset.TryFormat(row[..10], out _, "D10", System.Globalization.CultureInfo.InvariantCulture);
                row[10] = (byte)' ';
                entry.Generation.TryFormat(row[11..16], out _, "D5", System.Globalization.CultureInfo.InvariantCulture);
                row[16] = (byte)' ';
                row[17] = entry.Type == PdfXrefEntryType.Free ? (byte)'f' : (byte)'n';
                row[18] = (byte)'\r';
                row[19] = (byte)'\n';
                output.Advance(20);
            }
        }

        output.Write("trailer\n"u8);
        PdfObjectWriter.Write(output, BuildTrailer(size));
        WriteStartXref(output, start);
    }

    private void WriteXrefStream(PdfOutput output)
    {
        var highest = _entries.Count == 0 ? 0 : _entries.Keys.Max();
        // The cross-reference stream is an object itself and takes a number above every listed
        // entry. Incremental saves also stay at or above `_nextNumber`.
        var number = _incremental ? Math.Max(_nextNumber, highest + 1) : highest + 1;
        var start = output.Position;
        // Its own entry is added before the field widths are measured, so its offset counts toward
        // the second width.
        _entries[number] = PdfXrefEntry.InUse(start, 0);
        var size = ComputeSize(number);
        LinkFreeEntries();
        long maxSecond = 0, maxThird = 0;
        foreach (var entry in _entries.Values)
        {
            maxSecond = Math.Max(maxSecond, entry.Type == PdfXrefEntryType.Compressed ? entry.ObjectStreamNumber : entry.Offset);
            maxThird = Math.Max(maxThird, entry.Type == PdfXrefEntryType.Compressed ? entry.IndexInStream : entry.Generation);
        }

        // Field 1 is always one type byte (0 free, 1 in use, 2 compressed). Fields 2 and 3 are
        // sized by `BytesFor` from the largest value each must hold.
        var secondWidth = BytesFor(maxSecond);
        var thirdWidth = BytesFor(maxThird);
        var width = 1 + secondWidth + thirdWidth;
        var table = new byte[_entries.Count * width];
        var cursor = 0;
        var index = new PdfArray();
        foreach (var (first, count) in Subsections(_entries.Keys))
        {
            index.Add(PdfInteger.Of(first));
            index.Add(PdfInteger.Of(count));
            for (var n = first; n < first + count; n++)
            {
                var entry = _entries[n];
                var row = table.AsSpan(cursor * width, width);
                row[0] = entry.Type switch
                {
                    PdfXrefEntryType.Free => 0,
                    PdfXrefEntryType.InUse => 1,
                    _ => 2,
                };
                WriteBigEndian(row.Slice(1, secondWidth), entry.Type == PdfXrefEntryType.Compressed ? entry.ObjectStreamNumber : entry.Offset);
                WriteBigEndian(row.Slice(1 + secondWidth, thirdWidth), entry.Type == PdfXrefEntryType.Compressed ? entry.IndexInStream : entry.Generation);
                cursor++;
            }
        }

        var stream = new PdfDictionary
        {
            [PdfName.Type] = PdfName.XRef,
            [PdfName.Size] = PdfInteger.Of(size),
        };
        // `Index` is omitted only when there is a single subsection from 0 to `Size`, which is the
        // default readers assume.
        if (index.Count != 2 || ((PdfInteger)index[0]).Value != 0 || ((PdfInteger)index[1]).Value != size)
        {
            stream.Add(PdfName.Index, index);
        }

        stream.Add(PdfName.W, new PdfArray([PdfInteger.Of(1), PdfInteger.Of(secondWidth), PdfInteger.Of(thirdWidth)]));
        // Trailer keys are merged without replacing the stream's own `Type`, `Size`, `Index` or
        // `W`.
        foreach (var (key, value) in BuildTrailer(size))
        {
            if (!stream.ContainsKey(key))
            {
                stream.Add(key, value);
            }
        }

        stream.Add(PdfName.Filter, PdfName.FlateDecode);
        WriteObjectHeader(output, number, 0);
        // The table is deflated but not passed to `_crypt`, because readers never decrypt
        // cross-reference streams.
        PdfObjectWriter.WriteStream(output, stream, Deflate(table, _options.CompressionLevel));
        output.Write("\nendobj\n"u8);
        WriteStartXref(output, start);
    }

    private static void WriteStartXref(IBufferWriter<byte> output, long position)
    {
        output.Write("\nstartxref\n"u8);
        PdfObjectWriter.WriteInteger(output, position);
        output.Write("\n%%EOF\n"u8);
    }

    /// <summary>Links the free entries in object-number order: each free row's offset field holds
    /// the next free number, the last one pointing back to 0. An incremental save that writes a
    /// partial section touching the free list first brings in every free object of the file it
    /// does not rewrite, together with object 0 (generation 65535).</summary>
    private void LinkFreeEntries()
    {
        // Only an incremental, partial section that touches free entries pulls in the old free
        // entries and object 0. This keeps the list it writes complete.
        if (_incremental && !_fullSection && ChangesFreeList())
        {
            foreach (var number in _file.CrossReference.ObjectNumbers)
            {
                if (number > 0 && !_entries.ContainsKey(number) &&
                    _file.CrossReference.TryGetEntry(number, out var kept) &&
                    kept.Type == PdfXrefEntryType.Free)
                {
                    _entries[number] = PdfXrefEntry.Free(kept.Generation);
                }
            }

            _entries.TryAdd(0, PdfXrefEntry.Free(65535));
        }

        var free = _entries
            .Where(e => e.Value.Type == PdfXrefEntryType.Free)
            .Select(e => e.Key)
            .ToList();
        // Each free entry points at the next free number. For example, free numbers 0, 5 and 9
        // become 0→5, 5→9 and 9→0.
        for (var i = 0; i < free.Count; i++)
        {
            var next = i + 1 < free.Count ? free[i + 1] : 0;
            _entries[free[i]] = _entries[free[i]] with { Offset = next };
        }
    }

    private bool ChangesFreeList()
    {
        // An empty section is treated as touching the free list.
        if (_entries.Count == 0)
        {
            return true;
        }

        foreach (var (number, entry) in _entries)
        {
            // Touching the list means writing a free entry, or reusing a number that was free in
            // the loaded file.
            if (entry.Type == PdfXrefEntryType.Free ||
                (_file.CrossReference.TryGetEntry(number, out var existing) &&
                 existing.Type == PdfXrefEntryType.Free))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Assumes ascending input. For example, 0, 1, 2, 7, 8 yields (0, 3) and (7, 2). Empty input
    /// yields nothing.
    /// </summary>
    private static IEnumerable<(int First, int Count)> Subsections(IEnumerable<int> sortedNumbers)
    {
        var first = -1;
        var count = 0;
        foreach (var number in sortedNumbers)
        {
            if (first >= 0 && number == first + count)
            {
                count++;
            }
            else
            {
                if (first >= 0)
                {
                    yield return (first, count);
                }

                first = number;
                count = 1;
            }
        }

        if (first >= 0)
        {
            yield return (first, count);
        }
    }

    /// <summary>Copies the finished layout's buffers to the output in bounded chunks, yielding after
    /// each chunk.</summary>
    private IEnumerable<bool> WriteLinearized(PdfOutput output)
    {
        // Nothing is written until the caller enumerates. Each part goes out in slices of at most
        // `CopyChunk` bytes; for example, a 10-byte part with a chunk size of 4 writes 4, 4, then
        // 2.
        foreach (var part in _linearized!)
        {
            var at = 0;
            while (at < part.Length)
            {
                output.Write(part.Span.Slice(at, Math.Min(CopyChunk, part.Length - at)));
                yield return true;
                at += CopyChunk;
            }
        }
    }

    private void PlanLinearized()
    {
        if (_locked)
        {
            throw new NotSupportedException(
                "A locked encrypted file cannot be linearized: open it with its password first.");
        }

        // Generated object streams combined with a forced table format are rejected before any
        // graph work begins.
        if (_options.ObjectStreams == PdfObjectStreamMode.Generate && _options.XrefFormat == PdfXrefFormat.Table)
        {
            throw new InvalidOperationException(
                "A cross-reference table cannot describe objects in object streams; use PdfXrefFormat.Stream or Auto.");
        }

        // The order matters: build the object graph, place it, optionally pack objects into
        // streams, then build the final buffers.
        var graph = new LinearGraph(this);
        graph.Build();
        var layout = graph.Place();
        var packing = _options.ObjectStreams == PdfObjectStreamMode.Generate ? Pack(graph, layout) : new LinearPacking();
        _linearized = BuildLinearized(graph, layout, packing);
    }

    /// <summary>
    /// An explicit `Stream` format, or `Auto` with generated object streams, means the linearized
    /// file uses a cross-reference stream.
    /// </summary>
    private static bool LinearizedXrefStream(PdfSaveOptions options) =>
        options.XrefFormat == PdfXrefFormat.Stream || (options.XrefFormat == PdfXrefFormat.Auto && options.ObjectStreams == PdfObjectStreamMode.Generate);
}
