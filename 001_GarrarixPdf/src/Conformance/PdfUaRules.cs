/*
 * Checks a parsed PDF against the PDF/UA accessibility requirements and reports each failure
 * through the validation run, with a rule name, a clause and, where known, a page and object id.
 * Check is the entry point. It reads the XMP and catalog declarations, reads the structure tree
 * once with StructureTree.Read, and hands that same tree to the role-map, element, tagged-content,
 * language and annotation checks; it then checks fonts, optional content and file specifications.
 * OwnerOf joins the marked content that MarkedContentScanner finds with the tree and its parent
 * tree, to find which element owns each marked-content id. Several checks choose between two
 * clause numbers or two sets of structure types by the conformance part, and some apply only to
 * part 1.
 */
using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// The PDF/UA requirements (ISO 14289-1 and -2) that can be checked on the file itself: the
/// document is tagged and identifies itself, the structure uses standard types, content is tagged
/// or an artifact, text has a language, figures have alternate text, headings, tables and lists
/// are built as the standard types require, annotations are tagged and described, fonts are
/// embedded and map to Unicode, and embedded files are named.
/// </summary>
internal static partial class PdfUaRules
{
    /// <summary>
    /// The XMP namespace under which the pdfuaid:part property is looked up.
    /// </summary>
    private const string PdfUaNamespace = "http://www.aiim.org/pdfua/ns/id/";
    /// <summary>
    /// The namespace of the dc:title items that the title check requires.
    /// </summary>
    private const string DublinCore = "http://purl.org/dc/elements/1.1/";

    /// <summary>The standard structure types of PDF 1.7 (ISO 32000-1, 14.8.4).</summary>
    internal static readonly HashSet<string> Pdf17Types = new(StringComparer.Ordinal)
    {
        "Document", "Part", "Art", "Sect", "Div", "BlockQuote", "Caption", "TOC", "TOCI", "Index", "NonStruct", "Private",
        "P", "H", "H1", "H2", "H3", "H4", "H5", "H6", "L", "LI", "Lbl", "LBody",
        "Table", "TR", "TH", "TD", "THead", "TBody", "TFoot",
        "Span", "Quote", "Note", "Reference", "BibEntry", "Code", "Link", "Annot",
        "Ruby", "RB", "RT", "RP", "Warichu", "WT", "WP", "Figure", "Formula", "Form",
    };

    /// <summary>The standard structure types of PDF 1.7 and those PDF 2.0 adds (ISO 32000-2, 14.8.4).</summary>
    internal static readonly HashSet<string> StandardTypes = new(Pdf17Types.Concat(
        ["DocumentFragment", "Aside", "Title", "FENote", "Sub", "Em", "Strong", "Artifact"]), StringComparer.Ordinal);

