using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.FileStructure;

namespace Garrarix.Pdf.Writing;

/// <summary>
/// Writes a parsed <see cref="PdfFile"/> as new file bytes. Every pass is resumable: <see cref="Write"/> serialises
/// one finished structure per enumeration step, so time slicing happens between structures and never inside one.
/// Object bodies are as streaming as the sources behind them: a stored stream moves without being decoded and a
/// decoded source window is read and flushed in fixed chunks rather than copied whole.
/// </summary>
internal sealed partial class PdfFileWriter
{
    /// <summary>
    /// The incremental copy of the source advances this many bytes per step.
    /// </summary>
    private const int CopyChunk = 64 * 1024;

    /// <summary>
    /// An embedded file reached through the document is serialised in the encryption pass. A self-referential file
    /// specification - legal - would recurse into it once per level, so the walk is cut off at this depth - a
    /// legitimate attachment above it still serialises verbatim.
    /// </summary>
    private const int MaxEmbeddedFileDepth = 32;

    private const int SyntheticEncrypt = -1;
    private const int SyntheticOutlines = -2;
    private const int SyntheticObjectStreams = -1000;

    private readonly PdfFile _file;
    private readonly PdfSaveOptions _options;

    /// <summary>The final plan: what goes in the body directly, with its resolved number and generation.</summary>
    private readonly List<PlannedObject> _direct = [];
    private readonly List<PlannedStream> _streams = [];
    private readonly SortedDictionary<int, PdfXrefEntry> _entries = [];

    private readonly bool _incremental;
    private readonly bool _linearize;
    private readonly bool _unchanged;
    private readonly bool _fullSection;
    private readonly long _previous = -1;
    private readonly PdfVersion _version;

    /// <summary>A file that is still encrypted and was opened without its key.</summary>
    private readonly bool _locked;
    private readonly bool _sourceCipher;

    private readonly PdfSecurityHandler? _crypt;

    /// <summary>The file's own handler, kept when nothing in the handler setting asked for a change.</summary>
    private readonly bool _keep;

    /// <summary>A handler is being added to a file that has none, so a new encrypt dictionary is written.</summary>
    private readonly bool _newEncryption;

    /// <summary>The encryption is removed, which needs a full rewrite.</summary>
    private readonly bool _removeEncryption;

    /// <summary>The number the source named in the trailer's Encrypt entry, whether or not anything uses it.</summary>
    private readonly int _sourceEncryptNumber;

    /// <summary>The catalog's number, which the trailer names, or -1 when the trailer names none.</summary>
    private readonly int _catalogNumber;
    private readonly HashSet<int> _encryptionParts = [];

    /// <summary>The numbers whose values are file specifications of embedded files, when those must be re-encrypted.</summary>
    private readonly HashSet<int>? _embeddedFiles;

    /// <summary>The number of the encrypt dictionary that is written, or -1 when there is none.</summary>
    private int _encryptNumber = -1;
    private PdfArray? _identifier;
    private bool _xrefStream;

    private int _nextNumber;

    /// <summary>The bytes an abandoned cold body still needs, counted again when the pass that would have moved it never runs.</summary>
    private long _coldDeferredBytes;


    /// <summary>
    /// Counts every on-disk body that this plan still has to read.
    /// </summary>
    internal long DeferredBytes => _coldDeferredBytes + _direct.Sum(planned =>
        planned.Value is PdfStream withBytes && withBytes.IsDeferred ? withBytes.RawLength : 0);

    /// <summary>Whether the stored encoded bytes of a stream may be written as they are: the file is read as it was on disk.</summary>
    private bool StoredBytesUsable => _keep || (!_sourceCipher && _crypt == null);

