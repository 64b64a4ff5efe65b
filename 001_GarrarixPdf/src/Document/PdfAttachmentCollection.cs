using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The attachments of a document: everything stored under <c>/Names /EmbeddedFiles</c>. The names
/// form a name tree that may have kids and unsorted leaves, so every lookup walks the tree as a
/// reader does, and a write rebuilds the whole tree as one leaf sorted by the keys' bytes.
/// </summary>
public sealed partial class PdfAttachmentCollection : IReadOnlyCollection<PdfAttachment>
{
    /// <summary>The most structure elements one walk of the structure tree visits.</summary>
    internal const int MaxStructureElements = 1_048_576;

    /// <summary>
    /// Names the structure walk reads: the catalog's structure tree root, an element's kids and the
    /// page it names.
    /// </summary>
    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
    private static readonly PdfName K = PdfName.Of("K");
    private static readonly PdfName Pg = PdfName.Of("Pg");

    /// <summary>The most kid levels the name tree reader walks.</summary>
    private const int MaxNameTreeDepth = 32;

    /// <summary>
    /// How deep portfolios embedded in portfolios are opened, counting the original as level 0:
    /// the files of a document at this level are listed, but the portfolios it embeds are not
    /// opened.
    /// </summary>
    public const int MaxPortfolioNesting = 4;

    /// <summary>
    /// The most distinct embedded documents one listing may parse, across the whole nesting.
    /// </summary>
    public const int MaxNestedDocuments = 256;

    /// <summary>
    /// The most bytes the embedded documents of one listing may take together, across every
    /// nesting level.
    /// </summary>
    private const long MaxNestedPortfolioBytes = 512L * 1024 * 1024;

    /// <summary>
    /// What one listing may still spend on embedded documents, and what it has spent.
    /// </summary>
    private sealed class NestedBudget
    {
        public int Documents { get; private set; }
        public long Bytes { get; private set; }

        /// <summary>Spends one document of this many bytes, or nothing and returns false.</summary>
        public bool TrySpend(long bytes)
        {
            // The count is checked before the bytes, and a refusal changes neither. With 500 MiB
            // already spent, a 20 MiB document is refused, since 520 MiB is over 512 MiB.
            if (Documents >= PdfAttachmentCollection.MaxNestedDocuments
                || Bytes + bytes > PdfAttachmentCollection.MaxNestedPortfolioBytes)
                return false;
            Documents++;
            Bytes += bytes;
            return true;
        }
    }

    private readonly PdfDocument _document;
    /// <summary>
    /// Null whenever the tree is not one indexed leaf, or has changed since the index was built;
    /// every reader then falls back to a full tree read.
    /// </summary>
    private KeyIndex? _keys;
    /// <summary>
    /// Keeps the commit hook that sorts a drifted leaf from being registered more than once for
    /// this collection.
    /// </summary>
    private bool _sortHook;
    /// <summary>
    /// Keyed by the embedded stream's object number. The stream is held so a replaced one can be
    /// told apart. A null document records a stream that failed to open or is no portfolio, so it
    /// is not parsed again while that stream stays.
    /// </summary>
    private readonly Dictionary<int, (PdfStream Stream, PdfDocument Document, long Bytes)>
        _nested = [];

    internal PdfAttachmentCollection(PdfDocument document) => _document = document;

    /// <summary>
    /// Bumped whenever the <c>/Names /EmbeddedFiles</c> tree changes, here or through
    /// <see cref="Touch"/>, so a value taken earlier can be told from one taken now.
    /// </summary>
    internal int Version { get; private set; }

    /// <summary>
    /// Times the tree has been read in full.
    /// </summary>
    internal int TreeReads { get; private set; }

    /// <summary>Leaf keys moved, by in-place insertion or by sorting a leaf that had drifted.</summary>
    internal long LeafMoves { get; private set; }

    /// <summary>Embedded-portfolio documents currently held open.</summary>
    internal int OpenNestedCount => _nested.Count;