    /// <summary>Runs every PDF/UA rule against the file of the given validation run.</summary>
    public static void Check(ValidationRun run, PdfUaConformance standard)
    {
        // Local reporter that adds the standard's name, so each check below passes only rule,
        // clause and message; it has the same shape as the Failer delegate, so it can be handed to
        // the private checks.
        void Fail(string rule, string clause, string message, int? page = null, PdfObjectId? id = null) =>
            run.Report(standard.Name, clause, rule, message, page, id);

        PdfDictionary catalog = run.Catalog;
        // The clause for document-level failures; standard.Clause is given two candidate clause
        // numbers, as at every call below.
        string document = standard.Clause("7.1", "8.2");

        // Identification and the document's own declarations.
        string? part = run.Xmp?.Get(PdfUaNamespace, "part")?.Trim();
        // The trimmed pdfuaid:part text must equal the standard's part written with invariant
        // digits. A missing XMP packet or property leaves part null and gives the first message,
        // while "1" read for part 2 gives the second.
        if (part != standard.Part.ToString(CultureInfo.InvariantCulture))
        {
            Fail("identification", "5", part is null
                ? "The XMP metadata does not identify the file as PDF/UA (pdfuaid:part)."
                : $"The XMP metadata identifies the file as PDF/UA part {part}, not part {standard.Part}.");
        }
        // Fails when the XMP or its dc:title list is missing, when the list is empty, or when
        // every item is blank; one non-blank item is enough.
        if (run.Xmp?.GetItems(DublinCore, "title") is not { Count: > 0 } titles || titles.All(string.IsNullOrWhiteSpace))
        {
            Fail("title", document, "The XMP metadata has no document title (dc:title).");
        }
        // Only a boolean true passes: a missing entry, false, or a value of another type all fail.
        if (catalog.GetDictionary(Cos.ViewerPreferences)?.Get(Cos.DisplayDocTitle) is not PdfBoolean { Value: true })
        {
            Fail("display-doc-title", document, "The viewer preferences do not show the document title (/DisplayDocTitle true).");
        }
        var markInfo = catalog.GetDictionary(Cos.MarkInfo);
        if (markInfo?.Get(Cos.Marked) is not PdfBoolean { Value: true })
        {
            Fail("mark-info", document, "The catalog does not declare the file tagged (/MarkInfo /Marked true).");
        }
        // Suspect tags fail only for part 1; part 2 runs do not look at /Suspects.
        if (standard.Part == 1 && markInfo?.Get(Cos.Suspects) is PdfBoolean { Value: true })
        {
            Fail("mark-info", document, "The catalog declares suspect tags (/MarkInfo /Suspects true).");
        }

        // Read once and shared by every structure-based check below, including the tagged-content
        // and annotation checks, which still run when the tree is missing.
        var structure = StructureTree.Read(run);
        if (structure.Root is null)
        {
            Fail("structure-tree", document, "The file has no structure tree (/StructTreeRoot).");
        }
        else
        {
            // Both checks need the root, which is why they run only in this branch; CheckRoleMap
            // dereferences Root without a null check.
            CheckRoleMap(run, standard, structure, Fail);
            CheckElements(standard, structure, Fail);
        }

        string language = standard.Clause("7.2", "8.4.3");
        // The adapter sends language findings to the language clause and every other rule to the
        // document clause, and adds the page's number and id; both requirements are on and all
        // pages are scanned.
        CheckTaggedContent(run, structure,
            (rule, message, page) => Fail(rule, rule == "language" ? language : document, message, page.Number, page.Id),
            true, true, null);
        CheckDictionaryLanguages(run, structure, (message, id) => Fail("language", language, message, null, id));

        CheckAnnotations(run, standard, structure, Fail);
        CheckFonts(run, standard, Fail);
        CheckOptionalContent(run, standard, Fail);
        // Each file specification the run collected is checked, with its owner reported as the id;
        // associated is false here.
        foreach (FileSpecEntry entry in run.FileSpecifications)
        {
            CheckFileSpecification(run, standard, entry.Spec, entry.Owner, false);
        }
    }

    /// <summary>The file specification of an embedded file names it with both <c>/F</c> and <c>/UF</c>.</summary>
    internal static void CheckFileSpecification(ValidationRun run, PdfUaConformance standard, PdfDictionary spec,
        PdfObjectId? id, bool associated)
    {
        // Both keys must be present, but their values are not examined.
        if (!spec.ContainsKey(PdfName.F) || !spec.ContainsKey(Cos.UF))
        {
            run.Report(standard.Name, standard.Clause("7.11", "8.11"), "embedded-file-name",
                "The file specification of an embedded file lacks /F or /UF.", null, id);
        }
    }

    /// <summary>Whether a dictionary's entry is a string with text that is not only white space.</summary>
    internal static bool HasText(PdfDictionary dictionary, string key) =>
        ValidationRun.SafeResolve(dictionary.Get(PdfName.Of(key))) is PdfString text && !string.IsNullOrWhiteSpace(text.ToText());