    public PdfFileWriter(PdfFile file, PdfSaveOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        options.Validate();
        _file = file;
        _options = options;

        _incremental = options.Incremental;
        _linearize = options.Linearize;
        if (_incremental && _linearize)
            throw new NotSupportedException("An incremental update cannot be linearized: the original bytes stay in front of it. Use a full save.");

        if (_incremental && file.RequiresFullSave)
            // The edit pipeline decodes what it would turn into an image and marks the file: an incremental save keeps
            // the original - with the text it was meant to remove - and appends a small section whose resources are
            // missing, so a reader that knows the newest section draws the page with no content at all while one that
            // picks the first draws the unredacted picture. There is no correct incremental form of that edit. Refuse
            // it rather than emit a file whose visible state depends on which reader opens it.
            throw new InvalidOperationException(
                "Content was redacted or removed from this file; an incremental save would keep it in the earlier revision. Save the file in full.");

        _locked = file.IsLocked;
        _sourceEncryptNumber = file.EncryptNumber;

        // Encryption is set by assigning a handler or removing it, never by editing the security dictionaries, so the
        // handler decides what is rewritten. Locked is not a handler: there is no key to write with, and a file that
        // kept its old Encrypt entry would point at a security dictionary which no longer exists as such. Removing the
        // protection (Kind None) needs the cipher like any other change of the encryption, but its output writes no
        // handler at all - not even the identity one - so it cannot keep going.
        _catalogNumber = file.Trailer[PdfName.Root] is PdfReference root ? root.Id.Number : -1;
        _sourceCipher = file.SecurityHandler != null;
        var handler = file.SecurityHandler;
        if (options.Encryption is not { } encryption)
        {
            // With no encryption setting, the source handler and its Encrypt number carry over
            // unchanged.
            _crypt = handler;
            _keep = handler != null;
            _encryptNumber = _keep ? _sourceEncryptNumber : -1;
            if (_keep)
            {
                // What nothing reaches through the data dictionaries: the xref table and its objects only, which go out
                // verbatim - as do the named embedded files, whose plain bytes are already in the file.
                _encryptionParts.UnionWith(file.PlainNumbers);
                // The encrypt dictionary and what it references are gathered so they are copied as
                // they are, not resealed.
                CollectEncryptionParts(file.Trailer[PdfName.Encrypt], _encryptionParts);
            }
        }
        else
        {
            if (_locked)
                throw new PdfEncryptionException("The file is locked: open it with its password or certificate before changing its encryption.",
                    PdfEncryptionError.Locked);

            var security = file.Security;
            if (security is { HasOwnerAccess: false })
                throw new PdfEncryptionException("Changing or removing the encryption needs owner access: open the file with the owner password.",
                    PdfEncryptionError.OwnerAccessRequired);

            // The strings and streams are resealed under the new key, which changes the bytes of every object they are
            // in, so an incremental update cannot carry the change.
            if (_incremental)
                throw new NotSupportedException("An incremental update cannot change the encryption; use a full save.");

            // Kind None on a file that was never encrypted is not a removal. _crypt stays null,
            // and nothing is freed or forced into a full rewrite.
            _removeEncryption = encryption.Kind == PdfSecurityHandlerKind.None && file.IsEncrypted;
            if (encryption.Kind != PdfSecurityHandlerKind.None)
            {
                _crypt = PdfSecurityHandler.Create(encryption);
                _newEncryption = true;
            }
        }

        // A non-null set makes every object be resolved: CanStayCold and CanStayColdInObjectStream
        // both refuse while it exists, because embedded files must be reencoded.
        if (_crypt?.EmbeddedFilesDiffer == true || (!_keep && handler?.EmbeddedFilesDiffer == true))
            _embeddedFiles = [];

        if (_incremental)
        {
            // PlanIncremental reports whether anything changed. With nothing changed, Write copies
            // the source and stops.
            _unchanged = !PlanIncremental();
            // A repaired file or one with no parsed sections has no reliable Prev to chain to, so
            // the new section lists every entry.
            _fullSection = file.WasRepaired || file.XrefSections.Count == 0;
            if (!_fullSection)
            {
                var newest = file.XrefSections[0];
                _previous = newest.Offset;
            }

            // A full section must also list the objects that did not change, or they would vanish
            // from it.
            if (_fullSection && !_unchanged)
                AddUnchangedEntries();
        }
        else if (!_linearize)
        {
            PlanFull();
        }

        // A linearized save plans its own layout and xref form, so the direct planning is skipped.
        if (!_linearize)
        {
            ChooseXrefFormat();
            CheckDeferredSources();
        }
        else
        {
            _xrefStream = LinearizedXrefStream(options);
        }

        // An explicit version wins. Otherwise the file's own is kept, with 1.7 used when it has
        // none.
        var chosen = options.Version
                     ?? (file.Version.IsDefault ? PdfVersion.Pdf17 : file.Version);
        // A cross-reference stream and an object stream are 1.5 features, so a plain rewrite of a 1.4 file which
        // grew either of them is declared as one: the header is the whole contract about the syntax of the body.
        _version = (_xrefStream || _streams.Count > 0) && chosen < PdfVersion.Pdf15 ? PdfVersion.Pdf15 : chosen;

        // A file written with a new encryption declares at least 1.7 in its header.
        if (_newEncryption && _version < PdfVersion.Pdf17)
            _version = PdfVersion.Pdf17;

        if (_linearize)
        {
            if (!PdfLinearizationFeature.IsSupported) throw PdfLinearizationFeature.Unavailable();
            // A linearized file declares at least 1.2 in its header.
            if (_version < PdfVersion.Pdf12) _version = PdfVersion.Pdf12;

            PlanLinearized();
        }
    }