    /// <summary>How many files the name tree lists.</summary>
    public int Count
    {
        get
        {
            var keys = CurrentKeys(sort: true);
            // A current index holds every key. Otherwise the whole tree is read, kids included.
            return keys?.Entries.Count ?? ReadTree().Count;
        }
    }

    /// <summary>
    /// The attachment with this key: a portfolio file's key carries its folder, as
    /// <c>&lt;12&gt;invoice.pdf</c>.
    /// </summary>
    /// <exception cref="KeyNotFoundException">There is no attachment with this key.</exception>
    public PdfAttachment this[string name]
    {
        get
        {
            if (!TryGet(name, out var attachment))
                throw new KeyNotFoundException(
                    "The document has no attachment named \"" + name + "\".");
            return attachment;
        }
    }

    /// <summary>Whether an attachment with this key exists.</summary>
    /// <param name="name">The key.</param>
    public bool Contains(string name) => TryGet(name, out _);

    /// <summary>
    /// Finds an attachment by key.
    /// </summary>
    /// <param name="name">A key in a portfolio file's form is <c>&lt;12&gt;invoice.pdf</c>,
    /// its folder's id then its display name; the display name alone is tried too.</param>
    public bool TryGet(string name, [NotNullWhen(true)] out PdfAttachment? attachment)
    {
        ArgumentNullException.ThrowIfNull(name);
        var folders = new FolderIndex(_document.Portfolio);
        var keys = CurrentKeys(sort: true);
        // The index holds keys only, so a hit here is an exact key match.
        if (keys is not null && keys.Entries.TryGetValue(name, out var entry))
        {
            attachment = Create(name, entry.Value, folders);
            if (attachment is not null)
                attachment.Locations = PdfAttachmentLocations.EmbeddedFiles;
            return attachment is not null;
        }
        // Also reached when the index is current but lacks the name, because a display name alone
        // is never an index key.
        var entries = ReadTree();
        // The key first; then a file's display name, for a portfolio file whose key carries its
        // folder as well.
        var at = entries.FindIndex(entry => entry.Key == name);
        if (at < 0)
            at = entries.FindIndex(entry => Create(entry.Key, entry.Value, folders)?.Name == name);
        attachment = at < 0 ? null : Create(entries[at].Key, entries[at].Value, folders);
        if (attachment is not null)
            attachment.Locations = PdfAttachmentLocations.EmbeddedFiles;
        return attachment is not null;
    }

    /// <summary>The listed files, a portfolio's nested ones after it; when a portfolio carries a
    /// document that itself carries one, that one's files follow it, and so on to
    /// <see cref="MaxPortfolioNesting"/>.</summary>
    public IReadOnlyList<PdfAttachment> All()
    {
        // Drops nested documents opened from streams that have since been replaced or removed, so
        // none is listed from its old content.
        ReleaseStaleNested();
        var found = new List<PdfAttachment>();
        // Depth 0 lets portfolios be opened down to MaxPortfolioNesting levels, all drawing on
        // this one budget.
        Collect(found, container: null, depth: 0, new NestedBudget());
        return found;
    }

    /// <summary>
    /// Adds a file under its name.
    /// </summary>
    public PdfAttachment Add(Attachment attachment) => Add(attachment, null);

    /// <summary>
    /// Adds a file under its name, within a portfolio's folder when one is given.
    /// </summary>
    public PdfAttachment Add(Attachment attachment, PdfPortfolioFolder? folder)
    {
        var key = PrepareKey(attachment, folder);
        return Link(key, AttachmentWriter.Write(_document, attachment), attachment.Preset);
    }

    /// <summary>
    /// Adds a file under its name from an asynchronous source.
    /// </summary>
    public ValueTask<PdfAttachment> AddAsync(Attachment attachment,
        CancellationToken cancellationToken = default)
        => AddAsync(attachment, folder: null, cancellationToken);

    /// <summary>
    /// Adds a file under its name within a portfolio's folder from an asynchronous source.
    /// </summary>
    public async ValueTask<PdfAttachment> AddAsync(Attachment attachment,
        PdfPortfolioFolder? folder, CancellationToken cancellationToken = default)
    {
        var key = PrepareKey(attachment, folder);
        var reference = await AttachmentWriter.WriteAsync(_document, attachment,
            cancellationToken).ConfigureAwait(false);
        return Link(key, reference, attachment.Preset);
    }

