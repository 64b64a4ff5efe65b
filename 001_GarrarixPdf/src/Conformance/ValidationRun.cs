namespace Garrarix.Pdf.Conformance;

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

/// <summary>
/// One validation pass: shared seams and once-only derived facts for the standards
/// validators, which are independent consumers of these features.
/// </summary>
internal sealed class ValidationRun
{
    /// <summary>The one structure-depth limit shared by reachable-graph walks and
    /// clause traversals. Exceeding it is distinct, reportable
    /// non-traversal, shared by every consumer rather than invented per validator.</summary>
    public const int MaxDepth = 64;

    private readonly int _maxPerRule;
    private readonly List<ValidationFailure> _failures = new();
    private readonly HashSet<ValidationFailure> _seen = new();
    private readonly Dictionary<(string Standard, string Rule, ValidationSeverity Severity), int> _perRule = new();
    /// <summary>
    /// Streams are keyed by identity, so two streams with equal content are decoded and recorded
    /// separately.
    /// </summary>
    private readonly Dictionary<PdfStream, byte[]> _decoded = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfStream, string> _unreadable = new(ReferenceEqualityComparer.Instance);
    private readonly List<PdfObjectId?> _tooDeep = [];

    // Each standard's once-only state, by key, so a run validating several
    // standards against one file never performs another run's work.
    private readonly HashSet<string> _checked = new(StringComparer.Ordinal);

    private ContentFacts? _content;
    private XmpPacket? _xmp;
    private bool _xmpRead;
    private OutputIntentFacts? _outputIntents;

    public ValidationRun(PdfFile file, int maxPerRule = 100, bool includeRecommendations = false)
    {
        File = file;
        // A zero or negative cap becomes 1, so every rule group keeps at least its first failure.
        _maxPerRule = Math.Max(1, maxPerRule);
        IncludeRecommendations = includeRecommendations;
    }

    public PdfFile File { get; }

    public bool IncludeRecommendations { get; }

    public PdfDictionary Catalog => File.Catalog;

    /// <summary>The failures in check order.</summary>
    public IReadOnlyList<ValidationFailure> Failures => _failures;

    /// <summary>Whether failures were dropped by an output cap.</summary>
    public bool Truncated { get; private set; }

    /// <summary>Whether any *requirement* was dropped — truncation limited to
    /// recommendations never costs a conformance claim its complete-run basis.</summary>
    public bool TruncatedRequirements { get; private set; }

    /// <summary>The page dictionaries, depth-first from the page tree (validation
    /// input only — it governs no emitted writer layout). Every leaf not
    /// typed {Pages} counts as a page; each page records its position in document
    /// order.</summary>
    public IReadOnlyList<PageEntry> Pages => _pages ??= CollectPages(File);

    /// <summary>Page dictionaries for direct consumers (a page-count target). Each
    /// carries its position in document order, so a count over this is verifiable.</summary>
    public IReadOnlyList<PdfDictionary> PageDictionaries =>
        Pages.Select(p => p.Dictionary).ToList();

    private List<PageEntry>? _pages;

    /// <summary>Every indirect object reachable from the trailer, with its resolved
    /// object — each exactly once (so reachable, not merely present).</summary>
    public IReadOnlyList<(PdfObjectId Id, PdfObject Object)> Reachable => _reachable ??= CollectReachable(File);

    private List<(PdfObjectId Id, PdfObject Object)>? _reachable;

    /// <summary>The content facts, scanned once per run.</summary>
    public ContentFacts Content => _content ??= ContentScanner.Scan(this);

    /// <summary>The catalog's metadata packet, parsed once per run; null when absent
    /// or unparsable.</summary>
    public XmpPacket? Xmp
    {
        get
        {
            // A separate flag is needed because null is a valid cached result; ??= would parse an
            // absent or bad packet again on every access.
            if (!_xmpRead)
            {
                _xmpRead = true;
                _xmp = Catalog.Get(PdfName.Metadata) is PdfStream metadata
                    ? XmpPacket.TryParse(Decode(metadata))
                    : null;
            }
            return _xmp;
        }
    }

    /// <summary>The output intent facts, read once per run.</summary>
    public OutputIntentFacts OutputIntents => _outputIntents ??= OutputIntentFacts.Read(this);

    private List<FileSpecEntry>? _fileSpecs;

    // The dictionaries listed in any {AF} array this walk reaches, whoever declares
    // it — not only the {Catalog}'s.
    private HashSet<PdfDictionary>? _associated;

    /// <summary>Every dictionary carrying {EF} that a walk from the trailer reaches,
    /// with its owner and the container, entry and position it was
    /// found under.</summary>
    public IReadOnlyList<FileSpecEntry> FileSpecifications =>
        _fileSpecs ??= CollectFileSpecs();