    /// <summary>
    /// Serialises the file, yielding after every top-level structure has been written.
    /// </summary>
    public IEnumerable<bool> Write(PdfOutput output)
    {
        if (PdfLinearizationFeature.IsSupported && _linearized != null)
        {
            foreach (var chunk in WriteLinearized(output))
                yield return chunk;
            yield break;
        }

        if (_incremental)
        {
            // The original bytes are copied first, one chunk per step; the hash starts after them and covers only
            // the new section.
            //
            // The source is copied through the disk view rather than from the in-memory one: reading the whole
            // thing would defeat the point of opening an incremental update without paging.
            var sourceLength = _file.Length;
            // One chunk per step, so a 150 KiB source takes three steps before the new section
            // starts.
            for (var start = 0L; start < sourceLength; start += CopyChunk)
            {
                output.Write(_file.ReadSource(start, CopyChunk).Span);
                yield return true;
            }

            if (_unchanged)
                yield break;

            // Nothing earlier than this point is covered by the hash.
            output.StartHash();

            // An update appended directly after an incomplete last line (EOF without a final EOL) would run the
            // file's final "%%EOF" straight into this section's first token, so a newline is added only when the
            // source does not already end with one; a file that did keeps its bytes.
            var needsNewline = sourceLength > 0 && _file.ReadSource(sourceLength - 1, 1).Span[0] is not (10 or 13);
            if (needsNewline)
                output.Write("\n"u8);
        }
        else
        {
            output.StartHash();
            PdfFileHeader.Write(_version, output);
            yield return true;
        }

        foreach (var planned in _direct)
        {
            // The stored span is used only when its generation matches the plan. Otherwise the
            // object goes through Warm and is written from its value.
            if (planned.Cold
                && _file.TryGetPeekedSpan(planned.Number, out var stored)
                && stored.Generation == planned.Generation)
            {
                // A stored structural object is freed unless it was planned as a preserved object stream.
                if (stored.Structural && !planned.ObjectStream)
                    AddFree(planned.Number, PdfFile.NextGeneration(planned.Generation));
                else
                {
                    WriteStored(output, planned, stored);
                    yield return true;
                }
                continue;
            }

            // Everything else was established when planning decided it was not stored verbatim.
            var ready = Warm(planned);
            if (ready is null)
                continue;

            // A verbatim object writes its stored bytes whole, so only a re-encoded deferred body
            // is paced in chunks.
            if (ready.Value is PdfStream deferredStream && deferredStream.IsDeferred && !IsVerbatim(ready))
            {
                // A body which is still on disk streams through in buffer-sized chunks so it never has to be resident.
                foreach (var paced in WriteDeferred(output, ready, deferredStream))
                    yield return paced;
            }
            else
            {
                WriteDirect(output, ready);
                yield return true;
            }
        }

        // Object streams follow every direct object, and the cross-reference comes last because it
        // records the offsets of both.
        foreach (var stream in _streams)
        {
            WriteObjectStream(output, stream);
            yield return true;
        }

        WriteCrossReference(output);
        yield return true;
    }

