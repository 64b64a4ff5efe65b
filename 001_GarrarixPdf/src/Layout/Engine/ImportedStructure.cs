namespace Garrarix.Pdf.Layout.Engine;

using System.Globalization;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

/// <summary>Rewrites imported content as marked content and copies the source document's structure tree into the output's (PDF 32000-1:2008 14.7 and 14.8.4.2).</summary>
internal static class ImportedStructure
{
    // Bounds for hostile input: the depth of trees and chains, and the number of nodes visited.
    private const int MaxDepth = 256;
    private const int MaxTreeNodes = 100_000;

    /// <summary>Marks one import's content and annotations. Artifact: everything is wrapped as an Artifact and no structure is copied.
    /// Otherwise the source structure that the imported content reaches is copied into the part, and the content it does not reach is
    /// marked Artifact. Annotations the structure does not parent get a struct parent of their own.</summary>
    public static void Apply(TagWriter tags, ObjectTable table, PdfResourceWriter writer, ImportedPart import)
    {
        // Filled by the structure copy with the annotations it parents, so the loop below skips
        // them.
        var annotated = new HashSet<PdfReference>(ReferenceEqualityComparer.Instance);
        if (import.Tagging == ImportTagging.Artifact)
        {
            MarkAsArtifact(table, writer, import);
        }
        else if (import.Part is not null)
        {
            var mapped = new HashSet<PdfReference>(ReferenceEqualityComparer.Instance);
            // Without a structure tree, mapped stays empty, so every page with /StructParents and
            // every plural copy is marked Artifact.
            if (import.File.Catalog.GetDictionary(StructTreeRoot) is { } treeRoot)
            {
                new StructureCopy(tags, table, import, import.Part, treeRoot, annotated, mapped).Run();
            }
            MarkUnmappedAsArtifact(table, writer, import, mapped);
        }

        foreach (var (annotation, pageIndex) in import.Annotations)
        {
            // Annotations the copied structure already parents, popups, printer marks and annotations without a subtype are skipped;
            // links become Link, widgets Form and everything else Annot.
            var standard = annotation.Copy.GetName(PdfName.Subtype)?.ToString();
            string role;
            if (annotated.Contains(annotation.Target) || standard is "Popup" or "PrinterMark" or null)
            {
                continue;
            }
            role = standard switch
            {
                "Link" => "Link",
                "Widget" => "Form",
                _ => "Annot",
            };

            annotation.Copy[StructParent] = PdfInteger.Of(tags.AddImportedAnnotation(annotation.Target, pageIndex, role, import.Part!));
        }
    }

    /// <summary>Imports a page drawn as a form XObject: the structure its content reaches is copied with marked-content references into
    /// the form. When the form's own entry maps onto no structure, the form's content is made Artifact as a whole.</summary>
    public static void ApplyToForm(TagWriter tags, ObjectTable table, PdfResourceWriter writer, ObjectCopier copier, PdfFile file,
        PdfDictionary source, PdfReference page, PdfReference form, PdfStream stream, StructNode part)
    {
        // The form's page gets index -1, and the stream's dictionary stands in for the page copy.
        var import = new ImportedPart(file, copier, ImportTagging.Structure, part);
        import.Pages.Add(new ImportedPage(source, -1, page, stream.Dictionary));
        var mappedForm = false;
        var mapped = new HashSet<PdfReference>(ReferenceEqualityComparer.Instance);
        if (file.Catalog.GetDictionary(StructTreeRoot) is { } treeRoot)
        {
            // Forms do not follow annotations, so the placed set is discarded.
            var structure = new StructureCopy(tags, table, import, part, treeRoot, new HashSet<PdfReference>(ReferenceEqualityComparer.Instance), mapped, form);
            structure.Run();
            mappedForm = structure.MappedForm;
        }

        if (!mappedForm)
        {
            var resources = PdfImport.Inherited(source, PdfName.Resources)?.Resolve() as PdfDictionary;
            var content = MarkedContentStripper.Strip(PdfImport.Content(source), resources, wrap: true);
            table.Set(form, Untagged(writer, stream.Dictionary, content));
        }

        // Copies the structure did not map.
        var artifacts = new HashSet<PdfReference>(ReferenceEqualityComparer.Instance);
        // Unlike page imports, every tagged copy is checked here, not only plural ones.
        foreach (var copy in copier.Tagged)
        {
            if (copy.Source is PdfStream original && copy.Copy is PdfStream && !mapped.Contains(copy.Target))
            {
                var content = MarkedContentStripper.Strip(original.ReadDecoded(), original.Dictionary.GetDictionary(PdfName.Resources), wrap: true);
                table.Set(copy.Target, Untagged(writer, copy.CopyDictionary, content));
                artifacts.Add(copy.Target);
            }
        }

        // An unmapped form was stripped whole above, so draws inside it need no wrap.
        if (mappedForm && artifacts.Count > 0)
        {
            var resources = PdfImport.Inherited(source, PdfName.Resources)?.Resolve() as PdfDictionary;
            // The wrap is applied to the source content, because the mapped form keeps its own
            // marked content.
            var drawn = WrapUnmappedDraws(PdfImport.Content(source), resources, copier, artifacts);
            if (drawn is not null)
            {
                table.Set(form, Rewritten(writer, stream.Dictionary, drawn));
            }

            WrapUnmappedDrawsInForms(table, writer, copier, mapped, artifacts);
        }
    }

    /// <summary>Rewrites every page's content as Artifact, then every form and pattern copied for this import and the forms the pages draw.</summary>
    private static void MarkAsArtifact(ObjectTable table, PdfResourceWriter writer, ImportedPart import)
    {
        // The resources are kept per page so that UntagForms can walk the forms those pages draw.
        var standard = new List<PdfDictionary?>(import.Pages.Count);
        foreach (var page in import.Pages)
        {
            var resources = PdfImport.Inherited(page.Source, PdfName.Resources)?.Resolve() as PdfDictionary;
            standard.Add(resources);
            var content = MarkedContentStripper.Strip(PdfImport.Content(page.Source), resources, wrap: true);
            ReplaceContents(table, writer, import, page, content);
        }

        // Then every stream copied for this import.
        UntagForms(table, writer, import.Copier, start: 0, standard, 0);
    }

