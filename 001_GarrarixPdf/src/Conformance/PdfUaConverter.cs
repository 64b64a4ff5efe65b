using System.Globalization;
using System.Xml;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Objects;
using static Garrarix.Pdf.Conformance.Cos;
using static Garrarix.Pdf.Conformance.ValidationRun;

namespace Garrarix.Pdf.Conformance;

// Everything needed to turn a PDF into one that PDF/UA validators accept can be done to the
// file itself: rewrite the structure tree, give every glyph a Unicode mapping, set the
// document language and the tab order, and write XMP that declares the conformance.

internal static class PdfUaConverter
{
    private const string Pdf2Namespace = "http://iso.org/pdf2/ssn";

    // A document can carry a structure tree far deeper than any real one; anything past
    // this is treated as an error in the file rather than followed to the end.
    private const int MaxStructureDepth = 512;
    /// <summary>
    /// This bounds the outline walk in the same way MaxStructureSteps bounds the structure walk.
    /// </summary>
    private const int MaxOutlineItems = 1_000_000;

    // A structure tree can hold several references to one element, so the walk
    // revisits each one whenever it is reached that way; this bounds the work.
    private const int MaxStructureSteps = 4_000_000;
    /// <summary>
    /// Only this many /Namespaces entries are merged. The rest are ignored.
    /// </summary>
    private const int MaxNamespaces = 10_000;

    public static List<string> Apply(PdfFile file, PdfUaConformance target, PdfUaConversionOptions options)
    {
        var changes = new List<string>();
        // An encrypted file is returned unchanged with an empty change list.
        if (file.IsEncrypted)
        {
            return changes;
        }

        var run = new ValidationRun(file, 100, false);

        // Fonts are replaced first, so the ToUnicode pass works on the fonts that remain.
        FixFonts(run, options, changes);
        FixCatalog(run, options, changes);
        FixPages(run, changes);

        // PDF/UA-1 is built on PDF 1.7, so PDF 2.0 structure is rewritten in its PDF 1.7 form.
        if (target.Part == 1)
        {
            FixStructureForPdf17(run, changes);
        }

        // Metadata comes last, because it rebuilds the packet from /Info as the earlier steps left
        // it.
        FixMetadata(run, target, options, changes);
        return changes;
    }

