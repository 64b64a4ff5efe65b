/*
 * Copies one input document, a record, into the combined output. RecordCopy maps source object
 * numbers to output numbers and rewrites each reachable object with renumbered references. Run
 * first claims the numbers that references must land on: the structure root, the page tree root,
 * top level fields, renamed attachments and every page. It then writes the pages and folds the
 * record's structure tree, outlines and catalog parts into writer state that Finish turns into the
 * combined catalog. Shareable objects are rewritten at once and hashed, so identical ones across
 * records are written once; objects of one record are queued, and Drain writes them last.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.FileStructure;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Cos = Garrarix.Pdf.Document.Cos;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Merge;

internal sealed partial class StreamedCombinedWriter
{
    /// <summary>Copies one input record into the combined file.</summary>
    private sealed class RecordCopy
    {
        private readonly StreamedCombinedWriter _writer;
        private readonly PdfDocument _pdf;
        /// <summary>
        /// True for a page that continues the record before it; CopyPageLabels then adds no label
        /// range for it.
        /// </summary>
        private readonly bool _continues;
        /// <summary>
        /// When true, this record's OutputIntents and ViewerPreferences replace whatever an earlier
        /// record set on the writer, so the last such record wins.
        /// </summary>
        private readonly bool _carryCatalog;
        /// <summary>
        /// When given, decides each embedded file's identity in place of AttachmentIdentity.Of;
        /// files with equal identities are written once across records.
        /// </summary>
        private readonly RecordFiles? _recordFiles;
        // Source object number to output number, and whether the copy belongs to this record alone.
        private readonly Dictionary<int, (int Number, bool Unique)> _map = new();
        /// <summary>
        /// Output numbers handed to objects that were referenced while still being rewritten; Copy
        /// writes the finished object under this number instead of choosing another.
        /// </summary>
        private readonly Dictionary<int, int> _pinned = new();
        /// <summary>
        /// Source numbers whose shared rewrite is in progress in Copy; a reference that reaches one
        /// of them again is a cycle.
        /// </summary>
        private readonly HashSet<int> _open = [];
        /// <summary>
        /// Objects numbered now but written later by Drain, each with its source number so
        /// MarkEmbeddedFile can still recognise it.
        /// </summary>
        private readonly Queue<(PdfObject Value, int Target, int Source)> _queue = new();
        /// <summary>
        /// The writer's next parent tree key when this record's structure began; every
        /// StructParent, StructParents and parent tree key of the record is shifted by it. Example:
        /// earlier records used keys 0 to 9 and left the next key at 10, so this record's key 3 is
        /// written as 13.
        /// </summary>
        private long _keyOffset;
        /// <summary>
        /// Set only when the structure tree has an IDTree: the ASCII tagged record count in ten
        /// digits plus a hyphen, so the third tagged record gets "0000000003-". Element IDs, ID
        /// tree names and Headers entries all receive it.
        /// </summary>
        private byte[]? _idPrefix;
        /// <summary>
        /// Destination names an earlier record already holds, mapped to this record's own value for
        /// each; ResolvedDestination uses it to replace links by name with the explicit
        /// destination.
        /// </summary>
        private Dictionary<string, PdfObject>? _resolved;
        /// <summary>
        /// Output numbers of this record's top level form fields, in the order of its Fields array;
        /// CopyForm adds them to the combined form.
        /// </summary>
        private readonly List<int> _topFields = [];
        /// <summary>
        /// Source numbers of streams that file specifications name as embedded files, gathered only
        /// when the security handler treats embedded files apart; MarkEmbeddedFile gives them /Type
        /// /EmbeddedFile.
        /// </summary>
        private readonly HashSet<int> _embeddedFiles = [];
        /// <summary>
        /// The embedded file entries left after skipping files already written and renaming
        /// clashes; CopyNames writes these instead of reading the tree again.
        /// </summary>
        private List<(byte[] Name, PdfObject Value)>? _files;
        /// <summary>
        /// The identity of each entry in _files by its index, so CopyNames can record the written
        /// number under it for later records.
        /// </summary>
        private Dictionary<int, string>? _fileIdentities;

        /// <summary>
        /// Only stores its arguments; all copying happens in Run.
        /// </summary>
        public RecordCopy(StreamedCombinedWriter writer, PdfDocument pdf, bool continues, bool carryCatalog, RecordFiles? recordFiles)
        {
            _writer = writer;
            _pdf = pdf;
            _continues = continues;
            _carryCatalog = carryCatalog;
            _recordFiles = recordFiles;
        }

        public void Run()
        {
            PdfDictionary catalog = _pdf.File.Catalog;
            // The structure tree is opened before anything is rewritten, so _keyOffset and
            // _idPrefix are in place when the first StructParents entry or element ID is copied.
            PdfDictionary? structure = catalog.GetDictionary(StructTreeRoot);
            if (structure is not null)
            {
                BeginStructure(catalog, structure);
            }

            // Marked is a one way flag: any record whose MarkInfo says Marked true sets it for the
            // combined file, and nothing here clears it.
            if (catalog.GetDictionary(MarkInfo)?.Get(Marked) is PdfBoolean { Value: true })
            {
                _writer._marked = true;
            }

            // Language is tracked only over tagged records: the first one's Lang, even null,
            // becomes the candidate, and any later tagged record whose Lang differs by ordinal
            // comparison, null included, marks the languages as mixed.
            if (structure is not null)
            {
                string? lang = Cos.Text(catalog.Get(Lang));
                if (!_writer._langSeen)
                {
                    _writer._langSeen = true;
                    _writer._lang = lang;
                }
                else if (!string.Equals(lang, _writer._lang, StringComparison.Ordinal))
                {
                    _writer._mixedLang = true;
                }
            }

            if (catalog[PdfName.Pages] is PdfReference pagesReference)
            {
                // The record's own page tree root becomes the combined root, so a reference to it
                // is not copied as a separate object.
                _map[pagesReference.Id.Number] = (_writer._pagesRoot, true);
            }

            // These run before any page is copied: destinations fill _resolved, which rewriting
            // the pages' links consults, and fields and files claim numbers and rename entries
            // that page annotations may point at.
            PrepareDestinations(catalog);
            PrepareFields(catalog);
            PrepareFiles(catalog);
            List<PdfPage> pages = _pdf.Pages.ToList();
            // The index within the front or body section where this record's pages begin. For a
            // body record it is the body pages written so far: with 5 pages in all and 2 of them
            // front, a body record starts at 3.
            int start = _writer.Front ? _writer._frontPages : _writer.PageCount - _writer._frontPages;
            int[] targets = new int[pages.Count];
            // Every page is numbered before any is copied, so a link from the first page to a
            // later one resolves through _map to that page's number instead of queuing the page as
            // an ordinary object.
            for (int i = 0; i < pages.Count; i++)
            {
                targets[i] = _writer.New();
                _map[pages[i].Reference.Id.Number] = (targets[i], true);
            }

            for (int i = 0; i < pages.Count; i++)
            {
                // Pages are copied in order, each appended to the current page tree node, so the
                // combined order follows the record's.
                CopyPage(pages[i].Dictionary, targets[i]);
            }

            if (structure is not null)
            {
                // Finishing the structure after the pages means the pages' StructParents keys were
                // shifted by the same offset the parent tree gets.
                FinishStructure(structure);
            }

            PdfDictionary? outlines = catalog.GetDictionary(Outlines);
            if (outlines is not null)
            {
                CopyOutlines(catalog, outlines);
            }

            if (_carryCatalog)
            {
                // Rewritten with sharing, so output intents identical to an earlier record's may
                // resolve to the same objects.
                PdfObject? intents = catalog.Get(OutputIntents);
                _writer._outputIntents = intents is not null ? Rewrite(intents, true, 0, out _) : null;
                PdfObject? preferences = catalog.Get(ViewerPreferences);
                _writer._viewerPreferences = preferences is not null ? Rewrite(preferences, true, 0, out _) : null;
            }

            // Document level parts come after the pages so their references to pages hit the
            // mapped numbers; Drain runs last because these parts, and everything above, may still
            // queue objects.
            CopyDocumentParts(catalog, start, pages.Count);
            Drain();
        }

        /// <summary>Chains the record's top level outline items after those of earlier records.</summary>
        private void CopyOutlines(PdfDictionary catalog, PdfDictionary root)
        {
            // Walks the First and Next chain of the top level; it stops at a repeated item, a
            // missing Next, or an entry that does not resolve to a dictionary.
            var items = new List<(int Source, PdfDictionary Item)>();
            var seen = new HashSet<int>();
            var current = root[PdfName.First] as PdfReference;
            while (current is not null && seen.Add(current.Id.Number) && current.Resolve() is PdfDictionary item)
            {
                items.Add((current.Id.Number, item));
                current = item[PdfName.Of("Next")] as PdfReference;
            }

            // A record without items leaves the outline untouched and allocates nothing.
            if (items.Count == 0)
            {
                return;
            }

            // The first record with items allocates the combined outline root, which all later
            // records share.
            if (_writer._outlines == 0)
            {
                _writer._outlines = _writer.New();
            }

            if (catalog[Outlines] is PdfReference outlinesReference)
            {
                // The record's outline root maps to the combined one, so the Parent of nested
                // items written later points there.
                _map[outlinesReference.Id.Number] = (_writer._outlines, true);
            }

            // All items are numbered before any is rewritten, so references between them, and Prev
            // and Next, resolve to these numbers.
            int[] targets = new int[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                targets[i] = _writer.New();
                _map[items[i].Source] = (targets[i], true);
            }

            PdfName prev = PdfName.Of("Prev");
            PdfName next = PdfName.Of("Next");
            for (int i = 0; i < items.Count; i++)
            {
                // Rewriting copies the item's children and actions; Parent, Prev and Next are then
                // set from the chain rather than the source.
                PdfDictionary copy = RewriteDictionary(items[i].Item, true, 0, out _, false);
                copy[PdfName.Parent] = Ref(_writer._outlines);
                copy[prev] = i > 0
                    ? Ref(targets[i - 1])
                    : _writer._outlinePending is { } pending ? Ref(pending.Number) : null;
                copy[next] = i + 1 < items.Count ? Ref(targets[i + 1]) : null;
                // The last item of the record before waits in _outlinePending; only now, once its
                // Next can point at this record's first item, is it written.
                if (i == 0 && _writer._outlinePending is { } previous)
                {
                    previous.Item[next] = Ref(targets[0]);
                    _writer.Emit(previous.Number, previous.Item);
                    _writer._outlinePending = null;
                }

                // The last item is held back instead of written. Example: a record with items a1
                // and a2 writes a1 and holds a2; the next record's first item b1 gets Prev a2, a2
                // gets Next b1 and is written, and that record's last item is held in turn.
                // WriteOutlines writes whatever is still held.
                if (i + 1 == items.Count)
                {
                    _writer._outlinePending = (copy, targets[i]);
                }
                else
                {
                    _writer.Emit(targets[i], copy);
                }
            }

            if (_writer._outlineFirst == 0)
            {
                _writer._outlineFirst = targets[0];
            }

            _writer._outlineLast = targets[^1];
            // The root's Count is added as its absolute value when it fits an int, so a negative
            // Count adds the same as a positive one; otherwise the number of top level items is
            // added. Example: /Count -4 adds 4, and a missing Count with 3 items adds 3.
            _writer._outlineCount += root.TryGetInteger(PdfName.Count, out long count) && count >= -int.MaxValue && count <= int.MaxValue
                ? Math.Abs(count)
                : items.Count;
        }

        private void BeginStructure(PdfDictionary catalog, PdfDictionary structure)
        {
            // The first tagged record allocates the combined structure root and its single
            // Document element; _tagged counts tagged records and is read below after this
            // increment.
            if (_writer._tagged++ == 0)
            {
                _writer._structRoot = _writer.New();
                _writer._document = _writer.New();
            }

            _keyOffset = _writer._nextKey;
            // Element IDs get a prefix per record so those of different records cannot collide.
            if (structure.ContainsKey(IdTree))
            {
                // Uses the count after the increment, so the first tagged record's prefix is
                // "0000000001-".
                _idPrefix = Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{_writer._tagged:D10}-"));
            }

            if (catalog[StructTreeRoot] is PdfReference rootReference)
            {
                // The record's StructTreeRoot maps to the combined Document element, so elements
                // whose parent was the record's root become children of that element.
                _map[rootReference.Id.Number] = (_writer._document, true);
            }
        }

        private void FinishStructure(PdfDictionary structure)
        {
            // The root's kids as a list: an array as it stands, a single reference as one entry,
            // anything else as none.
            List<PdfObject> kids = structure.Get(PdfName.K) is PdfArray array
                ? array.ToList()
                : structure[PdfName.K] is PdfReference single ? new List<PdfObject> { single } : new List<PdfObject>();

            // A record's own Document element is folded into the combined one.
            if (kids.Count == 1
                && kids[0] is PdfReference only
                && only.Resolve() is PdfDictionary element
                && DocumentRole.Equals(element.GetName(DocumentNames.S))
                && Kids(element) is { } inner)
            {
                // Folding needs exactly one kid, a Document element whose kids are all references;
                // the element then maps to the combined Document so its children's P entries point
                // there.
                _map[only.Id.Number] = (_writer._document, true);
                // Only the first folded Document element supplies attributes; K, P, ID and Pg are
                // left out because the combined element sets its own, and later records'
                // attributes are not kept.
                if (_writer._documentEntries is null)
                {
                    var entries = new PdfDictionary();
                    foreach (var (key, value) in element)
                    {
                        if (!key.Equals(PdfName.K) && !key.Equals(DocumentNames.P) && !key.Equals(PdfName.ID) && !key.Equals(Pg))
                        {
                            entries[key] = Rewrite(value, true, 0, out _);
                        }
                    }

                    _writer._documentEntries = entries;
                }

                // The folded element's kids take its place as the record's top level kids.
                kids = inner;
            }

            foreach (PdfObject kid in kids)
            {
                if (kid is PdfReference kidReference)
                {
                    // Copied without sharing, so each top level element and everything it reaches
                    // are numbered for this record and queued; kids that are not references are
                    // not carried.
                    _writer._documentKids.Add(Copy(kidReference, false, 0, out _));
                }
            }

            var numbers = new List<(long Key, PdfObject Value)>();
            PdfDictionary? parentTree = structure.GetDictionary(ParentTree);
            if (parentTree is not null)
            {
                // The parent tree is flattened however it nests, up to the entry cap.
                CollectNumbers(parentTree, numbers, new HashSet<int>(), MaxTreeEntries, 0);
            }

            // Sorted so the leaf below has ascending keys and its Limits are the first and last
            // key.
            numbers.Sort((a, b) => a.Key.CompareTo(b.Key));
            if (numbers.Count > 0)
            {
                var nums = new PdfArray();
                foreach (var (key, value) in numbers)
                {
                    // Keys shift by _keyOffset to match the shifted StructParents entries; values
                    // are copied without sharing, so each gets this record's own copies.
                    nums.Add(PdfInteger.Of(key + _keyOffset));
                    nums.Add(Rewrite(value, false, 0, out _));
                }

                int number = _writer.New();
                var leaf = new PdfDictionary();
                leaf.Add(DocumentNames.Limits, new PdfArray([PdfInteger.Of(numbers[0].Key + _keyOffset), PdfInteger.Of(numbers[^1].Key + _keyOffset)]));
                leaf.Add(DocumentNames.Nums, nums);
                _writer.Emit(number, leaf);
                // The record's whole parent tree becomes one leaf; because each record's keys
                // start at or above the previous record's next key, the writer's leaves stay in
                // key order for WriteTree.
                _writer._parentTree.Add((numbers[0].Key + _keyOffset, numbers[^1].Key + _keyOffset, number));
            }

            // The next key is the declared ParentTreeNextKey clamped to 0 through int.MaxValue,
            // raised to one past the largest key in use. Example: declared 5 with largest key 7
            // gives 8, and with an offset of 10 the writer's next key becomes 18.
            long nextKey = structure.TryGetInteger(ParentTreeNextKey, out long declared) ? Math.Clamp(declared, 0L, int.MaxValue) : 0L;
            if (numbers.Count > 0 && numbers[^1].Key + 1 > nextKey)
            {
                nextKey = numbers[^1].Key + 1;
            }

            _writer._nextKey = _keyOffset + nextKey;
            // Role and class maps merge key by key, and the first record to define a key keeps it.
            Merge(structure.GetDictionary(RoleMap), ref _writer._roleMap);
            Merge(structure.GetDictionary(ClassMap), ref _writer._classMap);
            PdfArray? namespaces = structure.GetArray(Namespaces);
            if (namespaces is not null)
            {
                foreach (PdfObject entry in namespaces)
                {
                    if (entry is PdfReference namespaceReference)
                    {
                        // Namespaces are copied with sharing, so identical namespace objects from
                        // several records may share one number; the set keeps each number once in
                        // the Namespaces array.
                        int number = Copy(namespaceReference, true, 0, out _);
                        if (_writer._namespaceSet.Add(number))
                        {
                            _writer._namespaces.Add(number);
                        }
                    }
                }
            }

            // The ID tree is kept only when BeginStructure set a prefix, which it does exactly
            // when the tree exists.
            if (_idPrefix is not null && structure.GetDictionary(IdTree) is { } idTree)
            {
                var ids = new List<(byte[] Name, PdfObject Value)>();
                // Names come back already prefixed, so they cannot collide with another record's;
                // they are sorted bytewise as a name tree leaf needs.
                CollectNames(idTree, ids, new HashSet<int>(), MaxTreeEntries, 0, true);
                ids.Sort((a, b) => a.Name.AsSpan().SequenceCompareTo(b.Name.AsSpan()));
                if (ids.Count > 0)
                {
                    var names = new PdfArray();
                    foreach (var (name, value) in ids)
                    {
                        names.Add(new PdfString(name, false));
                        names.Add(Rewrite(value, false, 0, out _));
                    }

                    int number = _writer.New();
                    var leaf = new PdfDictionary();
                    leaf.Add(DocumentNames.Limits, new PdfArray([new PdfString(ids[0].Name, false), new PdfString(ids[^1].Name, false)]));
                    leaf.Add(DocumentNames.Names, names);
                    _writer.Emit(number, leaf);
                    // The leaf's name range is added to the writer's ID tree list, which WriteTree
                    // joins under one root.
                    _writer._idTree.Add((ids[0].Name, ids[^1].Name, number));
                }
            }
        }

        /// <summary>The kids of a structure element when all are references, or null when any is not.</summary>
        private static List<PdfObject>? Kids(PdfDictionary element)
        {
            PdfObject? kids = element.Get(PdfName.K);
            if (kids is null)
            {
                // No K at all gives an empty list, which still allows folding.
                return new List<PdfObject>();
            }

            if (kids is PdfArray array)
            {
                // Any kid that is not a reference, such as a marked content number or a direct
                // dictionary, blocks folding by returning null.
                return array.All(kid => kid is PdfReference) ? array.ToList() : null;
            }

            // A single K that is not a reference, such as a lone integer, also gives null.
            return element[PdfName.K] is PdfReference single ? new List<PdfObject> { single } : null;
        }

        /// <summary>
        /// Copies each key the target lacks, creating the target on first use; a key already
        /// present from an earlier record keeps its value. An empty source still creates an empty
        /// target, which WriteStructureTree leaves out.
        /// </summary>
        private void Merge(PdfDictionary? source, ref PdfDictionary? target)
        {
            if (source is null)
            {
                return;
            }

            target ??= new PdfDictionary();
            foreach (var (key, value) in source)
            {
                if (!target.ContainsKey(key))
                {
                    target[key] = Rewrite(value, true, 0, out _);
                }
            }
        }

        /// <summary>
        /// Caps the entries gathered from any one tree at the record file's object limit.
        /// </summary>
        private int MaxTreeEntries => _pdf.File.Limits.MaxObjects;

        /// <summary>
        /// Gathers a number tree's key and value pairs into one flat list, walking Kids depth
        /// first. A branch deeper than MaxTreeDepth is skipped quietly, while more than max entries
        /// throws InvalidDataException.
        /// </summary>
        private static void CollectNumbers(PdfDictionary node, List<(long Key, PdfObject Value)> nums, HashSet<int> visited, int max, int depth)
        {
            if (depth > MaxTreeDepth)
            {
                return;
            }

            PdfArray? pairs = node.GetArray(DocumentNames.Nums);
            if (pairs is not null)
            {
                // Steps through key and value pairs; a trailing key without a value is ignored.
                for (int i = 0; i + 1 < pairs.Count; i += 2)
                {
                    // Keys must be non negative and fit an int; others are skipped without error.
                    if (pairs[i] is PdfInteger key && key.Value >= 0 && key.Value <= int.MaxValue)
                    {
                        if (nums.Count >= max)
                        {
                            throw new InvalidDataException($"The structure parent tree holds more than {max} entries.");
                        }

                        nums.Add((key.Value, pairs[i + 1]));
                    }
                }
            }

            PdfArray? kids = node.GetArray(PdfName.Kids);
            if (kids is not null)
            {
                foreach (PdfObject kid in kids)
                {
                    // Referenced kids are visited once by object number, which stops cycles and
                    // repeated subtrees; direct kid dictionaries are not tracked.
                    if (kid is PdfReference reference && !visited.Add(reference.Id.Number))
                    {
                        continue;
                    }

                    if (kid.Resolve() is PdfDictionary child)
                    {
                        CollectNumbers(child, nums, visited, max, depth + 1);
                    }
                }
            }
        }

        /// <summary>
        /// The same walk as CollectNumbers for a name tree, keeping keys that resolve to strings.
        /// With prefix true each key gets the record's ID prefix, which needs _idPrefix set;
        /// destination and embedded file callers pass false and get a copy of the raw bytes.
        /// </summary>
        private void CollectNames(PdfDictionary node, List<(byte[] Name, PdfObject Value)> names, HashSet<int> visited, int max, int depth, bool prefix = true)
        {
            if (depth > MaxTreeDepth)
            {
                return;
            }

            PdfArray? pairs = node.GetArray(DocumentNames.Names);
            if (pairs is not null)
            {
                for (int i = 0; i + 1 < pairs.Count; i += 2)
                {
                    if (pairs[i].Resolve() is PdfString name)
                    {
                        if (names.Count >= max)
                        {
                            throw new InvalidDataException($"A name tree holds more than {max} entries.");
                        }

                        names.Add((prefix ? Prefixed(name.Bytes) : name.Bytes.ToArray(), pairs[i + 1]));
                    }
                }
            }

            PdfArray? kids = node.GetArray(PdfName.Kids);
            if (kids is not null)
            {
                foreach (PdfObject kid in kids)
                {
                    if (kid is PdfReference reference && !visited.Add(reference.Id.Number))
                    {
                        continue;
                    }

                    if (kid.Resolve() is PdfDictionary child)
                    {
                        CollectNames(child, names, visited, max, depth + 1, prefix);
                    }
                }
            }
        }

        /// <summary>
        /// Joins the record prefix and an ID. Example: "0000000002-" and "sec1" give
        /// "0000000002-sec1".
        /// </summary>
        private byte[] Prefixed(ReadOnlySpan<byte> id)
        {
            byte[] prefix = _idPrefix!;
            byte[] result = new byte[prefix.Length + id.Length];
            prefix.CopyTo(result, 0);
            id.CopyTo(result.AsSpan(prefix.Length));
            return result;
        }

        /// <summary>
        /// Builds the output page from the source page dictionary under the number Run gave it, and
        /// writes it at once rather than queuing it.
        /// </summary>
        private void CopyPage(PdfDictionary page, int target)
        {
            var copy = new PdfDictionary();
            foreach (var (key, value) in page)
            {
                // The source Parent is dropped; the page gets the combined page tree node below.
                if (key.Equals(PdfName.Parent))
                {
                    continue;
                }

                // A PDF/VT run names the page's part itself.
                if (_writer.VariableData is not null && key.Equals(PdfVtRules.DPart))
                {
                    continue;
                }

                // Contents is copied without sharing, so its streams are numbered for this record;
                // other entries may share, and RewriteEntry shifts StructParents.
                copy[key] = key.Equals(Contents) ? Rewrite(value, false, 0, out _) : RewriteEntry(key, value, true, 0, out _);
            }

            // Inherited attributes go on the page itself, since its parent changes.
            foreach (PdfName key in DocumentNames.Inheritable)
            {
                // Only attributes the page lacks are looked up through its ancestors, since the
                // source ancestors are not copied.
                if (!page.ContainsKey(key) && Cos.Inherited(page, key) is { } inherited)
                {
                    copy[key] = Rewrite(inherited, true, 0, out _);
                }
            }

            if (_writer.VariableData is not null)
            {
                // Comes before Emit because PartPage adds the DPart entry to this copy.
                _writer.PartPage(copy, target);
            }

            // The node is chosen per section; a new one opens whenever the last holds PagesPerNode
            // pages.
            PageNode node = _writer.NodeForPage();
            copy[PdfName.Parent] = Ref(node.Number);
            node.Kids.Add(target);
            node.Count++;
            _writer.PageCount++;
            if (_writer.Front)
            {
                // Front pages are counted apart so body page starts and labels can be offset by
                // them.
                _writer._frontPages++;
            }

            _writer.Emit(target, copy);
        }

        /// <summary>
        /// Writes queued objects in order; writing one may queue more through Copy, so the loop
        /// runs until everything the record reaches is written. Queued objects are rewritten with
        /// sharing, so their own children may still be shared.
        /// </summary>
        private void Drain()
        {
            while (_queue.TryDequeue(out var item))
            {
                Write(item.Value, item.Target, item.Source, true, 0, out _);
            }
        }

        /// <summary>
        /// Writes one queued object under its number. A stream keeps its data and gets a rewritten
        /// dictionary without Length, which EmitStream sets; any other object is rewritten and
        /// emitted.
        /// </summary>
        private void Write(PdfObject value, int target, int source, bool share, int depth, out bool unique)
        {
            if (value is PdfStream stream)
            {
                PdfDictionary dictionary = MarkEmbeddedFile(RewriteDictionary(stream.Dictionary, share, depth, out unique, true), source);
                _writer.EmitStream(target, dictionary, stream);
                return;
            }

            _writer.Emit(target, Rewrite(value, share, depth, out unique));
        }

        /// <summary>
        /// Gives the output number for a referenced object. Objects that belong to this record alone are
        /// queued and written later; others are written now, and identical ones are written once.
        /// </summary>
        private int Copy(PdfReference reference, bool share, int depth, out bool unique)
        {
            int source = reference.Id.Number;
            // A source object already numbered returns the same number, whichever path first
            // numbered it.
            if (_map.TryGetValue(source, out var known))
            {
                unique = known.Unique;
                return known.Number;
            }

            // A reference back into an object still being rewritten gets its number now.
            if (_open.Contains(source))
            {
                // One number per cycle target; later references in the same cycle reuse it.
                if (!_pinned.TryGetValue(source, out int pinned))
                {
                    pinned = _writer.New();
                    _pinned[source] = pinned;
                }

                // Reporting unique makes every object on the cycle's path unshareable, since its
                // bytes depend on this number.
                unique = true;
                return pinned;
            }

            PdfObject value = reference.Resolve();
            if (value is PdfDictionary dictionary)
            {
                // A font the writer shares across records maps to the single shared number, and
                // its objects are written once by WriteSharedFonts.
                if (_writer.Fonts?.Of(dictionary) is { } font)
                {
                    int shared = _writer.SharedFont(font);
                    _map[source] = (shared, false);
                    unique = false;
                    return shared;
                }

                PdfName? type = dictionary.GetName(PdfName.Type);
                if (PdfName.Catalog.Equals(type) || PdfName.Pages.Equals(type))
                {
                    // A reference to a catalog or page tree node of the record goes to the
                    // combined catalog or page tree root.
                    int root = PdfName.Catalog.Equals(type) ? _writer._catalog : _writer._pagesRoot;
                    _map[source] = (root, true);
                    unique = true;
                    return root;
                }
            }

            // The object gets its own number and waits in the queue when sharing is off, the
            // nesting is past MaxShareDepth, or IsUnique ties it to one place; the depth cap also
            // bounds recursion, since queued objects restart at depth zero.
            if (!share || depth > MaxShareDepth || IsUnique(value))
            {
                int own = _writer.New();
                _map[source] = (own, true);
                _queue.Enqueue((value, own, source));
                unique = true;
                return own;
            }

            // Marked open for the rewrite so a reference back to it is caught above.
            _open.Add(source);
            PdfObject rewritten;
            var stream = value as PdfStream;
            if (stream is not null)
            {
                // The stream's dictionary is rewritten now; its data stays as the source holds it.
                rewritten = MarkEmbeddedFile(RewriteDictionary(stream.Dictionary, true, depth + 1, out unique, true), source);
                // Deferred data cannot be hashed, so such a stream is never shared.
                unique |= stream.IsDeferred;
            }
            else
            {
                rewritten = Rewrite(value, true, depth + 1, out unique);
            }

            _open.Remove(source);
            // If something inside referred back to this object, it is written under the number
            // that reference already used.
            if (_pinned.Remove(source, out int pinnedNumber))
            {
                _map[source] = (pinnedNumber, true);
                Emit(pinnedNumber, rewritten, stream, null);
                unique = true;
                return pinnedNumber;
            }

            // Anything unique inside makes the whole object unique to this record, so it is
            // written at once under a new number and never hashed.
            if (unique)
            {
                int own = _writer.New();
                _map[source] = (own, true);
                Emit(own, rewritten, stream, null);
                return own;
            }

            // Streams hash their rewritten dictionary, the word stream and the raw data; other
            // objects are serialized into the scratch buffer, and those bytes go to Emit so the
            // object is not serialized twice.
            byte[]? bytes = null;
            byte[] hash;
            if (stream is not null)
            {
                hash = Hash((PdfDictionary)rewritten, stream);
            }
            else
            {
                _writer._scratch.ResetWrittenCount();
                PdfObjectWriter.Write(_writer._scratch, rewritten);
                bytes = _writer._scratch.WrittenSpan.ToArray();
                hash = SHA256.HashData(bytes);
            }

            // The lookup key is the first 16 bytes of the SHA-256 hash.
            UInt128 key = Key(hash);
            if (_writer._shared.TryGetValue(key, out int existing))
            {
                // An identical object is already written; this source maps to it and nothing new
                // is written.
                _map[source] = (existing, false);
                return existing;
            }

            int copyNumber = _writer.New();
            _map[source] = (copyNumber, false);
            // Past MaxShared entries objects are still written but no longer remembered, so later
            // duplicates of them are written again.
            if (_writer._shared.Count < MaxShared)
            {
                _writer._shared[key] = copyNumber;
            }

            Emit(copyNumber, rewritten, stream, bytes);
            return copyNumber;
        }

        /// <summary>
        /// Writes a rewritten object as a stream when a source stream is given, otherwise as a
        /// plain object using the bytes from hashing when there are any.
        /// </summary>
        private void Emit(int target, PdfObject rewritten, PdfStream? stream, byte[]? bytes)
        {
            if (stream is not null)
            {
                _writer.EmitStream(target, (PdfDictionary)rewritten, stream);
                return;
            }

            _writer.Emit(target, rewritten, bytes);
        }

        /// <summary>
        /// Hashes the serialized dictionary, then the literal "stream", then the raw data, so two
        /// streams match only when both their dictionary bytes and their data agree.
        /// </summary>
        private static byte[] Hash(PdfDictionary dictionary, PdfStream stream)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(PdfObjectWriter.ToBytes(dictionary));
            hash.AppendData("stream"u8);
            hash.AppendData(stream.RawData.Span);
            return hash.GetHashAndReset();
        }

        /// <summary>
        /// A stream is unique when it carries StructParent or StructParents. A dictionary is unique
        /// for a type in UniqueTypes or when it has StructParent, StructParents, Rect, P or Pg.
        /// Anything else may be shared.
        /// </summary>
        private static bool IsUnique(PdfObject value)
        {
            if (value is PdfStream stream)
            {
                return stream.Dictionary.ContainsKey(DocumentNames.StructParent) || stream.Dictionary.ContainsKey(DocumentNames.StructParents);
            }

            if (value is PdfDictionary dictionary)
            {
                PdfName? type = dictionary.GetName(PdfName.Type);
                return type is not null && Array.IndexOf(UniqueTypes, type) >= 0
                    || dictionary.ContainsKey(DocumentNames.StructParent)
                    || dictionary.ContainsKey(DocumentNames.StructParents)
                    || dictionary.ContainsKey(Rect)
                    || dictionary.ContainsKey(DocumentNames.P)
                    || dictionary.ContainsKey(Pg);
            }

            return false;
        }

        /// <summary>
        /// Returns a copy of a value with every reference renumbered through Copy, and reports in
        /// unique whether anything inside belongs to this record alone.
        /// </summary>
        private PdfObject Rewrite(PdfObject value, bool share, int depth, out bool unique)
        {
            unique = false;
            if (value is PdfReference reference)
            {
                return Ref(Copy(reference, share, depth, out unique));
            }

            if (value is PdfArray array)
            {
                var items = new List<PdfObject>(array.Count);
                foreach (PdfObject item in array)
                {
                    items.Add(Rewrite(item, share, depth, out bool itemUnique));
                    // An array is unique when any of its items is.
                    unique |= itemUnique;
                }

                return new PdfArray(items);
            }

            if (value is PdfStream)
            {
                // A stream met directly rather than through a reference cannot stand inside
                // another object, so it becomes null.
                return PdfNull.Instance;
            }

            if (value is PdfDictionary dictionary)
            {
                return RewriteDictionary(dictionary, share, depth, out unique, false);
            }

            // Other values pass through unchanged.
            return value;
        }

        /// <summary>
        /// skipLength drops Length from stream dictionaries, whose length is written anew. Each
        /// entry goes through RewriteEntry unless it is a named destination that resolves to this
        /// record's own target.
        /// </summary>
        private PdfDictionary RewriteDictionary(PdfDictionary dictionary, bool share, int depth, out bool unique, bool skipLength)
        {
            unique = false;
            var copy = new PdfDictionary();
            foreach (var (key, value) in dictionary)
            {
                if (skipLength && key.Equals(PdfName.Length))
                {
                    continue;
                }

                PdfObject? destination = ResolvedDestination(dictionary, key, value);
                if (destination is not null)
                {
                    copy[key] = Rewrite(destination, share, depth, out bool destinationUnique);
                    unique |= destinationUnique;
                    continue;
                }

                if (_writer._crypt is { EmbeddedFilesDiffer: true } && EmbeddedFileStreams.IsStreamKey(key))
                {
                    // Streams named as embedded files are noted before the entry is rewritten, so
                    // MarkEmbeddedFile can tag them when they are written.
                    EmbeddedFileStreams.Collect(key, value, _embeddedFiles);
                }

                copy[key] = RewriteEntry(key, value, share, depth, out bool entryUnique);
                unique |= entryUnique;
            }

            if (_idPrefix is not null && copy[PdfName.ID] is PdfString id && dictionary.ContainsKey(DocumentNames.S))
            {
                // A dictionary with S, such as a structure element, has its ID prefixed so IDs
                // from different records stay apart in the combined ID tree.
                copy[PdfName.ID] = new PdfString(Prefixed(id.Bytes), id.IsHex);
            }

            return copy;
        }

        private PdfObject RewriteEntry(PdfName key, PdfObject value, bool share, int depth, out bool unique)
        {
            // Structure parent keys move by the record's offset in the combined parent tree.
            if ((key.Equals(DocumentNames.StructParent) || key.Equals(DocumentNames.StructParents)) && value.Resolve() is PdfInteger index)
            {
                // A shifted key is unique to this record, so a dictionary holding it is never
                // shared.
                unique = true;
                return PdfInteger.Of(index.Value + _keyOffset);
            }

            if (_idPrefix is not null && key.Equals(Headers) && value.Resolve() is PdfArray headers)
            {
                // Headers lists IDs of other elements; its string entries get the same prefix as
                // the IDs they name, and the whole array counts as unique.
                unique = true;
                return new PdfArray(headers.Select(header => header.Resolve() is PdfString id
                    ? new PdfString(Prefixed(id.Bytes), id.IsHex)
                    : Rewrite(header, share, depth, out _)));
            }

            return Rewrite(value, share, depth, out unique);
        }

        /// <summary>
        /// Gathers the record's embedded files. A file an earlier record already carries is pointed at,
        /// and a name already taken is replaced by a numbered one.
        /// </summary>
        private void PrepareFiles(PdfDictionary catalog)
        {
            PdfDictionary? tree = catalog.GetDictionary(DocumentNames.Names)?.GetDictionary(EmbeddedFiles);
            if (tree is null)
            {
                return;
            }

            var entries = new List<(byte[] Name, PdfObject Value)>();
            // Names stay raw here, since the prefix applies only to element IDs.
            CollectNames(tree, entries, new HashSet<int>(), MaxTreeEntries, 0, false);
            // One NameTree for embedded files serves all records and holds the names already
            // taken.
            if (!_writer._nameTrees.TryGetValue(EmbeddedFiles, out NameTree? names))
            {
                names = new NameTree();
                _writer._nameTrees.Add(EmbeddedFiles, names);
            }

            _files = new List<(byte[] Name, PdfObject Value)>();
            foreach (var (name, value) in entries)
            {
                string text = new PdfString(name, false).ToText();
                // An identity lets the same attachment in several records be written once.
                string? identity = _recordFiles is not null ? _recordFiles.Identity(text, value) : AttachmentIdentity.Of(text, value);
                // An attachment an earlier record already wrote is skipped; its file specification
                // maps to the written number unless already mapped, so this record's references to
                // it reach the earlier copy.
                if (identity is not null && _writer._files.TryGetValue(identity, out int written))
                {
                    if (value is PdfReference existing && !_map.ContainsKey(existing.Id.Number))
                    {
                        _map[existing.Id.Number] = (written, false);
                    }

                    continue;
                }

                if (identity is not null)
                {
                    (_fileIdentities ??= new Dictionary<int, string>())[_files.Count] = identity;
                }

                // A free name is kept as it is and claimed.
                if (names.Keys.Add(KeyText(name)))
                {
                    _files.Add((name, value));
                    continue;
                }

                // A taken name gets a numbered one in file name form, resuming from the tree's
                // Next counter. Example: "report.pdf" taken becomes "report-2.pdf", and the next
                // clash on that name starts at 3.
                string free = FreeName(text, names.Keys, true, names.Next);
                // The claimed text is replaced by the Latin-1 reading of the bytes actually
                // written, the form KeyText gives every other key.
                names.Keys.Remove(free);
                byte[] freeBytes = new PdfString(free).Bytes.ToArray();
                names.Keys.Add(KeyText(freeBytes));
                // The file specification is renamed to match its new name.
                if (value is PdfReference reference
                    && !_map.ContainsKey(reference.Id.Number)
                    && reference.Resolve() is PdfDictionary specification)
                {
                    // A shallow copy of the specification with F and UF renamed is queued under a
                    // new number that the original maps to, so every reference in this record
                    // reaches the renamed copy.
                    var renamed = new PdfDictionary();
                    foreach (var (key, entry) in specification)
                    {
                        renamed[key] = entry;
                    }

                    renamed[FileNameKey] = new PdfString(free);
                    renamed[UnicodeFileNameKey] = new PdfString(free);
                    int number = _writer.New();
                    _map[reference.Id.Number] = (number, true);
                    _queue.Enqueue((renamed, number, reference.Id.Number));
                }

                _files.Add((freeBytes, value));
            }
        }

        private void PrepareDestinations(PdfDictionary catalog)
        {
            // Both the Dests name tree and the older catalog Dests dictionary are read.
            PdfDictionary? tree = catalog.GetDictionary(DocumentNames.Names)?.GetDictionary(DocumentNames.Dests);
            PdfDictionary? legacy = catalog.GetDictionary(DocumentNames.Dests);
            if (tree is null && legacy is null)
            {
                return;
            }

            var own = new List<string>();

            // A name an earlier record holds stays with it; this record's links to that name go straight to its own destination.
            void Take(string name, PdfObject value)
            {
                if (_writer._destinationNames.Contains(name))
                {
                    (_resolved ??= new Dictionary<string, PdfObject>(StringComparer.Ordinal)).TryAdd(name, value);
                    return;
                }

                own.Add(name);
            }

            if (tree is not null)
            {
                var entries = new List<(byte[] Name, PdfObject Value)>();
                CollectNames(tree, entries, new HashSet<int>(), MaxTreeEntries, 0, false);
                foreach (var (name, value) in entries)
                {
                    Take(KeyText(name), value);
                }
            }

            foreach (var (name, value) in legacy ?? new PdfDictionary())
            {
                Take(KeyText(name.Bytes), value);
            }

            // This record's names are claimed only after both sources are read, so a name in both
            // its tree and its Dests dictionary does not count as an earlier record's.
            _writer._destinationNames.UnionWith(own);
        }

        private void PrepareFields(PdfDictionary catalog)
        {
            PdfArray? fields = catalog.GetDictionary(DocumentNames.AcroForm)?.GetArray(DocumentNames.Fields);
            if (fields is null)
            {
                return;
            }

            foreach (PdfObject entry in fields)
            {
                // Skips entries that are not references, fields already numbered, and entries that
                // do not resolve to dictionaries.
                if (entry is not PdfReference reference
                    || _map.ContainsKey(reference.Id.Number)
                    || reference.Resolve() is not PdfDictionary field)
                {
                    continue;
                }

                // The field is numbered and mapped now, so widget annotations met while copying
                // pages refer to the same output field.
                int number = _writer.New();
                _map[reference.Id.Number] = (number, true);
                _topFields.Add(number);
                PdfDictionary source = field;
                string? name = Cos.Text(field.Get(DocumentNames.T));
                // Top level fields of the same name would become one field; a later one is renamed.
                if (!string.IsNullOrEmpty(name) && !_writer._fieldNames.Add(name))
                {
                    // A shallow copy takes the new T and the source field stays as it is. Example:
                    // a second top level field named "Name" becomes "Name_2", and that name is
                    // claimed too.
                    source = new PdfDictionary();
                    foreach (var (key, value) in field)
                    {
                        source[key] = value;
                    }

                    source[DocumentNames.T] = new PdfString(FreeName(name, _writer._fieldNames, false));
                }

                // Either the copy or the source is queued and written under the mapped number by
                // Drain.
                _queue.Enqueue((source, number, reference.Id.Number));
            }
        }

        private PdfObject? ResolvedDestination(PdfDictionary dictionary, PdfName key, PdfObject value)
        {
            // Applies only to a Dest entry or to D inside a GoTo action, and only when _resolved
            // exists.
            if (_resolved is null
                || !key.Equals(DocumentNames.Dest)
                   && (!key.Equals(DocumentNames.D) || !DocumentNames.GoTo.Equals(dictionary.GetName(DocumentNames.S))))
            {
                return null;
            }

            // A named destination may be a name or a string; either is read as Latin-1 text.
            string? name = value.Resolve() switch
            {
                PdfName pdfName => KeyText(pdfName.Bytes),
                PdfString text => KeyText(text.Bytes),
                _ => null,
            };
            if (name is null || !_resolved.TryGetValue(name, out PdfObject? target))
            {
                return null;
            }

            PdfObject resolved = target.Resolve();
            // A destination dictionary contributes its D array; any other value is used as it
            // stands, and the caller rewrites it so it points into this record's pages.
            return resolved is PdfDictionary destination ? destination.Get(DocumentNames.D) : resolved;
        }

        /// <summary>
        /// Adds /Type /EmbeddedFile to a noted embedded file stream that has no type; an existing
        /// Type stays.
        /// </summary>
        private PdfDictionary MarkEmbeddedFile(PdfDictionary dictionary, int source)
        {
            if (_embeddedFiles.Contains(source) && !dictionary.ContainsKey(PdfName.Type))
            {
                dictionary[PdfName.Type] = EmbeddedFile;
            }

            return dictionary;
        }

        /// <summary>
        /// Folds the record's name trees, form, optional content, page labels and associated files
        /// into the writer.
        /// </summary>
        private void CopyDocumentParts(PdfDictionary catalog, int start, int pageCount)
        {
            CopyNames(catalog);
            CopyForm(catalog);
            CopyLayers(catalog);
            CopyPageLabels(catalog, start, pageCount);
            foreach (PdfObject entry in catalog.GetArray(Af) ?? new PdfArray())
            {
                if (entry is PdfReference reference)
                {
                    // Associated files are copied with sharing, and the writer lists each output
                    // number once.
                    int number = Copy(reference, true, 0, out _);
                    if (_writer._associatedSet.Add(number))
                    {
                        _writer._associated.Add(number);
                    }
                }
            }
        }

        /// <summary>
        /// Name tree and Dests values are references in the output, so a direct value is written as
        /// its own object.
        /// </summary>
        private int ValueNumber(PdfObject value)
        {
            if (value is PdfReference reference)
            {
                return Copy(reference, true, 0, out _);
            }

            int number = _writer.New();
            _writer.Emit(number, Rewrite(value, true, 0, out _));
            return number;
        }

        private void CopyNames(PdfDictionary catalog)
        {
            PdfDictionary? names = catalog.GetDictionary(DocumentNames.Names);
            if (names is not null)
            {
                foreach (var (kind, value) in names)
                {
                    if (value.Resolve() is not PdfDictionary tree)
                    {
                        continue;
                    }

                    bool files = EmbeddedFiles.Equals(kind);
                    // Embedded files were gathered and renamed beforehand.
                    List<(byte[] Name, PdfObject Value)> entries = files
                        ? _files ?? new List<(byte[] Name, PdfObject Value)>()
                        : new List<(byte[] Name, PdfObject Value)>();
                    if (!files)
                    {
                        // Other kinds are gathered raw from the record's tree.
                        CollectNames(tree, entries, new HashSet<int>(), MaxTreeEntries, 0, false);
                    }

                    if (entries.Count == 0)
                    {
                        continue;
                    }

                    // One tree per kind serves all records.
                    if (!_writer._nameTrees.TryGetValue(kind, out NameTree? target))
                    {
                        target = new NameTree();
                        _writer._nameTrees.Add(kind, target);
                    }

                    bool destinations = DocumentNames.Dests.Equals(kind);
                    // The position in the entries list, matching the indices kept in
                    // _fileIdentities.
                    int index = -1;
                    foreach (var (name, entry) in entries)
                    {
                        index++;
                        string key = KeyText(name);
                        byte[] written = name;
                        if (!files)
                        {
                            if (destinations)
                            {
                                // A destination name keeps the target of the record that first had it.
                                if (_resolved?.ContainsKey(key) ?? false)
                                {
                                    // The earlier record's target for this name stands and this
                                    // record's links were already redirected, so the entry is
                                    // dropped.
                                    continue;
                                }

                                if (!target.Keys.Add(key))
                                {
                                    // A destination name repeated within the combined tree is
                                    // written once, for the first record that had it.
                                    continue;
                                }
                            }
                            else if (!target.Keys.Add(key))
                            {
                                // Other kinds rename a clash in plain form, such as "Script" to
                                // "Script_2", and claim the text of the written bytes.
                                string free = FreeName(new PdfString(name, false).ToText(), target.Keys, false);
                                target.Keys.Remove(free);
                                written = new PdfString(free).Bytes.ToArray();
                                target.Keys.Add(KeyText(written));
                            }
                        }

                        // The value is written under its own number and referenced from the leaf.
                        int number = ValueNumber(entry);
                        target.Entries.Add((written, number));
                        if (files && _fileIdentities is not null && _fileIdentities.TryGetValue(index, out string? identity))
                        {
                            // The first number written for an identity is kept, so later records
                            // point at this attachment.
                            _writer._files.TryAdd(identity, number);
                        }
                    }
                }
            }

            PdfDictionary? legacy = catalog.GetDictionary(DocumentNames.Dests);
            if (legacy is not null)
            {
                _writer._legacyDestinations ??= new PdfDictionary();
                foreach (var (name, value) in legacy)
                {
                    // Older Dests merge by name: names redirected to an earlier record's target
                    // and names already present are skipped, so the first record's entry stands.
                    if (_resolved?.ContainsKey(KeyText(name.Bytes)) != true && !_writer._legacyDestinations.ContainsKey(name))
                    {
                        _writer._legacyDestinations[name] = Ref(ValueNumber(value));
                    }
                }
            }
        }

        private void CopyForm(PdfDictionary catalog)
        {
            PdfDictionary? form = catalog.GetDictionary(DocumentNames.AcroForm);
            if (form is null)
            {
                return;
            }

            // Any record with a form gives the combined file one.
            _writer._form ??= new PdfDictionary();
            // The field numbers claimed by PrepareFields go into the combined Fields array in
            // record order.
            _writer._fields.AddRange(_topFields);
            foreach (var (key, value) in form)
            {
                // Fields is built from _topFields, and XFA is not carried.
                if (key.Equals(DocumentNames.Fields) || key.Equals(Xfa))
                {
                    continue;
                }

                if (key.Equals(CalculationOrder))
                {
                    foreach (PdfObject entry in value.Resolve() as PdfArray ?? new PdfArray())
                    {
                        if (entry is PdfReference reference)
                        {
                            // Calculation order entries are appended per record and copied without
                            // sharing.
                            _writer._calculationOrder.Add(Ref(Copy(reference, false, 0, out _)));
                        }
                    }

                    continue;
                }

                if (key.Equals(DocumentNames.DR))
                {
                    MergeResources(value);
                }
                else if (key.Equals(DocumentNames.NeedAppearances))
                {
                    // NeedAppearances is set when any record sets it.
                    _writer._needAppearances |= value.Resolve() is PdfBoolean { Value: true };
                }
                else if (key.Equals(SigFlags))
                {
                    // Only the two low flag bits are kept and combined over all records. Example:
                    // flags 1 in one record and 2 in another give 3.
                    _writer._sigFlags |= value.Resolve() is PdfInteger flags ? flags.Value & 3 : 0;
                }
                else if (!_writer._form.ContainsKey(key))
                {
                    // Any other form key keeps the first record's value.
                    _writer._form[key] = Rewrite(value, true, 0, out _);
                }
            }
        }

        /// <summary>
        /// Merges default form resources by category: a resource name already present keeps its
        /// earlier value, and a category that is not a dictionary is copied only when absent.
        /// </summary>
        private void MergeResources(PdfObject value)
        {
            if (value.Resolve() is not PdfDictionary resources)
            {
                return;
            }

            _writer._formResources ??= new PdfDictionary();
            foreach (var (category, entry) in resources)
            {
                if (entry.Resolve() is not PdfDictionary entries)
                {
                    if (!_writer._formResources.ContainsKey(category))
                    {
                        _writer._formResources[category] = Rewrite(entry, true, 0, out _);
                    }

                    continue;
                }

                if (_writer._formResources.Get(category) is not PdfDictionary merged)
                {
                    merged = new PdfDictionary();
                    _writer._formResources[category] = merged;
                }

                foreach (var (name, item) in entries)
                {
                    if (!merged.ContainsKey(name))
                    {
                        merged[name] = Rewrite(item, true, 0, out _);
                    }
                }
            }
        }

        private void CopyLayers(PdfDictionary catalog)
        {
            PdfDictionary? properties = catalog.GetDictionary(DocumentNames.OCProperties);
            if (properties is null)
            {
                return;
            }

            PdfDictionary? config = properties.GetDictionary(DocumentNames.D);
            // Visibility follows the default configuration: with BaseState OFF only groups in ON
            // are visible, otherwise every group except those in OFF.
            bool baseOff = DocumentNames.OFF.Equals(config?.GetName(DocumentNames.BaseState));
            // These sets hold source numbers, compared with each group's source reference below.
            HashSet<int> on = Numbers(config?.GetArray(DocumentNames.ON));
            HashSet<int> off = Numbers(config?.GetArray(DocumentNames.OFF));
            foreach (PdfObject entry in properties.GetArray(DocumentNames.OCGs) ?? new PdfArray())
            {
                if (entry is not PdfReference reference || reference.Resolve() is not PdfDictionary)
                {
                    continue;
                }

                // Groups are copied with sharing, so an identical group from two records may map
                // to one number, which is listed once.
                int layer = Copy(reference, true, 0, out _);
                if (!_writer._layerSet.Add(layer))
                {
                    continue;
                }

                _writer._layers.Add(layer);
                bool visible = baseOff ? on.Contains(reference.Id.Number) : !off.Contains(reference.Id.Number);
                if (!visible)
                {
                    // A hidden group stays hidden in the combined default configuration.
                    _writer._layersOff.Add(layer);
                }
            }

            if (config is null)
            {
                return;
            }

            // The first record with a configuration name supplies it.
            if (_writer._layerConfigName is null && config.Get(DocumentNames.Name) is PdfString configName)
            {
                _writer._layerConfigName = configName;
            }

            foreach (PdfObject entry in config.GetArray(DocumentNames.Order) ?? new PdfArray())
            {
                PdfObject rewritten = Rewrite(entry, true, 0, out _);
                // Order entries and radio groups are compared by their serialized rewritten form,
                // so an entry another record already gave is not repeated.
                if (_writer._layerOrderSeen.Add(Serialized(rewritten)))
                {
                    _writer._layerOrder.Add(rewritten);
                }
            }

            foreach (PdfObject entry in config.GetArray(RadioGroups) ?? new PdfArray())
            {
                PdfObject rewritten = Rewrite(entry, true, 0, out _);
                if (_writer._radioGroupsSeen.Add(Serialized(rewritten)))
                {
                    _writer._radioGroups.Add(rewritten);
                }
            }

            foreach (PdfObject entry in config.GetArray(ViewerNames.Locked) ?? new PdfArray())
            {
                if (entry is PdfReference locked)
                {
                    // Locked groups are listed once by output number.
                    int layer = Copy(locked, true, 0, out _);
                    if (!_writer._layersLocked.Contains(layer))
                    {
                        _writer._layersLocked.Add(layer);
                    }
                }
            }

            foreach (PdfObject entry in config.GetArray(ViewerNames.AS) ?? new PdfArray())
            {
                if (entry.Resolve() is not PdfDictionary usage)
                {
                    continue;
                }

                PdfName? usageEvent = usage.GetName(ViewerNames.Event);
                if (usageEvent is null)
                {
                    // Usage entries without an Event are skipped.
                    continue;
                }

                PdfObject? categoryValue = usage.Get(ViewerNames.Category);
                PdfObject? category = categoryValue is not null ? Rewrite(categoryValue, true, 0, out _) : null;
                string key = Serialized(category);
                // Usage entries group by event and serialized category; matching entries from all
                // records share one list of groups, each group once.
                int index = _writer._autoStates.FindIndex(state => state.Event.Equals(usageEvent) && Serialized(state.Category) == key);
                if (index < 0)
                {
                    _writer._autoStates.Add((usageEvent, category, new List<int>()));
                    index = _writer._autoStates.Count - 1;
                }

                List<int> states = _writer._autoStates[index].States;
                foreach (PdfObject group in usage.GetArray(DocumentNames.OCGs) ?? new PdfArray())
                {
                    if (group is PdfReference groupReference)
                    {
                        int layer = Copy(groupReference, true, 0, out _);
                        if (!states.Contains(layer))
                        {
                            states.Add(layer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The source object numbers of the array's references; other items are ignored and a null
        /// array gives an empty set.
        /// </summary>
        private static HashSet<int> Numbers(PdfArray? array)
        {
            var numbers = new HashSet<int>();
            foreach (int number in (array ?? new PdfArray()).OfType<PdfReference>().Select(reference => reference.Id.Number))
            {
                numbers.Add(number);
            }

            return numbers;
        }

        private void CopyPageLabels(PdfDictionary catalog, int start, int pageCount)
        {
            // A page that continues a record opens no range.
            if (_continues || pageCount == 0)
            {
                return;
            }

            List<(long Index, PdfObject Label)>? labels = null;
            PdfDictionary? tree = catalog.GetDictionary(DocumentNames.PageLabels);
            if (tree is not null)
            {
                var numbers = new List<(long Key, PdfObject Value)>();
                CollectNumbers(tree, numbers, new HashSet<int>(), MaxTreeEntries, 0);
                // Labels for pages beyond the record's page count, and values that are not
                // dictionaries, are dropped.
                numbers.RemoveAll(entry => entry.Key >= pageCount || entry.Value.Resolve() is not PdfDictionary);
                if (numbers.Count > 0)
                {
                    numbers.Sort((a, b) => a.Key.CompareTo(b.Key));
                    // Label dictionaries are copied without sharing, keyed by page index within
                    // the record.
                    labels = numbers
                        .Select(entry => (entry.Key, Rewrite(entry.Value.Resolve(), false, 0, out _)))
                        .ToList();
                    // Page labels are written only when some record has its own.
                    _writer._labelled = true;
                }
            }

            // An entry is added even without labels, so WritePageLabels can give such a record
            // decimal numbers from its first page.
            _writer._labels.Add((_writer.Front, start, labels));
        }
    }

    /// <summary>
    /// The entries and taken keys of one name tree kind, gathered across records.
    /// </summary>
    private sealed class NameTree
    {
        /// <summary>
        /// Name bytes and the output number of each value; WriteNameTree sorts them.
        /// </summary>
        public List<(byte[] Name, int Object)> Entries { get; } = [];

        /// <summary>
        /// Latin-1 texts of the names already taken, compared ordinally.
        /// </summary>
        public HashSet<string> Keys { get; } = new(StringComparer.Ordinal);

        // Where to begin looking for a number to append, per name. Resuming from the last one keeps
        // a tree of N colliding entries at O(N) suffix checks instead of O(N²).
        public Dictionary<string, int> Next { get; } = new(StringComparer.Ordinal);
    }
}
