using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Document;

public sealed partial class PdfAttachmentCollection
{
    /// <summary>
    /// Walks the structure tree, calling <paramref name="visit"/> once for each element with the
    /// page it or its nearest ancestor names.
    /// </summary>
    internal static void WalkStructure(PdfDocument document,
        Action<PdfDictionary, PdfReference?> visit)
    {
        var root = document.File.Catalog.GetDictionary(StructTreeRoot);
        if (root is null)
            return;
        // The root is marked done, so a /K that leads back to it is not taken for an element.
        var done = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance) { root };
        var stack = new Stack<(PdfObject Value, PdfReference? Container)>();
        var firstKid = root[K];
        if (firstKid is not null)
            stack.Push((firstKid, null));
        var budget = MaxStructureElements;
        // Every pop spends budget, arrays and skipped values included, so a cyclic or huge tree
        // stops after MaxStructureElements pops.
        while (stack.Count > 0 && budget-- > 0)
        {
            var (value, container) = stack.Pop();
            switch (value.Resolve())
            {
                case PdfArray array:
                    // An array reached twice is expanded once.
                    if (done.Add(array))
                        for (var i = array.Count - 1; i >= 0; i--)
                            stack.Push((array[i], container));
                    break;
                case PdfDictionary element
                    when element.Get(DocumentNames.S) is PdfName && done.Add(element):
                    var page = element[Pg] as PdfReference ?? container;
                    visit(element, page);
                    if (element[K] is { } kids)
                        stack.Push((kids, page));
                    break;
            }
        }
    }

    /// <summary>
    /// Maps a source key's portfolio folder onto the target's folder it was merged into.
    /// </summary>
    private static string MapFolder(string key, Dictionary<int, int> folders,
        bool targetHasFolders)
    {
        if (PdfPortfolio.SplitKey(key) is not { } split)
            return key;
        if (folders.TryGetValue(split.FolderId, out var target))
            return target is 0 ? split.Name : $"<{target}>{split.Name}";
        // A folder that did not map puts the file at the target's root when the target has
        // folders; otherwise the key is kept.
        return targetHasFolders ? split.Name : key;
    }

    /// <summary>
    /// The first free key of the form <c>name (n).ext</c>, in the key's folder; n counts from 2,
    /// or on from where the last search for this key ended.
    /// </summary>
    private static string FreeKey(string key, Dictionary<string, int> keys,
        Dictionary<string, int> suffixes)
    {
        var split = PdfPortfolio.SplitKey(key);
        var folder = split is { } s ? $"<{s.FolderId}>" : "";
        var name = split?.Name ?? key;
        var extension = Path.GetExtension(name);
        var stem = name[..^extension.Length];
        // Starts at 2, or where the last search for this same key left off.
        var n = suffixes.GetValueOrDefault(key, 2);
        while (true)
        {
            var candidate = $"{folder}{stem} ({n}){extension}";
            if (!keys.ContainsKey(candidate))
            {
                // Keyed by the original key, so the next clash on it starts one past this suffix.
                suffixes[key] = n + 1;
                return candidate;
            }
            n++;
        }
    }

    /// <summary>
    /// Whether an attachment looks like a PDF, by its media type or its name.
    /// </summary>
    private static bool LooksLikePdf(PdfAttachment attachment)
        => string.Equals(attachment.MimeType, "application/pdf", StringComparison.OrdinalIgnoreCase)
        || string.Equals(attachment.MimeType, "application#2Fpdf", StringComparison.OrdinalIgnoreCase)
        || attachment.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists every attachment the document reaches, each once, then the files of the portfolios
    /// it embeds, each after its container, down to <see cref="MaxPortfolioNesting"/> and within
    /// the shared budget.
    /// </summary>
    private void Collect(List<PdfAttachment> found, PdfAttachment? container, int depth,
        NestedBudget budget)
    {
        // Only files found at this level are checked for nesting. Nested files are inserted after
        // their container.
        var start = found.Count;
        // One index per document, so a file listed in both a container and a nested document
        // appears once for each.
        var index = new Dictionary<object, PdfAttachment>();
        var folders = new FolderIndex(_document.Portfolio);
        // The tree goes first, so a file it lists keeps its key even when an /AF lists it as well.
        foreach (var (key, value) in ReadTree())
            Note(found, index, value, key, PdfAttachmentLocations.EmbeddedFiles,
                page: null, container, folders);
        foreach (var value in Array(_document.File.Catalog, AttachmentNames.AF))
            Note(found, index, value, key: null, PdfAttachmentLocations.Document,
                page: null, container, folders);
        for (var i = 0; i < _document.Pages.Count; i++)
        {
            var page = _document.Pages[i].Dictionary;
            foreach (var value in Array(page, AttachmentNames.AF))
                Note(found, index, value, key: null, PdfAttachmentLocations.Page, i,
                    container, folders);
            foreach (var value in Array(page, DocumentNames.Annots))
            {
                if (value.Resolve() is not PdfDictionary annotation)
                    continue;
                if (AttachmentNames.FileAttachment.Equals(annotation.GetName(PdfName.Subtype))
                    && annotation[AttachmentNames.FS] is { } file)
                    Note(found, index, file, key: null, PdfAttachmentLocations.Annotation, i,
                        container, folders);
                foreach (var value2 in Array(annotation, AttachmentNames.AF))
                    Note(found, index, value2, key: null,
                        PdfAttachmentLocations.AnnotationAssociated, i, container, folders);
            }
            if ((page.GetDictionary(PdfName.Resources)
                    ?? Cos.Inherited(page, PdfName.Resources)?.Resolve() as PdfDictionary)
                    is { } resources
                && resources.GetDictionary(AttachmentNames.XObject) is { } xObjects)
                foreach (var (_, xObject) in xObjects)
                    if (xObject.Resolve() is PdfStream stream)
                        foreach (var value in Array(stream.Dictionary, AttachmentNames.AF))
                            Note(found, index, value, key: null,
                                PdfAttachmentLocations.XObject, i, container, folders);
        }
        WalkStructure(_document, (element, page) =>
        {
            // The page index comes from the page's object number. An element with no known page
            // gets none.
            int? at = page is not null && _document.Pages.FindByObjectNumber(page.Id.Number)
                is { } owner ? owner.Index : null;
            foreach (var value in Array(element, AttachmentNames.AF))
                Note(found, index, value, key: null,
                    PdfAttachmentLocations.StructureElement, at, container, folders);
        });
        // At the deepest level the files are listed, but no portfolio among them is opened.
        if (depth >= MaxPortfolioNesting)
            return;
        for (var i = start; i < found.Count; i++)
        {
            var attachment = found[i];
            if (!ReferenceEquals(attachment.Document, _document)
                || !attachment.IsEmbedded
                || !LooksLikePdf(attachment))
                continue;
            if (OpenNested(attachment, budget) is not { } nested)
                continue;
            var below = new List<PdfAttachment>();
            nested.Attachments.Collect(below, container: attachment, depth + 1, budget);
            var maximum = _document.File.Limits.MaxAttachments;
            // The limit covers the container's files and everything nested below them together.
            if (found.Count + below.Count > maximum)
                throw new PdfLimitExceededException(
                    $"The document and its portfolios have more than {maximum} attachments.",
                    nameof(PdfLimits.MaxAttachments), maximum, -1);
            found.InsertRange(i + 1, below);
            // Skips the inserted files, which the nested Collect has already opened as far as
            // depth allowed.
            i += below.Count;
        }
    }

    /// <summary>
    /// Opens an embedded PDF as a document when it is a readable portfolio and the budget allows;
    /// the outcome is cached by the stream's object number until the stream changes.
    /// </summary>
    private PdfDocument? OpenNested(PdfAttachment attachment, NestedBudget budget)
    {
        if (attachment.EmbeddedReference is not { } reference
            || attachment.EmbeddedStream is not { } stream)
            return null;
        // A used-up document count refuses before the cache is checked.
        if (budget.Documents >= MaxNestedDocuments)
            return null;
        // A cached document counts against this listing's budget again; one whose stream was
        // replaced is opened anew.
        if (_nested.TryGetValue(reference.Id.Number, out var cached)
            && ReferenceEquals(cached.Stream, stream))
        {
            // A cached failure spends nothing. A cached document spends its bytes again in this
            // listing.
            if (cached.Document is null || !budget.TrySpend(cached.Bytes))
                return null;
            return cached.Document;
        }
        PdfDocument? nested = null;
        long spent = 0;
        try
        {
            var limits = _document.File.Limits;
            // What this document may take: the attachment limit, the nesting's own bound, and
            // what the budget has left.
            var allowed = Math.Min(Math.Min(limits.MaxAttachmentBytes, MaxNestedPortfolioBytes),
                MaxNestedPortfolioBytes - budget.Bytes);
            // Refused on size before reading. Nothing is cached, so a later listing with more
            // budget may open it.
            if (allowed <= 0 || attachment.Size is { } size && size > allowed)
                return null;
            using var source = attachment.OpenRead()!;
            // Copied into a buffer of the bytes actually read, not of the size the stream
            // declares.
            using var copy = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = source.Read(chunk)) > 0)
            {
                // The declared size is only a claim; what the stream yields is counted too.
                if (copy.Length + read > allowed)
                    return null;
                copy.Write(chunk, 0, read);
            }
            spent = copy.Length;
            // This cannot fail: the count was checked above, and the copy is no larger than the
            // bytes the budget has left.
            budget.TrySpend(spent);
            // The buffer may be longer than the data, so only the written length is parsed.
            nested = PdfDocument.Open(copy.GetBuffer().AsMemory(0, (int)copy.Length),
                new PdfOpenOptions { Limits = limits });
            // A locked or non-portfolio document is not kept, but its bytes stay spent and the
            // failure is cached.
            if (nested.File.IsLocked || !nested.Portfolio.IsPortfolio)
            {
                nested.Dispose();
                nested = null;
            }
        }
        catch (Exception exception) when (exception is PdfParseException
            or InvalidDataException or PdfEncryptionException or NotSupportedException
            or IOException)
        {
            nested?.Dispose();
            nested = null;
        }
        // An entry for this number holds a replaced stream, so its document is released before
        // being overwritten.
        if (_nested.TryGetValue(reference.Id.Number, out var previous))
            previous.Document?.Dispose();
        _nested[reference.Id.Number] = (stream, nested, spent);
        return nested;
    }

    /// <summary>
    /// Links a written file: its tree entry and its catalog /AF entry, then the preset's XMP.
    /// </summary>
    private PdfAttachment Link(string key, PdfReference reference, IAttachmentPreset? preset)
    {
        // Checked before the tree or /AF changes, so a refusal links nothing.
        AttachmentWriter.Guard(_document, reference);
        AddToTree(key, reference);
        AddToArray(_document.File.Catalog, AttachmentNames.AF, reference, check: false);
        if (preset is not null && preset.XmpProperties.Count > 0)
            AttachmentXmp.Merge(_document, preset.XmpProperties);
        var attachment = Create(key, reference)!;
        attachment.Locations = PdfAttachmentLocations.EmbeddedFiles
            | PdfAttachmentLocations.Document;
        return attachment;
    }

    /// <summary>
    /// The checks and the key both ways of adding one attachment share: its values, the folder's
    /// document, a preset whose XMP will be merged, the capacity, and the name that would be
    /// taken.
    /// </summary>
    private string PrepareKey(Attachment attachment, PdfPortfolioFolder? folder)
    {
        AttachmentWriter.Validate(attachment);
        if (folder is not null && !ReferenceEquals(folder.Portfolio.Document, _document))
            throw new ArgumentException(
                "The folder belongs to another document.", nameof(folder));
        if (attachment.Preset?.XmpProperties is { Count: > 0 })
            AttachmentXmp.EnsureReadable(_document);
        // A folder with no parent is the root folder, and its files take bare names.
        var key = folder is null || folder.Parent is null
            ? attachment.Name : $"<{folder.Id}>{attachment.Name}";
        var keys = CurrentKeys(sort: true);
        var entries = keys is null ? ReadTree() : null;
        var maximum = _document.File.Limits.MaxAttachments;
        // The limit is reached once the count equals it, since adding one would pass it.
        if ((keys?.Entries.Count ?? entries!.Count) >= maximum)
            throw new PdfLimitExceededException(
                $"The document would list more than {maximum} attachments.",
                nameof(PdfLimits.MaxAttachments), maximum, -1);
        var exists = keys is null
            ? entries!.Exists(entry => entry.Key == key)
            : keys.Entries.ContainsKey(key);
        if (exists)
            throw new ArgumentException(
                "An attachment named \"" + attachment.Name + "\" already exists.",
                nameof(attachment));
        return key;
    }

    /// <summary>
    /// Appends a value to the dictionary's array under this key, creating the array; with
    /// <paramref name="check"/>, a value whose identity is already there is not added again.
    /// </summary>
    internal static void AddToArray(PdfDictionary dictionary, PdfName key, PdfObject value,
        bool check = true)
    {
        var array = dictionary.GetArray(key);
        if (array is null)
        {
            array = [];
            dictionary[key] = array;
        }
        if (check)
        {
            var identity = Identity(value);
            if (array.Any(item => object.Equals(Identity(item), identity)))
                return;
        }
        array.Add(value);
    }

    /// <summary>
    /// What a file is matched by: the object number of a reference, else the object itself.
    /// </summary>
    internal static object Identity(PdfObject value)
    {
        // Two references to the same object number match, whatever their generation. A direct
        // object matches only itself.
        if (value is PdfReference reference)
            return reference.Id.Number;
        return value.Resolve()!;
    }

    /// <summary>
    /// What an attachment is matched by: its specification's object number, else the
    /// specification itself.
    /// </summary>
    internal static object Identity(PdfAttachment attachment)
    {
        if (attachment.Reference is { } reference)
            return reference.Id.Number;
        return attachment.Specification;
    }

    /// <summary>
    /// A snapshot of the dictionary's array under this key; empty when there is none.
    /// </summary>
    internal static IEnumerable<PdfObject> Array(PdfDictionary dictionary, PdfName key)
    {
        var array = dictionary.GetArray(key);
        if (array is null)
            return [];
        // A copy, so callers may change the array while iterating the result.
        return array.ToList();
    }

    /// <summary>
    /// Removes every entry of the array with this identity; an array left empty goes too.
    /// Returns whether anything was removed.
    /// </summary>
    internal static bool RemoveFromArray(PdfDictionary dictionary, PdfName key, object identity)
    {
        var array = dictionary.GetArray(key);
        if (array is null)
            return false;
        var removed = false;
        for (var i = array.Count - 1; i >= 0; i--)
        {
            // Boxed object numbers compare by value here, not by reference.
            if (object.Equals(Identity(array[i]), identity))
            {
                array.RemoveAt(i);
                removed = true;
            }
        }
        if (removed && array.Count == 0)
            dictionary.Remove(key);
        return removed;
    }

    /// <summary>
    /// Records one place that lists a file: the first sighting adds the attachment, every one
    /// adds its location, and the first page seen stays its page.
    /// </summary>
    /// <param name="key">The file's key in the name tree; a portfolio's key carries its folder,
    /// <c>&lt;7&gt;</c> then its name, else the name alone.</param>
    /// <param name="page">The page whose /AF or annotation lists it, when that is what this is.</param>
    private void Note(List<PdfAttachment> found, Dictionary<object, PdfAttachment> index,
        PdfObject value, string? key, PdfAttachmentLocations location, int? page,
        PdfAttachment? container, FolderIndex folders)
    {
        if (value.Resolve() is not PdfDictionary specification)
            return;
        // A file reached twice through the same reference is listed once.
        var identity = Identity(value);
        if (!index.TryGetValue(identity, out var attachment))
        {
            var limits = _document.File.Limits;
            int maximum = limits.MaxAttachments;
            if (found.Count >= maximum)
                throw new PdfLimitExceededException(
                    $"The document has more than {maximum} attachments.",
                    nameof(PdfLimits.MaxAttachments), maximum, -1);
            attachment = new PdfAttachment(_document,
                specification, value as PdfReference, key)
            { Container = container, Folders = folders };
            index[identity] = attachment;
            found.Add(attachment);
        }
        attachment.Locations |= location;
        // The first page seen stays. Later sightings add only their location.
        attachment.PageIndex ??= page;
    }
}