    /// <summary>
    /// Adds several files in one pass, at root or within a portfolio folder: the tree is read
    /// once, the limits are checked on the whole run before anything is written, and the files
    /// are linked together.
    /// </summary>
    public IReadOnlyList<PdfAttachment> AddRange(IEnumerable<Attachment> attachments,
        PdfPortfolioFolder? folder = null)
    {
        ArgumentNullException.ThrowIfNull(attachments);
        // Taken once, so the caller's sequence is enumerated a single time.
        var incoming = attachments.ToList();
        if (folder is not null && !ReferenceEquals(folder.Portfolio.Document, _document))
            throw new ArgumentException(
                "The folder belongs to another document.", nameof(folder));
        if (incoming.Count == 0)
            return [];

        var entries = ReadTree();
        var maximum = _document.File.Limits.MaxAttachments;
        // The whole run is checked at once. With 98 listed, 3 incoming and a limit of 100, nothing
        // is validated or written.
        if (entries.Count + incoming.Count > maximum)
            throw new PdfLimitExceededException(
                $"The document would list more than {maximum} attachments.",
                nameof(PdfLimits.MaxAttachments), maximum, -1);
        // Ordinal, like the tree's own keys. It catches names already listed as well as names
        // repeated within the run.
        var taken = new HashSet<string>(entries.Select(entry => entry.Key), StringComparer.Ordinal);
        var keys = new List<string>(incoming.Count);
        foreach (var attachment in incoming)
        {
            ArgumentNullException.ThrowIfNull(attachment, nameof(attachments));
            AttachmentWriter.Validate(attachment);
            // A folder with no parent is the root folder, so its files take bare names. Any other
            // folder prefixes its id, as "<12>invoice.pdf".
            var key = folder is null || folder.Parent is null
                ? attachment.Name : $"<{folder.Id}>{attachment.Name}";
            if (!taken.Add(key))
                throw new ArgumentException(
                    $"An attachment named \"{attachment.Name}\" already exists or is given twice.",
                    nameof(attachments));
            keys.Add(key);
        }
        // Checked before anything is written, so unreadable document metadata fails the run while
        // it still leaves nothing behind.
        if (incoming.Any(attachment => attachment.Preset?.XmpProperties is { Count: > 0 }))
            AttachmentXmp.EnsureReadable(_document);

        // Write them all before linking any: a stream that will not fit must leave nothing linked
        // and nothing written.
        var references = new List<PdfReference>(incoming.Count);
        try
        {
            foreach (var attachment in incoming)
            {
                var reference = AttachmentWriter.Write(_document, attachment);
                AttachmentWriter.Guard(_document, reference);
                references.Add(reference);
            }
        }
        catch
        {
            foreach (var reference in references)
                AttachmentWriter.Discard(_document, reference);
            throw;
        }
        var linked = new List<PdfAttachment>(incoming.Count);
        for (var i = 0; i < incoming.Count; i++)
        {
            entries.Add(new TreeEntry(keys[i], references[i]));
            AddToArray(_document.File.Catalog, AttachmentNames.AF, references[i], check: false);
            var attachment = Create(keys[i], references[i]);
            attachment!.Locations = PdfAttachmentLocations.EmbeddedFiles
                | PdfAttachmentLocations.Document;
            linked.Add(attachment);
        }
        // The tree is rewritten once for the whole run, after every entry is in the list.
        WriteTree(entries);
        // Each preset's XMP merges once, in the order of its last use, so the latest attachment's
        // wins on a conflicting property.
        var applied = new List<IAttachmentPreset>();
        // Walked from the end so each preset sits at its last use. For presets A, B, A the order
        // is B then A, so A's values win.
        for (var i = incoming.Count - 1; i >= 0; i--)
        {
            var preset = incoming[i].Preset;
            if (preset?.XmpProperties is { Count: > 0 } && !applied.Contains(preset))
                applied.Insert(0, preset);
        }
        foreach (var preset in applied)
            AttachmentXmp.Merge(_document, preset.XmpProperties!);
        return linked;
    }

