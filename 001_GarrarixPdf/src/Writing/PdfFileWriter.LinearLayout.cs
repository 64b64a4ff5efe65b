using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;
namespace Garrarix.Pdf.Writing;
/// <summary>
/// Writes a parsed document back to bytes.
///
/// <para>
/// The trailer's <c>Encrypt</c> entry either points at a new encryption dictionary, is
/// re-emitted verbatim when the file stays encrypted as it was opened, or is left out when the
/// encryption has been removed. When a new encryption is applied, an <c>ID</c> array standing
/// for the permanent file identifier is created when the file has none.
/// </para>
/// </summary>
internal sealed partial class PdfFileWriter
{
    private sealed partial record PlannedObject
    {
        public void Deconstruct(out int Number, out int Generation, out PdfObject? Value,
            out ObjectSource Source, out bool Changed, out bool Cold, out bool ObjectStream)
        {
            Number = this.Number;
            Generation = this.Generation;
            Value = this.Value;
            Source = this.Source;
            Changed = this.Changed;
            Cold = this.Cold;
            ObjectStream = this.ObjectStream;
        }
    }
    private sealed record PlannedStream(int Number, List<PdfFileWriter.PlannedObject> Members);

    /// <summary>
    /// The placement of the objects of a linearized file into the parts of the file.
    /// </summary>
    private sealed class LinearLayout
    {
        /// <summary>The page objects in page order.</summary>
        public List<PdfObjectId> Pages { get; } = [];

        /// <summary>Part 4: the document catalogue and the objects needed to open the document.</summary>
        public List<PdfObjectId> Part4 { get; } = [];

        /// <summary>Part 6: the first page together with the objects it uses.</summary>
        public List<PdfObjectId> Part6 { get; } = [];

        /// <summary>Part 7: the other pages and their objects.</summary>
        public List<PdfObjectId> Part7 { get; } = [];

        /// <summary>Part 8: the objects used by more than one page.</summary>
        public List<PdfObjectId> Part8 { get; } = [];

        /// <summary>Part 9: all remaining objects.</summary>
        public List<PdfObjectId> Part9 { get; } = [];

        /// <summary>The part holding the outline objects, where they start and how many there are.</summary>
        public (int number, int count, int length)? Outlines { get; set; }

        /// <summary>How many objects each page has in its part.</summary>
        public int[] PageObjectCounts { get; set; } = [];

        /// <summary>The indices in part 8 used by each page other than the first.</summary>
        public List<int>[] SharedOfPage { get; set; } = [];
    }

    /// <summary>
    /// How the objects of the document move when they are packed into object streams.
    /// </summary>
    private sealed class LinearPacking
    {
        /// <summary>The packed object streams with the objects each holds.</summary>
        public Dictionary<PdfObjectId, List<PdfObjectId>> Streams { get; } = [];

        /// <summary>The object stream each packed object was assigned to.</summary>
        public Dictionary<PdfObjectId, PdfObjectId> ContainerOf { get; } = [];
    }

    /// <summary>
    /// Where an object is referenced from: the trailer, a key of the document catalogue, a
    /// page object, a thumbnail of a page object, or something further away.
    /// </summary>
    private readonly record struct ObjectUser(UserKind Kind, int Page, PdfName? Key);

    /// <summary>The objects, the object users and the layout of a linearized file.</summary>
    private sealed partial class LinearGraph
    {
        private readonly PdfFileWriter _writer;

        /// <summary>Objects that replace or add to those of the source file.</summary>
        private readonly Dictionary<PdfObjectId, PdfObject?> _overrides = [];
        private readonly HashSet<int> _oldLinearization;
        private readonly Dictionary<PdfObjectId, HashSet<ObjectUser>> _users = [];
        private readonly Dictionary<ObjectUser, List<PdfObjectId>> _objectsOf = [];
        private long _links;
        private long _linkBudget;

        /// <summary>The objects of the result.</summary>
        public Dictionary<PdfObjectId, PdfObject> Objects { get; } = [];

        /// <summary>The trailer dictionary of the output file.</summary>
        public PdfDictionary Trailer { get; }

        /// <summary>The page objects in page order.</summary>
        public List<PdfObjectId> Pages { get; } = [];

        /// <summary>The catalogue object.</summary>
        public PdfObjectId CatalogId { get; private set; }

        /// <summary>The outlines dictionary, if the catalogue has one.</summary>
        public PdfObjectId? OutlinesId { get; private set; }