    /// <summary>
    /// Joins the marked content of every page against the structure tree: each marked-content
    /// id belongs to a structure element. With <paramref name="requireTagged"/>, every painted
    /// object is tagged or an artifact and the two are never nested in each other; with
    /// <paramref name="requireLanguage"/>, text shown with no language anywhere above it is
    /// reported under the rule <c>language</c>. <paramref name="pages"/> limits the pages (all when null).
    /// </summary>
    internal static void CheckTaggedContent(ValidationRun run, StructureTree structure, Action<string, string, PageEntry> report,
        bool requireTagged, bool requireLanguage, IReadOnlyCollection<PageEntry>? pages)
    {
        // Parent-tree entries keyed by number; OwnerOf uses them as its fallback, keyed by
        // /StructParents values.
        var parentTree = PdfNameTree.ReadNumbers(structure.Root?.GetDictionary(Cos.ParentTree));
        // A non-empty catalog /Lang gives all text a language, so the per-text language search
        // below is skipped entirely.
        bool documentLanguage = ValidationRun.SafeResolve(run.Catalog.Get(Cos.Lang)) is PdfString lang && lang.ToText().Length > 0;
        // One visits object is shared by the scans of all pages rather than made per page.
        var visits = new StructuredFormVisits();
        foreach (PageEntry page in pages ?? run.Pages)
        {
            var facts = MarkedContentScanner.Scan(run, page, Array.MaxLength, visits);
            // MCIDs on the page itself use the page dictionary both as the container and as the
            // key whose /StructParents indexes the parent tree. The page's list is sorted; MCIDs
            // of the forms drawn on it are appended after it in scan order.
            var unclaimed = facts.Mcids.Where(mcid => OwnerOf(structure, parentTree, page.Dictionary, page.Dictionary, mcid) is null)
                .Order().ToList();
            foreach (var form in facts.Forms)
            {
                unclaimed.AddRange(form.Mcids.Where(mcid => OwnerOf(structure, parentTree, form.Form, form.StructParents, mcid) is null));
            }
            // Without a structure tree every MCID would be unclaimed, so this report is held back
            // then; a missing tree is its own finding.
            if (structure.Root is not null && unclaimed.Count > 0)
            {
                report("content-mcid",
                    $"Marked content with the MCID(s) {FontProgramRules.Codes(unclaimed)} belongs to no structure element.", page);
            }
            if (requireTagged)
            {
                // Each of these three reports names the single operator or MCID the scanner
                // recorded, so a page gives at most one finding of each kind.
                if (facts.Untagged is { } op)
                {
                    report("untagged-content", $"Content ({op}) is neither tagged nor marked as an artifact.", page);
                }
                if (facts.TaggedInArtifact is { } inside)
                {
                    report("artifact-nesting", $"Tagged content (MCID {inside}) lies inside an artifact.", page);
                }
                if (facts.ArtifactInTagged is { } around)
                {
                    report("artifact-nesting", $"An artifact lies inside tagged content (MCID {around}).", page);
                }
            }
            if (requireLanguage && !documentLanguage)
            {
                foreach (var (form, mcid) in facts.TextsWithoutLanguage)
                {
                    // Text outside any MCID (negative mcid) has no owner. Text in a form uses the
                    // form as container, with its integer /StructParents as key when it has one
                    // and the page dictionary otherwise; page text uses the page for both.
                    var owner = mcid < 0 ? null : OwnerOf(structure, parentTree, form ?? (PdfObject)page.Dictionary,
                        form?.Dictionary.Get(Cos.StructParents) is PdfInteger key ? (int)key.Value : (object)page.Dictionary, mcid);
                    // A non-empty /Lang on the owner or on any of its ancestors is enough; text
                    // with no owner fails here.
                    if (!HasLanguage(owner))
                    {
                        report("language", "Text is shown with no language: neither the catalog, its structure element nor its marked content has /Lang.", page);
                        // One language finding per page is enough, so the page's other texts are
                        // not examined.
                        break;
                    }
                }
            }
        }
    }

    /// <summary>The language identifiers in the catalog and in marked-content property lists are well-formed.</summary>
    internal static void CheckDictionaryLanguages(ValidationRun run, StructureTree structure, Action<string, PdfObjectId?> report)
    {
        // An empty or missing catalog /Lang is not reported here; only a non-empty value that
        // IsLanguageTag rejects is reported.
        if (ValidationRun.SafeResolve(run.Catalog.Get(Cos.Lang)) is PdfString catalog && catalog.ToText() is { Length: > 0 } text
            && !PdfARules.IsLanguageTag(text))
        {
            report($"The document language /Lang '{text}' is not a language identifier.", null);
        }
        foreach (PageEntry page in run.Pages)
        {
            // Only the property lists in the page's own resource dictionary are examined; pages
            // without /Resources /Properties are skipped.
            if (page.Dictionary.GetDictionary(PdfName.Resources)?.GetDictionary(Cos.Properties) is not { } properties)
            {
                continue;
            }
            foreach (var (_, value) in properties)
            {
                // Entries that are not dictionaries, or that have no non-empty string /Lang, are
                // passed over. Each bad tag is reported with the page's id, so one page can give
                // several reports.
                if (ValidationRun.SafeResolve(value) is PdfDictionary list
                    && ValidationRun.SafeResolve(list.Get(Cos.Lang)) is PdfString property && property.ToText() is { Length: > 0 } tag
                    && !PdfARules.IsLanguageTag(tag))
                {
                    report($"The /Lang '{tag}' of a marked-content property list is not a language identifier.", page.Id);
                }
            }
        }
    }

