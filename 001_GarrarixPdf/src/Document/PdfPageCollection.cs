using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The pages of a <see cref="PdfDocument"/>, read from its page tree and
/// written back as a flat Kids array on save.
/// </summary>
public sealed class PdfPageCollection : IReadOnlyList<PdfPage>
{
    private readonly PdfDocument document;
    private readonly List<PdfPage> pages;
    // Intermediate tree nodes that are no longer needed, handed to the page tree when it is rewritten.
    private readonly List<int> obsoleteNodes;
    private bool dirty;
    // Whether pages have been added, removed or moved since the tree was read.
    private bool changed;
    private Dictionary<int, PdfPage>? byNumber;

    internal PdfPageCollection(PdfDocument document)
    {
        this.document = document;
        var listing = PdfPageTree.Load(document);
        pages = listing.Pages;
        obsoleteNodes = listing.InteriorNumbers;
        // A page tree read in a non-canonical shape counts as dirty from the start, so Commit
        // rewrites it even if no page is touched.
        dirty = !listing.Canonical;
    }

    public int Count => pages.Count;

    public PdfPage this[int index] => pages[index];

    internal bool IsDirty => dirty;

    internal bool IsChanged => changed;

    /// <summary>Gets the index of a page, or -1 when it is not part of this document.</summary>
    public int IndexOf(PdfPage page) => pages.IndexOf(page);

    /// <summary>
    /// Appends a page of the given size (A4 portrait by default), returning
    /// it so content can be added to it.
    /// </summary>
    public PdfPage Add(PdfPageSize? size = null) => InsertBlank(pages.Count, size);

    /// <summary>Inserts a blank page of the given size at an index.</summary>
    public PdfPage InsertBlank(int index, PdfPageSize? size = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, pages.Count);