        public LinearGraph(PdfFileWriter writer)
        {
            _writer = writer;
            // Old linearization object numbers are read once here; Value uses them to drop those
            // objects unless they were edited.
            _oldLinearization = LinearizationObjects(_writer._file);
            Trailer = [];
        }

        /// <summary>The objects that belong to page <paramref name="page" />.</summary>
        public List<PdfObjectId> ObjectsOfPage(int page)
            => _objectsOf[new ObjectUser(UserKind.Page, page, null)];

        /// <summary>How many users reference the object.</summary>
        public int UserCount(PdfObjectId id) => _users.TryGetValue(id, out var users) ? users.Count : 0;

        /// <summary>Whether the object is the thumbnail of some page.</summary>
        public bool HasThumbnailUser(PdfObjectId id)
            => _users.TryGetValue(id, out var users)
                && users.Any((ObjectUser user) => user.Kind == UserKind.Thumbnail);

        /// <summary>
        /// Gathers the trailer, the catalogue, the pages, the objects and their users of the
        /// output file.
        /// </summary>
        public void Build()
        {
            var file = _writer._file;
            foreach (var (key, value) in file.Trailer)
            {
                // Keys listed in SectionKeys are never copied from the source trailer.
                if (Array.IndexOf(PdfFileWriter.SectionKeys, key) >= 0)
                {
                    continue;
                }
                Trailer.Add(key, value);
            }
            // Encrypt is dropped first and set again only for a new or kept encryption. When
            // encryption is removed, neither branch runs and the output has no Encrypt entry.
            Trailer.Remove(PdfName.Encrypt);
            if (_writer._newEncryption)
            {
                // Negative object numbers mark objects made here rather than read from the source:
                // -1 is the new encryption dictionary and -2 a lifted outlines dictionary. Value
                // finds them only through _overrides, because any other number at or below zero
                // gives null.
                var encryptId = new PdfObjectId(-1, 0);
                _overrides[encryptId] = (PdfObject)_writer._crypt!.Dictionary;
                Trailer[PdfName.Encrypt] = new PdfReference(encryptId, null);
                // Anything other than a two-element array, including a missing ID, is replaced,
                // because new encryption needs the file identifier.
                if (Trailer.Get(PdfName.ID) is not PdfArray { Count: 2 })
                {
                    // Both halves of the new identifier hold the same 16 random bytes.
                    var seed = Crypto.Random(16);
                    Trailer[PdfName.ID] = new PdfArray([PdfString.Wrap(seed, hex: false),
                        PdfString.Wrap(seed.ToArray(), hex: false)]);
                }
            }
            else if (_writer._keep
                && file.Trailer[PdfName.Encrypt] is { } encrypt)
            {
                Trailer[PdfName.Encrypt] = encrypt;
            }
            if (Trailer[PdfName.Root] is not PdfReference root
                || Value(root.Id) is not PdfDictionary catalog)
            {
                throw new InvalidOperationException(
                    "The file has no document catalog, so it cannot be linearized.");
            }
            CatalogId = root.Id;
            catalog = (PdfDictionary)_writer.ValueFor(root.Id.Number, catalog);
            // A direct outlines dictionary becomes an object of its own.
            if (catalog[PdfFileWriter.OutlinesKey] is PdfDictionary outlines)
            {
                var out0 = new PdfObjectId(-2, 0);
                _overrides[out0] = (PdfObject)outlines;
                // The catalogue is cloned before its Outlines entry is changed, so the dictionary
                // it was read from stays as it was.
                catalog = catalog.Clone();
                catalog[PdfFileWriter.OutlinesKey] = new PdfReference(out0, null);
            }
            // The catalogue goes into _overrides so that later lookups through Value see the
            // version holding the outlines reference.
            _overrides[root.Id] = (PdfObject)catalog;
            CollectPages(catalog);
            if (Pages.Count == 0)
            {
                throw new InvalidOperationException("A file without pages cannot be linearized.");
            }
            // OutlinesId is set only when the reference resolves to an object that is carried
            // over.
            if (catalog[PdfFileWriter.OutlinesKey] is PdfReference reference
                && Value(reference.Id) is not null)
            {
                OutlinesId = reference.Id;
            }
            CollectObjects();
            CollectUsers(catalog);
        }