    private static bool IsXrefStream(PdfObject? value)
        => value is PdfStream stream && PdfName.XRef.Equals(stream.Dictionary.GetName(PdfName.Type));

    private static bool IsObjectStream(PdfObject? value)
        => value is PdfStream stream && PdfName.ObjStm.Equals(stream.Dictionary.GetName(PdfName.Type));

    /// <summary>
    /// Returns the fewest big-endian bytes that hold the value, from 1 to 8: 0 and 255 need 1, 256
    /// needs 2. A negative value keeps its sign bits under the arithmetic shift, so it always takes
    /// 8.
    /// </summary>
    private static int BytesFor(long value)
    {
        int bytes = 1;
        while (bytes < 8 && value >> (8 * bytes) != 0)
            bytes++;
        return bytes;
    }

    /// <summary>
    /// Fills the span from its last byte backwards, so bytes above its length are dropped: 0x1234
    /// into three bytes gives 00 12 34.
    /// </summary>
    private static void WriteBigEndian(Span<byte> destination, long value)
    {
        for (int index = destination.Length - 1; index >= 0; index--)
        {
            destination[index] = (byte)value;
            value >>= 8;
        }
    }

    private static void WriteObjectHeader(IBufferWriter<byte> output, int number, int generation)
    {
        PdfObjectWriter.WriteInteger(output, number);
        output.Write(" "u8);
        PdfObjectWriter.WriteInteger(output, generation);
        output.Write(" obj\n"u8);
    }

    /// <summary>
    /// Compresses the data with the ratio cap of the file's limits.
    /// </summary>
    private byte[] Deflate(ReadOnlySpan<byte> data, CompressionLevel level)
        => RatioCappedDeflate.Compress(data, level, _file.Limits);

