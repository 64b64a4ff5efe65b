using System.Buffers;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Writing;

internal sealed partial class PdfFileWriter
{
    /// <summary>Object numbers the next full save must keep so the file stays
    ///          linearized: the linearization dictionary (the first object of the
    ///          document) and the hint streams it locates.</summary>
    private static HashSet<int> LinearizationObjects(PdfFile file)
    {
        // Only in-use entries with no pending edit are considered. The stored object at the lowest
        // offset is taken as the first object of the document.
        var keep = new HashSet<int>();
        var firstOffset = long.MaxValue;
        var firstNumber = -1;
        var byOffset = new Dictionary<long, int>();
        foreach (var number in file.CrossReference.ObjectNumbers)
        {
            if (!file.CrossReference.TryGetEntry(number, out var entry)
                || entry.Type != PdfXrefEntryType.InUse || file.TryGetEdit(number, out _)) continue;
            // When two numbers share an offset, the first one listed stays in the map.
            byOffset.TryAdd(entry.Offset, number);
            if (entry.Offset >= firstOffset) continue;
            firstOffset = entry.Offset;
            firstNumber = number;
        }

        // If no such object exists, or it lacks /Linearized, nothing is kept and the save does not
        // try to stay linearized.
        if (firstNumber < 0 || file.ResolveNumber(firstNumber) is not PdfDictionary dictionary
            || !dictionary.ContainsKey(LinearizedKey)) return keep;

        keep.Add(firstNumber);
        /* /H lists the hint streams as offset/length pairs: keep each stream found
           at one of those offsets. */
        var hints = dictionary.GetArray(HintsKey);
        // With fewer than two entries there is no complete offset/length pair.
        if (hints is null || hints.Count < 2) return keep;
        // Only the even positions (offsets) are read. A trailing odd entry without a length is
        // ignored.
        for (var i = 0; i + 1 < hints.Count; i += 2)
        {
            // An offset counts only if it is exactly the stored offset of a kept object that
            // resolves to a stream.
            if (hints.Get(i) is not PdfInteger location
                || !byOffset.TryGetValue(location.Value, out var number)
                || file.ResolveNumber(number) is not PdfStream) continue;
            keep.Add(number);
        }

        return keep;
    }

    private bool PlanIncremental()
    {
        // This is captured before planning, because planning itself can set WasRepaired.
        var wasRepaired = _file.WasRepaired;
        var planned = PlanIncrementalOnce();
        // A second pass is needed only for an unlocked file that became repaired during this pass.
        if (wasRepaired || _locked || !_file.WasRepaired) return planned;
        /* Planning reads the file and may find that it needs repair. A file that
           was not repaired before but is now is planned again from scratch, this
           time as a repaired file. */
        _direct.Clear();
        _streams.Clear();
        _entries.Clear();
        return PlanIncrementalOnce();
    }