        /// <summary>
        /// Assigns every object of the result to one of the parts of the linearization, in the
        /// order they are written.
        /// </summary>
        public LinearLayout Place()
        {
            var page = new LinearLayout();
            page.Pages.AddRange(Pages);
            var trailerOnly = new List<PdfObjectId>();
            var catalogOnly = new List<PdfObjectId>();
            var outlineable = new List<PdfObjectId>();
            var first = new HashSet<PdfObjectId>();
            var shared = new List<PdfObjectId>();
            var firstThumb = new HashSet<PdfObjectId>();
            var sharedThumb = new List<PdfObjectId>();
            var outlines = new List<PdfObjectId>();
            var untouched = new HashSet<PdfObjectId>();
            var orphans = new List<PdfObjectId>();
            foreach (var id in Objects.Keys)
            {
                if (!_users.TryGetValue(id, out var users))
                {
                    orphans.Add(id);
                    continue;
                }
                var fromTrailer = false;
                var fromCatalog = false;
                var pageObjects = 0;
                var pageThumbs = 0;
                var others = 0;
                var fromOutlines = false;
                var unknown = false;
                foreach (var user in users)
                {
                    switch (user.Kind)
                    {
                        case UserKind.TrailerKey:
                            if (PdfName.Encrypt.Equals(user.Key))
                            {
                                fromTrailer = true;
                            }
                            else
                            {
                                others++;
                            }
                            continue;
                        case UserKind.Thumbnail:
                            pageThumbs++;
                            continue;
                        case UserKind.RootKey:
                            if (Array.IndexOf(PdfFileWriter.OpenDocumentKeys, user.Key) >= 0)
                            {
                                fromTrailer = true;
                            }
                            else if (PdfFileWriter.OutlinesKey.Equals(user.Key))
                            {
                                fromOutlines = true;
                            }
                            else
                            {
                                others++;
                            }
                            continue;
                        case UserKind.Page:
                            if (user.Page == 0)
                            {
                                fromCatalog = true;
                            }
                            else
                            {
                                pageObjects++;
                            }
                            continue;
                        default:
                            unknown = true;
                            continue;
                    }
                }
                // An object with a user of an unlisted kind goes into none of the lists below.
                if (unknown)
                {
                    continue;
                }
                // The first matching branch wins. Outline use outranks everything, then use by the
                // trailer or the opening keys, then use by the first page, which is page index 0.
                if (fromOutlines)
                {
                    outlines.Add(id);
                }
                else if (fromTrailer)
                {
                    trailerOnly.Add(id);
                }
                else if (fromCatalog && others == 0 && pageObjects == 0 && pageThumbs == 0)
                {
                    catalogOnly.Add(id);
                }
                else if (fromCatalog)
                {
                    outlineable.Add(id);
                }
                else if (pageObjects == 1 && pageThumbs <= 1)
                {
                    first.Add(id);
                }
                else if (pageObjects > 1)
                {
                    shared.Add(id);
                }
                else if (pageThumbs == 1 && others == 0)
                {
                    firstThumb.Add(id);
                }
                else if (pageThumbs > 1)
                {
                    sharedThumb.Add(id);
                }
                else
                {
                    untouched.Add(id);
                }
            }
            // The outlines go with the first page in part 6 only when PageMode is UseOutlines;
            // otherwise they go into part 9.
            var first4Outlines = OutlinesId is not null
                && Objects[CatalogId] is PdfDictionary { } firstCatalog
                && firstCatalog.Get(PdfFileWriter.PageModeKey)?.Resolve() is PdfName { } mode
                && mode.Equals(PdfName.Of("UseOutlines"));
            page.Part4.Add(CatalogId);
            page.Part4.AddRange(trailerOnly);
            page.Part6.Add(Pages[0]);
            // The first page is excluded here because it was already added on the line above.
            page.Part6.AddRange(catalogOnly.Where((PdfObjectId id) => id != Pages[0]));
            page.Part6.AddRange(outlineable);
            if (first4Outlines)
            {
                // The tuple is part, start index and count. For example, with 5 objects already in
                // part 6 and 3 outline objects, it becomes (6, 5, 3).
                page.Outlines = (6, page.Part6.Count, PlaceOutlines(page.Part6, outlines));
            }
            var counts = new int[Pages.Count];
            // Page 0 counts all of part 6, including any outline objects placed there.
            counts[0] = page.Part6.Count;
            for (var index = 1; index < Pages.Count; index++)
            {
                page.Part7.Add(Pages[index]);
                first.Remove(Pages[index]);
                // Each later page's count starts at 1 for the page object itself.
                counts[index] = 1;
                foreach (var id in _objectsOf[new ObjectUser(UserKind.Page, index, null)])
                {
                    // Remove succeeds only once, so an object is placed under a single page even
                    // if the page lists it twice.
                    if (first.Remove(id))
                    {
                        page.Part7.Add(id);
                        counts[index]++;
                    }
                }
            }
            page.PageObjectCounts = counts;
            page.Part8.AddRange(shared);
            var part9 = new List<PdfObjectId>();
            if (_objectsOf.TryGetValue(
                new ObjectUser(UserKind.RootKey, 0, PdfName.Pages), out var pageTree))
            {
                // Page tree objects reached from the catalogue's Pages key open part 9.
                foreach (var id in pageTree)
                {
                    if (untouched.Remove(id))
                    {
                        part9.Add(id);
                    }
                }
            }
            for (var index = 0; index < Pages.Count; index++)
            {
                if (_objectsOf.TryGetValue(
                    new ObjectUser(UserKind.Thumbnail, index, null), out var thumbs))
                {
                    foreach (var id in thumbs)
                    {
                        if (firstThumb.Remove(id))
                        {
                            part9.Add(id);
                        }
                    }
                }
            }
            part9.AddRange(sharedThumb);
            // Outline start indices in part 9 count on from the start of part 7. For example, 10
            // objects in part 7, 4 in part 8 and 3 already in part 9 give a start of 17.
            var part67 = page.Part7.Count + page.Part8.Count;
            if (!first4Outlines && OutlinesId is not null)
            {
                page.Outlines = (9, part67 + part9.Count, PlaceOutlines(part9, outlines));
            }
            // Taking the untouched objects in Objects order keeps the output order independent of
            // HashSet enumeration.
            part9.AddRange(Objects.Keys.Where(untouched.Contains));
            part9.AddRange(orphans);
            page.Part9.AddRange(part9);
            // Indices of the objects of parts 6 and 8, in part order.
            var newNumber = new Dictionary<PdfObjectId, int>();
            // Numbering runs on from part 6 into part 8. With 5 objects in part 6, the first part
            // 8 object gets index 5.
            foreach (var id in page.Part6.Concat(page.Part8))
            {
                newNumber[id] = newNumber.Count;
            }
            page.SharedOfPage = new List<int>[Pages.Count];
            // The first page has no shared-object list, because its objects all sit in part 6.
            page.SharedOfPage[0] = [];
            for (var index = 1; index < Pages.Count; index++)
            {
                var shareds = new List<int>();
                foreach (var id in _objectsOf[new ObjectUser(UserKind.Page, index, null)])
                {
                    // Only objects with more than one user that were placed in part 6 or part 8
                    // are listed as shared.
                    if (_users[id].Count > 1 && newNumber.TryGetValue(id, out var number))
                    {
                        shareds.Add(number);
                    }
                }
                page.SharedOfPage[index] = shareds;
            }
            return page;
        }

