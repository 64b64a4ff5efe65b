using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using PdfObject = Garrarix.Pdf.Objects.PdfObject;
using PdfArray = Garrarix.Pdf.Objects.PdfArray;
using PdfDictionary = Garrarix.Pdf.Objects.PdfDictionary;
using PdfReference = Garrarix.Pdf.Objects.PdfReference;

namespace Garrarix.Pdf.Document;

// A tag tree is only as good as the agreement between its structure elements, page
// StructParents, marked-content reference dictionaries and MCIDs.
internal sealed class ConvertTags
{
    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
    private static readonly PdfName StructElem = PdfName.Of("StructElem");
    private static readonly PdfName ParentTree = PdfName.Of("ParentTree");
    private static readonly PdfName ParentTreeNextKey = PdfName.Of("ParentTreeNextKey");
    private static readonly PdfName MarkInfo = PdfName.Of("MarkInfo");
    private static readonly PdfName Marked = PdfName.Of("Marked");
    private static readonly PdfName Mcr = PdfName.Of("MCR");
    private static readonly PdfName Mcid = PdfName.Of("MCID");
    private static readonly PdfName Pg = PdfName.Of("Pg");
    private static readonly PdfName S = PdfName.Of("S");
    private static readonly PdfName P = PdfName.Of("P");
    private static readonly PdfName K = PdfName.Of("K");
    private static readonly PdfName Alt = PdfName.Of("Alt");
    private static readonly PdfName Lang = PdfName.Of("Lang");
    private static readonly PdfName Tabs = PdfName.Of("Tabs");

    private readonly PdfDocument _document;
    private readonly PdfDictionary _root;
    private readonly PdfReference _rootReference;
    private readonly PdfDictionary _documentElement;
    private readonly PdfReference _documentReference;
    private readonly PdfArray _documentKids = new();
    private readonly List<PdfArray> _parents = [];
    private readonly Dictionary<PdfReference, int> _pageKeys = new();

    /// <summary>
    /// Builds the root and a single Document element before any page is marked, so every element
    /// from AddElement hangs under one Document node. The catalog gets /Lang only when the language
    /// has non-blank text, and that text is trimmed.
    /// </summary>
    public ConvertTags(PdfDocument document, string language)
    {
        _document = document;
        _root = new PdfDictionary
        {
            [PdfName.Type] = StructTreeRoot
        };
        _rootReference = document.File.AddObject(_root);

        _documentElement = new PdfDictionary
        {
            [PdfName.Type] = StructElem,
            [S] = PdfName.Of("Document"),
            [P] = _rootReference,
            [K] = _documentKids
        };
        _documentReference = document.File.AddObject(_documentElement);
        // The root is added before its /K is known because the Document element needs the root's
        // reference as its /P. The root's /K is filled in afterwards.
        _root[K] = _documentReference;

        PdfDictionary catalog = document.File.Catalog;
        catalog[StructTreeRoot] = _rootReference;
        // Replaces any /MarkInfo already in the catalog.
        catalog[MarkInfo] = new PdfDictionary { [Marked] = PdfBoolean.True };
        if (!string.IsNullOrWhiteSpace(language))
        {
            catalog[Lang] = new PdfString(language.Trim());
        }
    }

    /// <summary>
    /// Elements become kids of the Document element in call order, so the call order is the logical
    /// reading order.
    /// </summary>
    public PdfReference AddElement(string type, string? alternateText = null)
    {
        var element = new PdfDictionary
        {
            [PdfName.Type] = StructElem,
            [S] = PdfName.Of(type),
            [P] = _documentReference,
            [K] = new PdfArray()
        };
        // Alt is per element, because a figure's description names its own image and
        // a document-level fallback would describe whichever came last.
        if (alternateText is not null)
        {
            element[Alt] = new PdfString(alternateText);
        }

        PdfReference reference = _document.File.AddObject(element);
        _documentKids.Add(reference);
        return reference;
    }

    // Marks the current page for the drawing it is about to receive and returns the
    // property dictionary for its marked-content sequence. The page's ParentTree entry
    // and the element's marked-content reference must never disagree.
    public PdfDictionary Mark(PdfPage page, PdfReference element)
    {
        // A page's first mark takes the next ParentTree key, which is the number of pages marked
        // so far. The first page gets 0 and the second gets 1.
        if (!_pageKeys.TryGetValue(page.Reference, out int pageKey))
        {
            pageKey = _parents.Count;
            _parents.Add(new PdfArray());
            _pageKeys[page.Reference] = pageKey;
            page.Dictionary[DocumentNames.StructParents] = PdfInteger.Of(pageKey);
            // The tab order follows the structure tree rather than the geometry.
            page.Dictionary[Tabs] = S;
        }

        PdfArray parent = _parents[pageKey];
        // The MCID is the element's index in the page's parent array, so parent[mcid] always names
        // the element that the MCR points back from. The third mark on a page gets MCID 2. Read
        // the count before adding to the array.
        int mcid = parent.Count;
        parent.Add(element);

        // Expects an element from AddElement, whose /K is an array. Any other reference fails the
        // cast.
        var elementDictionary = (PdfDictionary)element.Resolve();
        ((PdfArray)elementDictionary[K]).Add(new PdfDictionary
        {
            [PdfName.Type] = Mcr,
            [Pg] = page.Reference,
            [Mcid] = PdfInteger.Of(mcid)
        });

        // The caller must open the marked-content sequence with this dictionary. Otherwise the
        // MCID stored in the MCR points at no content.
        return new PdfDictionary { [Mcid] = PdfInteger.Of(mcid) };
    }

    // Run once, after every page that will be marked has been marked.
    public void Finish()
    {
        // With three marked pages, the keys are 0..2 and ParentTreeNextKey is 3.
        var numbers = new SortedDictionary<long, PdfObject>();
        for (int i = 0; i < _parents.Count; i++)
        {
            numbers[i] = _document.File.AddObject(_parents[i]);
        }

        var tree = new PdfDictionary();
        PdfNameTree.WriteNumbers(tree, numbers);
        _root[ParentTree] = _document.File.AddObject(tree);
        _root[ParentTreeNextKey] = PdfInteger.Of(_parents.Count);
    }
}