    private bool PlanIncrementalOnce()
    {
        var file = _file;
        var changed = new SortedSet<int>(file.EditedNumbers);
        foreach (var number in file.CurrentNumbers())
            if (file.IsChanged(number)) changed.Add(number);
        /* A repaired file that is not locked writes every current object again. */
        var lastStored = file.WasRepaired && !_locked;
        if (lastStored) changed.UnionWith(file.CurrentNumbers());
        // With nothing edited, no trailer change and no repair, there is nothing to append, so
        // false means no incremental save.
        if (changed.Count == 0 && !file.IsTrailerChanged() && !file.WasRepaired) return false;

        if (!_locked)
        {
            /* Objects whose stored body runs to the end of the file are checked
               against the bytes that would be carried; unless every object is
               written again anyway, they are written again too. */
            var overruns = new HashSet<int>(file.FindUnreadOverruns());
            if (!lastStored) file.ReadLastStored();
            foreach (var number in file.CurrentNumbers())
            {
                if (file.SourceOf(number) is { ReachesEnd: true }) overruns.Add(number);
            }

            file.CheckCarriedBytes(overruns);
            if (!lastStored) changed.UnionWith(overruns);
        }
        else if (changed.Count > 0)
        {
            // A locked file can still be saved when only the trailer changed, because no object
            // body needs re-encryption.
            throw new NotSupportedException("A locked encrypted file with changed objects cannot be saved: open it with its password first.");
        }

        // New object-stream numbers are handed out from here, so they never collide with the
        // file's numbers.
        _nextNumber = file.NextObjectNumber();
        var changedNew = new List<PlannedObject>();
        foreach (var number in changed)
        {
            // An edit with a null value is a deletion. It becomes a free entry whose generation
            // follows the edit's.
            if (file.TryGetEdit(number, out var edit) && edit.Value is null)
            {
                AddFree(number, PdfFile.NextGeneration(edit.Generation));
                continue;
            }

            var value = file.ResolveNumber(number);
            if (lastStored && !file.IsChanged(number) && !file.TryGetEdit(number, out _))
            {
                /* Unchanged objects of a repaired file keep their stored bytes; its
                   old cross-reference and object streams are freed, as the save
                   writes its own. */
                if (IsXrefStream(value) || IsObjectStream(value))
                {
                    AddFree(number, PdfFile.NextGeneration(file.GenerationOf(number)));
                }
                else
                {
                    /* A body the reader ran to the end is written from its value,
                       not from its stored bytes. */
                    var source = file.SourceOf(number);
                    changedNew.Add(new PlannedObject(number, file.GenerationOf(number), value,
                        source is not null && source.ReachesEnd ? null : source, false, false, false));
                }

                continue;
            }

            // Edited or changed objects are marked Changed with no source, so they are always
            // serialized from their value.
            changedNew.Add(new PlannedObject(number, file.GenerationOf(number), value, null, true, false, false));
        }

        if (_options.ObjectStreams == PdfObjectStreamMode.Generate)
        {
            /* Streams, objects with a non-zero generation and the encryption objects
               stay direct; everything else is packed into object streams. */
            _direct.AddRange(changedNew.Where(o => o.Value is PdfStream || o.Generation != 0
                || IsEncryptNumber(o.Number)));
            Pack(changedNew.Where(o => o.Value is not PdfStream && o.Generation == 0
                && !IsEncryptNumber(o.Number)).ToList());
        }
        else _direct.AddRange(changedNew);
        return true;
    }

    private void AddUnchangedEntries()
    {
        /* Everything the file already contains and the save did not touch: its
           cross-reference entry is reproduced as-is, pointing at the original. */
        var plannedNumbers = new HashSet<int>(_direct.Select(o => o.Number));
        foreach (var stream in _streams) plannedNumbers.UnionWith(stream.Members.Select(m => m.Number));
        foreach (var number in _file.CrossReference.ObjectNumbers)
        {
            // Entries already set, such as free entries or compressed ones from a preserved
            // stream, take precedence over the stored entry.
            if (plannedNumbers.Contains(number) || _entries.ContainsKey(number)) continue;
            if (_file.CrossReference.TryGetEntry(number, out var entry)) _entries[number] = entry;
        }

        // Object 0 is always the head of the free list, with generation 65535.
        _entries[0] = PdfXrefEntry.Free(65535);
    }

    private void Pack(List<PlannedObject> eligible)
    {
        // Eligible objects are cut into consecutive runs. For example, 250 objects with a maximum
        // of 100 give streams of 100, 100 and 50, each with a fresh number.
        for (var i = 0; i < eligible.Count; i += _options.MaxObjectsPerStream)
        {
            var members = eligible.GetRange(i, Math.Min(_options.MaxObjectsPerStream, eligible.Count - i));
            _streams.Add(new PlannedStream(_nextNumber++, members));
        }
    }