    /// <summary>The dictionaries listed under any {AF} the structure reaches
    /// — computed once, on the same walk the file-spec collector uses.</summary>
    public HashSet<PdfDictionary> AssociatedFileSpecs => _associated ??= CollectAssociated();

    /// <summary>Stream data that would not decode, with the reason.</summary>
    public IReadOnlyDictionary<PdfStream, string> UnreadableStreams => _unreadable;

    /// <summary>Owners whose structure exceeds the depth limit — reported, not
    /// treated as proven-absent, so a deep hit never certifies what it could not see.</summary>
    public IReadOnlyList<PdfObjectId?> TooDeep => _tooDeep;

    /// <summary>Whether a standard's once-only work is due in this run: true the
    /// first time for a standard, so several standards validated against one file
    /// cannot interfere by sharing both decision and records.</summary>
    public bool MarkChecked(string standard) => _checked.Add(standard);

    /// <summary>Records one failure under a standard and a specific clause, carrying
    /// the page and object it concerns. Identical failures are recorded once, and
    /// output is bounded by a per-rule cap for each (standard, rule, severity) group,
    /// so requirements and recommendations do not starve one another out.</summary>
    public void Report(
        string standard, string clause, string rule, string message,
        int? page = null, PdfObjectId? objectRef = null,
        ValidationSeverity severity = ValidationSeverity.Requirement)
    {
        var failure = new ValidationFailure(standard, clause, rule, message, page, objectRef) { Severity = severity };
        // Duplicates are dropped before counting, so a repeated failure never uses up a cap slot
        // or sets Truncated.
        if (!_seen.Add(failure))
        {
            return;
        }
        var key = (standard, rule, severity);
        _perRule.TryGetValue(key, out var count);
        _perRule[key] = count + 1;
        // The count is read before this report is added. With a cap of 100, counts 0 to 99 are
        // kept and the 101st distinct failure in the group is dropped. The counter keeps rising
        // past the cap.
        if (count >= _maxPerRule)
        {
            Truncated = true;
            // This uses |= so it stays set once set; later dropped recommendations never clear it.
            TruncatedRequirements |= severity == ValidationSeverity.Requirement;
            return;
        }
        _failures.Add(failure);
    }

    public void NoteTooDeep(PdfObjectId? owner)
    {
        // A null owner stands for structure with no indirect id. Like any owner, it is listed at
        // most once.
        if (!_tooDeep.Contains(owner))
        {
            _tooDeep.Add(owner);
        }
    }