    /// <summary>Replaces a page's content: streams shared with other imported pages are left to them, the page's own first stream takes
    /// the new content and its others are emptied; a page with no stream of its own gets a new one.</summary>
    private static void ReplaceContents(ObjectTable table, PdfResourceWriter writer, ImportedPart import, ImportedPage page, byte[] content)
    {
        var stream = writer.CreateStream(new PdfDictionary(), content);
        // A stream counts as the page's own when no other imported page lists the same object
        // number. For example, with A = [5 6] and B = [6 7], A owns only 5.
        var unique = Refs(page.Copy.Get(Contents))
            .Where((reference) => !import.Pages.Any((other) => !ReferenceEquals(other, page)
                && Refs(other.Copy.Get(Contents)).Any((owned) => owned.Id == reference.Id))).ToList();
        if (unique.Count == 0)
        {
            // Every stream is shared, so they stay as they are, and the page points at a new
            // object.
            page.Copy[Contents] = table.Add(stream);
            return;
        }

        table.Set(unique[0], stream);
        for (var index = 1; index < unique.Count; index++)
        {
            // The first stream holds the whole new content, so the others are emptied, not left
            // with stale drawing.
            table.Set(unique[index], PdfNull.Instance);
        }

        page.Copy[Contents] = unique[0];
    }

    /// <summary>In Structure, content the copied structure does not reach is marked Artifact: pages that got no struct parents are stripped
    /// as a whole, plural copies outside the mapped set are stripped to Artifact, and where tagged pages or mapped forms draw such copies,
    /// those draws are wrapped as Artifact.</summary>
    private static void MarkUnmappedAsArtifact(ObjectTable table, PdfResourceWriter writer, ImportedPart import, HashSet<PdfReference> mapped)
    {
        // Pages whose tagged content found no owned structure.
        foreach (var page in import.Pages)
        {
            // The source page had struct parents but no entry was written for it, so its marked
            // content points at structure that was not copied.
            if (page.Source.Get(StructParents) is PdfInteger && !page.Copy.ContainsKey(StructParents))
            {
                var resources = PdfImport.Inherited(page.Source, PdfName.Resources)?.Resolve() as PdfDictionary;
                var content = MarkedContentStripper.Strip(PdfImport.Content(page.Source), resources, wrap: true);
                ReplaceContents(table, writer, import, page, content);
            }
        }

        // Plural copies the structure did not map.
        var artifacts = new HashSet<PdfReference>(ReferenceEqualityComparer.Instance);
        // Only copies with /StructParents are stripped here. Copies using /StructParent keep their
        // content.
        foreach (var copy in import.Copier.Tagged.Where((item) => item.Plural))
        {
            if (copy.Source is PdfStream source && copy.Copy is PdfStream && !mapped.Contains(copy.Target))
            {
                var content = MarkedContentStripper.Strip(source.ReadDecoded(), source.Dictionary.GetDictionary(PdfName.Resources), wrap: true);
                table.Set(copy.Target, Untagged(writer, copy.CopyDictionary, content));
                artifacts.Add(copy.Target);
            }
        }

        if (artifacts.Count == 0)
        {
            return;
        }

        // Draws of those copies from tagged pages and mapped forms are wrapped as Artifact.
        foreach (var page in import.Pages)
        {
            // Pages without struct parents were stripped whole above, so their draws are already
            // Artifact.
            if (!page.Copy.ContainsKey(StructParents))
            {
                continue;
            }

            var resources = PdfImport.Inherited(page.Source, PdfName.Resources)?.Resolve() as PdfDictionary;
            var content = WrapUnmappedDraws(PdfImport.Content(page.Source), resources, import.Copier, artifacts);
            if (content is not null)
            {
                ReplaceContents(table, writer, import, page, content);
            }
        }

        WrapUnmappedDrawsInForms(table, writer, import.Copier, mapped, artifacts);
    }

    /// <summary>Wraps the draws of unmapped copies inside the mapped streams.</summary>
    private static void WrapUnmappedDrawsInForms(
        ObjectTable table, PdfResourceWriter writer, ObjectCopier copier, HashSet<PdfReference> mapped, HashSet<PdfReference> unmapped)
    {
        foreach (var copy in copier.Tagged)
        {
            if (copy.Source is PdfStream source && copy.Copy is PdfStream && mapped.Contains(copy.Target))
            {
                var drawn = WrapUnmappedDraws(source.ReadDecoded(), source.Dictionary.GetDictionary(PdfName.Resources), copier, unmapped);
                if (drawn is not null)
                {
                    table.Set(copy.Target, Rewritten(writer, copy.CopyDictionary, drawn));
                }
            }
        }
    }

    /// <summary>The content stream with every use of an unmapped copy as an XObject rewritten as an Artifact BDC/EMC, or null when none of
    /// the resources' XObjects is unmapped.</summary>
    private static byte[]? WrapUnmappedDraws(
        ReadOnlySpan<byte> content, PdfDictionary? resources, ObjectCopier copier, HashSet<PdfReference> unmapped)
    {
        if (resources?.GetDictionary(PdfName.XObject) is not { } xobjects)
        {
            return null;
        }

        var names = new HashSet<PdfName>();
        foreach (var (name, value) in xobjects)
        {
            if (value is PdfReference reference && copier.Copied(reference.Id) is { } target && unmapped.Contains(target))
            {
                names.Add(name);
            }
        }

        // The resources are non-null here, since the XObject dictionary was found in them.
        return names.Count == 0 ? null : MarkedContentStripper.WrapDraws(content, resources!, names);
    }

    /// <summary>Strips every plural copy from <paramref name="start"/> on to Artifact, then the forms drawn from the given resources.</summary>
    public static void UntagForms(ObjectTable table, PdfResourceWriter writer, ObjectCopier copier, int start, IEnumerable<PdfDictionary?> resources, int firstNumber)
    {
        // start lets a caller strip only the copies added after a given index.
        for (var index = start; index < copier.Tagged.Count; index++)
        {
            var copy = copier.Tagged[index];
            if (copy.Plural && copy.Source is PdfStream source && copy.Copy is PdfStream)
            {
                var content = MarkedContentStripper.Strip(
                    source.ReadDecoded(), source.Dictionary.GetDictionary(PdfName.Resources), wrap: false);
                table.Set(copy.Target, Untagged(writer, copy.CopyDictionary, content));
            }
        }

        UntagDrawnForms(table, writer, copier, resources, firstNumber);
    }

