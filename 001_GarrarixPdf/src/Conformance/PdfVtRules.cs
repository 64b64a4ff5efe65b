/*
 * Validates a document against the PDF/VT rules, reporting each violation through the validation
 * run as a requirement-level finding. Check runs two independent passes: the XMP identification
 * properties and the document part hierarchy. The hierarchy pass resolves the catalog's DPartRoot
 * and walks the DPart tree depth-first with Walk, which records structural faults, the leaves in
 * traversal order and the deepest level reached. That depth is then checked against RecordLevel,
 * and the leaf page ranges are mapped onto page numbers to check ordering, coverage and each
 * page's back-link. ClauseOf turns each rule name into the clause cited in the report.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// PDF/VT: its requirements are ISO 16612-2:2010, with documents arranged as <c>DPart</c> (document part) records
/// across the objects of the document.
/// </summary>
internal static class PdfVtRules
{
    /// <summary>
    /// XMP namespace under which GTS_PDFVTVersion and GTS_PDFVTModDate are looked up.
    /// </summary>
    internal const string PdfvtIdNs = "http://www.npes.org/pdfvt/ns/id/";
    /// <summary>
    /// Clause cited for the hierarchy rules listed in ClauseOf; every other rule cites
    /// Iso16612Clause.
    /// </summary>
    internal const string DocumentPartsClause = "ISO 32000-2:2020 14.12";
    internal const string Iso16612Clause = "ISO 16612-2:2010";

    internal static readonly PdfName DPartRoot = PdfName.Of("DPartRoot");
    internal static readonly PdfName DPartRootNode = PdfName.Of("DPartRootNode");
    internal static readonly PdfName DPart = PdfName.Of("DPart");
    internal static readonly PdfName DParts = PdfName.Of("DParts");
    internal static readonly PdfName Start = PdfName.Of("Start");
    internal static readonly PdfName End = PdfName.Of("End");
    internal static readonly PdfName Dpm = PdfName.Of("DPM");
    internal static readonly PdfName RecordLevel = PdfName.Of("RecordLevel");
    internal static readonly PdfName NodeNameList = PdfName.Of("NodeNameList");

    /// <summary>
    /// Accepted values of pdfxid:GTS_PDFXVersion, compared ordinally after trimming, so letter case
    /// must match exactly.
    /// </summary>
    private static readonly string[] BaseParts = { "PDF/X-4", "PDF/X-4p" };

    /// <summary>
    /// Shared reporting signature, so the passes and Walk can report without knowing the standard's
    /// name or the severity.
    /// </summary>
    private delegate void FailHandler(
        string rule, string message, int? page = null, PdfObjectId? objectRef = null);

    /// <summary>Checks a document against PDF/VT: the XMP identification and the document part hierarchy.</summary>
    public static void Check(ValidationRun run, PdfVtConformance standard)
    {
        // Captures run and standard so every failure carries the standard's name, the clause from
        // ClauseOf and Requirement severity.
        void Fail(string rule, string message, int? page = null, PdfObjectId? objectRef = null) =>
            run.Report(standard.Name, ClauseOf(rule), rule, message, page, objectRef, ValidationSeverity.Requirement);

        // Both passes always run; the identification result does not stop the hierarchy check.
        CheckIdentification(run, standard, Fail);
        CheckHierarchy(run, Fail);
    }

    /// <summary>
    /// Rules not in the list, such as version-key, mod-date, pdfx-base and page-coverage, fall
    /// through to the ISO 16612-2 clause.
    /// </summary>
    internal static string ClauseOf(string rule) => rule switch
    {
        "dpart-root" or "dpart-node" or "node-names" or "dpart-page-link" or "dpart-order"
            or "record-level" or "dpm" => DocumentPartsClause,
        _ => Iso16612Clause,
    };

    /// <summary>The XMP identification.</summary>
    private static void CheckIdentification(ValidationRun run, PdfVtConformance standard, FailHandler fail)
    {
        // With no XMP every lookup below yields null, so the version and PDF/X base are reported
        // as missing while the optional modification date is not reported.
        var xmp = run.Xmp;
        // Trimmed so surrounding whitespace does not cause a mismatch; the comparison below is
        // ordinal and case-sensitive.
        string? version = xmp?.Get(PdfvtIdNs, "GTS_PDFVTVersion")?.Trim();
        if (version is null)
        {
            fail("version-key",
                "The XMP metadata has no pdfvtid:GTS_PDFVTVersion; a PDF/VT file names its part there " +
                $"('{standard.VersionKey}').");
        }
        else if (!string.Equals(version, standard.VersionKey, StringComparison.Ordinal))
        {
            fail("version-key", $"pdfvtid:GTS_PDFVTVersion is '{version}', not '{standard.VersionKey}'.");
        }

        string? modDate = xmp?.Get(PdfvtIdNs, "GTS_PDFVTModDate");
        // The modification date is optional; only a present value that does not parse as an ISO
        // date fails.
        if (modDate is not null && !PdfDates.TryParseIso(modDate, out _))
        {
            fail("mod-date",
                $"pdfvtid:GTS_PDFVTModDate is '{modDate.Trim()}', not an XMP date such as 2026-11-08T09:00:00Z.");
        }

        // PDF/X identification property; a PDF/VT file must declare a PDF/X base.
        string? baseVersion = xmp?.Get("http://www.npes.org/pdfx/ns/id/", "GTS_PDFXVersion")?.Trim();
        // Fails when the property is missing or is any value not in BaseParts, for example
        // PDF/X-1a.
        if (baseVersion is null
            || !BaseParts.Contains(baseVersion, StringComparer.Ordinal))
        {
            fail("pdfx-base",
                baseVersion is null
                    ? "The XMP metadata has no pdfxid:GTS_PDFXVersion; PDF/VT-1 is based on PDF/X-4 or PDF/X-4p."
                    : $"pdfxid:GTS_PDFXVersion is '{baseVersion}'; PDF/VT-1 is based on PDF/X-4 or PDF/X-4p.");
        }
    }

    /// <summary>The catalog's <c>DPartRoot</c> and the tree of document parts.</summary>
    private static void CheckHierarchy(ValidationRun run, FailHandler fail)
    {
        // Without a root dictionary none of the hierarchy can be checked, so the pass ends here;
        // the message tells an absent key apart from a value that is not a dictionary.
        if (ValidationRun.SafeResolve(run.Catalog[DPartRoot]) is not PdfDictionary root)
        {
            fail("dpart-root", run.Catalog.ContainsKey(DPartRoot)
                ? "The catalog's /DPartRoot is not a dictionary."
                : "The catalog has no /DPartRoot: a PDF/VT file groups its pages into document parts (one per record).");
            return;
        }

        // Taken from the catalog's raw entry so reports point at the root object; null when the
        // root is a direct dictionary.
        PdfObjectId? rootId = Cos.IdOf(run.Catalog[DPartRoot]);
        // /Type is optional; only a present name other than DPartRoot fails, and checking
        // continues.
        if (root.GetName(PdfName.Type) is { } type && !type.Equals(DPartRoot))
        {
            fail("dpart-root", $"The document part root has /Type /{type}, not /DPartRoot.", objectRef: rootId);
        }

        PdfObject? rootNode = root[DPartRootNode];
        // The root node must be an indirect reference, not a direct dictionary, and must resolve
        // to a dictionary.
        if (rootNode is not PdfReference || ValidationRun.SafeResolve(rootNode) is not PdfDictionary tree)
        {
            fail("dpart-root",
                "The document part root has no /DPartRootNode that is an indirect reference to a DPart dictionary.",
                objectRef: rootId);
            return;
        }

        var walk = new Walk(run, fail);
        // The root dictionary is passed as the parent so the top node's /Parent is checked against
        // it, starting at level 0.
        walk.Visit(tree, Cos.IdOf(rootNode), root, 0);

        // Depth is only known after the walk, so the RecordLevel check must follow it.
        CheckRecordLevel(root, walk.Depth, rootId, fail);
        CheckPages(run, walk, fail);
    }

    /// <summary>Checks that <c>RecordLevel</c> is a level of the hierarchy and that <c>NodeNameList</c> is an array of names.</summary>
    private static void CheckRecordLevel(
        PdfDictionary root, int depth, PdfObjectId? rootId, FailHandler fail)
    {
        if (root.ContainsKey(RecordLevel))
        {
            // A value that is not an integer, or is negative, fails.
            if (ValidationRun.SafeResolve(root[RecordLevel]) is not PdfInteger { Value: >= 0 } level)
            {
                fail("record-level", "/RecordLevel is not a non-negative integer.", objectRef: rootId);
            }
            else if (level.Value > depth)
            {
                // For a tree whose deepest node is at level 2, a RecordLevel of 3 fails while 0 to
                // 2 pass.
                fail("record-level", $"/RecordLevel is {level.Value}, but the deepest document part is at level {depth}.",
                    objectRef: rootId);
            }
        }

        if (root.ContainsKey(NodeNameList))
        {
            // Each element is resolved on its own, so indirect names are accepted; an empty array
            // passes.
            if (ValidationRun.SafeResolve(root[NodeNameList]) is not PdfArray names
                || names.Any(n => ValidationRun.SafeResolve(n) is not PdfName))
            {
                fail("node-names", "/NodeNameList is not an array of names.", objectRef: rootId);
            }
        }
    }

    /// <summary>Leaves partition the pages; each page points to the leaf that holds it.</summary>
    private static void CheckPages(ValidationRun run, Walk walk, FailHandler fail)
    {
        // Maps page object ids to page numbers; TryAdd keeps the first number if the same id
        // appears twice.
        var pageNumbers = new Dictionary<PdfObjectId, int>();
        foreach (var page in run.Pages)
        {
            if (page.Id is { } id)
            {
                pageNumbers.TryAdd(id, page.Number);
            }
        }

        // Page number to the leaf that first claimed it; TryAdd keeps the earlier leaf where
        // ranges overlap.
        var owner = new Dictionary<int, (PdfDictionary Node, PdfObjectId? Id)>();
        // Highest last page seen so far; starting at 0, the first leaf always passes the order
        // check.
        int previousEnd = 0;
        foreach (var leaf in walk.Leaves)
        {
            // A leaf whose Start is not a known page is skipped, so its pages later show up as
            // uncovered.
            if (!pageNumbers.TryGetValue(leaf.Start, out int first))
            {
                fail("dpart-node", "The /Start of a document part is not a page of the document.", objectRef: leaf.Id);
                continue;
            }

            // A leaf without End covers its Start page alone.
            int last = first;
            if (leaf.End is { } endId)
            {
                if (!pageNumbers.TryGetValue(endId, out last))
                {
                    fail("dpart-node", "The /End of a document part is not a page of the document.",
                        objectRef: leaf.Id);
                    continue;
                }

                if (last < first)
                {
                    fail("dpart-node", $"A document part ends on page {last}, before its first page {first}.",
                        objectRef: leaf.Id, page: first);
                    continue;
                }
            }

            // For leaves on pages 1 to 3 then 3 to 5, first 3 is not above previousEnd 3 and
            // fails. Unlike the faults above, the range is still assigned, with page 3 staying
            // with the first leaf.
            if (first <= previousEnd)
            {
                fail("dpart-order",
                    $"The document part on pages {first} to {last} starts at or before the end of the part " +
                    $"before it (page {previousEnd}); the leaves of the hierarchy follow the page order and do not overlap.",
                    page: first, objectRef: leaf.Id);
            }

            // Max keeps the highest end, so after a leaf on pages 1 to 10, a following leaf on 4
            // to 5 leaves previousEnd at 10.
            previousEnd = Math.Max(previousEnd, last);
            for (int n = first; n <= last; n++)
            {
                owner.TryAdd(n, (leaf.Node, leaf.Id));
            }
        }

        foreach (var page in run.Pages)
        {
            // Pages in no accepted leaf range are reported and get no link check.
            if (!owner.TryGetValue(page.Number, out var part))
            {
                fail("page-coverage",
                    "The page belongs to no document part; every page of a PDF/VT file is in a leaf of the hierarchy.",
                    page: page.Number, objectRef: page.Id);
                continue;
            }

            var link = page.Dictionary[DPart];
            // The link must be an indirect reference resolving to the very dictionary instance of
            // the owning leaf; a page claimed by two leaves must point to the first.
            if (link is not PdfReference || !ReferenceEquals(ValidationRun.SafeResolve(link), part.Node))
            {
                fail("dpart-page-link",
                    link is null
                        ? "The page has no /DPart pointing to the document part it belongs to."
                        : "The page's /DPart does not point to the document part whose page range holds it.",
                    page: page.Number, objectRef: page.Id);
            }
        }
    }

    /// <summary>One leaf of the document part hierarchy: the DPart dictionary holding a page range.</summary>
    private sealed record Leaf(PdfDictionary Node, PdfObjectId? Id, PdfObjectId Start, PdfObjectId? End);

    /// <summary>Walks the document part tree from its root, reporting faults and collecting the leaves in page order.</summary>
    private sealed class Walk
    {
        private readonly ValidationRun _run;
        private readonly FailHandler _fail;
        /// <summary>
        /// Compared by reference identity, so a dictionary reached twice, by a cycle or a shared
        /// child, is reported once and not walked again, which keeps the walk finite.
        /// </summary>
        private readonly HashSet<PdfDictionary> _seen =
            new(ReferenceEqualityComparer.Instance);

        public Walk(ValidationRun run, FailHandler fail)
        {
            _run = run;
            _fail = fail;
        }

        public List<Leaf> Leaves { get; } = new();

        public int Depth { get; private set; }

        public void Visit(PdfDictionary node, PdfObjectId? id, PdfDictionary parent, int level)
        {
            // Past 64 levels the branch is abandoned and noted through NoteTooDeep instead of
            // failing a rule.
            if (level > 64)
            {
                _run.NoteTooDeep(id);
                return;
            }

            if (!_seen.Add(node))
            {
                _fail("dpart-node", "A document part appears twice in the hierarchy.", objectRef: id);
                return;
            }

            // Depth counts every node that passes the guards above, even one with faults found
            // below.
            Depth = Math.Max(Depth, level);

            if (node.GetName(PdfName.Type) is { } type && !type.Equals(DPart))
            {
                _fail("dpart-node", $"A document part has /Type /{type}, not /DPart.", objectRef: id);
            }

            // The resolved /Parent must be the same instance as the dictionary this node was
            // reached from.
            if (!ReferenceEquals(ValidationRun.SafeResolve(node[PdfName.Parent]), parent))
            {
                _fail("dpart-node", level == 0
                    ? "The /Parent of the root document part is not the document part root."
                    : "The /Parent of a document part is not the part whose /DParts holds it.", objectRef: id);
            }

            // DPM is optional; only a present entry that is not a dictionary fails.
            if (node.ContainsKey(Dpm) && ValidationRun.SafeResolve(node[Dpm]) is not PdfDictionary)
            {
                _fail("dpm", "The /DPM (document part metadata) of a document part is not a dictionary.",
                    objectRef: id);
            }

            bool hasParts = node.ContainsKey(DParts), hasStart = node.ContainsKey(Start);
            // Exactly one of DParts and Start is required. With both, the fault is reported and
            // the node is still treated as inner, ignoring Start; with neither, the branch ends.
            if (hasParts == hasStart)
            {
                _fail("dpart-node", hasParts
                    ? "A document part has both /DParts and /Start; it is either an inner node or a leaf."
                    : "A document part has neither /DParts nor /Start.", objectRef: id);
                if (!hasParts)
                {
                    return;
                }
            }

            if (hasParts)
            {
                VisitKids(node, id, level);
                return;
            }

            // Start is kept as an object id and not resolved here; CheckPages matches it against
            // the page ids.
            if (node[Start] is not PdfReference startRef)
            {
                _fail("dpart-node", "The /Start of a document part is not an indirect reference to a page.",
                    objectRef: id);
                return;
            }

            PdfObjectId? end = null;
            if (node.ContainsKey(End))
            {
                if (node[End] is not PdfReference endRef)
                {
                    _fail("dpart-node", "The /End of a document part is not an indirect reference to a page.",
                        objectRef: id);
                    return;
                }

                end = endRef.Id;
            }

            // Leaves are appended in depth-first order of the DParts arrays, which CheckPages
            // treats as the expected page order.
            Leaves.Add(new Leaf(node, id, startRef.Id, end));
        }

        private void VisitKids(PdfDictionary node, PdfObjectId? id, int level)
        {
            // DParts must resolve to a non-empty array whose entries are themselves arrays of
            // DPart references.
            if (ValidationRun.SafeResolve(node[DParts]) is not PdfArray sets || sets.Count == 0)
            {
                _fail("dpart-node", "The /DParts of a document part is not a non-empty array of arrays.",
                    objectRef: id);
                return;
            }

            foreach (var setEntry in sets)
            {
                // A bad inner entry is reported and skipped; the remaining entries are still
                // walked.
                if (ValidationRun.SafeResolve(setEntry) is not PdfArray set || set.Count == 0)
                {
                    _fail("dpart-node", "An entry of /DParts is not a non-empty array of document parts.",
                        objectRef: id);
                    continue;
                }

                foreach (var entry in set)
                {
                    if (entry is not PdfReference reference
                        || ValidationRun.SafeResolve(entry) is not PdfDictionary child)
                    {
                        _fail("dpart-node", "An entry of /DParts is not an indirect reference to a DPart dictionary.",
                            objectRef: id);
                        continue;
                    }

                    // Children are visited in array order, one level deeper, with this node as
                    // their expected parent.
                    Visit(child, reference.Id, node, level + 1);
                }
            }
        }
    }
}