    /// <summary>Decodes a stream once per run; reported undecodable, the data is
    /// treated blank so no consumer enumerates it as if readable.</summary>
    public byte[] Decode(PdfStream stream)
    {
        if (_decoded.TryGetValue(stream, out var bytes))
        {
            return bytes;
        }

        try
        {
            // The damage count is taken before the read, and the offset must match, so only damage
            // raised by this stream's own read marks it unreadable.
            var damage = File.FilterDamageCount;
            bytes = stream.ReadDecoded();
            // {FlateDecode} is lenient, so a corrupt stream still yields *some* bytes;
            // a {Decode} that recorded new damage it could not soundly recover is as
            // unreadable as one that threw — rendering it blank is what keeps a verdict
            // the same whether it was judged in this pass or by a later one.
            if (File.FilterDamageCount != damage
                && File.LastFilterDamage is { } diagnostic && diagnostic.Offset == stream.SourceOffset)
            {
                _unreadable.TryAdd(stream, diagnostic.Message);
                // Lenient filters may return bytes even when damaged, so those bytes are replaced
                // with an empty array.
                bytes = [];
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _unreadable.TryAdd(stream, ex.Message);
            bytes = [];
        }

        // Failed reads are cached as empty too, so a stream is decoded at most once, and TryAdd
        // keeps its first recorded reason.
        _decoded[stream] = bytes;
        return bytes;
    }

    /// <summary>Decodes only enough of a stream to decide a question, under a byte
    /// cap — the content checks' reach — so a huge or hostile
    /// stream can neither cost a whole-stream inflation nor exhaust memory. Returns
    /// null when the data is unreadable (its reason is recorded); at the cap the
    /// bytes read so far are returned.</summary>
    public ReadOnlyMemory<byte>? DecodePrefix(PdfStream stream, PrefixLength needed, int max)
    {
        if (_decoded.TryGetValue(stream, out var cached))
        {
            // A full decode cached earlier answers this call. A prefix read is never stored in
            // _decoded, so a later Decode still reads the whole stream.
            return _unreadable.ContainsKey(stream) ? null : (ReadOnlyMemory<byte>)cached;
        }

        // The first buffer is at most 4096 bytes and grows only as the data demands.
        var buffer = new byte[Math.Min(max, 4096)];
        var length = 0;
        try
        {
            var damage = File.FilterDamageCount;
            using var reader = stream.OpenDecoded();
            while (true)
            {
                // The predicate is called with an empty span on the first pass. It returns null
                // while undecided, or the byte count it needs. Reading stops once that many bytes
                // are held.
                int? decided = needed(buffer.AsSpan(0, length));
                if (decided is { } need && need <= length)
                {
                    break;                                            // decided on the bytes seen
                }

                if (length == buffer.Length)
                {
                    if (length >= max)
                    {
                        break;                                        // past the cap: stop, undecided
                    }
                    // Growth uses long arithmetic, so doubling near int.MaxValue cannot overflow.
                    // With max 10000 the buffer goes 4096, 8192, 10000.
                    Array.Resize(ref buffer, (int)Math.Min(max, length * 2L));
                }

                var read = reader.Read(buffer, length, buffer.Length - length);
                if (read == 0)
                {
                    break;                                            // end of data
                }
                length += read;
            }

            // A filter that recorded new damage cannot be trusted to have decoded
            // these bytes soundly, so they stay unverified rather than render a
            // verdict this pass would not reach on a full read.
            if (File.FilterDamageCount != damage
                && File.LastFilterDamage is { } diagnostic && diagnostic.Offset == stream.SourceOffset)
            {
                _unreadable.TryAdd(stream, diagnostic.Message);
                return null;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _unreadable.TryAdd(stream, ex.Message);
            return null;
        }

        // At the cap this slice may still be undecided, so callers must check the answer again.
        return buffer.AsMemory(0, length);
    }

    /// <summary>The id under which a value was reached from the trailer, or null.</summary>
    public PdfObjectId? IdOf(PdfObject value)
    {
        if (_ids is null)
        {
            _ids = new(ReferenceEqualityComparer.Instance);
            foreach (var (id, obj) in Reachable)
            {
                // Reachable is ordered by object number, so if one object is reached under several
                // ids, the lowest number wins.
                _ids.TryAdd(obj, id);
            }
        }
        return _ids.TryGetValue(value, out var found) ? found : null;
    }

    private Dictionary<PdfObject, PdfObjectId>? _ids;

    /// <summary>Resolves a value, yielding null instead of throwing when resolution
    /// fails.</summary>
    public static PdfObject? SafeResolve(PdfObject? value)
    {
        try
        {
            return value?.Resolve();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Every dictionary reachable from the trailer, once each, with how it is
    /// owned — by which indirect object, under which container and entry, and its place
    /// in that container's array. Inline structure deeper than the limit is noted, not
    /// walked.</summary>
    internal void VisitDictionaries(
        Action<PdfDictionary, PdfObjectId?, PdfObject?, PdfName?, int> visit)
    {
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var (id, obj) in Reachable)
        {
            // A stream is visited through its dictionary.
            var value = obj is PdfStream s ? s.Dictionary : obj as PdfDictionary;
            if (value is not null && seen.Add(value))
            {
                // A null container and index -1 mark a dictionary that is itself an indirect
                // object, owned by its own id.
                visit(value, id, null, null, -1);
                Walk(value, id, 0);
            }
            else if (obj is PdfArray container)
            {
                Walk(container, id, 0);
            }
        }

        // The catalog is walked last, with no owner, only when the trailer walk did not already
        // reach it.
        if (seen.Add(Catalog))
        {
            visit(Catalog, null, null, null, -1);
            Walk(Catalog, null, 0);
        }

        void Walk(PdfObject container, PdfObjectId? owner, int depth)
        {
            // Depths 0 through 64 are walked, which is 65 nested levels.
            if (depth > MaxDepth)
            {
                NoteTooDeep(owner);
                return;
            }
            switch (container)
            {
                // References are not resolved here. Each indirect object is walked from its own
                // Reachable entry, and Descend only enters inline dictionaries and arrays.
                case PdfDictionary d:
                    foreach (var (key, item) in d)
                    {
                        Descend(item, owner, d, key, -1, depth);
                    }
                    break;
                case PdfArray a:
                    for (var i = 0; i < a.Count; i++)
                    {
                        Descend(a[i], owner, a, null, i, depth);
                    }
                    break;
            }
        }

        void Descend(PdfObject item, PdfObjectId? owner, PdfObject container, PdfName? key, int index, int depth)
        {
            switch (item)
            {
                // A dictionary already seen matches no case, so it is neither visited nor walked
                // again. Arrays have no such guard; only the depth limit bounds them.
                case PdfDictionary d when seen.Add(d):
                    visit(d, owner, container, key, index);
                    Walk(d, owner, depth + 1);
                    break;
                case PdfArray a:
                    Walk(a, owner, depth + 1);
                    break;
            }
        }
    }

    /// <summary>The page dictionaries in document order (§7.7.3.2). Every leaf of the
    /// page tree not typed {Pages} counts as a page. Owns its cycle/diamond guard, so a
    /// caller cannot inherit another's.</summary>
    internal static List<PageEntry> CollectPages(PdfFile file)
    {
        var pages = new List<PageEntry>();
        var rootEntry = file.Catalog[PdfName.Pages];
        if (rootEntry is null)
        {
            return pages;
        }
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        Walk(rootEntry, 0);
        return pages;

        void Walk(PdfObject value, int depth)
        {
            // The seen set makes a page node listed twice, or reached through a cycle, count only
            // once.
            if (depth > MaxDepth ||
                SafeResolve(value) is not PdfDictionary node ||
                !seen.Add(node))
            {
                return;
            }
            if (node.GetArray(Cos.Kids) is not { } kids)
            {
                // A leaf counts as a page unless it declares itself an intermediate
                // {Type/Pages} node (§7.7.3.2).
                var isPage = node.GetName(PdfName.Type)?.Equals(PdfName.Pages) != true;
                if (isPage)
                {
                    // Positions are 1-based and follow depth-first kid order.
                    pages.Add(new PageEntry(node, Cos.IdOf(value), pages.Count + 1));
                }
                return;
            }
            foreach (var kid in kids)
            {
                Walk(kid, depth + 1);
            }
        }
    }

    /// <summary>Each reachable dictionary carrying {EF}, with its owner and where it
    /// was found. A dictionary found directly as an indirect object keeps its owner as
    /// its own id; one found inside a container has none.</summary>
    private List<FileSpecEntry> CollectFileSpecs()
    {
        var specs = new List<FileSpecEntry>();
        VisitDictionaries((dictionary, owner, container, key, index) =>
        {
            if (dictionary.ContainsKey(Cos.EF))
            {
                specs.Add(new FileSpecEntry(dictionary, container is null ? owner : null,
                    owner, container, key, index));
            }
        });
        return specs;
    }

    /// <summary>The dictionaries listed in the {AF} array of any reachable dictionary.</summary>
    private HashSet<PdfDictionary> CollectAssociated()
    {
        var specs = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        VisitDictionaries((dictionary, _, _, _, _) =>
        {
            // Both the AF entry and its items may be indirect, so each is resolved. Items that
            // fail to resolve are skipped.
            if (SafeResolve(dictionary[Cos.AF]) is PdfArray a)
            {
                foreach (var item in a)
                {
                    if (SafeResolve(item) is PdfDictionary spec)
                    {
                        specs.Add(spec);
                    }
                }
            }
        });
        return specs;
    }

    /// <summary>Walk from the trailer, collecting each distinct indirect object once.
    /// The output is ordered by object number, so which failures are reported
    /// first and what a cap shows never depend on the traversal's accidental order.
    /// The work queue is iterative, so an adversarial chain neither recurses nor blows
    /// the stack; inline-container depth is capped.</summary>
    private List<(PdfObjectId Id, PdfObject Object)> CollectReachable(PdfFile file)
    {
        // Entries are keyed by object number alone, so a second reference with the same number but
        // another generation is ignored.
        var found = new SortedDictionary<int, (PdfObjectId Id, PdfObject Object)>();
        var queue = new Queue<PdfReference>();
        var tooDeep = false;

        foreach (var (_, value) in file.Trailer)
        {
            Visit(value, 0);
        }

        while (queue.Count > 0)
        {
            var reference = queue.Dequeue();
            // The same reference can be queued several times before it resolves, so it is checked
            // again here. Unresolvable and null targets are never stored.
            if (!found.ContainsKey(reference.Id.Number) &&
                SafeResolve(reference) is { } resolved and not PdfNull)
            {
                found[reference.Id.Number] = (reference.Id, resolved);
                // The flag is reset for each object, so a depth overflow is charged only to the
                // object whose inline structure caused it.
                tooDeep = false;
                // Only a stream's dictionary is walked; its data is never scanned for references.
                Visit(resolved is PdfStream s ? s.Dictionary : resolved, 0);
                if (tooDeep)
                {
                    NoteTooDeep(reference.Id);
                }
            }
        }
        return found.Values.ToList();

        void Visit(PdfObject? value, int depth)
        {
            if (depth > MaxDepth)
            {
                tooDeep = true;
                return;
            }
            switch (value)
            {
                // References are queued, not followed, so recursion depth grows only with inline
                // nesting and never with chains of indirect objects.
                case PdfReference r:
                    if (!found.ContainsKey(r.Id.Number))
                    {
                        queue.Enqueue(r);
                    }
                    break;
                case PdfArray a:
                    foreach (var item in a)
                    {
                        Visit(item, depth + 1);
                    }
                    break;
                case PdfDictionary d:
                    foreach (var (_, item) in d)
                    {
                        Visit(item, depth + 1);
                    }
                    break;
                case PdfStream s:
                    Visit(s.Dictionary, depth + 1);
                    break;
            }
        }
    }
}