    /// <summary>An object stream whose stored bytes still hold exactly its unchanged
    ///          members, in order, and which extends no other stream, is copied as
    ///          stored and its members get compressed entries; otherwise it is rebuilt
    ///          from its members.</summary>
    private void PlanPreservedStream(int number, List<(PlannedObject Member, int Index)> members)
    {
        // Members are sorted by stored index so HoldsExactly can compare them position by
        // position.
        members.Sort((a, b) => a.Index.CompareTo(b.Index));
        var value = _file.ResolveNumber(number);
        var source = _file.SourceOf(number);
        if (StoredBytesUsable && source is { Clean: true } && !source.Whole.IsEmpty
            && source.Generation == _file.GenerationOf(number) && !_file.IsChanged(number)
            && members.TrueForAll(m => !m.Member.Changed && m.Member.Source is { Clean: true, Body: not { IsEmpty: true } })
            && HoldsExactly(number, members.ConvertAll(m => (m.Member.Number, m.Index))) && !Extends(number))
        {
            // The stream itself is copied as stored, and each member's entry points into it by its
            // index.
            _direct.Add(new PlannedObject(number, _file.GenerationOf(number), value, source, false, false, false));
            for (var i = 0; i < members.Count; i++)
                _entries[members[i].Member.Number] = PdfXrefEntry.Compressed(number, members[i].Index);
            return;
        }

        // The stream is rebuilt from its members under the same object number.
        _streams.Add(new PlannedStream(number, members.Select(m => m.Member).ToList()));
    }

    private bool Extends(int number)
    {
        var stream = (_file.IsLoaded(number) ? _file.ResolveNumber(number)
            : _file.PeekNumber(number, out _)) as PdfStream;
        return stream is not null && stream.Dictionary.ContainsKey(ExtendsKey);
    }

    /// <summary>Whether the stored object stream's index lists exactly these members
    ///          with these indices, in this order; an unreadable index counts as no.</summary>
    private bool HoldsExactly(int number, List<(int Number, int Index)> members)
    {
        ObjectStreamIndex? index;
        // Only malformed index data counts as "no". Any other exception propagates.
        try { index = _file.PeekObjectStreamIndex(number); }
        catch (Exception exception) when (exception is FormatException or InvalidDataException) { return false; }
        // The count check keeps members[i] in range in the loop below.
        if (index is null || index.Count != members.Count) return false;
        var i = 0;
        foreach (var (member, memberIndex) in index.Objects())
        {
            if (members[i].Number != member || members[i].Index != memberIndex) return false;
            i++;
        }

        return true;
    }

    private void AddFree(int number, int generation) => _entries[number] = PdfXrefEntry.Free(generation);

    private void AddFreeEntriesForGaps()
    {
        var present = new HashSet<int>(_direct.Select(o => o.Number));
        foreach (var stream in _streams) { present.Add(stream.Number); present.UnionWith(stream.Members.Select(m => m.Number)); }
        present.UnionWith(_entries.Keys);
        // Every number from 1 to the highest planned one must have an entry. For example, with 1,
        // 2 and 5 present, 3 and 4 get free entries.
        var max = present.Count == 0 ? 0 : present.Max();
        for (var number = 1; number <= max; number++)
        {
            if (present.Contains(number)) continue;
            // An edited number takes the generation after the edit's. A stored free entry keeps
            // its generation; anything else gets 0.
            var generation = _file.TryGetEdit(number, out var edit)
                ? PdfFile.NextGeneration(edit.Generation)
                : _file.CrossReference.TryGetEntry(number, out var entry) && entry.Type == PdfXrefEntryType.Free ? entry.Generation : 0;
            AddFree(number, generation);
        }

        // Object 0 is reset here because the loop starts at 1 and an earlier entry may have
        // replaced it.
        _entries[0] = PdfXrefEntry.Free(65535);
    }