    private void PlanFull()
    {
        var file = _file;
        var locked = _locked;
        var linearization = LinearizationObjects(file);
        if (locked && _options.ObjectStreams == PdfObjectStreamMode.Generate)
            throw new NotSupportedException("Objects of a locked encrypted file cannot be moved into object streams: open it with its password first.");

        var objects = new List<PlannedObject>();
        var compressed = new SortedDictionary<int, List<(PlannedObject Planned, int Index)>>();
        var containers = new SortedSet<int>();
        var lockedMembers = new List<(int Number, PdfXrefEntry Entry)>();
        var objectStreams = ObjectStreamNumbers(file);
        var coldContainers = new SortedSet<int>();
        var coldMembers = new SortedDictionary<int, List<(int Number, int Index)>>();

        foreach (var number in file.CurrentNumbers())
        {
            if (file.TryGetEdit(number, out var edit))
            {
                // An edit is always written from its value and marked as changed.
                objects.Add(new PlannedObject(number, edit.Generation, edit.Value, null, true, false, false));
                CollectEmbeddedFiles(edit.Value);
                continue;
            }

            file.CrossReference.TryGetEntry(number, out var entry);
            // The source encrypt dictionary is freed when it is replaced or dropped, so it is not
            // written beside the new one.
            if (number == _sourceEncryptNumber && (_newEncryption || _removeEncryption))
            {
                AddFree(number, PdfFile.NextGeneration(entry.Generation));
                continue;
            }

            // Locked object-stream members can only stay where they are, so any mode other than
            // Preserve is refused.
            if (entry.Type == PdfXrefEntryType.Compressed && locked)
            {
                if (_options.ObjectStreams != PdfObjectStreamMode.Preserve)
                    throw new NotSupportedException("The objects in the object streams of a locked encrypted file cannot be moved: open it with its password first.");
                lockedMembers.Add((number, entry));
            }
            else if (linearization.Contains(number) && !file.IsChanged(number))
            {
                // Linearization objects of the source are freed unless edited, since a plain
                // rewrite no longer matches them.
                AddFree(number, PdfFile.NextGeneration(entry.Generation));
            }
            else if (CanStayColdInObjectStream(number, entry, objectStreams))
            {
                if (entry.Type == PdfXrefEntryType.Compressed)
                {
                    if (!coldMembers.TryGetValue(entry.ObjectStreamNumber, out var members))
                        coldMembers[entry.ObjectStreamNumber] = members = [];
                    members.Add((number, entry.IndexInStream));
                }
                else
                {
                    coldContainers.Add(number);
                }
            }
            else if (CanStayCold(number, entry, objectStreams))
            {
                // A structural, xref or object stream found while peeking is freed instead of
                // copied.
                if (!CheckCold(number, entry.Generation))
                    AddFree(number, PdfFile.NextGeneration(entry.Generation));
                else
                    objects.Add(new PlannedObject(number, entry.Generation, PdfNull.Instance, null, false, true, false));
            }
            else
            {
                var value = file.ResolveNumber(number);
                CollectEmbeddedFiles(value);
                // The source xref stream is never copied, because a new cross-reference is
                // written.
                if (IsXrefStream(value))
                {
                    AddFree(number, PdfFile.NextGeneration(entry.Generation));
                    continue;
                }

                var planned = new PlannedObject(number, entry.Generation, value, file.SourceOf(number), file.IsChanged(number), false, false);
                // A locked file's object streams cannot be unpacked, so they stay ordinary objects
                // and are written as stored.
                if (IsObjectStream(value) && !locked)
                {
                    containers.Add(number);
                }
                else if (entry.Type == PdfXrefEntryType.Compressed && _options.ObjectStreams == PdfObjectStreamMode.Preserve)
                {
                    if (!compressed.TryGetValue(entry.ObjectStreamNumber, out var members))
                        compressed[entry.ObjectStreamNumber] = members = [];
                    members.Add((planned, entry.IndexInStream));
                }
                else
                {
                    objects.Add(planned);
                }
            }
        }

        // Resolving a cold container that is not an object stream appends it to the end of the
        // list, which breaks the number order the next-number step reads from the last element.
        if (PdfColdObjectStreamFeature.IsSupported && PlanColdObjectStreams(coldContainers, coldMembers, compressed, containers, objects))
            objects.Sort((a, b) => a.Number.CompareTo(b.Number));

        if (locked && (file.EditedNumbers.Count > 0 || objects.Exists(o => o.Changed)))
            throw new NotSupportedException("A locked encrypted file with changed objects cannot be saved: open it with its password first.");

        // New numbers start past both the file's next free number and the highest planned one: a
        // file whose next number is 40 with a planned object 57 starts at 58.
        _nextNumber = Math.Max(file.NextObjectNumber(), objects.Count == 0 ? 1 : objects[^1].Number + 1);

        if (_newEncryption)
        {
            _encryptNumber = _nextNumber++;
            _direct.Add(new PlannedObject(_encryptNumber, 0, _crypt!.Dictionary, null, true, false, false));
        }

        if (_options.ObjectStreams == PdfObjectStreamMode.Generate)
        {
            // Only generation-0 objects that are not streams and not the encrypt dictionary may
            // sit in an object stream, so everything else stays in the body directly.
            var packed = objects
                .Where(o => o.Value is not PdfStream && o.Generation == 0 && !IsEncryptNumber(o.Number))
                .ToList();
            foreach (var planned in objects)
            {
                if (planned.Value is PdfStream || planned.Generation != 0 || IsEncryptNumber(planned.Number))
                    _direct.Add(planned);
            }
            Pack(packed);
        }
        else
        {
            _direct.AddRange(objects);
        }

        // A container is kept only when some member was planned to stay in it. Otherwise it is
        // freed, and its members fall through to the loop below.
        foreach (var container in containers)
        {
            if (compressed.Remove(container, out var members))
                PlanPreservedStream(container, members);
            else
                AddFree(container, PdfFile.NextGeneration(file.GenerationOf(container)));
        }

        // Members whose container was freed or was never an object stream are written as ordinary
        // objects.
        foreach (var (_, members) in compressed)
            _direct.AddRange(members.Select(member => member.Planned));

        // Members of a locked file's object streams cannot be read, so their entries are carried
        // over unchanged and point into the container written verbatim.
        foreach (var (number, entry) in lockedMembers)
            _entries[number] = entry;

        _direct.Sort((a, b) => a.Number.CompareTo(b.Number));
        AddFreeEntriesForGaps();
    }