    /// <summary>
    /// Replaces an attachment's content, under the same key.
    /// </summary>
    /// <param name="name">The key, as <see cref="TryGet(string, out PdfAttachment?)"/> takes.</param>
    /// <param name="content">The new bytes.</param>
    /// <param name="mimeType">Its media type.</param>
    /// <param name="modified">Its modification time.</param>
    /// <returns>The attachment, as it now reads back.</returns>
    public PdfAttachment Replace(string name, AttachmentContent content, string? mimeType = null,
        DateTimeOffset? modified = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        var target = this[name];
        var stream = AttachmentWriter.Reencode(_document, content, target.EmbeddedStream,
            mimeType, modified);
        var guard = _document.AttachmentGuard;
        // The guard runs before any change, so a refused replacement leaves the attachment and
        // Version as they were.
        if (guard is not null)
        {
            var replaced = PdfPage.ShallowCopy(target.Specification);
            replaced[AttachmentNames.EF] = new PdfDictionary
            {
                [AttachmentNames.F] = stream,
                [AttachmentNames.UF] = stream,
            };
            // The guard sees the specification as it will read after the replacement.
            guard.Check(_document, replaced, target.Reference?.Id);
        }
        Version++;
        var embedded = target.Specification.GetDictionary(AttachmentNames.EF);
        var existing = target.EmbeddedReference;
        if (existing is not null)
        {
            // The new stream takes the old object number, so every reference to that number reads
            // the new content.
            _document.File.Objects.Set(existing.Id.Number, stream);
            if (embedded is not null)
            {
                // Both entries point at the one object, whichever of them pointed there before.
                embedded[AttachmentNames.F] = existing;
                embedded[AttachmentNames.UF] = existing;
            }
        }
        else
        {
            // With no referenced stream to overwrite, the content becomes a new object, and /EF is
            // rebuilt around it.
            var written = _document.File.Objects.Add(stream);
            target.Specification[AttachmentNames.EF] = new PdfDictionary
            {
                [AttachmentNames.F] = written,
                [AttachmentNames.UF] = written,
            };
        }
        // A nested document opened from the old content is stale now: drop it.
        ReleaseStaleNested();
        // Read back by key, so the result carries the specification as it now stands.
        return this[name];
    }

    /// <summary>
    /// Renames one of this document's attachments; a portfolio file keeps its folder.
    /// </summary>
    public PdfAttachment Rename(string name, string newName)
    {
        ArgumentNullException.ThrowIfNull(newName);
        // A name must hold 1 to 255 characters.
        if (newName.Length is > 255 or 0)
            throw new ArgumentException(
                "An attachment needs a name of 1 to 255 characters.", nameof(newName));
        var attachment = this[name];
        // Null Key gives no prefix. A folder key keeps "<id>", and a bare key gets "". Renaming
        // "<12>a.pdf" to "b.pdf" gives "<12>b.pdf".
        var folder = attachment.Key is null
            ? null : PdfPortfolio.SplitKey(attachment.Key) is { } split ? $"<{split.FolderId}>" : "";
        var newKey = folder + newName;
        var keys = CurrentKeys(sort: true);
        // In-place path: removing and reinserting in the indexed leaf keeps it sorted without
        // rewriting the tree.
        if (keys is not null && attachment.Key is { } oldKey && keys.Entries.ContainsKey(oldKey))
        {
            if (keys.Entries.ContainsKey(newKey))
                throw new ArgumentException(
                    $"An attachment named \"{newName}\" already exists.", nameof(newName));
            var value = RemoveKey(keys, oldKey);
            InsertKey(keys, newKey, value);
        }
        else
        {
            // Rebuilds the tree as one sorted leaf, which also gives back a fresh index.
            var entries = ReadTree();
            if (entries.Exists(entry => entry.Key == newKey))
                throw new ArgumentException(
                    $"An attachment named \"{newName}\" already exists.", nameof(newName));
            var index = entries.FindIndex(entry => entry.Key == attachment.Key);
            entries[index] = new TreeEntry(newKey, entries[index].Value);
            WriteTree(entries);
        }
        // F goes through FileNameString while UF takes the name as given, so the two may differ in
        // form.
        attachment.Specification[AttachmentNames.F] = AttachmentWriter.FileNameString(newName);
        attachment.Specification[AttachmentNames.UF] = new PdfString(newName);
        // The collection's display key names the same attachment, so it follows the rename.
        var collection = _document.File.Catalog.GetDictionary(AttachmentNames.Collection);
        if (Cos.Text(collection?.Get(DocumentNames.D)) == attachment.Key)
            _document.File.Catalog.GetDictionary(
                AttachmentNames.Collection)[DocumentNames.D] = new PdfString(newKey);
        return this[newKey];
    }

