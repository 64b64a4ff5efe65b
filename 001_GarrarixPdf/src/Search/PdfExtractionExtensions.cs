using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Search;

public static class PdfExtractionExtensions
{
    /// <summary>
    /// The table holds each entry only as long as its document lives, so caching an extractor here
    /// never keeps a document from being collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PdfDocument, SharedExtractor> Shared = new();

    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");

    /// <summary>
    /// The extractor a document shares with its callers. It remembers the structure
    /// root it was built against and the edit stamp last checked, so that a changed
    /// page set or structure tree leads to a new extractor.
    /// </summary>
    private sealed class SharedExtractor
    {
        public PdfExtractor Extractor { get; set; }
        public PdfObject StructureRoot { get; set; }
        public long CheckedAt { get; set; }
        public Lock Gate { get; } = new();

        public SharedExtractor()
        {
        }
    }

    /// <summary>
    /// Returns the document's shared extractor. With <paramref name="options"/> other than the
    /// default ones a separate extractor is returned, which is not shared.
    /// </summary>
    public static PdfExtractor Extractor(this PdfDocument document, ExtractionOptions options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // One SharedExtractor per document; the gate below serialises every caller of that
        // document.
        SharedExtractor shared = Shared.GetValue(document, _ => new SharedExtractor());
        using Lock.Scope @lock = shared.Gate.EnterScope();
        // Built before the options check, so a separate extractor also gets the document's current
        // page set.
        List<PageInfo> pages = PagesOf(document);

        // Compared by reference: an options object equal in value to the default one still gets
        // its own unshared extractor.
        if (options is not null && !ReferenceEquals(options, ExtractionOptions.Default))
        {
            return new PdfExtractor(document.File, pages, options);
        }

        PdfObject root = document.File.Catalog.Get(StructTreeRoot);
        PdfExtractor result = shared.Extractor;

        // Rebuild when there is no extractor, the pages changed, the structure root object was
        // replaced, or the tree already read has since been edited. HasReadStructure goes first so
        // an extractor that never read the tree skips the edit check.
        if (result is null || !SamePages(result.Pages, pages) ||
            !ReferenceEquals(shared.StructureRoot, root) ||
            result.HasReadStructure &&
            StructureEdited(shared, result, document.File, root))
        {
            // The previous extractor, possibly null, is passed to the new one.
            result = new PdfExtractor(document.File, pages, ExtractionOptions.Default, shared.Extractor)
            {
                TrackStructureEdits = true
            };
            shared.Extractor = result;
            shared.StructureRoot = root;
            // Records the edit stamp at build time, so the next call can skip the tree check when
            // nothing has been edited since.
            shared.CheckedAt = PdfEditStamp.Edits;
        }

        return result;
    }

    /// <summary>
    /// True when the structure tree the extractor read is older than the file or than the newest
    /// edit in the tree. A clean result is remembered through CheckedAt; an edited one is not,
    /// because the caller rebuilds and resets it.
    /// </summary>
    private static bool StructureEdited(
        SharedExtractor shared,
        PdfExtractor extractor,
        PdfFile file,
        PdfObject structureRoot)
    {
        // Without a dictionary root, or with no tree read yet, there is nothing to compare, so it
        // counts as unedited.
        if (structureRoot is not PdfDictionary root || extractor.Structure is not { } tree)
        {
            return false;
        }

        if (file.ReplacedStamp > tree.ReadAt)
        {
            return true;
        }

        long stamp = PdfEditStamp.Edits;

        // The edit stamp has not moved since the last clean check, so no tree can have changed and
        // the tree is not checked.
        if (stamp == shared.CheckedAt)
        {
            return false;
        }
        bool edited = StructureTree.NewestStamp(root) > tree.ReadAt;

        if (edited)
        {
            return true;
        }

        // Saved only after a clean check, so a later call with the same stamp can return early.
        shared.CheckedAt = stamp;

        return false;
    }

    private static List<PageInfo> PagesOf(PdfDocument document)
    {
        PdfPageCollection pages = document.Pages;
        List<PageInfo> result = new(pages.Count);

        foreach (PdfPage page in pages)
        {
            // Resources may be inherited from an ancestor in the page tree, so they are looked up
            // through it rather than read from the page alone.
            PdfDictionary resources = PdfValue.Dictionary(Cos.Inherited(page.Dictionary, PdfName.Resources));
            result.Add(new PageInfo(page.Dictionary, resources, page.MediaBox, page.CropBox, page.Rotation));
        }

        return result;
    }