    /// <summary>
    /// An unloaded, on-demand object other than the catalog may be copied from disk. This applies
    /// only when no repacking, cipher change or embedded-file rewrite touches it.
    /// </summary>
    private bool CanStayCold(int number, PdfXrefEntry entry, HashSet<int> objectStreams)
        => (entry.Type == PdfXrefEntryType.InUse
            || (entry.Type == PdfXrefEntryType.Compressed && _options.ObjectStreams == PdfObjectStreamMode.Disable))
           && !_locked
           && StoredBytesUsable
           && _embeddedFiles == null
           && _options.ObjectStreams != PdfObjectStreamMode.Generate
           && number != _catalogNumber
           && (_options.ObjectStreams == PdfObjectStreamMode.Disable || !objectStreams.Contains(number))
           && _file.IsReadOnDemand
           && !_file.IsLoaded(number);

    /// <summary>
    /// An unchanged object-stream container or an unloaded member may stay cold only in Preserve
    /// mode, when stored bytes are still valid.
    /// </summary>
    private bool CanStayColdInObjectStream(int number, PdfXrefEntry entry, HashSet<int> objectStreams)
        => PdfColdObjectStreamFeature.IsSupported
           && _options.ObjectStreams == PdfObjectStreamMode.Preserve
           && !_locked
           && StoredBytesUsable
           && _embeddedFiles == null
           && _file.IsReadOnDemand
           && entry.Type switch
           {
               PdfXrefEntryType.InUse => objectStreams.Contains(number) && !_file.IsChanged(number),
               PdfXrefEntryType.Compressed => !_file.IsLoaded(number),
               _ => false,
           };

    private bool PlanColdObjectStreams(SortedSet<int> coldContainers, SortedDictionary<int, List<(int Number, int Index)>> coldMembers,
        SortedDictionary<int, List<(PlannedObject Planned, int Index)>> compressed, SortedSet<int> containers, List<PlannedObject> objects)
    {
        var file = _file;
        var added = false;
        var streams = new SortedSet<int>(coldContainers);
        streams.UnionWith(coldMembers.Keys);

        foreach (var stream in streams)
        {
            var cold = coldMembers.GetValueOrDefault(stream) ?? new List<(int Number, int Index)>();
            var warm = compressed.GetValueOrDefault(stream);
            if (coldContainers.Contains(stream) && PlanStoredStream(stream, cold, warm))
            {
                compressed.Remove(stream);
                continue;
            }

            foreach (var (number, index) in cold)
            {
                if (warm == null)
                    compressed[stream] = warm = [];
                // A member already loaded is planned with its value. Any other member becomes a
                // cold placeholder at generation 0, the only generation an object-stream member
                // has.
                file.PeekNumber(number, out _);
                warm.Add((file.IsLoaded(number)
                    ? new PlannedObject(number, file.GenerationOf(number), file.ResolveNumber(number), file.SourceOf(number), file.IsChanged(number), false, false)
                    : new PlannedObject(number, 0, PdfNull.Instance, null, false, true, false), index));
            }

            // A cold container that could not be kept verbatim is resolved here. An xref stream is
            // freed, an object stream is repacked through containers, and anything else becomes an
            // ordinary object.
            if (coldContainers.Contains(stream))
            {
                var value = file.ResolveNumber(stream);
                if (IsXrefStream(value))
                    AddFree(stream, PdfFile.NextGeneration(file.GenerationOf(stream)));
                else if (IsObjectStream(value))
                    containers.Add(stream);
                else
                {
                    objects.Add(new PlannedObject(stream, file.GenerationOf(stream), value, file.SourceOf(stream), file.IsChanged(stream), false, false));
                    added = true;
                }
            }
        }

        return added;
    }