    /// <summary>Walks the forms drawn from the resources, nested ones included, and strips the copies of those that carry no struct parents
    /// and whose content holds marked content.</summary>
    private static void UntagDrawnForms(ObjectTable table, PdfResourceWriter writer, ObjectCopier copier,
        IEnumerable<PdfDictionary?> resources, int firstNumber)
    {
        var seen = new HashSet<PdfObjectId>();
        var pending = new Stack<(PdfDictionary? Resources, int Depth)>();
        foreach (var roots in resources)
        {
            if (roots is not null)
            {
                pending.Push((roots, 0));
            }
        }

        while (pending.TryPop(out var context))
        {
            // The depth bound stops nested form resources from growing the stack without end.
            if (context.Depth >= MaxDepth)
            {
                continue;
            }

            if (context.Resources.GetDictionary(PdfName.XObject) is not { } xobjects)
            {
                continue;
            }

            // Seen-sets make each form walk once; a /Do cycle (Resources/XObject/Self) would otherwise spin the loop without bound.
            foreach (var (_, reference) in xobjects)
            {
                if (reference is not PdfReference { } form || seen.Count >= MaxTreeNodes || !seen.Add(form.Id) || form.Resolve() is not PdfStream stream
                    || !Form.Equals(stream.Dictionary.GetName(PdfName.Subtype)))
                {
                    continue;
                }

                if (stream.Dictionary.GetDictionary(PdfName.Resources) is { } nested)
                {
                    pending.Push((nested, context.Depth + 1));
                }

                // Copies numbered at or below firstNumber are left alone.
                if (stream.Dictionary.ContainsKey(StructParents) || copier.Copied(form.Id) is not { } result || result.Id.Number <= firstNumber)
                {
                    continue;
                }

                if (table.Get(result) is not PdfStream copy)
                {
                    continue;
                }

                var original = stream.ReadDecoded();
                var content = MarkedContentStripper.Strip(original, stream.Dictionary.GetDictionary(PdfName.Resources), wrap: false);
                // Content that stripping left unchanged keeps its copy and encoding.
                if (!content.AsSpan().SequenceEqual(original))
                {
                    table.Set(result, Untagged(writer, copy.Dictionary, content));
                }
            }
        }
    }

    /// <summary>A copy of a stream with an untagged Artifact wrap.</summary>
    private static PdfStream Untagged(PdfResourceWriter writer, PdfDictionary copy, byte[] content)
    {
        // A fresh dictionary leaves the copied dictionary untouched, whereas Rewritten edits its
        // dictionary in place.
        var dictionary = new PdfDictionary();
        foreach (var (key, value) in copy)
        {
            // The content is written anew, so the old encoding entries no longer apply.
            if (!key.Equals(Filter) && !key.Equals(DecodeParms) && !key.Equals(DL) && !key.Equals(PdfName.Length))
            {
                dictionary[key] = value;
            }
        }
        return writer.CreateStream(dictionary, content);
    }

    /// <summary>The stream itself, its encoding invalidated by the marked-content rewriting.</summary>
    private static PdfStream Rewritten(PdfResourceWriter writer, PdfDictionary copy, byte[] content)
    {
        // The passed dictionary itself loses its encoding entries.
        copy.Remove(Filter);
        copy.Remove(DecodeParms);
        copy.Remove(DL);
        copy.Remove(PdfName.Length);
        return writer.CreateStream(copy, content);
    }

    /// <summary>The tree keyed by StructParents number. Own traversal: a tree is hostile data, so depth and node count are bounded.</summary>
    private static Dictionary<long, PdfObject> ReadParentTree(PdfDictionary? tree)
    {
        var result = new Dictionary<long, PdfObject>();
        if (tree is null)
        {
            return result;
        }

        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(PdfDictionary Node, int Depth)>();
        stack.Push((tree, 0));
        while (stack.TryPop(out var entry))
        {
            // A node reached again as the same instance is read once, and depth and visit count
            // cap hostile trees.
            if (entry.Depth > MaxDepth || visited.Count >= MaxTreeNodes || !visited.Add(entry.Node))
            {
                continue;
            }

            if (entry.Node.GetArray(Nums) is { } nums)
            {
                // A trailing key without a value is ignored. For example, [0 a 1 b 2] yields keys
                // 0 and 1.
                for (var index = 0; index + 1 < nums.Count; index += 2)
                {
                    if (nums.Get(index) is PdfInteger key)
                    {
                        // The first occurrence of a key wins, and keys that are not integers are
                        // skipped.
                        result.TryAdd(key.Value, nums[index + 1]!);
                    }
                }
            }

            if (entry.Node.GetArray(PdfName.Kids) is { } kids)
            {
                // Kids are pushed in reverse, so they pop in array order and earlier leaves win
                // duplicate keys.
                for (var index = kids.Count - 1; index >= 0; index--)
                {
                    if (kids.Get(index) is PdfDictionary kid)
                    {
                        stack.Push((kid, entry.Depth + 1));
                    }
                }
            }
        }

        return result;
    }

    /// <summary>A struct element: typed StructElem, or untyped with a structure type.</summary>
    private static bool IsElement(PdfDictionary dictionary) =>
        dictionary.GetName(PdfName.Type) is { } type ? type.Equals(StructElem) : dictionary.ContainsKey(S);

    /// <summary>The items of an array value, or the value itself when it is not an array.</summary>
    private static IEnumerable<PdfObject> Items(PdfObject? value)
    {
        var resolved = value?.Resolve();
        if (resolved is null)
        {
            yield break;
        }

        if (resolved is PdfArray array)
        {
            for (var index = 0; index < array.Count; index++)
            {
                yield return array[index]!;
            }

            yield break;
        }

        // A non-array value is yielded unresolved, so callers can still test it for a reference.
        yield return value!;
    }

    // Names of the structure entries.
    private static readonly PdfName StructTreeRoot = PdfName.Of("StructTreeRoot");
    private static readonly PdfName StructElem = PdfName.Of("StructElem");
    private static readonly PdfName ParentTree = PdfName.Of("ParentTree");
    private static readonly PdfName Nums = PdfName.Of("Nums");
    private static readonly PdfName StructParent = PdfName.Of("StructParent");
    private static readonly PdfName StructParents = PdfName.Of("StructParents");
    private static readonly PdfName RoleMap = PdfName.Of("RoleMap");
    private static readonly PdfName ClassMap = PdfName.Of("ClassMap");
    private static readonly PdfName S = PdfName.Of("S");
    private static readonly PdfName P = PdfName.Of("P");
    private static readonly PdfName K = PdfName.Of("K");
    private static readonly PdfName Pg = PdfName.Of("Pg");
    private static readonly PdfName Ref = PdfName.Of("Ref");
    private static readonly PdfName Id = PdfName.Of("ID");
    private static readonly PdfName A = PdfName.Of("A");
    private static readonly PdfName C = PdfName.Of("C");
    private static readonly PdfName NS = PdfName.Of("NS");
    private static readonly PdfName Lang = PdfName.Of("Lang");
    private static readonly PdfName RoleMapNS = PdfName.Of("RoleMapNS");
    private static readonly PdfName Schema = PdfName.Of("Schema");
    private static readonly PdfName Mcr = PdfName.Of("MCR");
    private static readonly PdfName Objr = PdfName.Of("OBJR");
    private static readonly PdfName Mcid = PdfName.Of("MCID");
    private static readonly PdfName Stm = PdfName.Of("Stm");
    private static readonly PdfName StmOwn = PdfName.Of("StmOwn");
    private static readonly PdfName Obj = PdfName.Of("Obj");
    private static readonly PdfName Headers = PdfName.Of("Headers");
    private static readonly PdfName Contents = PdfName.Contents;
    private static readonly PdfName Filter = PdfName.Of("Filter");
    private static readonly PdfName DecodeParms = PdfName.Of("DecodeParms");
    private static readonly PdfName DL = PdfName.Of("DL");
    private static readonly PdfName Form = PdfName.Of("Form");