    /// <summary>
    /// Dictionaries and resources are compared by reference and the boxes and rotation by value. A
    /// page whose dictionary or resources were swapped for equal content still counts as changed.
    /// Order matters: two reordered pages differ.
    /// </summary>
    private static bool SamePages(IReadOnlyList<PageInfo> left, List<PageInfo> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (int i = 0; i < left.Count; i++)
        {
            if (!ReferenceEquals(left[i].Dictionary, right[i].Dictionary) ||
                !ReferenceEquals(left[i].Resources, right[i].Resources) ||
                left[i].MediaBox != right[i].MediaBox ||
                left[i].CropBox != right[i].CropBox ||
                left[i].Rotation != right[i].Rotation)
            {
                return false;
            }
        }

        return true;
    }

    // --- text -------------------------------------------------------

    /// <summary>
    /// Extracts every page's text in the given <paramref name="mode"/>, using the shared
    /// extractor unless other <paramref name="options"/> are given.
    /// </summary>
    public static string ExtractText(
        this PdfDocument document,
        TextMode mode = TextMode.ReadingOrder,
        ExtractionOptions options = null)
    {
        return document.Extractor(options).ExtractText(mode);
    }

    // --- images -----------------------------------------------------

    /// <summary>Enumerates every page's images, using the shared extractor unless other <paramref name="options"/> are given.</summary>
    public static IEnumerable<ExtractedImage> ExtractImages(this PdfDocument document, ExtractionOptions options = null)
    {
        return document.Extractor(options).ExtractImages();
    }

    /// <summary>
    /// Enumerates every page's images asynchronously, using the shared extractor unless
    /// other <paramref name="options"/> are given. <paramref name="cancellationToken"/>
    /// is checked before each page, so a long document can be abandoned without
    /// waiting for its last page.
    /// </summary>
    public static IAsyncEnumerable<ExtractedImage> ExtractImagesAsync(
        this PdfDocument document,
        ExtractionOptions options = null,
        CancellationToken cancellationToken = default)
    {
        // The extractor is fetched now, not when enumeration starts, so the images come from the
        // extractor current at call time.
        return ImagesAsync(document.Extractor(options), cancellationToken);
    }

    // --- page extension methods ------------------------------------
    //
    // they reach the document's extractor through a weak table rather than
    // through new members on the document and page types.

    /// <summary>
    /// Extracts everything the page draws: its styled text runs, the lines they
    /// form, the vector graphics, and the embedded images and the effective space
    /// each one is painted in.
    /// </summary>
    public static ExtractedPage Extract(this PdfPage page, ExtractionOptions options = null)
    {
        ArgumentNullException.ThrowIfNull(page);

        int index = page.Index;

        // A negative index marks a page no longer in its document.
        if (index < 0)
        {
            throw new ArgumentException("The page was removed from its document.", nameof(page));
        }

        return page.Document.Extractor(options).GetPage(index);
    }

    /// <summary>Extracts <paramref name="page"/>'s styled text runs.</summary>
    public static IReadOnlyList<TextRun> TextRuns(this PdfPage page, ExtractionOptions options = null)
    {
        return page.Extract(options).TextRuns;
    }

    /// <summary>
    /// Extracts the lines <paramref name="page"/>'s text forms in the given <paramref name="mode"/>.
    /// </summary>
    public static IReadOnlyList<TextLine> TextLines(
        this PdfPage page,
        TextMode mode = TextMode.ReadingOrder,
        ExtractionOptions options = null)
    {
        return page.Extract(options).GetLines(mode);
    }

    /// <summary>Extracts <paramref name="page"/>'s text in the given <paramref name="mode"/>.</summary>
    public static string ExtractText(
        this PdfPage page,
        TextMode mode = TextMode.ReadingOrder,
        ExtractionOptions options = null)
    {
        return page.Extract(options).GetText(mode);
    }

    /// <summary>Reads the text inside <paramref name="region"/> on <paramref name="page"/>.</summary>
    public static string TextIn(
        this PdfPage page,
        PdfRectangle region,
        ExtractionOptions options = null)
    {
        return page.Extract(options).TextIn(region);
    }

    /// <summary>
    /// Finds the bordered and the borderless tables on <paramref name="page"/>.
    /// </summary>
    public static IReadOnlyList<DetectedTable> DetectTables(
        this PdfPage page,
        TableDetectionOptions tableOptions = null,
        ExtractionOptions options = null)
    {
        return page.Extract(options).DetectTables(tableOptions);
    }

    /// <summary>Extracts <paramref name="page"/>'s embedded images.</summary>
    public static IReadOnlyList<ExtractedImage> ExtractImages(this PdfPage page, ExtractionOptions options = null)
    {
        return page.Extract(options).Images;
    }

    /// <summary>
    /// Extraction itself is synchronous. Yielding after each page hands control back between pages,
    /// and cancellation is checked only between pages, never inside one.
    /// </summary>
    private static async IAsyncEnumerable<ExtractedImage> ImagesAsync(
        PdfExtractor extractor,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        for (int i = 0; i < extractor.PageCount; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (ExtractedImage image in extractor.GetPage(i).Images)
            {
                yield return image;
            }

            await Task.Yield();
        }
    }
}