    /// <summary>The element owning a marked-content id: through the structure tree, else the parent tree.</summary>
    private static StructureElement? OwnerOf(StructureTree structure, SortedDictionary<long, PdfObject> parentTree,
        PdfObject container, object key, int mcid)
    {
        // The tree's own record of which element's content refers to this container and MCID comes
        // first; the parent tree is the fallback.
        if (structure.Owner(container, mcid) is { } owner)
        {
            return owner;
        }
        // key is either a /StructParents number or a page dictionary whose integer /StructParents
        // is used; anything else, or a page without one, leaves no index.
        long? index = key switch
        {
            int number => number,
            PdfDictionary page when page.Get(Cos.StructParents) is PdfInteger value => value.Value,
            _ => null,
        };
        // A parent-tree entry is an array indexed by MCID. For example, /StructParents 3 and MCID
        // 2 read element 2 of entry 3; an index out of range or a non-dictionary gives null.
        if (index is { } at && parentTree.TryGetValue(at, out var entry)
            && ValidationRun.SafeResolve(entry) is PdfArray elements && mcid >= 0 && mcid < elements.Count
            && ValidationRun.SafeResolve(elements[mcid]) is PdfDictionary element)
        {
            // Find maps the element dictionary back to the tree's element object, so that its type
            // and parents can be used.
            return structure.Find(element);
        }
        return null;
    }