    private void ChooseXrefFormat()
    {
        // Compressed entries can only be described by a cross-reference stream.
        var compressed = _streams.Count > 0 || _entries.Values.Any(e => e.Type == PdfXrefEntryType.Compressed);
        _xrefStream = _options.XrefFormat switch
        {
            PdfXrefFormat.Table when compressed => throw new InvalidOperationException("A cross-reference table cannot describe objects in object streams; use PdfXrefFormat.Stream or Auto."),
            PdfXrefFormat.Table => false,
            PdfXrefFormat.Stream => true,
            /* An incremental save whose original trailer was a stream keeps a stream, so PDFs with no other reason to use one keep their style. */
            _ => compressed || (_file.XrefSections.Count > 0 && _file.XrefSections[0].IsStream),
        };
    }

    /// <summary>Deferred streams that will be written from their source rather than copied
    ///          as stored must still be able to deliver their data; this fails before
    ///          anything is written.</summary>
    private void CheckDeferredSources()
    {
        foreach (var planned in _direct)
        {
            if (planned.Value is not PdfStream { IsDeferred: true } stream) continue;
            // A stream copied verbatim never reads its deferred source, so it is not checked.
            if (IsVerbatim(planned)) continue;
            stream.Deferred.CheckSource();
        }
    }

    private static bool IsVerbatim(PlannedObject planned)
        => !planned.Changed && planned.Source is { Clean: true, Whole.IsEmpty: false } && planned.Source.Generation == planned.Generation;

    private void WriteStored(PdfOutput output, PlannedObject planned, StoredSpan span)
    {
        // The entry's offset is taken before any byte of the object is written.
        _entries[planned.Number] = PdfXrefEntry.InUse(output.Position, planned.Generation);
        // Stored bytes are copied in chunks of at most CopyChunk. A span of two and a half chunks
        // takes three reads, the last one half-sized.
        for (var done = 0; done < span.Length; done += CopyChunk)
            output.Write(_file.ReadSource(span.Offset + done, Math.Min(CopyChunk, span.Length - done)).Span);
        output.Write("\n"u8);
    }

    private void WriteDirect(PdfOutput output, PlannedObject planned)
    {
        _entries[planned.Number] = PdfXrefEntry.InUse(output.Position, planned.Generation);
        // Changed objects never reuse stored bytes.
        var source = planned.Changed ? null : planned.Source;
        var value = ValueFor(planned);
        // If ValueFor substituted a different object, the stored bytes no longer match it and are
        // not copied.
        if (source is { Clean: true, Whole: { IsEmpty: false } orig } && source.Generation == planned.Generation
            && StoredBytesUsable && ReferenceEquals(value, planned.Value))
        {
            output.Write(orig.Span); /* nothing inside changed */
            output.Write("\n"u8);
            return;
        }

        var id = new PdfObjectId(planned.Number, planned.Generation);
        var crypt = IsEncryptNumber(planned.Number) ? null : _crypt; /* encrypting it with itself would be unreadable */
        WriteObjectHeader(output, planned.Number, planned.Generation);
        // A stored body is reused only when the output is not encrypted and the body is plain
        // text. Streams are excluded because their data and dictionary are handled separately.
        if (crypt is null && source is { Clean: true, Body: { IsEmpty: false } body }
            && value is not PdfStream && PlainBody(source) && ReferenceEquals(value, planned.Value))
        {
            output.Write(body.Span);
        }
        else if (value is PdfStream stream)
        {
            WriteStream(output, stream, planned.Changed, crypt, id, planned.Source is not null);
        }
        else
        {
            PdfObjectWriter.Write(output, crypt is null ? value : crypt.EncryptValue(value, id));
        }

        output.Write("\nendobj\n"u8);
    }