        private static bool IsPage(PdfObject? value)
            => value is PdfDictionary { } dictionary && PdfName.Page.Equals(dictionary.GetName(PdfName.Type));

        /// <summary>
        /// Places the outlines dictionary first in the part, followed by the other outline
        /// objects; returns how many objects were placed.
        /// </summary>
        private int PlaceOutlines(List<PdfObjectId> part, List<PdfObjectId> outlines)
        {
            // Callers reach this only when OutlinesId is set.
            var anchor = OutlinesId!.Value;
            part.Add(anchor);
            var count = 1;
            foreach (var id in outlines)
            {
                // The outlines dictionary may also be in the list; it is skipped so that it
                // appears only once, at the front.
                if (id != anchor)
                {
                    part.Add(id);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The value of an object in the output, or <see langword="null" /> when the object is
        /// not carried over.
        /// </summary>
        private PdfObject? Value(PdfObjectId id)
        {
            if (_overrides.TryGetValue(id, out var replaced))
            {
                return replaced;
            }
            // Numbers at or below zero are reserved for generated objects, which only _overrides
            // can supply.
            if (id.Number <= 0)
            {
                return null;
            }
            var file = _writer._file;
            var value = file.Resolve(id);
            // Dropped from the output: null objects, cross-reference and object streams, objects
            // of the old linearization that were not edited, and the source encryption dictionary
            // once it is replaced or removed.
            if (value is PdfNull
                || PdfFileWriter.IsXrefStream(value)
                || PdfFileWriter.IsObjectStream(value)
                || (_oldLinearization.Contains(id.Number) && !file.IsChanged(id.Number))
                || (id.Number == _writer._sourceEncryptNumber
                    && (_writer._newEncryption || _writer._removeEncryption)))
            {
                return null;
            }
            return value;
        }
    }
}