    /// <summary>
    /// Array items that are not references are dropped, and any other value gives an empty list.
    /// </summary>
    internal static List<PdfReference> Refs(PdfObject? contents) => contents switch
    {
        PdfReference single => [single],
        PdfArray array => [.. array.OfType<PdfReference>()],
        _ => [],
    };

    /// <summary>One copy marking its MCIDs with the pages' struct parents and claiming the structure that those numbers lead to.</summary>
    private sealed class StructureCopy(
        TagWriter tags, ObjectTable table, ImportedPart import, StructNode part, PdfDictionary root, HashSet<PdfReference> placed, HashSet<PdfReference> mapped, PdfReference? form = null)
    {
        // Working set: the owned source elements by object number, their reserved targets, copies and owned parents, the transparent
        // elements, the imported pages and annotations by source, the renames of roles, classes and IDs, and the IDs assigned.
        private readonly Dictionary<int, PdfDictionary> _owned = [];
        private readonly Dictionary<int, PdfReference> _targets = [];
        private readonly Dictionary<int, PdfDictionary> _copies = [];
        private readonly Dictionary<int, int> _parents = [];
        private readonly HashSet<int> _transparent = [];
        private readonly Dictionary<PdfDictionary, ImportedPage> _pages = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<int, CopiedAnnotation> _annotations = [];
        private readonly Dictionary<string, string> _roleRenames = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _classRenames = new(StringComparer.Ordinal);
        private readonly Dictionary<PdfString, PdfString> _idRenames = [];
        private readonly Dictionary<int, PdfString> _ids = [];

        /// <summary>Whether the form's page entry mapped onto owned structure.</summary>
        public bool MappedForm { get; private set; }

        private ObjectCopier Copier => import.Copier;

        public void Run()
        {
            foreach (var page in import.Pages)
            {
                // A source page imported twice maps to its first import.
                _pages.TryAdd(page.Source, page);
            }

            foreach (var (annotation, _) in import.Annotations)
            {
                // Annotations with a negative source number cannot be matched by an /Obj
                // reference.
                if (annotation.SourceNumber >= 0)
                {
                    _annotations.TryAdd(annotation.SourceNumber, annotation);
                }
            }

            var tree = ImportedStructure.ReadParentTree(root.GetDictionary(ParentTree));
            Own(tree);
            // With nothing owned, no entry is written, so mapped stays empty and the caller marks
            // the content as Artifact.
            if (_owned.Count == 0)
            {
                return;
            }

            LinkParents();
            FindTransparent();
            // Every target is reserved before any element is copied, so /P, /K and /Ref can point
            // at copies not yet written. Transparent elements get no target, so their kids end up
            // with no owned parent and become tops.
            foreach (var entry in _owned)
            {
                if (!_transparent.Contains(entry.Key))
                {
                    _targets[entry.Key] = table.Reserve();
                }
            }

            // Roles, classes and IDs are settled before copying, because CopyElement reads the
            // final renames and needs _idRenames to be complete for /Headers.
            MergeRoles();
            MergeClasses();
            AssignIds();
            foreach (var (number, source) in _owned)
            {
                if (_targets.TryGetValue(number, out var target))
                {
                    var element = CopyElement(number, source);
                    _copies[number] = element;
                    table.Set(target, element);
                }
            }

            // The parent tree needs every target, and AddTops needs every copy, so both come after
            // the copy loop.
            WriteParentTree(tree);
            AddTops();
        }

        /// <summary>The owned closure: the struct elements that the parent-tree entries of the imported pages, of the tagged copies and of the
        /// annotations lead to, and all their StructElem ancestors. For a form, the page's entry is claimed first and annotations are not
        /// followed.</summary>
        private void Own(Dictionary<long, PdfObject> tree)
        {
            var seeds = new List<PdfReference>();
            foreach (var page in import.Pages)
            {
                if (page.Source.Get(StructParents) is PdfInteger key && tree.TryGetValue(key.Value, out var entry))
                {
                    // A page's entry is an array indexed by MCID.
                    AddSeeds(entry, plural: true, seeds);
                }
            }

            if (form is not null)
            {
                // Without structure for the form's own content nothing of the file is owned.
                OwnAncestors(seeds);
                // For a form, only the ancestors of the page's own entry are claimed first. If
                // they yield nothing, copies are not followed either.
                if (_owned.Count == 0)
                {
                    return;
                }

                // These seeds are already owned, so they are not walked again.
                seeds.Clear();
            }

            foreach (var copy in Copier.Tagged)
            {
                if (tree.TryGetValue(copy.Key, out var entry))
                {
                    AddSeeds(entry, copy.Plural, seeds);
                }
            }

            if (form is null)
            {
                // Forms do not follow annotations.
                foreach (var (annotation, _) in import.Annotations)
                {
                    if (annotation.Source.Get(StructParent) is PdfInteger key && tree.TryGetValue(key.Value, out var entry))
                    {
                        AddSeeds(entry, plural: false, seeds);
                    }
                }
            }

            OwnAncestors(seeds);
        }

        /// <summary>Claims the StructElem ancestors of the seeds (and the seeds themselves), stopping at the first element already owned.</summary>
        private void OwnAncestors(List<PdfReference> seeds)
        {
            foreach (var reference in seeds)
            {
                var current = reference;
                // The guard bounds hostile parent chains. Reaching an owned element ends the walk,
                // because its ancestors were claimed with it.
                for (var guard = 0; current is not null && guard < MaxDepth; guard++)
                {
                    var number = current.Id.Number;
                    if (_owned.ContainsKey(number))
                    {
                        break;
                    }

                    // The tree root and any parent that is not a struct element end the chain.
                    if (current.Resolve() is not PdfDictionary element || element == root || !IsElement(element))
                    {
                        break;
                    }

                    _owned.Add(number, element);
                    // A /P that is not an indirect reference ends the chain.
                    current = element[P] as PdfReference;
                }
            }
        }

        private static void AddSeeds(PdfObject? value, bool plural, List<PdfReference> seeds)
        {
            // A non-plural entry must be a direct reference. In plural arrays only the reference
            // items seed, and nulls or direct objects are skipped.
            if (!plural)
            {
                if (value is PdfReference single)
                {
                    seeds.Add(single);
                }

                return;
            }

            if (value?.Resolve() is PdfArray array)
            {
                for (var index = 0; index < array.Count; index++)
                {
                    if (array[index] is PdfReference item)
                    {
                        seeds.Add(item);
                    }
                }
            }
        }

        /// <summary>Links owned elements to their owned StructElem parent. Cycles in the hostile parent chains are broken: the element that
        /// would close a cycle becomes a top.</summary>
        private void LinkParents()
        {
            foreach (var entry in _owned)
            {
                // -1 marks a parent that is missing, not a reference, or not owned.
                _parents[entry.Key] = entry.Value[P] is PdfReference { Id.Number: var parent } && _owned.ContainsKey(parent) ? parent : -1;
            }

            var verified = new HashSet<int>();
            var chain = new List<int>();
            var onChain = new HashSet<int>();
            foreach (var number in _owned.Keys)
            {
                chain.Clear();
                onChain.Clear();
                var node = number;
                while (node >= 0 && !verified.Contains(node))
                {
                    // A node met twice on the same walk closes a cycle, so the last node on the
                    // chain loses its parent and becomes a top. For example, with 5 → 6 → 5 the
                    // chain is [5, 6], and 6 gets -1 while 5 stays under 6.
                    if (!onChain.Add(node))
                    {
                        _parents[chain[^1]] = -1;
                        break;
                    }

                    chain.Add(node);
                    node = _parents[node];
                }

                // Every node on a finished chain now reaches a top in finitely many steps, so
                // later walks stop as soon as they reach one of them.
                verified.UnionWith(chain);
            }
        }

        private int ParentOf(int number) => _parents.GetValueOrDefault(number, -1);

        /// <summary>An owned element directly under the source tree root whose standard role is Document and that holds only elements is
        /// transparent: its kids stand directly in the part. Its /Lang, else the catalog's, becomes the part's language when the part has none.</summary>
        private void FindTransparent()
        {
            foreach (var (number, element) in _owned)
            {
                // The root is compared by instance. An element that holds only elements, or none,
                // can stand aside.
                if (element[P] is PdfReference parent && parent.Resolve() == root && StandardRole(element) == "Document" && !HoldsContent(element))
                {
                    _transparent.Add(number);
                    if (element.Get(Lang) is PdfString language && part.Lang is null)
                    {
                        part.Lang = language.ToText();
                    }
                }
            }

            if (part.Lang is null && import.File.Catalog.Get(Lang) is PdfString catalogLanguage)
            {
                part.Lang = catalogLanguage.ToText();
            }
        }

        private string? StandardRole(PdfDictionary element)
        {
            var role = element.GetName(S);
            var map = root.GetDictionary(RoleMap);
            // The 16-hop guard ends role map cycles such as A → B → A; the role reached at that
            // point is returned.
            for (var guard = 0; role is not null && map is not null && guard < 16; guard++)
            {
                var mapped = map.GetName(role);
                if (mapped is null)
                {
                    break;
                }

                role = mapped;
            }

            return role?.ToString();
        }

        private static bool HoldsContent(PdfDictionary element)
        {
            foreach (var item in Items(element[K]))
            {
                // Any kid that is not a struct element, such as an MCID, an MCR or an OBJR, counts
                // as content.
                if (item!.Resolve() is not PdfDictionary kid || !IsElement(kid))
                {
                    return true;
                }
            }

            return false;
        }

        private void MergeRoles()
        {
            if (root.GetDictionary(RoleMap) is not { } map)
            {
                return;
            }

            // A role the output already maps differently is renamed; the output's mapping keeps the bare name.
            foreach (var (key, value) in map)
            {
                var name = key.ToString();
                // A role the output already maps to the same target is shared, not renamed.
                if (tags.RoleMap.Get(key) is { } existing && !existing.Equals(value.Resolve()))
                {
                    // The candidate must be free in both maps, so a renamed role cannot land on
                    // another source role still to be merged.
                    _roleRenames[name] = FreeName(name,
                        (candidate) => tags.RoleMap.ContainsKey(PdfName.Of(candidate)) || map.ContainsKey(PdfName.Of(candidate)));
                }
            }

            // Then every role is added under its final name, pointing at the renamed target where the target was renamed.
            foreach (var (key, value) in map)
            {
                var name = _roleRenames.GetValueOrDefault(key.ToString(), key.ToString())!;
                // Existing output entries are kept, and entries whose value is not a name are left
                // out.
                if (!tags.RoleMap.ContainsKey(PdfName.Of(name)) && value.Resolve() is PdfName to)
                {
                    // For example, when the source maps X to Y and Y was renamed Y_2, X maps to
                    // Y_2.
                    tags.RoleMap[PdfName.Of(name)] = _roleRenames.TryGetValue(to.ToString(), out var renamed) ? PdfName.Of(renamed) : to;
                }
            }
        }

        private void MergeClasses()
        {
            if (root.GetDictionary(ClassMap) is not { } map)
            {
                return;
            }

            foreach (var (key, value) in map)
            {
                var name = key.ToString();
                // Unlike roles, any class name the output already holds is renamed, even when its
                // attributes match.
                if (tags.ClassMap.ContainsKey(key))
                {
                    name = FreeName(name, (candidate) => tags.ClassMap.ContainsKey(PdfName.Of(candidate)) || map.ContainsKey(PdfName.Of(candidate)));
                    _classRenames[key.ToString()] = name;
                }

                // The class's attributes are copied through the copier.
                tags.ClassMap[PdfName.Of(name)] = Copier.Copy(value)!;
            }
        }

        /// <summary>An element's /ID keeps its value unless the output already holds it; a clash takes the first free numbered variant.
        /// The first rename of each ID is recorded so that /Headers references follow it.</summary>
        private void AssignIds()
        {
            var counterexamples = new HashSet<PdfString>();
            foreach (var (number, element) in _owned)
            {
                // Transparent elements get no target and therefore keep no ID, and empty IDs are
                // dropped.
                if (!_targets.TryGetValue(number, out var target) || element.Get(Id) is not PdfString id || id.Bytes.IsEmpty)
                {
                    continue;
                }

                var renamed = id;
                for (var suffix = 2; tags.HasId(IdKey(renamed)); suffix++)
                {
                    renamed = Garrarix.Pdf.Document.PdfImporter.StructureCopy.Numbered(id, suffix);
                }

                // The ID is registered at once, so a later element with the same source ID moves
                // on to the next variant.
                tags.AddId(IdKey(renamed), target);
                _ids[number] = renamed;
                // An ID met twice in the source keeps only its first rename for /Headers.
                if (counterexamples.Add(id) && !renamed.Equals(id))
                {
                    _idRenames[id] = renamed;
                }
            }
        }

        /// <summary>The ID's bytes as a Latin-1 key.</summary>
        private static string IdKey(PdfString id) => System.Text.Encoding.Latin1.GetString(id.Bytes);

        /// <summary>The first of <c>name_2</c>, <c>name_3</c>, … that is not taken.</summary>
        private static string FreeName(string name, Func<string, bool> taken)
        {
            // The loop ends because the taken check consults finite maps.
            for (var suffix = 2; ; suffix++)
            {
                // For example, Table with Table and Table_2 taken gives Table_3.
                var candidate = string.Create(CultureInfo.InvariantCulture, $"{name}_{suffix}");
                if (!taken(candidate))
                {
                    return candidate;
                }
            }
        }

        private PdfReference? TargetPage(PdfObject? page) => page?.Resolve() is PdfDictionary dictionary && _pages.TryGetValue(dictionary, out var mapped) ? mapped.Reference : null;

        private PdfDictionary CopyElement(int number, PdfDictionary element)
        {
            var role = element.GetName(S)?.ToString() ?? "NonStruct";
            var copy = new PdfDictionary
            {
                [PdfName.Type] = StructElem,
                [S] = PdfName.Of(_roleRenames.GetValueOrDefault(role, role)),
            };
            // A transparent or unowned parent leaves /P unset, so the copy becomes a top.
            var parentNumber = ParentOf(number);
            if (parentNumber >= 0 && _targets.TryGetValue(parentNumber, out var parent))
            {
                copy[P] = parent;
            }

            // A null page means the element's page is not imported, and CopyKid then drops its
            // bare MCIDs.
            var page = PageOf(element);
            if (page is not null)
            {
                copy[Pg] = page;
            }

            // Kids: owned elements, MCIDs, and marked-content and object references that map into the output.
            var kids = new PdfArray();
            foreach (var item in Items(element[K]))
            {
                if (CopyKid(item!, page) is { } kid)
                {
                    kids.Add(kid);
                }
            }

            if (kids.Count > 0)
            {
                copy[K] = kids;
            }

            var classHeaders = ClassHeaders(element);
            foreach (var (key, value) in element)
            {
                // These keys are written separately: /S above, /P, /Pg, /K and /Ref remapped to
                // targets, and /ID last.
                if (!key.Equals(PdfName.Type) && !key.Equals(S) && !key.Equals(P) && !key.Equals(K) && !key.Equals(Pg) && !key.Equals(Ref) && !key.Equals(Id))
                {
                    // C holds class names, renamed with their classes; A gets its /Headers remapped, followed by a class's headers when
                    // the element brings none of its own.
                    copy[key] = key.Equals(C)
                        ? RenameClasses(value!.Resolve()!)
                        : key.Equals(A) ? (classHeaders is null ? CopyAttributes(value!) : WithClassHeaders(value!, classHeaders)) : key.Equals(NS) ? CopyNamespace(value!) : Copier.Copy(value)!;
                }
            }

            var references = new PdfArray();
            foreach (var item in Items(element[Ref]))
            {
                if (item is PdfReference reference && _targets.TryGetValue(reference.Id.Number, out var target))
                {
                    references.Add(target);
                }
            }

            if (references.Count > 0)
            {
                copy[Ref] = references;
            }

            // Without an own /A, the class headers stand alone as /A.
            if (classHeaders is not null && !copy.ContainsKey(A))
            {
                copy[A] = classHeaders;
            }

            // /ID last, with the value assigned for this import.
            if (_ids.TryGetValue(number, out var identity))
            {
                copy[Id] = identity;
            }

            return copy;
        }

        /// <summary>A namespace: a standard namespace maps to the output's own object; any other is copied once, its /RoleMapNS entries
        /// mapping into copied namespaces, bounded in depth since namespace graphs may be cyclic.</summary>
        private PdfObject? CopyNamespace(PdfObject value) => CopyNamespace(value, 0);

        private PdfObject? CopyNamespace(PdfObject value, int depth)
        {
            // Direct namespace dictionaries are copied as they are, with no aliasing.
            if (value is not PdfReference reference || reference.Resolve() is not PdfDictionary source)
            {
                return Copier.Copy(value);
            }

            // A namespace already copied or aliased is reused, which also ends cycles in
            // /RoleMapNS.
            if (Copier.Copied(reference.Id) is { } claimed)
            {
                return claimed;
            }

            string? @string = (source.Get(NS) as PdfString)?.ToText();
            var naming = !source.ContainsKey(RoleMapNS) && !source.ContainsKey(Schema);
            // A namespace the output already has is aliased, so later references reuse the
            // output's object.
            if (tags.Namespace(table, @string, naming) is { } claimedStandard)
            {
                Copier.Alias(reference.Id, claimedStandard);
                return claimedStandard;
            }

            // At the depth bound, the namespace is copied whole by the copier, with no further
            // remapping.
            if (source.Get(RoleMapNS) is not PdfDictionary roleMap || depth >= MaxDepth)
            {
                var closing = (PdfReference)Copier.Copy(reference)!;
                tags.AddNamespace(closing, @string, naming);
                return closing;
            }

            // Reserved and claimed before the role map is copied, so that a role map leading back to this namespace reaches the reservation.
            var destination = table.Reserve();
            Copier.Alias(reference.Id, destination);
            tags.AddNamespace(destination, @string, naming);
            var copy = new PdfDictionary();
            foreach (var (key, item) in source)
            {
                copy[key] = key.Equals(RoleMapNS)
                    ? CopyRoleMap(roleMap, depth)
                    : Copier.Copy(item)!;
            }

            table.Set(destination, copy);
            return destination;
        }

        /// <summary>A /RoleMapNS: entries mapping to a role in a namespace point at the copied namespace; everything else is copied.</summary>
        private PdfDictionary CopyRoleMap(PdfDictionary roleMap, int depth)
        {
            var result = new PdfDictionary();
            foreach (var (key, value) in roleMap)
            {
                // A [role namespace] pair keeps its role and goes through namespace copying one
                // level deeper.
                if (value.Resolve() is PdfArray { Count: 2 } pair && pair.Get(0) is PdfName role)
                {
                    result[key] = new PdfArray { role, CopyNamespace(pair[1]!, depth + 1)! };
                    continue;
                }

                result[key] = Copier.Copy(value)!;
            }

            return result;
        }

        /// <summary>The output page of the element's /Pg, inherited from its nearest struct element ancestor that has one.</summary>
        private PdfReference? PageOf(PdfDictionary element)
        {
            var current = element;
            for (var guard = 0; guard < MaxDepth; guard++)
            {
                if (current.ContainsKey(Pg))
                {
                    // An explicit /Pg wins even when its page is not imported, and the search
                    // stops there.
                    return TargetPage(current[Pg]);
                }

                if (current[P] is not PdfReference parent || parent.Resolve() is not PdfDictionary next || next == root || !IsElement(next))
                {
                    return null;
                }

                current = next;
            }

            return null;
        }

        /// <summary>A kid of an owned element in the output, or null when it leads to nothing imported. For a form, MCIDs become
        /// marked-content references into the form's stream.</summary>
        private PdfObject? CopyKid(PdfObject item, PdfReference? page)
        {
            if (item is PdfInteger mcid)
            {
                if (page is null)
                {
                    return null;
                }

                // In a form the marked content lives in the form stream, not on the page, so a
                // bare MCID needs /Stm.
                if (form is not null)
                {
                    return new PdfDictionary { [PdfName.Type] = Mcr, [Pg] = page, [Mcid] = mcid, [Stm] = form };
                }

                return mcid;
            }

            if (item.Resolve() is not PdfDictionary dictionary)
            {
                return null;
            }

            if (IsElement(dictionary))
            {
                // Only owned elements with a target survive. Transparent, unowned or direct
                // element dictionaries are dropped.
                if (item is not PdfReference elementReference || !_targets.TryGetValue(elementReference.Id.Number, out var elementTarget))
                {
                    return null;
                }

                return elementTarget;
            }

            // A dictionary counts as a marked-content reference when it is typed MCR or simply
            // carries /MCID.
            var marked = Mcr.Equals(dictionary.GetName(PdfName.Type)) || dictionary.ContainsKey(Mcid);
            if (form is not null && marked && dictionary.ContainsKey(Stm))
            {
                // A reference into another stream is kept only when this import owns that stream's copy.
                if (dictionary[Stm] is not PdfReference stream || !Copier.Owns(stream.Id) || Copier.Copied(stream.Id) is not { } streamCopy
                    || dictionary.Get(Mcid) is not PdfInteger streamMcid)
                {
                    return null;
                }

                // Form imports have exactly one page, so its reference stands for /Pg.
                var streamMarker = new PdfDictionary { [PdfName.Type] = Mcr, [Pg] = import.Pages[0].Reference, [Mcid] = streamMcid, [Stm] = streamCopy };
                if (dictionary[StmOwn] is PdfReference owner && Copier.Owns(owner.Id) && Copier.Copied(owner.Id) is { } ownerCopy)
                {
                    streamMarker[StmOwn] = ownerCopy;
                }

                return streamMarker;
            }

            if (marked)
            {
                var target = dictionary.ContainsKey(Pg) ? TargetPage(dictionary[Pg]) : page;
                if (target is null || dictionary.Get(Mcid) is not PdfInteger markedMcid)
                {
                    return null;
                }

                var marker = new PdfDictionary { [PdfName.Type] = Mcr, [Pg] = target, [Mcid] = markedMcid };
                if (form is not null)
                {
                    marker[Stm] = form;
                    return marker;
                }

                // A reference into a stream that was not copied is dropped, since without /Stm its
                // MCID would be read against the page content.
                if (dictionary[Stm] is { } contentStream)
                {
                    if (contentStream is not PdfReference streamReference || Copier.Copied(streamReference.Id) is not { } copiedStream)
                    {
                        return null;
                    }

                    marker[Stm] = copiedStream;
                }

                // /StmOwn is optional and is left out when its owner was not copied.
                if (dictionary[StmOwn] is PdfReference owning && Copier.Copied(owning.Id) is { } owningCopy)
                {
                    marker[StmOwn] = owningCopy;
                }

                return marker;
            }

            var isObject = Objr.Equals(dictionary.GetName(PdfName.Type));
            if (form is not null && isObject && dictionary[Obj] is PdfReference formObject)
            {
                if (!Copier.Owns(formObject.Id) || Copier.Copied(formObject.Id) is not { } formObjectCopy)
                {
                    return null;
                }

                return new PdfDictionary { [PdfName.Type] = Objr, [Obj] = formObjectCopy, [Pg] = import.Pages[0].Reference };
            }

            if (form is null && isObject && dictionary[Obj] is PdfReference annotationObject)
            {
                // Imported annotations are looked up by source number first, and other objects
                // through the copier.
                var copied = _annotations.TryGetValue(annotationObject.Id.Number, out var annotation)
                    ? annotation.Target
                    : Copier.Copied(annotationObject.Id);
                if (copied is null)
                {
                    return null;
                }

                var objectReference = new PdfDictionary { [PdfName.Type] = Objr, [Obj] = copied };
                if ((dictionary.ContainsKey(Pg) ? TargetPage(dictionary[Pg]) : page) is { } objectPage)
                {
                    objectReference[Pg] = objectPage;
                }

                return objectReference;
            }

            // Any other kind of kid has no counterpart in the output.
            return null;
        }

        /// <summary>Class names follow their renames; other values are copied.</summary>
        private PdfObject? RenameClasses(PdfObject value)
        {
            if (value is PdfName name)
            {
                return _classRenames.TryGetValue(name.ToString(), out var renamed) ? PdfName.Of(renamed) : name;
            }

            if (value is PdfArray array)
            {
                var result = new PdfArray();
                for (var index = 0; index < array.Count; index++)
                {
                    result.Add(array.Get(index) is PdfName nested ? RenameClasses(nested) : Copier.Copy(array[index]));
                }

                return result;
            }

            return Copier.Copy(value);
        }

        /// <summary>Attributes copied through the copier, with /Headers entries that name a renamed ID remapped to its new value (14.7.3).</summary>
        private PdfObject? CopyAttributes(PdfObject value)
        {
            if (_idRenames.Count == 0)
            {
                return Copier.Copy(value);
            }

            var attributes = value.Resolve();
            if (attributes is PdfDictionary single)
            {
                return RenamedHeaders(single) is { } renamed ? WithHeaders(single, renamed) : Copier.Copy(value);
            }

            // The array is rebuilt only when at least one attribute object needs remapping.
            if (attributes is PdfArray array && array.Any((item) => item!.Resolve() is PdfDictionary head && RenamedHeaders(head) is not null))
            {
                var result = new PdfArray();
                foreach (var item in array)
                {
                    result.Add(item!.Resolve() is PdfDictionary head && RenamedHeaders(head) is { } renamed ? WithHeaders(head, renamed) : Copier.Copy(item));
                }

                return result;
            }

            return Copier.Copy(value);
        }

        /// <summary>The first attribute object with /Headers among the element's classes, its headers remapped, or null when they need no
        /// remapping. Only when IDs were renamed, the element has classes, the file has a class map and the element's own /A carries no /Headers.</summary>
        private PdfDictionary? ClassHeaders(PdfDictionary element)
        {
            if (_idRenames.Count == 0 || element[C] is not { } carried || root.GetDictionary(ClassMap) is not { } classMap || HasHeaders(element[A]))
            {
                return null;
            }

            foreach (var item in Items(carried))
            {
                if (item!.Resolve() is PdfName name && classMap[name] is { } definition)
                {
                    foreach (var attribute in Items(definition))
                    {
                        if (attribute!.Resolve() is PdfDictionary dictionary && dictionary.ContainsKey(Headers))
                        {
                            // Only the first class attribute with /Headers counts, even when its
                            // headers name no renamed ID.
                            return RenamedHeaders(dictionary) is { } renamed ? WithHeaders(dictionary, renamed) : null;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>The element's own attributes copied, followed by the class headers.</summary>
        private PdfArray WithClassHeaders(PdfObject attributes, PdfDictionary own)
        {
            var result = new PdfArray();
            foreach (var item in Items(attributes))
            {
                result.Add(Copier.Copy(item)!);
            }

            // The class headers follow the element's own attributes.
            result.Add(own);
            return result;
        }

        /// <summary>Whether any of the attribute objects carries /Headers.</summary>
        private static bool HasHeaders(PdfObject? attributes) => Items(attributes).Any((item) => item!.Resolve() is PdfDictionary { } dictionary && dictionary.ContainsKey(Headers));

        /// <summary>The attribute's /Headers strings with renamed IDs replaced, or null when none was renamed.</summary>
        private PdfArray? RenamedHeaders(PdfDictionary attribute)
        {
            var renamed = new PdfArray();
            var any = false;
            foreach (var item in Items(attribute[Headers]))
            {
                // Non-string items are not carried into the rewritten array.
                if (item!.Resolve() is PdfString id)
                {
                    if (_idRenames.TryGetValue(id, out var target))
                    {
                        renamed.Add(target);
                        any = true;
                    }
                    else
                    {
                        renamed.Add(id);
                    }
                }
            }

            return any ? renamed : null;
        }

        private PdfDictionary WithHeaders(PdfDictionary attribute, PdfArray headers)
        {
            var result = new PdfDictionary();
            foreach (var (key, value) in attribute)
            {
                if (!key.Equals(Headers))
                {
                    result[key] = Copier.Copy(value)!;
                }
            }

            result[Headers] = headers;
            return result;
        }

        /// <summary>Writes the output's parent-tree entries for the pages, copied streams and annotations whose source entries lead to owned
        /// elements; the copies so reached are recorded as mapped and the annotations as placed.</summary>
        private void WriteParentTree(Dictionary<long, PdfObject> tree)
        {
            foreach (var page in import.Pages)
            {
                if (page.Source.Get(StructParents) is PdfInteger key && tree.TryGetValue(key.Value, out var entry)
                    && Map(entry) is { } array)
                {
                    // The form's dictionary is the page copy here, since ApplyToForm builds the
                    // page around the stream's dictionary.
                    if (form is not null)
                    {
                        // The form's content takes the page's entry through the form's own dictionary.
                        tags.AddImportedEntry(array, page.Copy, StructParents);
                        MappedForm = true;
                    }
                    else
                    {
                        tags.AddImportedPage(page.Index, array);
                        // The copy's /StructParents takes the page index, the same number the
                        // entry is added under.
                        page.Copy[StructParents] = PdfInteger.Of(page.Index);
                    }
                }
            }

            // An unmapped form writes nothing further, so its copies stay out of the mapped set
            // and ApplyToForm strips them.
            if (form is not null && !MappedForm)
            {
                return;
            }

            foreach (var copy in Copier.Tagged)
            {
                if (!tree.TryGetValue(copy.Key, out var entry))
                {
                    continue;
                }

                // Copies with /StructParents take an array entry, and all others take a single
                // element through /StructParent.
                if (copy.Plural)
                {
                    if (Map(entry) is { } array)
                    {
                        tags.AddImportedEntry(array, copy.CopyDictionary, StructParents);
                        mapped.Add(copy.Target);
                    }

                    continue;
                }

                if (entry is PdfReference { Id.Number: var number } reference && _targets.TryGetValue(number, out var target))
                {
                    tags.AddImportedEntry(target, copy.CopyDictionary, StructParent);
                    mapped.Add(copy.Target);
                }
            }

            foreach (var (annotation, _) in import.Annotations)
            {
                if (annotation.Source.Get(StructParent) is PdfInteger key && tree.TryGetValue(key.Value, out var entry)
                    && entry is PdfReference { Id.Number: var number } reference && _targets.TryGetValue(number, out var target))
                {
                    tags.AddImportedEntry(target, annotation.Copy, StructParent);
                    // Recording the annotation as placed keeps Apply from giving it a second
                    // struct parent.
                    placed.Add(annotation.Target);
                }
            }
        }

        /// <summary>An entry's targets, positionally, with null where the element is not owned; null when none is.</summary>
        private PdfArray? Map(PdfObject? value)
        {
            if (value?.Resolve() is not PdfArray array)
            {
                return null;
            }

            var result = new PdfArray();
            var any = false;
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is PdfReference reference && _targets.TryGetValue(reference.Id.Number, out var target))
                {
                    result.Add(target);
                    any = true;
                }
                else
                {
                    // Null keeps each position lined up with the MCID that indexes it. For
                    // example, [e1 e2 e3] with only e2 owned becomes [null t2 null].
                    result.Add(PdfNull.Instance);
                }
            }

            return any ? result : null;
        }

        /// <summary>Copies without an owned parent become tops of the part: first in the order of the source root's kids, a transparent
        /// element's kids standing in its place, then the rest.</summary>
        private void AddTops()
        {
            var added = new HashSet<int>();
            foreach (var item in Items(root[K]))
            {
                if (item is PdfReference reference && _transparent.Contains(reference.Id.Number) && reference.Resolve() is PdfDictionary transparent)
                {
                    foreach (var kid in Items(transparent[K]))
                    {
                        AddTop(kid);
                    }

                    continue;
                }

                AddTop(item);
            }

            foreach (var (number, element) in _owned)
            {
                // The remaining tops follow in _owned order, and the added set keeps each top to
                // one entry.
                if (_copies.TryGetValue(number, out var copy) && !copy.ContainsKey(P) && added.Add(number))
                {
                    tags.AddImported(part, _targets[number], copy);
                }
            }

            void AddTop(PdfObject item)
            {
                if (item is PdfReference reference && _copies.TryGetValue(reference.Id.Number, out var element) && !element.ContainsKey(P) && added.Add(reference.Id.Number))
                {
                    tags.AddImported(part, _targets[reference.Id.Number], element);
                }
            }
        }
    }
}