        var s = size ?? PdfPageSize.A4;
        var dictionary = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Page,
            [PdfName.MediaBox] = new PdfRectangle(0, 0, s.Width, s.Height).ToPdfArray(),
            [PdfName.Resources] = new PdfDictionary()
        };

        var reference = document.File.Objects.Add(dictionary);
        var page = new PdfPage(document, dictionary, reference);
        InsertPages(index, [page]);
        return page;
    }

    /// <summary>
    /// Appends another document's page, carrying everything it brings along.
    /// </summary>
    public PdfImportReport Append(PdfPage page, PdfImportOptions? options = null) => Insert(pages.Count, page, options);

    /// <summary>
    /// Appends pages of another document, by default every one of them - a
    /// range holds just some.
    /// </summary>
    public PdfImportReport Append(PdfDocument source, Range? pages = null, PdfImportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Pages copied from this same document skip the lock check.
        if (!ReferenceEquals(source, document) && source.File.IsLocked)
        {
            throw new NotSupportedException(
                "Pages of a locked encrypted file cannot be copied: open it with its password or certificate first.");
        }

        // The range is resolved against the source's page count and throws when it falls outside
        // it. GetRange copies the slice first, so a document can append its own pages without the
        // list growing under the copy.
        var (offset, length) = (pages ?? Range.All).GetOffsetAndLength(source.Pages.Count);
        return Insert(this.pages.Count, source.Pages.pages.GetRange(offset, length), options);
    }

    /// <summary>
    /// Inserts another document's page at an index, carrying along the objects
    /// it depends on.
    /// </summary>
    public PdfImportReport Insert(int index, PdfPage page, PdfImportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        return Insert(index, [page], options);
    }

    /// <summary>Inserts pages - possibly from several documents - in one go.</summary>
    public PdfImportReport Insert(int index, IEnumerable<PdfPage> pages, PdfImportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, this.pages.Count);

        // Taking the pages into a list up front reads the sequence once. This also holds when the
        // caller passes this collection itself.
        var incoming = pages.ToList();
        if (incoming.Exists(p => p is null))
        {
            throw new ArgumentNullException(nameof(pages), "The list of pages holds null.");
        }

        options ??= PdfImportOptions.Default;
        // Conflicts are checked before any importer begins, so a failure here copies nothing.
        if (options.FormFields is PdfFieldConflict.Fail)
        {
            PdfFormFields.CheckConflicts(document, incoming);
        }

        var report = new PdfImportReport();
        // One importer per distinct source document, however many of its pages
        // are brought along, so that shared objects are copied once.
        var importers = new List<PdfImporter>();
        foreach (var source in incoming.Select(p => p.Document).Distinct())
        {
            var importer = document.ImporterFor(source);
            importer.Begin(options, report);
            importers.Add(importer);
        }

        var imported = new List<PdfPage>(incoming.Count);
        foreach (var page in incoming)
        {
            // Each page gets the position it will take once inserted. For example, with index 3
            // the third incoming page is imported for position 5.
            imported.Add(document.ImporterFor(page.Document).ImportPage(page, index + imported.Count));
        }

        // Every importer finishes only after all pages are imported, since pages from one source
        // share its importer.
        foreach (var importer in importers)
        {
            importer.Finish();
        }

        // The list gains the pages only after every import has finished, so a failure during
        // import leaves the page order untouched.
        InsertPages(index, imported);
        report.PagesImported = imported.Count;
        return report;
    }

    /// <summary>Removes the page at an index.</summary>
    public void RemoveAt(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, pages.Count);
        RemovePages(index, 1);
    }

    /// <summary>
    /// Removes pages, along with their form widgets, the references that
    /// point at them and their own objects.
    /// </summary>
    public void RemoveRange(Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(pages.Count);
        RemovePages(offset, length);
    }

    private void RemovePages(int offset, int length)
    {
        if (length == 0)
        {
            return;
        }

        var removedNumbers = new HashSet<int>();

        // Removing from the last page backwards keeps the indices of the pages still to be removed
        // valid. It also gives the page labels each page's current position.
        for (var i = offset + length - 1; i >= offset; i--)
        {
            var page = pages[i];
            // Widgets are removed while the page is still in the list.
            PdfFormFields.RemoveWidgetsOf(document, page);
            pages.RemoveAt(i);
            removedNumbers.Add(page.Reference.Id.Number);
            document.PageLabels.OnRemoved(i);
        }

        byNumber = null;
        dirty = changed = true;
        // Whatever still refers to the removed pages.
        PdfPageRemoval.CleanUp(document, removedNumbers);

        // And the pages' objects.
        foreach (var number in removedNumbers)
        {
            document.File.Objects.Remove(number);
        }
    }

    /// <summary>Moves a page from one index to another.</summary>
    public void Move(int from, int to)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(from);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(from, pages.Count);
        ArgumentOutOfRangeException.ThrowIfNegative(to);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(to, pages.Count);

        if (from == to)
        {
            return;
        }

        // The page ends up at index to. For example, Move(0, 2) on [A, B, C] gives [B, C, A]. The
        // lookup by object number is kept, since it does not depend on order.
        var page = pages[from];
        pages.RemoveAt(from);
        pages.Insert(to, page);
        dirty = changed = true;
    }

    /// <summary>
    /// Reorders all the pages: the new order lists, for each position, the
    /// index of the page that should end up there.
    /// </summary>
    public void Reorder(IReadOnlyList<int> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.Count != pages.Count)
        {
            throw new ArgumentException(
                $"The order lists {order.Count} pages, the document has {pages.Count}.", nameof(order));
        }

        // With the count already matched, rejecting out-of-range and repeated indices makes the
        // order a permutation.
        var seen = new bool[pages.Count];
        foreach (var index in order)
        {
            if (index < 0 || index >= pages.Count || seen[index])
            {
                throw new ArgumentException("The order must name every page index exactly once.", nameof(order));
            }

            seen[index] = true;
        }

        // Built before Clear, because the selector reads the old list.
        var reordered = order.Select(i => pages[i]).ToList();
        pages.Clear();
        pages.AddRange(reordered);
        dirty = changed = true;
    }

    public IEnumerator<PdfPage> GetEnumerator() => pages.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Built lazily, and reset whenever pages are inserted or removed.
    /// </summary>
    internal PdfPage? FindByObjectNumber(int number)
    {
        if (byNumber is null)
        {
            byNumber = new Dictionary<int, PdfPage>(pages.Count);
            foreach (var page in pages)
            {
                // When two pages share an object number, the first one keeps the entry.
                byNumber.TryAdd(page.Reference.Id.Number, page);
            }
        }

        return byNumber.GetValueOrDefault(number);
    }

    /// <summary>
    /// Rewrites the page tree when the pages have changed.
    /// </summary>
    internal void Commit()
    {
        if (!dirty)
        {
            return;
        }

        // The obsolete nodes are handed over once and then forgotten. IsChanged stays set after a
        // commit.
        PdfPageTree.Write(document, pages, obsoleteNodes);
        obsoleteNodes.Clear();
        dirty = false;
    }

    private void InsertPages(int index, List<PdfPage> newPages)
    {
        pages.InsertRange(index, newPages);
        byNumber = null;
        // Labels that start after the insertion point move back by the number of new pages.
        document.PageLabels.OnInserted(index, newPages.Count);
        dirty = changed = true;
    }
}