    private void WriteStream(IBufferWriter<byte> output, PdfStream stream, bool changed, PdfSecurityHandler? crypt, PdfObjectId id,
        bool fromFile, PdfObjectId? sourceId = null, Func<PdfDictionary, PdfDictionary>? remap = null)
    {
        var dictionary = StoredDictionary(stream);
        var source = sourceId ?? id;
        var asEmbeddedFile = _embeddedFiles?.Contains(source.Number) is true;
        ReadOnlySpan<byte> data;
        if (asEmbeddedFile && fromFile && !_keep && _file.SecurityHandler is { } handler)
        {
            data = handler.AsEmbeddedFile(stream, source).RawData.Span;
        }
        else
        {
            data = stream.RawData.Span;
        }

        // Only changed streams with neither /Filter nor /DecodeParms are compressed. Copying
        // stream.Dictionary here loses nothing, because StoredDictionary returns it unchanged when
        // there is no filter.
        if (changed && _options.CompressUnfilteredStreams
            && !stream.Dictionary.ContainsKey(PdfName.Filter) && !stream.Dictionary.ContainsKey(PdfName.DecodeParms))
        {
            data = RatioCappedDeflate.Compress(data, _options.CompressionLevel, _file.Limits);
            var newDictionary = new PdfDictionary();
            foreach (var (key, item) in stream.Dictionary) newDictionary.Add(key, item);
            newDictionary.Add(PdfName.Filter, PdfName.FlateDecode);
            dictionary = newDictionary;
        }

        if (asEmbeddedFile)
        {
            // A stream copied from the file under unchanged encryption keeps its dictionary as
            // stored.
            if (_newEncryption || !fromFile) dictionary = AsEmbeddedFile(dictionary);
        }

        // The remap runs after compression has added /Filter and before encryption.
        if (remap is not null) dictionary = remap(dictionary);
        if (crypt is not null)
        {
            // The data is encrypted with the final plain dictionary, before that dictionary is
            // itself encrypted.
            data = crypt.EncryptStreamData(dictionary, id, data);
            dictionary = (PdfDictionary)crypt.EncryptValue(dictionary, id);
        }

        PdfObjectWriter.WriteStream(output, dictionary, data);
    }

    /// <summary>Gives a dictionary without <c>/Type</c> the embedded-file type, ahead of
    ///          its other entries.</summary>
    private static PdfDictionary AsEmbeddedFile(PdfDictionary dictionary)
    {
        // An existing /Type is left as it is, even if it differs.
        if (dictionary.ContainsKey(PdfName.Type)) return dictionary;
        var spelled = new PdfDictionary { { PdfName.Type, EmbeddedFileType } };
        foreach (var (name, item) in dictionary) spelled.Add(name, item);
        return spelled;
    }

    /// <summary>Records every embedded-file stream the value refers to. A nested structure
    ///          deeper than <see cref="MaxEmbeddedFileDepth"/> is not scanned for embedded
    ///          files — its streams are then written as ordinary streams.</summary>
    private void CollectEmbeddedFiles(PdfObject value)
    {
        if (_embeddedFiles is null) return;
        // An explicit stack with levels bounds the walk without recursion. Only nested
        // dictionaries and arrays are pushed.
        var pending = new Stack<(PdfObject Value, int Level)>();
        pending.Push((value, 0));
        while (pending.TryPop(out var item))
        {
            var (current, level) = item;
            if (level > MaxEmbeddedFileDepth) continue;
            if (current is PdfStream streamItem)
            {
                // A stream's dictionary is scanned one level deeper than the stream itself.
                pending.Push((streamItem.Dictionary, level + 1));
                continue;
            }

            if (current is PdfDictionary dictionary)
            {
                EmbeddedFileStreams.Collect(dictionary, _embeddedFiles);
                foreach (var (_, nested) in dictionary)
                    if (nested is PdfDictionary or PdfArray) pending.Push((nested, level + 1));
                continue;
            }

            if (current is PdfArray array)
                foreach (var nested in array)
                    if (nested is PdfDictionary or PdfArray) pending.Push((nested, level + 1));
        }
    }