    /// <summary>
    /// Removes the attachment with this key.
    /// </summary>
    public bool Remove(string name) => TryGet(name, out var attachment) && Remove(attachment);

    /// <summary>
    /// Removes an attachment and its bookkeeping: its tree entry, its Associated Files entries
    /// (the catalog's, the pages', the annotations', the XObjects' and the structure elements'),
    /// its file-attachment annotations and the collection's display key. Its file's streams are
    /// deleted too, unless another listed attachment still uses them.
    /// </summary>
    public bool Remove(PdfAttachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        if (!ReferenceEquals(attachment.Document, _document))
            throw new ArgumentException(
                attachment.Container is null
                    ? "The attachment belongs to another document."
                    : "The attachment is inside an embedded portfolio; remove the portfolio file instead.",
                nameof(attachment));
        // Unlinked first: Delete spares the objects a still-listed attachment uses, and it finds
        // those by listing after the unlink.
        var removed = Unlink([attachment]);
        if (removed.Count > 0)
            Delete([attachment]);
        return removed.Count > 0;
    }

    /// <summary>
    /// Removes every attachment of this document that <paramref name="match"/> selects; returns
    /// how many were removed.
    /// </summary>
    public int RemoveAll(Func<PdfAttachment, bool> match)
    {
        ArgumentNullException.ThrowIfNull(match);
        var all = new List<PdfAttachment>();
        // At MaxPortfolioNesting no embedded portfolio is opened, so only this document's own
        // files are matched. That includes those reached only through /AF, annotations or
        // structure.
        Collect(all, container: null, depth: MaxPortfolioNesting, new NestedBudget());
        // A selection that matched nothing writes nothing, not even an empty name tree.
        var removed = all.Where(match).ToList();
        var hit = Unlink(removed);
        // Only what was actually unlinked is deleted.
        var delete = removed.Where(a => hit.Contains(Identity(a))).ToList();
        Delete(delete);
        return delete.Count;
    }

    /// <summary>
    /// Copies another document's attachments, and a portfolio's files, into this document.
    /// </summary>
    /// <remarks>
    /// Keys from the source that are already taken follow <paramref name="policy"/>; renaming
    /// writes a new file name for the import only, never the source's.
    /// </remarks>
    public int CopyFrom(PdfDocument source,
        PdfAttachmentMergePolicy policy = PdfAttachmentMergePolicy.RenameDuplicates)
        => Copy(source, policy, rename: null);

    /// <summary>
    /// Copies a document's files under names of the caller's own, in one pass.
    /// </summary>
    /// <param name="source">The document whose files are copied, its portfolio's included.</param>
    /// <param name="name">A source file's key and payload, the display name to give it here,
    /// or <see langword="null"/> to leave it out.</param>
    /// <param name="refused">Called, instead of throwing, for a file the attachment limit leaves
    /// out, with its source key and the name it was given.</param>
    /// <returns>How many files were copied.</returns>
    internal int CopyRenamed(PdfDocument source,
        Func<string, PdfObject, string?> name, Action<string, string?>? refused = null)
    {
        // With no portfolio on either side the names copy one for one, so an index that is
        // current takes them in place and the tree is not read again.
        if (!source.Portfolio.IsPortfolio
            && _document.Portfolio.RootFolder is null
            && CurrentKeys(sort: false) is { } keys)
            return CopyIndexed(source, keys, name, refused);
        // Reached also when the index is stale, or either side has folders, so that keys are
        // mapped through the portfolio merge.
        return Copy(source, PdfAttachmentMergePolicy.RenameDuplicates, name, refused);
    }