    private bool PlanStoredStream(int stream, List<(int Number, int Index)> cold, List<(PlannedObject Planned, int Index)>? warm)
    {
        // A stored container is reused only if every warm member is unchanged, clean, has a body
        // and is at generation 0. One mismatch makes the whole stream repack.
        if (warm != null && !warm.TrueForAll(member => !member.Planned.Changed
                && member.Planned.Source is { Clean: true } held
                && !held.Body.IsEmpty
                && member.Planned.Generation == 0))
            return false;

        foreach (var (number, _) in cold)
        {
            _file.PeekNumber(number, out var source);
            if (_file.IsLoaded(number) || source is not { Clean: true } || source.Body.IsEmpty)
                return false;
        }

        var generation = _file.GenerationOf(stream);
        PlannedObject planned;
        if (_file.IsLoaded(stream))
        {
            var value = _file.ResolveNumber(stream);
            var source = _file.SourceOf(stream);
            if (!IsObjectStream(value) || _file.IsChanged(stream) || source is not { Clean: true }
                || source.Whole.IsEmpty || source.Generation != generation)
                return false;
            planned = new PlannedObject(stream, generation, value, source, false, false, false);
        }
        else
        {
            if (_file.TryGetPeekedSpan(stream, out var stored) && stored.Generation == generation)
            {
                // A stored span that is not structural cannot be an object stream, so there is
                // nothing to reuse.
                if (!stored.Structural)
                    return false;
            }
            else
            {
                var value = _file.PeekNumber(stream, out var source);
                if (_file.IsLoaded(stream) || !IsObjectStream(value) || source is not { Clean: true }
                    || source.Whole.IsEmpty || source.Generation != generation)
                    return false;
            }
            // Cold, and flagged as an object stream, so the write loop copies it instead of
            // freeing it as structural.
            planned = new PlannedObject(stream, generation, PdfNull.Instance, null, false, true, true);
        }

        var members = new List<(int Number, int Index)>(cold);
        if (warm != null)
            members.AddRange(warm.Select(member => (member.Planned.Number, member.Index)));
        members.Sort((a, b) => a.Index.CompareTo(b.Index));

        // Every rejection returns before _direct or _entries is touched, so the caller can still
        // repack the stream from its members.
        if (!HoldsExactly(stream, members) || Extends(stream))
            return false;

        _direct.Add(planned);
        foreach (var (number, index) in members)
            _entries[number] = PdfXrefEntry.Compressed(stream, index);
        return true;
    }

    /// <summary>
    /// Returns whether a stored object can be copied cold. A structural one cannot.
    /// </summary>
    private bool CheckCold(int number, int generation)
    {
        if (_file.TryGetPeekedSpan(number, out var stored) && stored.Generation == generation)
            return !stored.Structural;

        var value = _file.PeekNumber(number, out _);
        if (IsXrefStream(value) || IsObjectStream(value))
            return false;

        // The deferred body still has to be read at write time, so it counts toward DeferredBytes.
        if (value is PdfStream stream && stream.IsDeferred)
            _coldDeferredBytes += stream.RawLength;
        return true;
    }

    private static HashSet<int> ObjectStreamNumbers(PdfFile file)
    {
        var numbers = new HashSet<int>();
        foreach (var number in file.CrossReference.ObjectNumbers)
        {
            if (file.CrossReference.TryGetEntry(number, out var entry) && entry.Type == PdfXrefEntryType.Compressed)
                numbers.Add(entry.ObjectStreamNumber);
        }
        return numbers;
    }

    private PlannedObject? Warm(PlannedObject planned)
    {
        if (!planned.Cold)
            return planned;

        var value = _file.PeekNumber(planned.Number, out var source);
        if (IsXrefStream(value) || (IsObjectStream(value) && !planned.ObjectStream))
        {
            AddFree(planned.Number, PdfFile.NextGeneration(planned.Generation));
            return null;
        }

        // The planned record is copied with its resolved value, and the result is no longer cold.
        return planned with { Value = value, Source = source, Changed = _file.IsChanged(planned.Number), Cold = false };
    }
}