    /// <summary>Whether an element or one of its ancestors declares a language.</summary>
    private static bool HasLanguage(StructureElement? element)
    {
        // Walks from the element up through Parent until Parent is null; a null element returns
        // false at once.
        for (; element is not null; element = element.Parent)
        {
            if (ValidationRun.SafeResolve(element.Dictionary.Get(Cos.Lang)) is PdfString lang && lang.ToText().Length > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same shape as the local Fail in Check, so that function can be passed to the private checks.
    /// </summary>
    private delegate void Failer(string rule, string clause, string message, int? page = null, PdfObjectId? id = null);

    /// <summary>Every structure type is standard or maps to one, and no standard type is remapped.</summary>
    private static void CheckRoleMap(ValidationRun run, PdfUaConformance standard, StructureTree structure, Failer fail)
    {
        string clause = standard.Clause("7.1", "8.2.4");
        // Part 1 accepts only the PDF 1.7 types; part 2 also accepts the PDF 2.0 additions, such
        // as Aside or Title.
        var types = standard.Part == 1 ? Pdf17Types : StandardTypes;
        if (structure.Root!.GetDictionary(Cos.RoleMap) is { } roleMap)
        {
            // Any standard type used as a role-map key fails, whatever it maps to; Cos.Text gives
            // the target's name, or null for a value that is not a name.
            foreach (var (key, value) in roleMap)
            {
                if (types.Contains(key.ToString()))
                {
                    fail("role-map", clause, $"The role map remaps the standard structure type {key} (to {Cos.Text(value) ?? "a non-name"}).");
                }
            }
        }
        // Each unmapped non-standard type is reported once, in ordinal order, so the output does
        // not depend on element order; elements without a type are left out.
        foreach (string type in structure.Elements.Where(e => e.Type is not null && e.StandardType is null)
                     .Select(e => e.Type!).Distinct().Order(StringComparer.Ordinal))
        {
            fail("role-map", clause, $"The structure type {type} is neither standard nor mapped to a standard type in the role map.");
        }
    }

    /// <summary>Figures, formulas, headings, tables and lists, element by element.</summary>
    private static void CheckElements(PdfUaConformance standard, StructureTree structure, Failer fail)
    {
        // Flags for the part-1 rule against mixing H with H1 to H6, and the last numbered level,
        // which carries through the whole sequence in the order structure.Elements lists it.
        bool plainHeadings = false, numberedHeadings = false;
        int previousLevel = 0;
        foreach (StructureElement element in structure.Elements)
        {
            string? type = element.StandardType;
            string? parent = element.Parent?.StandardType;
            switch (type)
            {
                // A figure or formula with either text matches no case and passes; only one with
                // neither is reported.
                case "Figure" or "Formula" when !HasText(element.Dictionary, "Alt") && !HasText(element.Dictionary, "ActualText"):
                    fail("figure-alt", standard.Clause("7.3", "8.5"),
                        $"A {type} has no alternate description (/Alt) or replacement text (/ActualText).", null, element.Id);
                    break;
                case "H":
                    plainHeadings = true;
                    break;
                case "H1" or "H2" or "H3" or "H4" or "H5" or "H6":
                    numberedHeadings = true;
                    // The digit after H gives the level, so "H4" gives 4.
                    int level = type[1] - '0';
                    // A heading may go down any number of levels but up only one at a time. H1
                    // then H3 fails because 3 > 1 + 1, and a first heading other than H1 fails
                    // against the starting 0. H elements leave previousLevel alone.
                    if (level > previousLevel + 1)
                    {
                        fail("heading-level", standard.Clause("7.4.2", "8.2.5.16"),
                            $"The heading {type} follows {(previousLevel == 0 ? "no heading" : $"H{previousLevel}")}: a heading level is skipped.", null, element.Id);
                    }
                    // Updated even after a failure, so the sequence H1, H3, H4 reports only the
                    // H3.
                    previousLevel = level;
                    break;
                // The stacked labels share one body, and each applies its own guard on the
                // parent's standard type; a null parent is reported as lying in no table.
                case "TR" when parent is not ("Table" or "THead" or "TBody" or "TFoot"):
                case "TH" or "TD" when parent != "TR":
                case "THead" or "TBody" or "TFoot" when parent != "Table":
                    fail("table-structure", standard.Clause("7.5", "8.2.5.26"),
                        $"A {type} element lies in {(parent is null ? "no table" : $"a {parent}")}.", null, element.Id);
                    break;
                // The same pattern for lists: LI needs an L parent and LBody needs an LI parent;
                // Lbl is not checked.
                case "LI" when parent != "L":
                case "LBody" when parent != "LI":
                    fail("list-structure", standard.Clause("7.6", "8.2.5.25"),
                        $"A {type} element lies in {(parent is null ? "no list" : $"a {parent}")}.", null, element.Id);
                    break;
            }
        }
        // Mixing the two fails only for part 1, under clause 7.4.4 directly rather than through a
        // part choice.
        if (plainHeadings && numberedHeadings && standard.Part == 1)
        {
            fail("heading-level", "7.4.4", "The structure uses both H and numbered headings (H1 to H6).");
        }
    }

    /// <summary>
    /// Annotations other than pop-ups are tagged and, where they carry no text of their own, described;
    /// pages with annotations set the tab order to the structure order.
    /// </summary>
    private static void CheckAnnotations(ValidationRun run, PdfUaConformance standard, StructureTree structure, Failer fail)
    {
        foreach (PageEntry page in run.Pages)
        {
            // Pages with no /Annots array, or an empty one, need no tab order and are skipped.
            if (page.Dictionary.GetArray(Cos.Annots) is not { Count: > 0 } annotations)
            {
                continue;
            }
            // Set once the page has an annotation that survives the skip below; only such pages
            // need /Tabs.
            bool counted = false;
            foreach (PdfObject item in annotations)
            {
                if (ValidationRun.SafeResolve(item) is not PdfDictionary annotation)
                {
                    continue;
                }
                string? subtype = Cos.Text(annotation.Get(PdfName.Subtype));
                // /F defaults to 0 when absent; the bit of value 2 is the Hidden annotation flag.
                int flags = annotation.GetInt(PdfName.Of("F"), 0);
                // Pop-ups, printer's marks and hidden annotations are not part of the content.
                if (subtype is "Popup" or "PrinterMark" || (flags & 2) != 0)
                {
                    continue;
                }
                counted = true;
                PdfObjectId? id = Cos.IdOf(item);
                // The structure element that refers to this annotation, or null.
                var owner = structure.OwnerOf(annotation);
                if (owner is null)
                {
                    fail("annotation-tagged", standard.Clause("7.18.1", "8.9.2.1"),
                        $"A {subtype ?? "untyped"} annotation is not tagged (no structure element refers to it).", page.Number, id);
                }
                else if (subtype == "Widget" ? owner.StandardType != "Form" : subtype == "Link" && owner.StandardType != "Link")
                {
                    fail("annotation-tagged", standard.Clause("7.18.4", "8.9.2.2"),
                        $"A {subtype} annotation is tagged as {owner.StandardType ?? owner.Type}, not {(subtype == "Widget" ? "Form" : "Link")}.", page.Number, id);
                }
                // Widgets and links are left out of this rule, and links are checked below under
                // their own clause. Either /Contents on the annotation or /Alt on its element
                // satisfies it.
                if (subtype is not ("Widget" or "Link") && !HasText(annotation, "Contents")
                    && (owner is null || !HasText(owner.Dictionary, "Alt")))
                {
                    fail("annotation-contents", standard.Clause("7.18.1", "8.9.2.4"),
                        $"A {subtype ?? "untyped"} annotation has no /Contents or alternate description.", page.Number, id);
                }
                // A link lacking both /Contents and an /Alt on its element fails.
                if (subtype == "Link" && !HasText(annotation, "Contents") && (owner is null || !HasText(owner.Dictionary, "Alt")))
                {
                    fail("annotation-contents", standard.Clause("7.18.5", "8.9.4.2"),
                        "A link annotation has no /Contents describing its target.", page.Number, id);
                }
            }
            // The structure order, or the annotation and widget orders PDF 2.0 adds.
            if (counted && Cos.Text(page.Dictionary.Get(Cos.Tabs)) is not ("S" or "A" or "W"))
            {
                fail("tab-order", standard.Clause("7.18.3", "8.9.3"),
                    "A page with annotations does not set the tab order to the structure order (/Tabs /S).", page.Number, page.Id);
            }
        }
    }

    /// <summary>Every font that draws text is embedded, and every drawn code maps to Unicode.</summary>
    private static void CheckFonts(ValidationRun run, PdfUaConformance standard, Failer fail)
    {
        foreach (FontUse use in run.Content.Fonts.Values)
        {
            // Fonts never used to show text are not checked.
            if (!use.Shown)
            {
                continue;
            }
            // An absent /Subtype is treated as Type1, both for the checks and for the label below.
            string subtype = Cos.Text(use.Font.Get(PdfName.Subtype)) ?? "Type1";
            string label = Cos.Text(use.Font.Get(Cos.BaseFont)) ?? subtype;
            var descriptor = EmbeddedFontProgram.Descriptor(use.Font);
            // A Type 3 font counts as embedded, since its glyphs are content streams in the file.
            // Other fonts need a descriptor with FontFile, FontFile2 or FontFile3; && binds
            // tighter than ||.
            bool embedded = subtype == "Type3" || descriptor is not null
                && (descriptor.ContainsKey(Cos.FontFile) || descriptor.ContainsKey(Cos.FontFile2) || descriptor.ContainsKey(Cos.FontFile3));
            // A missing embedding fails only when the font's text is visible, while the Unicode
            // check below applies either way.
            if (!embedded && use.Visible)
            {
                fail("font-embedded", standard.Clause("7.21.4.1", "8.4.5.5.1"), $"The font {label} is not embedded.", use.Page, use.Id);
            }
            // All of a font's unmapped codes go into one finding, listed through
            // FontProgramRules.Codes.
            var unmapped = PdfARules.UnmappedCodes(use);
            if (unmapped.Count > 0)
            {
                fail("font-unicode", standard.Clause("7.21.7", "8.4.5.8"),
                    $"The font {label} gives no Unicode value for the code(s) {FontProgramRules.Codes(unmapped)}.", use.Page, use.Id);
            }
        }
    }

    /// <summary>Every optional content configuration has a name.</summary>
    private static void CheckOptionalContent(ValidationRun run, PdfUaConformance standard, Failer fail)
    {
        if (run.Catalog.GetDictionary(Cos.OCProperties) is not { } properties)
        {
            return;
        }
        // The default configuration /D comes first, followed by every entry of /Configs.
        var configurations = new List<PdfObject?> { properties.Get(Cos.D) };
        if (properties.GetArray(Cos.Configs) is { } configs)
        {
            configurations.AddRange(configs);
        }
        foreach (PdfObject? item in configurations)
        {
            // Entries that do not resolve to a dictionary are skipped. A dictionary without a
            // non-blank /Name fails and is identified by Cos.IdOf of the entry as listed.
            if (ValidationRun.SafeResolve(item) is PdfDictionary configuration && !HasText(configuration, "Name"))
            {
                fail("optional-content-name", standard.Clause("7.10", "8.10"),
                    "An optional content configuration has no /Name.", null, Cos.IdOf(item));
            }
        }
    }
}