    /// <summary>
    /// Copies the source's named attachments into the indexed leaf, the rename
    /// <see cref="CopyRenamed"/> defines.
    /// </summary>
    private int CopyIndexed(PdfDocument source, KeyIndex keys,
        Func<string, PdfObject, string?> rename, Action<string, string?>? refused)
    {
        var entries = source.Attachments.ReadTree();
        if (entries.Count == 0)
            return 0;
        // The importer maps each object once, so the catalog's /AF, which lists the same
        // Filespecs, imports to the same copies.
        var importer = _document.ImporterFor(source);
        importer.Begin(PdfImportOptions.Default with
        {
            Structure = PdfStructurePolicy.Drop,
        }, new PdfImportReport());
        // Source files its catalog /AF lists. Only their copies are added to this catalog's /AF.
        var associated = Array(source.File.Catalog, AttachmentNames.AF)
            .Select(Identity).ToHashSet();
        var guard = _document.AttachmentGuard;
        var maximum = _document.File.Limits.MaxAttachments;
        // Every file is checked and its name fixed before anything is imported.
        var chosen = new List<(string Key, PdfObject Value, string Stored)>(entries.Count);
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var suffixes = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (key, value) in entries)
        {
            var attachment = source.Attachments.Create(key, value);
            if (attachment is null)
                continue;
            var wanted = rename(key, value);
            if (wanted is null)
                continue;
            // A taken name gets the first free " (n)" suffix before its extension.
            var stored = wanted;
            // Numbering goes on from the last suffix given for this name, so a third "a.txt" tries
            // "a (3).txt" first rather than starting again at 2.
            var n = suffixes.GetValueOrDefault(wanted, 2);
            // A name counts as taken when it is already indexed or was chosen earlier in this run.
            while (keys.Entries.ContainsKey(stored) || !claimed.Add(stored))
            {
                // The suffix goes before the extension, so "report.pdf" becomes "report (2).pdf"
                // and "notes" becomes "notes (2)".
                var extension = Path.GetExtension(wanted);
                stored = $"{wanted[..^extension.Length]} ({n}){extension}";
                suffixes[wanted] = n + 1;
                n++;
            }
            // Listed keys plus those chosen so far. A refused file gives its claimed name back, so
            // a later file may take it.
            if (keys.Entries.Count + chosen.Count >= maximum)
            {
                claimed.Remove(stored);
                if (refused is null)
                    throw new PdfLimitExceededException(
                        $"The document would list more than {maximum} attachments.",
                        nameof(PdfLimits.MaxAttachments), maximum, -1);
                refused(key, wanted);
            }
            else
            {
                // Guard checks use the source's specification, before any import.
                if (guard is not null)
                    guard.Check(_document, attachment.Specification, attachment.Reference?.Id);
                chosen.Add((key, value, stored));
            }
        }
        int copied = 0;
        foreach (var (original, value, stored) in chosen)
        {
            // Imported only after the whole set passed, so a guard that refuses one file leaves
            // nothing behind.
            if (importer.ImportValue(value) is not PdfReference imported
                || imported.Resolve() is not PdfDictionary copy)
                continue;
            // F and UF change only when a suffix or rename altered the name.
            if (stored != original)
            {
                copy[AttachmentNames.F] = AttachmentWriter.FileNameString(stored);
                copy[AttachmentNames.UF] = new PdfString(stored);
            }
            // Appended rather than inserted. An out-of-order key marks the leaf unsorted, and the
            // leaf is sorted on the next sorted read or at commit.
            AppendKey(keys, stored, imported);
            if (associated.Contains(Identity(value)))
                AddToArray(_document.File.Catalog, AttachmentNames.AF, imported, check: false);
            copied++;
        }
        return copied;
    }

    /// <summary>
    /// Copies the <paramref name="source"/> attachments, their key's portfolio folder moved to
    /// one of this document's own; a key already taken follows <paramref name="policy"/>.
    /// </summary>
    private int Copy(PdfDocument source, PdfAttachmentMergePolicy policy,
        Func<string, PdfObject, string?>? rename, Action<string, string?>? refused = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Copying from itself would read and rewrite the same tree and objects in one pass.
        if (ReferenceEquals(source, _document))
            throw new ArgumentException(
                "A document cannot copy attachments from itself.", nameof(source));
        if (policy == PdfAttachmentMergePolicy.Drop)
            return 0;
        var entries = source.Attachments.ReadTree();
        if (entries.Count == 0)
            return 0;
        // The source's portfolio folders merge into this document's first, so its keys can be
        // mapped onto them.
        var importer = _document.ImporterFor(source);
        importer.Begin(PdfImportOptions.Default with { Structure = PdfStructurePolicy.Drop },
            new PdfImportReport());
        // Read before MergeFrom, which may make this document a portfolio.
        var movesFolders = _document.Portfolio.IsPortfolio;
        var folders = source.Portfolio.IsPortfolio
            ? _document.Portfolio.MergeFrom(source.Portfolio, importer)
            : new Dictionary<int, int>();
        // With folders of its own, the target puts a file whose folder did not map at its root.
        var hasFolders = _document.Portfolio.RootFolder is not null;
        // The source's initial file is adopted only when this document was no portfolio before
        // the merge.
        var sourceCarriesInitialFile = movesFolders ? null : source.Portfolio.InitialFile;
        string? adoptedInitialFile = null;
        var associated = Array(source.File.Catalog, AttachmentNames.AF)
            .Select(Identity).ToHashSet();
        var folderIndex = new FolderIndex(source.Portfolio);
        var keptEntries = ReadTree();
        var keptAt = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < keptEntries.Count; i++)
            keptAt.TryAdd(keptEntries[i].Key, i);
        var guard = _document.AttachmentGuard;
        var maximum = _document.File.Limits.MaxAttachments;
        // Files this document will list once the run is done, used for the limit check below.
        var claimedCount = keptEntries.Count;
        var chosen = new List<(string Original, PdfObject Value, string Stored, int Slot)>();
        var deleted = new List<PdfAttachment>();
        var suffixes = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (key, value) in entries)
        {
            var attachment = source.Attachments.Create(key, value, folderIndex);
            if (attachment is null)
                continue;
            var wanted = MapFolder(key, folders, hasFolders);
            var chosenKey = wanted;
            if (rename is not null)
            {
                var renamed = rename(wanted, value);
                if (renamed is null)
                    continue;
                wanted = renamed;
                chosenKey = renamed;
            }
            if (keptAt.TryGetValue(wanted, out var clash))
            {
                var at = keptEntries[clash];
                var existing = Create(at.Key, at.Value);
                // The same bytes under the same name are already here: nothing to copy.
                if (rename is null && existing is not null && existing.Checksum is not null
                    && existing.Checksum == attachment.Checksum)
                {
                    if (key == sourceCarriesInitialFile)
                        adoptedInitialFile = wanted;
                    continue;
                }
                if (policy == PdfAttachmentMergePolicy.KeepExisting)
                    continue;
                if (policy == PdfAttachmentMergePolicy.ReplaceExisting)
                {
                    // A slot chosen earlier in this run holds a source file not yet imported: that
                    // choice is dropped rather than its object deleted here.
                    if (chosen.RemoveAll(entry => entry.Slot == clash) == 0 && existing is not null)
                        deleted.Add(existing);
                    // Nulled rather than removed: the slots of the other files were recorded by
                    // position, and removing one would move every record.
                    keptEntries[clash] = default;
                    keptAt.Remove(wanted);
                    // Frees the slot, so replacing a file never counts against the limit. With 10
                    // listed and a limit of 10, a replacement still goes in.
                    claimedCount--;
                }
                else
                {
                    // keptAt includes keys chosen earlier in this run, so two source files with
                    // one name get different suffixes.
                    wanted = FreeKey(wanted, keptAt, suffixes);
                }
            }
            if (claimedCount >= maximum)
            {
                if (refused is null)
                    throw new PdfLimitExceededException(
                        $"The document would list more than {maximum} attachments.",
                        nameof(PdfLimits.MaxAttachments), maximum, -1);
                refused(key, chosenKey);
            }
            else
            {
                if (guard is not null)
                    guard.Check(_document, attachment.Specification, attachment.Reference?.Id);
                // Where the file goes is decided first, so its import can fill the slot it was
                // given.
                keptAt[wanted] = keptEntries.Count;
                chosen.Add((key, value, wanted, keptEntries.Count));
                keptEntries.Add(new(wanted, value));
                claimedCount++;
            }
        }
        // Each chosen is (source key, value, target key, target slot), collected in tree order.
        var alreadyAssociated = Array(_document.File.Catalog, AttachmentNames.AF)
            .Select(Identity).ToHashSet();
        // Every copy is imported before the tree is written, so a file that fails the import
        // costs its name nothing.
        var copied = 0;
        foreach (var (original, value, stored, slot) in chosen)
        {
            // A copy that did not import leaves its slot empty.
            if (importer.ImportValue(value) is not PdfReference reference
                || reference.Resolve() is not PdfDictionary imported)
            {
                // A default entry has a null Value, which the cleanup below removes.
                keptEntries[slot] = default;
                continue;
            }
            // The file name changes only where the key's name part did.
            var leaf = PdfPortfolio.SplitKey(stored) is { } prefixed
                ? prefixed.Name : stored;
            var copiedLeaf = PdfPortfolio.SplitKey(original) is { } old
                ? old.Name : original;
            if (leaf != copiedLeaf)
            {
                imported[AttachmentNames.F] = AttachmentWriter.FileNameString(leaf);
                imported[AttachmentNames.UF] = new PdfString(leaf);
            }
            if (original == sourceCarriesInitialFile)
                adoptedInitialFile = stored;
            keptEntries[slot] = new(stored, reference);
            if (associated.Contains(Identity(value))
                && alreadyAssociated.Add(Identity(reference)))
                AddToArray(_document.File.Catalog, AttachmentNames.AF, reference, check: false);
            copied++;
        }
        // Drops the slots that ReplaceExisting emptied and those whose import failed.
        keptEntries.RemoveAll(entry => entry.Value is null);
        WriteTree(keptEntries);
        // Runs after the new tree is written. A replaced file's old entry is gone from it already,
        // so this clears its /AF, annotation and display-key references, then its objects.
        Unlink(deleted);
        Delete(deleted);
        if (adoptedInitialFile is not null)
            _document.Portfolio.InitialFile = adoptedInitialFile;
        return copied;
    }

    /// <summary>
    /// The Associated Files of an object of this document.
    /// </summary>
    public PdfAssociatedFiles AssociatedWith(PdfDictionary owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return new PdfAssociatedFiles(_document, owner);
    }

    /// <summary>
    /// The Associated Files of the document itself, as its catalog lists them.
    /// </summary>
    public PdfAssociatedFiles AssociatedWithDocument()
        => new PdfAssociatedFiles(_document, _document.File.Catalog);

    /// <summary>The files the name tree lists, in its order.</summary>
    public IEnumerator<PdfAttachment> GetEnumerator()
    {
        // Evaluated when enumeration starts, not when GetEnumerator is called: the tree is read
        // then.
        var folders = new FolderIndex(_document.Portfolio);
        foreach (var (key, value) in ReadTree())
        {
            var attachment = Create(key, value, folders);
            if (attachment is null)
                continue;
            attachment.Locations = PdfAttachmentLocations.EmbeddedFiles;
            yield return attachment;
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();

    /// <summary>
    /// The attachment a tree entry describes, or null when its value is not a dictionary.
    /// </summary>
    internal PdfAttachment? Create(string key, PdfObject value, FolderIndex? folders = null)
    {
        if (value.Resolve() is not PdfDictionary specification)
            return null;
        return new PdfAttachment(_document, specification, value as PdfReference, key)
        {
            Folders = folders,
        };
    }
}