    private PdfDictionary StoredDictionary(PdfStream stream) =>
        (_newEncryption || _removeEncryption
            ? WithoutCryptFilter(stream.Dictionary, _removeEncryption) : null) ?? stream.Dictionary;

    /// <summary>Returns a dictionary without the crypt filter, or null if the stream uses none.</summary>
    internal static PdfDictionary? WithoutCryptFilter(PdfDictionary dictionary, bool identityToo)
    {
        var filter = dictionary.Get(PdfName.Filter);
        var isArray = filter is PdfArray; /* a singular filter keeps its singular spelling */
        // The crypt filter counts only as the first filter, or as the lone filter.
        var head = filter is PdfArray filters && filters.Count > 0 ? filters.Get(0) : filter;
        if (!PdfName.Crypt.Equals(head as PdfName)) return null;

        var parms = dictionary.Get(PdfName.DecodeParms);
        // A non-empty /DecodeParms array gives its first entry. Anything else is used as is, so an
        // empty array yields no name.
        var parmsEntry = parms is PdfArray ? (parms as PdfArray)!.Count > 0 ? (parms as PdfArray)!.Get(0) : parms : parms;
        var name = (parmsEntry as PdfDictionary)?.GetName(PdfName.Of("Name"));
        // A missing /Name means the identity crypt filter.
        if (!identityToo && (name is null || name.Equals(PdfName.Of("Identity")))) return null; /* an identity crypt filter stays unless asked */

        var stripped = new PdfDictionary();
        foreach (var (key, item) in dictionary)
        {
            if (PdfName.Filter.Equals(key))
            {
                // For example, [/Crypt /FlateDecode] becomes [/FlateDecode], while [/Crypt] or a
                // lone /Crypt drops /Filter entirely.
                if (isArray && item is PdfArray array && array.Count > 1) stripped.Add(key, new PdfArray(array.Skip(1)));
                continue; /* a lone crypt filter disappears */
            }

            if (PdfName.DecodeParms.Equals(key))
            {
                // The parameters are trimmed in step with the filters. A lone parameter dictionary
                // is dropped.
                if (item is PdfArray array && array.Count > 1) stripped.Add(key, new PdfArray(array.Skip(1)));
                continue;
            }

            stripped.Add(key, item);
        }

        return stripped;
    }

    /// <summary>Whether a stored body is plain text: always in an unencrypted source, and
    ///          in an encrypted one only for objects without stored bytes of their own.</summary>
    private bool PlainBody(ObjectSource source) => !_sourceCipher || source.Whole.IsEmpty;

    /// <summary>Whether the object is the encryption dictionary, the source file's one or
    ///          part of it; such objects are never written encrypted.</summary>
    private bool IsEncryptNumber(int number) => number > 0
        && (number == _encryptNumber || number == _sourceEncryptNumber || _encryptionParts.Contains(number));

    /// <summary>Records the indirect objects an encryption dictionary is built from: the
    ///          dictionary itself, its /Recipients and those of each crypt filter in /CF.</summary>
    private static void CollectEncryptionParts(PdfObject? encrypt, HashSet<int> numbers)
    {
        if (ResolveRecording(encrypt, numbers) is not PdfDictionary dictionary) return;
        void CollectRecipients(PdfDictionary dictionary)
        {
            if (ResolveRecording(dictionary[PdfName.Of("Recipients")], numbers) is PdfArray recipients)
                foreach (var recipient in recipients) ResolveRecording(recipient, numbers);
        }

        CollectRecipients(dictionary);
        if (ResolveRecording(dictionary[PdfName.Of("CF")], numbers) is not PdfDictionary filters) return;
        // Each crypt filter in /CF may list its own recipients, which are collected too.
        foreach (var (_, filter) in filters)
            if (ResolveRecording(filter, numbers) is PdfDictionary cryptFilter) CollectRecipients(cryptFilter);
    }

    private PdfObject ValueFor(PlannedObject planned)
        => ValueFor(planned.Number, planned.Value);
}