    // PDF/UA-1's role map is the standard one, where Aside, DocumentFragment and Title do
    // not exist. Each of these is written with one that does appear there.
    private static readonly Dictionary<string, string> Pdf17Types = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["DocumentFragment"] = "Div",
        ["Aside"] = "Div",
        ["Title"] = "P",
        ["FENote"] = "Note",
        ["Sub"] = "Span",
        ["Em"] = "Span",
        ["Strong"] = "Span",
    };

    private static readonly Dictionary<string, string> Pdf17Numbering = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Ordered"] = "Decimal",
        ["Unordered"] = "Disc",
        ["Description"] = "None",
    };

    // A Lbl belongs inside a list item, a table of contents item or a bibliography entry.
    // Anywhere else it becomes a Reference when it referred to another element, a Span otherwise.
    private static int Pdf17Label(PdfDictionary element, bool refers)
    {
        // Despite its name, labelSide is true for every element that is not a Lbl, as well as for
        // a Lbl under LI, TOCI or BibEntry. Only the remaining Lbl elements are retyped.
        bool labelSide = Cos.Text(element.Get(S)) != "Lbl";
        if (!labelSide)
        {
            var parent = SafeResolve(element.Get(P)) as PdfDictionary;
            labelSide = parent != null && Cos.Text(parent.Get(S)) is "LI" or "TOCI" or "BibEntry";
        }

        if (labelSide)
        {
            return 0;
        }

        element[S] = PdfName.Of(refers ? "Reference" : "Span");
        return 1;
    }

    // The visit is iterative with a seen set: a structure tree can hold several references to
    // one element, so a recursive walk can revisit it exponentially, and a malformed one can
    // be deep enough to overflow the stack before any limit is reached.
    private static void FixStructureForPdf17(ValidationRun run, List<string> changes)
    {
        int removed = 0;
        int retagged = 0;
        if (SafeResolve(run.Catalog.Get(StructTreeRoot)) is PdfDictionary root)
        {
            retagged += FoldRoleMaps(root);
            removed += root.Remove(Namespaces) ? 1 : 0;

            var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);

            // Ids already in use, and the references of the elements that carry them,
            // for the /IDTree.
            var anchored = new Dictionary<string, PdfReference>(StringComparer.Ordinal);
            var reserved = new HashSet<string>(StringComparer.Ordinal);
            var captions = new List<(PdfDictionary Element, PdfReference? Reference)>();

            var pending = new Stack<(PdfObject Object, int Depth)>();
            // The children of the root start at depth 0, and each element nests one level deeper.
            pending.Push((root.Get(K), 0));
            int steps = 0;
            // The walk stops once this many entries have been popped, counting arrays and skipped
            // dictionaries as well. Whatever is still pending is left in its PDF 2.0 form without
            // any error.
            while (pending.Count > 0 && ++steps <= MaxStructureSteps)
            {
                var (value, depth) = pending.Pop();
                var resolved = SafeResolve(value);
                if (resolved is PdfArray array)
                {
                    // An array keeps its parent's depth, so only elements count toward
                    // MaxStructureDepth. Arrays go into the seen set too, so a shared /K array is
                    // expanded once.
                    if (depth <= MaxStructureDepth && seen.Add(array))
                    {
                        foreach (var child in array)
                        {
                            pending.Push((child, depth));
                        }
                    }

                    continue;
                }

                // A dictionary without /S is not treated as an element, and nothing below it is
                // followed.
                if (resolved is not PdfDictionary element || depth > MaxStructureDepth || !seen.Add(element) || !element.ContainsKey(S))
                {
                    continue;
                }

                // An element without a namespace, or in the PDF 2.0 one, uses the PDF 2.0 type names.
                var structureNamespace = SafeResolve(element.Get(NS)) as PdfDictionary;
                // The namespace counts as PDF 2.0 when its /NS entry is missing, is not a string,
                // or matches Pdf2Namespace.
                bool pdf2ns =
                    structureNamespace == null ||
                    (SafeResolve(structureNamespace.Get(NS)) as PdfString)?.ToText() is null or Pdf2Namespace;
                // /NS has to be read before it is removed here.
                removed += element.Remove(NS) ? 1 : 0;

                // /Ref is read before it is removed, because Pdf17Label uses it to choose between
                // Reference and Span.
                bool refers = element.ContainsKey(Ref);
                removed += element.Remove(Ref) ? 1 : 0;

                retagged += Pdf17Label(element, refers);

                if (SafeResolve(element.Get(ID)) is PdfString anchor)
                {
                    // Every existing id is reserved so that a generated note id can never repeat
                    // one.
                    reserved.Add(anchor.ToText()!);

                    // The reference the rest of the structure tree uses for this element.
                    if (value is PdfReference reference)
                    {
                        // When an id appears twice, the first element reached keeps it in the
                        // /IDTree. An element held directly rather than by reference has nothing
                        // to point to, so it gets no entry.
                        anchored.TryAdd(anchor.ToText()!, reference);
                    }
                }

                if (pdf2ns)
                {
                    // A PDF 2.0 type that the standard PDF 1.7 set lacks becomes the nearest one
                    // there. A note without an /ID is given one after the whole walk, where every
                    // id that already exists is known.
                    if (Cos.Text(element.Get(S)) is { } type && Pdf17Types.TryGetValue(type, out string? folded))
                    {
                        element[S] = PdfName.Of(folded);
                        retagged++;
                        // Only a Note produced by folding, such as one from FENote, is queued
                        // here. An element that was already typed Note is not.
                        if (folded == "Note" && !element.ContainsKey(ID))
                        {
                            // The reference can be null. Such a note still gets an /ID but has no
                            // /IDTree entry.
                            captions.Add((element, value as PdfReference));
                        }
                    }
                }

                retagged += Pdf17ListNumbering(element);
                removed += Pdf17NoteType(element);

                pending.Push((element.Get(K), depth + 1));
            }

            // Every Note needs an /ID; the new ones join the /IDTree with those already there.
            if (captions.Count > 0)
            {
                // The counter is shared across all notes and never restarts. If note-2 is already
                // reserved, the first two new notes get note-1 and note-3.
                int number = 0;
                foreach (var (element, reference) in captions)
                {
                    string id;
                    do
                    {
                        // Invariant formatting keeps the digits ASCII under any culture.
                        id = FormattableString.Invariant($"note-{++number}");
                    }
                    while (!reserved.Add(id));

                    element[ID] = new PdfString(id);
                    if (reference != null)
                    {
                        anchored.TryAdd(id, reference);
                    }
                }

                // The tree is built only from ids found during this walk. It replaces /IDTree only
                // when at least one note received a new id.
                root[IDTree] = IdTree(run.File, anchored);
            }
        }

        // PDF 1.7 has no structure destinations (/SD), so the GoTo actions of annotations
        // and outline items drop them.
        foreach (var page in run.Pages)
        {
            foreach (var annotation in page.Dictionary.GetArray(Annots) ?? [])
            {
                if (SafeResolve(annotation) is PdfDictionary a)
                {
                    removed += RemoveStructureDestination(a);
                }
            }
        }

        if (SafeResolve(run.Catalog.Get(Outlines)) is PdfDictionary outlines)
        {
            var outlineSeen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            var pending = new Stack<PdfObject?>();
            pending.Push(outlines.Get(PdfName.First));
            while (pending.Count > 0)
            {
                // The seen set stops /Next and /First cycles. Once more than MaxOutlineItems
                // distinct items have been seen, nothing further is visited.
                if (SafeResolve(pending.Pop()) is not PdfDictionary item || !outlineSeen.Add(item) || outlineSeen.Count > MaxOutlineItems)
                {
                    continue;
                }

                removed += RemoveStructureDestination(item);
                // /First is pushed last, so an item's children are visited before its later
                // siblings.
                pending.Push(item.Get(Next));
                pending.Push(item.Get(PdfName.First));
            }
        }

        if (removed > 0)
        {
            changes.Add(FormattableString.Invariant($"removed {removed} PDF 2.0 structure entries (/Namespaces, /NS, /Ref, /SD) that a PDF 1.7 file cannot carry"));
        }

        if (retagged > 0)
        {
            changes.Add(FormattableString.Invariant($"changed {retagged} PDF 2.0 structure types and list numberings to their PDF 1.7 counterparts"));
        }
    }

    // Validators read the role map in the structure tree root, so the per-namespace role maps
    // are merged into it (an entry already there wins), and every entry that maps to a PDF 2.0
    // type is folded to its PDF 1.7 counterpart.
    private static int FoldRoleMaps(PdfDictionary root)
    {
        int changed = 0;
        var rootMap = SafeResolve(root.Get(RoleMap)) as PdfDictionary;

        if (SafeResolve(root.Get(Namespaces)) is PdfArray namespaces)
        {
            // Descriptors that are not dictionaries, or that have no /RoleMapNS dictionary,
            // contribute nothing.
            foreach (var namespaceObject in namespaces.Take(MaxNamespaces))
            {
                if (SafeResolve(namespaceObject) is not PdfDictionary descriptor ||
                    SafeResolve(descriptor.Get(RoleMapNS)) is not PdfDictionary map)
                {
                    continue;
                }

                foreach (var (name, value) in map)
                {
                    // A PDF 2.0 role map value may be an array. Only its first entry, the type
                    // name, is used.
                    var target = SafeResolve(value) switch
                    {
                        PdfName n => n,
                        PdfArray { Count: > 0 } a => SafeResolve(a[0]) as PdfName,
                        _ => null,
                    };
                    if (target == null)
                    {
                        continue;
                    }

                    // A root role map is created only when some namespace actually supplies a
                    // mapping.
                    rootMap ??= new PdfDictionary();
                    if (!rootMap.ContainsKey(name))
                    {
                        rootMap[name] = target;
                        changed++;
                    }
                }
            }
        }

        if (rootMap == null)
        {
            return changed;
        }

        // The map is copied because it is modified while it is read. Entries merged just above are
        // folded here too, so one entry can count twice.
        foreach (var (name, value) in rootMap.ToList())
        {
            if (Cos.Text(SafeResolve(value)) is string type && Pdf17Types.TryGetValue(type, out string? folded))
            {
                rootMap[name] = PdfName.Of(folded);
                changed++;
            }
        }

        // An indirect role map is written back as a direct dictionary.
        root[RoleMap] = rootMap;
        return changed;
    }

    // A name tree of a single node: /Names lists the ids in byte order, each followed by
    // the reference of its element.
    private static PdfReference IdTree(PdfFile file, Dictionary<string, PdfReference> ids)
    {
        var entries = ids
            .Select(e => (Key: new PdfString(e.Key), e.Value))
            .ToList();
        // Keys are ordered by their bytes, not by .NET string order. With this ordering "note-10"
        // sorts before "note-2".
        entries.Sort((a, b) => a.Key.Bytes.SequenceCompareTo(b.Key.Bytes));
        var names = new PdfArray();
        foreach (var (key, reference) in entries)
        {
            names.Add(key);
            names.Add(reference);
        }

        // The new tree is a new object. A previous /IDTree object is no longer referenced from the
        // root but stays in the file.
        return file.Objects.Add(new PdfDictionary { [Names] = names });
    }

    // PDF 2.0's Ordered, Unordered and Description list numberings are not part of PDF 1.7;
    // each becomes Decimal, Disc or None.
    private static int Pdf17ListNumbering(PdfDictionary element)
    {
        int changed = 0;
        // /A may be a single dictionary or an array. A lone dictionary is wrapped, and because the
        // wrapped object is the same instance, edits reach the element. Array entries that are not
        // dictionaries are skipped.
        var attributes = SafeResolve(element.Get(A)) as PdfArray ?? (SafeResolve(element.Get(A)) is PdfDictionary single ? new PdfArray { single } : []);
        foreach (var attribute in attributes)
        {
            if (SafeResolve(attribute) is PdfDictionary d &&
                Cos.Text(d.Get(ListNumbering)) is { } numbering &&
                Pdf17Numbering.TryGetValue(numbering, out string? folded))
            {
                d[ListNumbering] = PdfName.Of(folded);
                changed++;
            }
        }

        return changed;
    }

    // PDF 1.7 has no /NoteType attribute. An attribute dictionary that is the whole /A and is
    // left with nothing but its /O owner goes with it.
    private static int Pdf17NoteType(PdfDictionary element)
    {
        int removed = 0;
        var value = SafeResolve(element.Get(A));
        var attributes = value as PdfArray ?? (value is PdfDictionary single ? new PdfArray { single } : []);
        foreach (var attribute in attributes)
        {
            if (SafeResolve(attribute) is PdfDictionary d && d.Remove(PdfName.Of("NoteType")))
            {
                removed++;
                // /A is removed only when it was this single dictionary itself. An attribute
                // dictionary inside an array stays even when it is left holding only /O.
                if (d.Count == 1 && d.ContainsKey(PdfName.Of("O")) && ReferenceEquals(SafeResolve(attribute), value))
                {
                    element.Remove(A);
                }
            }
        }

        return removed;
    }

    // A GoTo action's structure destination (/SD) exists in PDF 2.0 only.
    private static int RemoveStructureDestination(PdfDictionary owner)
    {
        // Only the action directly under /A is examined. An action chained through /Next keeps its
        // /SD.
        if (SafeResolve(owner.Get(A)) is not PdfDictionary action ||
            Cos.Text(action.Get(S)) != "GoTo")
        {
            return 0;
        }

        return action.Remove(SD) ? 1 : 0;
    }

    private static void FixFonts(ValidationRun run, PdfUaConversionOptions options, List<string> changes)
    {
        // Fonts are replaced or embedded only when a resolver or replacements are given. ToUnicode
        // maps are added either way.
        if (options.FontResolver != null || options.FontReplacements is { Count: > 0 })
        {
            var result = PdfFonts.Fix(run, options.FontResolver, options.FontReplacements, new PdfFontFixOptions { IgnoreEmbeddingRestrictions = options.IgnoreFontEmbeddingRestrictions });
            changes.AddRange(result.Changes);
        }

        // Whatever can draw text has to be able to say what it drew.
        foreach (var use in run.Content.Fonts.Values)
        {
            PdfAConverter.AddToUnicode(run, use.Font, changes);
        }
    }

    private static void FixCatalog(ValidationRun run, PdfUaConversionOptions options, List<string> changes)
    {
        var catalog = run.Catalog;

        if (catalog.ContainsKey(StructTreeRoot))
        {
            // MarkInfo /Marked must say "tagged"; /Suspects contradicts it.
            if (catalog.GetDictionary(MarkInfo)?.Get(Marked) is not PdfBoolean { Value: true } || catalog.GetDictionary(MarkInfo)?.Get(Suspects) is PdfBoolean { Value: true })
            {
                var markInfo = catalog.GetDictionary(MarkInfo) ?? new PdfDictionary();
                markInfo[Marked] = PdfBoolean.True;
                markInfo.Remove(Suspects);
                catalog[MarkInfo] = markInfo;
                changes.Add("marked the document as tagged (/MarkInfo /Marked true)");
            }
        }

        string? language = options.Language;
        // An existing /Lang string is kept as it is, even an empty one.
        if (!string.IsNullOrEmpty(language) && catalog.Get(Lang) is not PdfString)
        {
            catalog[Lang] = new PdfString(language);
            changes.Add("set the document language to " + language);
        }

        var viewerPreferences = catalog.GetDictionary(ViewerPreferences);
        if (viewerPreferences?.Get(DisplayDocTitle) is not PdfBoolean { Value: true })
        {
            viewerPreferences ??= new PdfDictionary();
            viewerPreferences[DisplayDocTitle] = PdfBoolean.True;
            catalog[ViewerPreferences] = viewerPreferences;
            changes.Add("made viewers show the title (/DisplayDocTitle true)");
        }

        // PDF/UA-1 requires every optional content configuration - the default /D and
        // those in /Configs - to carry a /Name.
        if (catalog.GetDictionary(OCProperties) is { } ocProperties)
        {
            var configurations = new List<PdfDictionary>();
            if (ocProperties.GetDictionary(D) is { } defaultConfiguration)
            {
                configurations.Add(defaultConfiguration);
            }

            if (ocProperties.GetArray(Configs) is { } extras)
            {
                configurations.AddRange(extras.Select(SafeResolve).OfType<PdfDictionary>());
            }

            for (int i = 0; i < configurations.Count; i++)
            {
                var configuration = configurations[i];
                // An empty /Name counts as missing. Index 0 is whichever configuration came first.
                // With /D and two /Configs entries, the names are "Default", "Configuration 2" and
                // "Configuration 3". When there is no /D, the first /Configs entry becomes
                // "Default".
                if (configuration.Get(Name) is not PdfString { } existingName || existingName.ToText().Length == 0)
                {
                    string name = i == 0 ? "Default" : FormattableString.Invariant($"Configuration {i + 1}");
                    configuration[Name] = new PdfString(name);
                    changes.Add("named the optional content configuration '" + name + "'");
                }

                // A configuration-level /AS is not allowed either; see OptionalContentUsage.
                if (OptionalContentUsage.Remove(configuration) is { } usageChange)
                {
                    changes.Add(usageChange);
                }
            }
        }
    }

    // A page with annotations needs a tab order; one that has none is given the structure order.
    private static void FixPages(ValidationRun run, List<string> changes)
    {
        foreach (var page in run.Pages)
        {
            bool hasAnnotations = page.Dictionary.GetArray(Annots)?.Count > 0;
            // A /Tabs of S, A or W is kept. Any other value, including none, is replaced, but only
            // on pages that have annotations.
            bool ordered = Cos.Text(page.Dictionary.Get(Tabs)) is "S" or "A" or "W";
            if (hasAnnotations && !ordered)
            {
                // The /S name constant doubles as the tab-order value here.
                page.Dictionary[Tabs] = S;
                changes.Add($"set the tab order of page {page.Number} to the structure order (/Tabs /S)");
            }
        }
    }

    // PDF/UA is declared in the XMP packet: the catalog's /Metadata stream is replaced,
    // or added when there is none.
    private static void FixMetadata(
        ValidationRun run, PdfUaConformance target, PdfUaConversionOptions options, List<string> changes)
    {
        var file = run.File;
        var catalog = run.Catalog;
        var info = file.Trailer.GetDictionary(Info);
        var xmp = run.Xmp;

        // PDF/UA-1 needs a title. When neither the document information nor the XMP has one,
        // the configured title goes into the document information and from there into dc:title.
        if (info?.Get(Title) is not PdfString { } infoTitle || string.IsNullOrWhiteSpace(infoTitle.ToText()))
        {
            // When /Info has no title but the XMP does, nothing is written. dc:title then stays
            // unowned and is carried over from the old packet below.
            if (string.IsNullOrWhiteSpace(xmp?.Get("http://purl.org/dc/elements/1.1/", "title")) && options.Title is { Length: > 0 } title)
            {
                if (info == null)
                {
                    info = new PdfDictionary();
                    // A new /Info is added as an indirect object in the trailer.
                    file.Trailer[Info] = file.Objects.Add(info);
                }

                info[Title] = new PdfString(title);
                changes.Add("set the title to '" + title + "'");
            }
        }

        // Everything the additions do not own survives. The mapped fields are what a /Info
        // edit above can make stale, so they are the ones a new packet is built from.
        var writer = new XmpWriter();

        // The conformance identification: the part, and the revision year when known.
        writer.Add("http://www.aiim.org/pdfua/ns/id/", "pdfuaid", "part", target.Part.ToString(CultureInfo.InvariantCulture), XmpWriter.XmpKind.Simple);
        if (target.Revision is { } revision)
        {
            writer.Add("http://www.aiim.org/pdfua/ns/id/", "pdfuaid", "rev", revision, XmpWriter.XmpKind.Simple);
        }

        // Any property in this set is dropped from the old packet. The existing extension schemas
        // are merged through ExtensionSchemas instead, so that they do not appear twice.
        var ownedProperties = new HashSet<(string Namespace, string Element)>
        {
            ("http://www.aiim.org/pdfua/ns/id/", "part"),
            ("http://www.aiim.org/pdfua/ns/id/", "rev"),
            ("http://www.aiim.org/pdfa/ns/extension/", "schemas"),
        };

        // Recomputed from /Info above instead of copied, so a rewritten title cannot leave
        // the old one behind in dc:title for validators that read only XMP.
        foreach (var (pdfInfo, dcNamespace, dcName) in PdfARules.InfoMapping)
        {
            string? text = (info?.Get(PdfName.Of(pdfInfo)) as PdfString)?.ToText();

            // The document information dates are PDF date text, but XMP wants ISO 8601;
            // a date that does not parse is left out.
            if (pdfInfo is "CreationDate" or "ModDate")
            {
                text = PdfDateText.Parse(text) is { } date ? PdfDateText.ToIso(date) : null;
            }

            if (!string.IsNullOrEmpty(text))
            {
                // A field is owned only when /Info supplies its text. Otherwise the old XMP value
                // survives. This also applies to a date that failed to parse.
                ownedProperties.Add((dcNamespace, dcName));
                // Every namespace not listed here is written with the xmp prefix.
                string prefix = dcNamespace switch
                {
                    "http://purl.org/dc/elements/1.1/" => "dc",
                    "http://ns.adobe.com/pdf/1.3/" => "pdf",
                    _ => "xmp",
                };
                XmpWriter.XmpKind kind = pdfInfo switch
                {
                    "Title" or "Subject" => XmpWriter.XmpKind.LangAlt,
                    "Author" => XmpWriter.XmpKind.Seq,
                    _ => XmpWriter.XmpKind.Simple,
                };
                writer.Add(dcNamespace, prefix, dcName, text, kind);
            }
        }

        // What the writer does not map - xmpMM:DocumentID and its kin among it - is
        // carried over whole: losing those on every conversion would orphan the
        // identification other tools put there.
        if (xmp is not null)
        {
            foreach (var (propertyNamespace, propertyPrefix, propertyName, value) in xmp.AttributeProperties())
            {
                if (!ownedProperties.Contains((propertyNamespace, propertyName)))
                {
                    // Properties carried over from attribute form are always written as simple
                    // values.
                    writer.Add(propertyNamespace, propertyPrefix, propertyName, value, XmpWriter.XmpKind.Simple);
                }
            }

            foreach (var element in xmp.PropertyElements())
            {
                if (!ownedProperties.Contains((element.NamespaceURI, element.LocalName)))
                {
                    writer.Carry(element);
                }
            }
        }

        // pdfaExtension:schemas has to describe pdfuaid:part and pdfuaid:rev, or PDF/A
        // validators reject them as unknown properties.
        writer.Carry(ExtensionSchemas(xmp?.PropertyElements().FirstOrDefault(e =>
            e.NamespaceURI == "http://www.aiim.org/pdfa/ns/extension/" && e.LocalName == "schemas")));

        var stream = new PdfStream(
            new PdfDictionary { [PdfName.Type] = PdfName.Metadata, [PdfName.Subtype] = XML },
            writer.ToArray());
        // An existing metadata object is replaced under its own number, so every reference to it
        // sees the new stream. A direct value or a dangling reference gets a new object instead.
        var existing = catalog[PdfName.Metadata] as PdfReference;
        if (existing is not null && file.Objects.Contains(existing.Id.Number))
        {
            file.Objects.Set(existing.Id.Number, stream);
        }
        else
        {
            catalog[PdfName.Metadata] = file.Objects.Add(stream);
        }

        changes.Add("wrote XMP metadata identifying " + target.Name);
    }

    // The pdfaExtension:schemas block is an rdf:Bag of the schemas being described, each item
    // carrying the identifying properties; when the document already has one its items are
    // carried over whole, then the PDF/UA block is appended unless it is there already.
    private static XmlElement ExtensionSchemas(XmlElement? existing)
    {
        // With no resolver, nothing outside the document is loaded while the existing element is
        // imported.
        var document = new XmlDocument { XmlResolver = null };
        XmlElement element(string prefix, string name, string ns, string? text = null)
        {
            var created = document.CreateElement(prefix, name, ns);
            if (text is not null)
            {
                created.InnerText = text;
            }

            return created;
        }

        XmlElement li()
        {
            var created = element("rdf", "li", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
            // parseType Resource lets the item hold its properties as child elements.
            created.SetAttribute("parseType", "http://www.w3.org/1999/02/22-rdf-syntax-ns#", "Resource");
            return created;
        }

        XmlElement root;
        if (existing is not null)
        {
            root = (XmlElement)document.ImportNode(existing, true);
            document.AppendChild(root);
            // If the existing schemas already describe the pdfuaid namespace, they are returned
            // unchanged. Surrounding whitespace in the URI is ignored.
            foreach (XmlElement namespaceUri in root.GetElementsByTagName("namespaceURI", "http://www.aiim.org/pdfa/ns/schema#"))
            {
                if (namespaceUri.InnerText.Trim() == "http://www.aiim.org/pdfua/ns/id/")
                {
                    return root;
                }
            }
        }
        else
        {
            root = document.CreateElement("pdfaExtension", "schemas", "http://www.aiim.org/pdfa/ns/extension/");
            document.AppendChild(root);
            root.AppendChild(document.CreateElement("rdf", "Bag", "http://www.w3.org/1999/02/22-rdf-syntax-ns#"));
        }

        // The first rdf:Bag anywhere below the root receives the new item. One is created when
        // none is found.
        var bag = root.GetElementsByTagName("Bag", "http://www.w3.org/1999/02/22-rdf-syntax-ns#").OfType<XmlElement>().FirstOrDefault();
        if (bag is null)
        {
            bag = document.CreateElement("rdf", "Bag", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
            root.AppendChild(bag);
        }

        var schema = li();
        schema.AppendChild(element("pdfaSchema", "schema", "http://www.aiim.org/pdfa/ns/schema#", "PDF/UA Universal Accessibility Schema"));
        schema.AppendChild(element("pdfaSchema", "namespaceURI", "http://www.aiim.org/pdfa/ns/schema#", "http://www.aiim.org/pdfua/ns/id/"));
        schema.AppendChild(element("pdfaSchema", "prefix", "http://www.aiim.org/pdfa/ns/schema#", "pdfuaid"));

        var properties = element("pdfaSchema", "property", "http://www.aiim.org/pdfa/ns/schema#");
        var seq = element("rdf", "Seq", "http://www.w3.org/1999/02/22-rdf-syntax-ns#");
        foreach (var (name, description) in new[] { ("part", "Indicates, which part of ISO 14289 standard is followed"), ("rev", "Indicates the year of the revision of the part of ISO 14289 that is followed") })
        {
            var property = li();
            property.AppendChild(element("pdfaProperty", "name", "http://www.aiim.org/pdfa/ns/property#", name));
            // Both part and rev are declared as Integer.
            property.AppendChild(element("pdfaProperty", "valueType", "http://www.aiim.org/pdfa/ns/property#", "Integer"));
            property.AppendChild(element("pdfaProperty", "category", "http://www.aiim.org/pdfa/ns/property#", "internal"));
            property.AppendChild(element("pdfaProperty", "description", "http://www.aiim.org/pdfa/ns/property#", description));
            seq.AppendChild(property);
        }

        properties.AppendChild(seq);
        schema.AppendChild(properties);
        bag.AppendChild(schema);
        return root;
    }
}
