using System.Buffers;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf;

/// <summary>
/// A PDF file: its cross-reference data, trailer and indirect objects, read when first asked
/// for, decrypted when the file is encrypted and its password or certificate was given. Edits
/// go through <see cref="Objects"/> and the objects themselves; <see cref="Save(Stream, PdfSaveOptions?)"/>
/// writes the file in full or as an incremental update.
/// </summary>
public sealed partial class PdfFile : IPdfObjectResolver, IPdfWindowReader, IDisposable
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly PdfOpenOptions _options;
    private readonly ParseContext _context;
    private readonly ObjectParser _parser;
    private readonly Dictionary<int, (PdfObject Value, ObjectSource Source)> _loaded = [];
    private readonly Dictionary<int, ObjectEdit> _edits = [];
    private readonly Dictionary<int, ObjectStreamIndex?> _objectStreams = [];
    private readonly HashSet<int> _resolving = [];
    private readonly Lock _gate = new();
    private readonly string? _path;
    private PdfCrossReferenceTable _table;
    private long _trailerStamp;
    private long _editCount;
    private int _nextNumber;

    private PdfFile(ReadOnlyMemory<byte> data, PdfOpenOptions? options, string? path)
    {
        _options = options ?? PdfOpenOptions.Default;
        _data = data;
        _path = path;
        _context = new ParseContext(_options.Mode, _options.Limits, new PdfStreamDecoder(_options.Limits, _options.Filters));
        Objects = new PdfIndirectObjects(this);

        if (PdfFileHeader.TryRead(data.Span, out var version, out var offset))
        {
            Version = version;
            HeaderOffset = offset;
        }
        else
        {
            _context.Repair(PdfErrorCode.MissingHeader, "The file has no %PDF- header.", 0);
            HeaderOffset = -1;
        }
        _parser = new ObjectParser(data, _context, this);

        XrefData xref;
        try
        {
            xref = XrefReader.Read(this, Math.Max(0, HeaderOffset));
            _table = xref.Table;
            Trailer = xref.Trailer;
            XrefSections = xref.Sections;
        }
        catch (PdfParseException error) when (error is not PdfLimitExceededException && _context.IsLenient)
        {
            _table ??= new PdfCrossReferenceTable();
            Trailer ??= new PdfDictionary();
            XrefSections ??= [];
            Rebuild(error.Message);
        }
        _nextNumber = Math.Max(_table.MaxObjectNumber + 1, Trailer.GetInt(PdfName.Size, 0));
        if (_table.Count > _options.Limits.MaxObjects)
            throw new PdfLimitExceededException($"The file has more than {_options.Limits.MaxObjects} objects.",
                nameof(PdfLimits.MaxObjects), _options.Limits.MaxObjects, -1);

        OpenSecurity();
        // The catalog is looked for once the key is known: in an encrypted file it may sit in an
        // object stream that only reads once deciphered.
        if (_context.IsLenient && !WasRepaired && !IsLocked && !HasCatalog())
            Rebuild("The trailer names no catalog that can be read.");
        _trailerStamp = PdfEditStamp.Current;
    }

    // -- Opening ------------------------------------------------------------------------------

    /// <summary>Opens a file held in <paramref name="data"/>, which must not change while the file is in use.</summary>
    public static PdfFile Open(ReadOnlyMemory<byte> data, PdfOpenOptions? options = null) => new(data, options, null);

    /// <summary>Opens a file held in <paramref name="data"/>.</summary>
    public static PdfFile Open(byte[] data, PdfOpenOptions? options = null) => Open(data.AsMemory(), options);

    /// <summary>Opens the file <paramref name="stream"/> holds, read whole from its current position.</summary>
    public static PdfFile Open(Stream stream, PdfOpenOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return new PdfFile(copy.GetBuffer().AsMemory(0, (int)copy.Length), options, null);
    }

    /// <summary>Opens the file at <paramref name="path"/>.</summary>
    public static PdfFile Open(string path, PdfOpenOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        return new PdfFile(File.ReadAllBytes(path), options, Path.GetFullPath(path));
    }

    /// <summary>Opens the file <paramref name="stream"/> holds, reading it asynchronously.</summary>
    public static async Task<PdfFile> OpenAsync(Stream stream, PdfOpenOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var copy = new MemoryStream();
        await stream.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
        return new PdfFile(copy.GetBuffer().AsMemory(0, (int)copy.Length), options, null);
    }

    /// <summary>Opens the file at <paramref name="path"/>, reading it asynchronously.</summary>
    public static async Task<PdfFile> OpenAsync(string path, PdfOpenOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        var data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        return new PdfFile(data, options, Path.GetFullPath(path));
    }

    /// <summary>Opens the file that <paramref name="stream"/> holds from <paramref name="origin"/> on.</summary>
    internal static PdfFile OpenWindowed(Stream stream, long origin, PdfOpenOptions? options = null)
    {
        stream.Position = origin;
        return Open(stream, options);
    }

    /// <summary>The generation an object number takes when the object of <paramref name="generation"/> is freed.</summary>
    public static int NextGeneration(int generation) => Math.Min(generation + 1, 65535);

    // -- The file -----------------------------------------------------------------------------

    /// <summary>The indirect objects.</summary>
    public PdfIndirectObjects Objects { get; }

    /// <summary>The trailer dictionary.</summary>
    public PdfDictionary Trailer { get; private set; }

    /// <summary>The document catalog, which the trailer's /Root names.</summary>
    public PdfDictionary Catalog => Trailer.GetDictionary(PdfName.Root) ?? throw new PdfParseException("The file has no document catalog.", PdfErrorCode.InvalidTrailer);

    /// <summary>The version the header declares; the default value when there is no header.</summary>
    public PdfVersion Version { get; }

    /// <summary>The version the catalog's /Version names, if any.</summary>
    public PdfVersion? CatalogVersion =>
        Trailer.GetDictionary(PdfName.Root)?.GetName(PdfName.Version) is { } name && PdfVersion.TryParse(name.Value, out var version) ? version : null;

    /// <summary>The newer of the header's version and the catalog's.</summary>
    public PdfVersion EffectiveVersion => CatalogVersion is { } catalog && catalog > Version ? catalog : Version;

    /// <summary>Where the header starts; bytes before it are junk. -1 when there is no header.</summary>
    public int HeaderOffset { get; }

    /// <summary>The merged cross-reference data.</summary>
    public PdfCrossReferenceTable CrossReference => _table;

    /// <summary>The cross-reference sections read, the newest first.</summary>
    public IReadOnlyList<PdfXrefSection> XrefSections { get; private set; }

    /// <summary>Whether the cross-reference data was rebuilt by scanning the file.</summary>
    public bool WasRepaired { get; private set; }

    /// <summary>The limits the file is read under.</summary>
    public PdfLimits Limits => _options.Limits;

    /// <summary>The problems found and repaired while reading.</summary>
    public IReadOnlyList<PdfDiagnostic> Diagnostics => _context.Diagnostics;

    /// <summary>The number of filter-damage reports so far.</summary>
    internal int FilterDamageCount => _context.FilterDamageCount;

    /// <summary>The most recent filter-damage report.</summary>
    internal PdfDiagnostic? LastFilterDamage => _context.LastFilterDamage;

    /// <summary>The bytes of the file as it was read.</summary>
    public ReadOnlyMemory<byte> Data => _data;

    /// <summary>The decoder the file's streams decode through.</summary>
    internal PdfStreamDecoder Decoder => _context.Decoder;

    /// <summary>Adds <paramref name="value"/> as a new indirect object; the same as <see cref="PdfIndirectObjects.Add"/>.</summary>
    public PdfReference AddObject(PdfObject value) => Objects.Add(value);

    /// <summary>The number of bytes in the file.</summary>
    public long Length => _data.Length;

    /// <summary>Whether objects are read from the file on demand rather than from memory; never, for a file read whole.</summary>
    internal bool IsReadOnDemand => false;

    /// <summary>Whether the file is read through a window of a larger stream.</summary>
    internal bool IsWindowed => false;

    /// <summary>Whether a save must rewrite the file whole, because an edit removed content an incremental update would keep.</summary>
    internal bool RequiresFullSave { get; set; }

    /// <summary>The count of edits made through <see cref="Objects"/>.</summary>
    internal long EditCount => Interlocked.Read(ref _editCount);

    /// <summary>The edit tick of the last object replaced or removed through <see cref="Objects"/>.</summary>
    internal long ReplacedStamp { get; private set; }

    /// <summary>Whether anything was edited through <see cref="Objects"/> since <paramref name="editCount"/>.</summary>
    internal bool IsChangedSince(long editCount) => EditCount != editCount || IsTrailerChanged();

    // -- Security -----------------------------------------------------------------------------

    /// <summary>Whether the trailer names an encryption dictionary.</summary>
    public bool IsEncrypted => Trailer.ContainsKey(PdfName.Encrypt);

    /// <summary>Whether the file is encrypted and was opened without its key.</summary>
    public bool IsLocked => IsEncrypted && SecurityHandler is null;

    /// <summary>The file's protection, or null when it is not encrypted.</summary>
    public PdfSecurityInfo? Security { get; private set; }

    /// <summary>The cipher context of an encrypted file opened with its key.</summary>
    internal PdfSecurityHandler? SecurityHandler { get; private set; }

    /// <summary>The number of the encryption dictionary, or -1 when it is direct or absent.</summary>
    internal int EncryptNumber => Trailer[PdfName.Encrypt] is PdfReference reference ? reference.Id.Number : -1;

    /// <summary>The objects that are stored in the clear even in an encrypted file: the cross-reference streams.</summary>
    internal IEnumerable<int> PlainNumbers
    {
        get
        {
            var numbers = new List<int>();
            foreach (var section in XrefSections)
            {
                if (!section.IsStream || section.Offset < 0 || section.Offset >= _data.Length)
                    continue;
                var lexer = new PdfLexer(_data.Span, (int)section.Offset);
                if (ObjectParser.TryReadObjectHeader(ref lexer, out var id))
                    numbers.Add(id.Number);
            }
            return numbers;
        }
    }

    private bool HasCatalog()
    {
        try
        {
            return Trailer.Get(PdfName.Root) is PdfDictionary;
        }
        catch (PdfParseException error) when (error is not PdfLimitExceededException)
        {
            return false;
        }
    }

    private void OpenSecurity()
    {
        if (Trailer.Get(PdfName.Encrypt) is not PdfDictionary dictionary)
            return;
        var firstId = Trailer.GetArray(PdfName.ID)?.Get(0) is PdfString id ? id.Bytes.ToArray() : [];
        SecurityHandler = PdfSecurityHandler.Open(dictionary, firstId, _options, out var info,
            message => _context.Report(PdfErrorCode.InvalidTrailer, message, -1));
        Security = info;
        if (SecurityHandler is not null)
        {
            // Whatever was read before the key was known is read again, deciphered.
            _loaded.Clear();
            _objectStreams.Clear();
        }
    }

    // -- Objects ------------------------------------------------------------------------------

    /// <inheritdoc />
    public PdfObject Resolve(PdfObjectId id) => ResolveNumber(id.Number);

    /// <summary>The object numbered <paramref name="number"/>, or null when there is none.</summary>
    internal PdfObject ResolveNumber(int number)
    {
        lock (_gate)
        {
            if (_edits.TryGetValue(number, out var edit))
                return edit.Value ?? PdfNull.Instance;
            if (_loaded.TryGetValue(number, out var loaded))
                return loaded.Value;
            // A number asked for while it is being read is a loop (a /Length that names its own stream).
            if (!_resolving.Add(number))
                return PdfNull.Instance;
            try
            {
                var read = Load(number);
                if (read is { } found)
                {
                    _loaded[number] = (found.Value, found.Source with { Stamp = PdfEditStamp.Current });
                    return found.Value;
                }
                return PdfNull.Instance;
            }
            finally
            {
                _resolving.Remove(number);
            }
        }
    }

    /// <summary>Reads object <paramref name="number"/> without keeping it, with where its bytes are.</summary>
    internal PdfObject PeekNumber(int number, out ObjectSource source)
    {
        lock (_gate)
        {
            if (_edits.TryGetValue(number, out var edit))
            {
                source = null!;
                return edit.Value ?? PdfNull.Instance;
            }
            if (_loaded.TryGetValue(number, out var loaded))
            {
                source = loaded.Source;
                return loaded.Value;
            }
            if (!_resolving.Add(number))
            {
                source = null!;
                return PdfNull.Instance;
            }
            try
            {
                var read = Load(number);
                source = read?.Source!;
                return read?.Value ?? PdfNull.Instance;
            }
            finally
            {
                _resolving.Remove(number);
            }
        }
    }

    /// <summary>Reads object <paramref name="id"/> without keeping it.</summary>
    internal PdfObject Peek(PdfObjectId id) => PeekNumber(id.Number, out _);

    /// <summary>Where the stored bytes of a loaded object are, or null for an object not read from the file.</summary>
    internal ObjectSource? SourceOf(int number)
    {
        lock (_gate)
            return !_edits.ContainsKey(number) && _loaded.TryGetValue(number, out var loaded) ? loaded.Source : null;
    }

    /// <summary>The stored span of an object whose bytes were found without reading it; none are kept for a file read whole.</summary>
    internal bool TryGetPeekedSpan(int number, out StoredSpan span)
    {
        span = default;
        return false;
    }

    /// <summary>Whether object <paramref name="number"/> was read or edited.</summary>
    internal bool IsLoaded(int number)
    {
        lock (_gate)
            return _loaded.ContainsKey(number) || _edits.ContainsKey(number);
    }

    /// <summary>Whether an object read from the file was changed since it was read.</summary>
    internal bool IsChanged(int number)
    {
        lock (_gate)
            return !_edits.ContainsKey(number) && _loaded.TryGetValue(number, out var loaded)
                && PdfEditStamp.Newest(loaded.Value) > loaded.Source.Stamp;
    }

    /// <summary>Whether the trailer was changed since the file was opened.</summary>
    internal bool IsTrailerChanged() => PdfEditStamp.Newest(Trailer) > _trailerStamp;

    /// <summary>The edit recorded for object <paramref name="number"/>; a null value is a removal.</summary>
    internal bool TryGetEdit(int number, out ObjectEdit edit)
    {
        lock (_gate)
            return _edits.TryGetValue(number, out edit!);
    }

    /// <summary>The numbers of the objects added, replaced or removed.</summary>
    internal IReadOnlyCollection<int> EditedNumbers
    {
        get
        {
            lock (_gate)
                return [.. _edits.Keys];
        }
    }

    /// <summary>The numbers of the objects the file has now, in ascending order.</summary>
    internal IEnumerable<int> CurrentNumbers()
    {
        var numbers = new SortedSet<int>();
        foreach (var number in _table.ObjectNumbers)
            if (_table.TryGetEntry(number, out var entry) && entry.Type != PdfXrefEntryType.Free)
                numbers.Add(number);
        lock (_gate)
        {
            foreach (var (number, edit) in _edits)
            {
                if (edit.Value is null)
                    numbers.Remove(number);
                else
                    numbers.Add(number);
            }
        }
        return numbers;
    }

    /// <summary>Whether an object numbered <paramref name="number"/> exists now.</summary>
    internal bool Exists(int number)
    {
        lock (_gate)
        {
            if (_edits.TryGetValue(number, out var edit))
                return edit.Value is not null;
        }
        return _table.TryGetEntry(number, out var entry) && entry.Type != PdfXrefEntryType.Free;
    }

    /// <summary>The generation of object <paramref name="number"/>: its edit's, or the one the cross-reference data gives.</summary>
    internal int GenerationOf(int number)
    {
        lock (_gate)
        {
            if (_edits.TryGetValue(number, out var edit))
                return edit.Generation;
        }
        return _table.TryGetEntry(number, out var entry) && entry.Type == PdfXrefEntryType.InUse ? entry.Generation : 0;
    }

    /// <summary>The next object number that no object has used.</summary>
    internal int NextObjectNumber()
    {
        lock (_gate)
        {
            var next = _nextNumber;
            foreach (var number in _edits.Keys)
                next = Math.Max(next, number + 1);
            _nextNumber = next;
            return next;
        }
    }

    /// <summary>Records an edit: a new value for object <paramref name="number"/>, or its removal when <paramref name="value"/> is null.</summary>
    internal void SetEdit(int number, PdfObject? value, int generation)
    {
        lock (_gate)
        {
            _edits[number] = new ObjectEdit(value!, generation);
            _nextNumber = Math.Max(_nextNumber, number + 1);
            Interlocked.Increment(ref _editCount);
            ReplacedStamp = PdfEditStamp.Next();
        }
    }

    /// <summary>The index of object stream <paramref name="number"/>, or null when that object is not one.</summary>
    internal ObjectStreamIndex? ObjectStreamIndexOf(int number)
    {
        lock (_gate)
        {
            if (_objectStreams.TryGetValue(number, out var index))
                return index;
            index = ResolveNumber(number) is PdfStream stream ? ObjectStreamIndex.Load(stream, _context, this) : null;
            _objectStreams[number] = index;
            return index;
        }
    }

    /// <summary>The index of object stream <paramref name="number"/>.</summary>
    internal ObjectStreamIndex? PeekObjectStreamIndex(int number) => ObjectStreamIndexOf(number);

    /// <summary>Reads every stored object that has not been read yet, so each has its source.</summary>
    internal void ReadLastStored()
    {
        foreach (var number in CurrentNumbers())
            ResolveNumber(number);
    }

    /// <summary>The loaded objects whose stored bytes run to the end of the file.</summary>
    internal IEnumerable<int> FindUnreadOverruns()
    {
        lock (_gate)
            return [.. _loaded.Where(entry => entry.Value.Source.ReachesEnd).Select(entry => entry.Key)];
    }

    /// <summary>
    /// Checks that the bytes an incremental save carries over are the bytes that were read. A
    /// file read whole into memory keeps them unchanged, so there is nothing that could differ.
    /// </summary>
    internal void CheckCarriedBytes(HashSet<int> overruns)
    {
    }

    /// <summary>The stored bytes at <paramref name="offset"/>.</summary>
    internal ReadOnlyMemory<byte> ReadSource(long offset, int count)
    {
        var start = (int)Math.Clamp(offset, 0, _data.Length);
        return _data.Slice(start, Math.Min(count, _data.Length - start));
    }

    /// <summary>Copies the stored bytes at <paramref name="offset"/> into <paramref name="destination"/>; the count copied.</summary>
    internal int ReadSourceInto(long offset, Span<byte> destination)
    {
        var source = ReadSource(offset, destination.Length).Span;
        source.CopyTo(destination);
        return source.Length;
    }

    private (PdfObject Value, ObjectSource Source)? Load(int number)
    {
        if (!_table.TryGetEntry(number, out var entry) || entry.Type == PdfXrefEntryType.Free)
            return null;
        if (entry.Type == PdfXrefEntryType.Compressed)
        {
            var index = ObjectStreamIndexOf(entry.ObjectStreamNumber);
            if (index?.Get(number, entry.IndexInStream, out var body) is not { } member)
                return null;
            return (member, new ObjectSource(ReadOnlyMemory<byte>.Empty, body, 0, true));
        }

        var found = ParseAt(number, entry.Offset) ?? ParseAt(number, entry.Offset + Math.Max(0, HeaderOffset));
        if (found is null && _context.IsLenient && !WasRepaired)
        {
            // The table points at something else: the file is rebuilt from its objects and read again.
            Rebuild($"Object {number} is not where the cross-reference table says.");
            return Load(number);
        }
        if (found is not { } indirect)
            return null;

        var value = indirect.Value;
        var id = indirect.Id;
        if (SecurityHandler is not null && number != EncryptNumber)
            value = SecurityHandler.DecryptObject(value, id, message => _context.Report(PdfErrorCode.InvalidFilterData, message, indirect.Start));
        var whole = _data[indirect.Start..indirect.End];
        return (value, new ObjectSource(whole, _data[indirect.ValueStart..indirect.ValueEnd], id.Generation, true)
        {
            ReachesEnd = indirect.End >= _data.Length,
        });
    }

    private IndirectObject? ParseAt(int number, long offset)
    {
        if (offset < 0 || offset >= _data.Length)
            return null;
        try
        {
            var indirect = _parser.ParseIndirect((int)offset);
            return indirect.Id.Number == number ? indirect : null;
        }
        catch (PdfParseException error) when (error is not PdfLimitExceededException && _context.IsLenient)
        {
            return null;
        }
    }

    private void Rebuild(string reason)
    {
        _context.Report(PdfErrorCode.InvalidXref, "The cross-reference data is rebuilt: " + reason, -1);
        // Set first, so an object the scan cannot find either is not a reason to scan again.
        WasRepaired = true;
        var repaired = XrefRepair.Rebuild(_data, _options.Limits, _context.Decoder, this, out var scan);
        _table = repaired.Table;
        XrefRepair.IndexObjectStreams(_table, scan, number => ResolveNumber(number) as PdfStream, this);
        // The trailer the file had keeps what the scan has no better value for.
        foreach (var (key, value) in repaired.Trailer)
            if (key != PdfName.Root || Trailer?.Get(PdfName.Root) is not PdfDictionary)
                (Trailer ??= new PdfDictionary())[key] = value;
        Trailer ??= repaired.Trailer;
        // Objects already read were found under their own headers, so they stay as they are.
        XrefSections = [];
    }

    // -- IPdfWindowReader ---------------------------------------------------------------------

    ParseContext IPdfWindowReader.Context => _context;

    long IPdfWindowReader.Length => _data.Length;

    ReadOnlyMemory<byte> IPdfWindowReader.Read(long offset, int count) => ReadSource(offset, count);

    T IPdfWindowReader.ParseAt<T>(long offset, Func<ObjectParser, int, T> parse, int initialBytes) =>
        parse(_parser, (int)Math.Clamp(offset, 0, _data.Length));

    // -- Saving -------------------------------------------------------------------------------

    /// <summary>Writes the file to <paramref name="stream"/>, in full or as an incremental update as <paramref name="options"/> say.</summary>
    public void Save(Stream stream, PdfSaveOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var buffer = new ArrayBufferWriter<byte>(64 * 1024);
        var output = new PdfOutput(buffer);
        foreach (var _ in new PdfFileWriter(this, options ?? PdfSaveOptions.Default).Write(output))
        {
            if (buffer.WrittenCount >= PdfOutput.FlushThreshold)
            {
                stream.Write(buffer.WrittenSpan);
                buffer.ResetWrittenCount();
                output.ResetUnflushed();
            }
        }
        stream.Write(buffer.WrittenSpan);
        stream.Flush();
    }

    /// <summary>Writes the file to <paramref name="stream"/> asynchronously.</summary>
    public async Task SaveAsync(Stream stream, PdfSaveOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var buffer = new ArrayBufferWriter<byte>(64 * 1024);
        var output = new PdfOutput(buffer);
        foreach (var _ in new PdfFileWriter(this, options ?? PdfSaveOptions.Default).Write(output))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (buffer.WrittenCount >= PdfOutput.FlushThreshold)
            {
                await stream.WriteAsync(buffer.WrittenMemory, cancellationToken).ConfigureAwait(false);
                buffer.ResetWrittenCount();
                output.ResetUnflushed();
            }
        }
        await stream.WriteAsync(buffer.WrittenMemory, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The bytes of the saved file.</summary>
    public byte[] ToArray(PdfSaveOptions? options = null)
    {
        using var stream = new MemoryStream();
        Save(stream, options);
        return stream.ToArray();
    }

    /// <summary>
    /// Replaces the file at <paramref name="path"/> with what <paramref name="write"/> writes:
    /// into a file beside it first, moved over the old one only once the write has finished.
    /// </summary>
    public static void ReplaceFile(string path, Action<Stream> write)
    {
        var temporary = TemporaryBeside(path);
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                write(stream);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>Replaces the file at <paramref name="path"/> with what <paramref name="write"/> writes, asynchronously.</summary>
    public static async Task ReplaceFileAsync(string path, Func<Stream, Task> write)
    {
        var temporary = TemporaryBeside(path);
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
                await write(stream).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private static string TemporaryBeside(string path)
    {
        var full = Path.GetFullPath(path);
        return Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
    }

    /// <summary>
    /// Lets go of the file at <paramref name="path"/> before it is replaced. The bytes were read
    /// whole when the file was opened, so nothing holds it open.
    /// </summary>
    internal void ReleaseIfSamePath(string path)
    {
    }

    /// <summary>The options a saved copy of this file is opened again with: this file's, with its password.</summary>
    internal PdfOpenOptions ReopenOptions(PdfOpenOptions? requested) => requested ?? _options;

    /// <inheritdoc />
    public void Dispose()
    {
        SecurityHandler?.ReleaseCipher();
    }
}
