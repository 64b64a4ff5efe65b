using System.Runtime.InteropServices;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Redaction;

/// <summary>
/// Removes document-level features — JavaScript, embedded files, metadata, private data,
/// thumbnails, comments, and hidden layers or text — in the style of the Adobe Acrobat
/// sanitizer.
/// </summary>
internal static class PdfSanitizer
{
    private const int MaxMediaItems = 10_000;

    private static readonly PdfName A = PdfName.Of("A"), AA = PdfName.Of("AA"), S = PdfName.Of("S"),
        Next = PdfName.Of("Next"), OpenAction = PdfName.Of("OpenAction"), Names = PdfName.Of("Names"),
        JavaScriptKey = PdfName.Of("JavaScript"), EmbeddedFiles = PdfName.Of("EmbeddedFiles"), AF = PdfName.Of("AF"),
        Collection = PdfName.Of("Collection"), Xfa = PdfName.Of("XFA"), PieceInfo = PdfName.Of("PieceInfo"),
        SpiderInfo = PdfName.Of("SpiderInfo"), Thumb = PdfName.Of("Thumb"), OCProperties = PdfName.Of("OCProperties"),
        OCGs = PdfName.Of("OCGs"), D = PdfName.Of("D"), On = PdfName.Of("ON"), Off = PdfName.Of("OFF"),
        BaseState = PdfName.Of("BaseState"), P = PdfName.Of("P"), OC = PdfName.Of("OC"),
        OCMD = PdfName.Of("OCMD"), VE = PdfName.Of("VE"), JS = PdfName.Of("JS"), EF = PdfName.Of("EF"),
        RichMediaSettings = PdfName.Of("RichMediaSettings"), Activation = PdfName.Of("Activation"),
        Scripts = PdfName.Of("Scripts"), RichMediaContentKey = PdfName.Of("RichMediaContent"),
        Assets = PdfName.Of("Assets"), Configurations = PdfName.Of("Configurations"),
        Instances = PdfName.Of("Instances"), Asset = PdfName.Of("Asset"), Kids = PdfName.Of("Kids");

    /// <summary>Action types that can execute code, reach outside the document, or change other objects.</summary>
    private static readonly HashSet<string> ActiveActions = new(StringComparer.Ordinal)
    {
        "Launch", "SubmitForm", "ImportData", "GoToR", "GoToE", "Rendition", "Movie", "Sound",
        "RichMediaExecute", "GoTo3DView", "SetOCGState", "Hide", "ResetForm", "URI",
    };

    /// <summary>Markup annotation subtypes that are removed as comments.</summary>
    private static readonly HashSet<string> Markup = new(StringComparer.Ordinal)
    {
        "Text", "FreeText", "Line", "Square", "Circle", "Polygon", "PolyLine", "Highlight",
        "Underline", "Squiggly", "StrikeOut", "Caret", "Stamp", "Ink", "Sound", "Projection",
    };

    /// <summary>Applies the requested sanitizing parts. The document is committed before anything is removed.</summary>
    public static PdfSanitizeResult Sanitize(PdfDocument document, PdfSanitizeParts parts)
    {
        // The check runs before Commit, so an encrypted document is left unchanged.
        if (document.File.IsEncrypted)
            throw new NotSupportedException("Encrypted documents cannot be sanitized; decrypt the document first.");

        document.Commit();
        var result = new PdfSanitizeResult();
        var problems = new List<string>();
        var catalog = document.File.Catalog;
        // The snapshot is taken once, before anything is removed. Every later step walks this same
        // list, so dictionaries that earlier steps make unreachable are still visited.
        var dictionaries = AllDictionaries(document.File);

        if ((parts & (PdfSanitizeParts.JavaScript | PdfSanitizeParts.Actions | PdfSanitizeParts.Attachments)) != 0)
            result.MediaAnnotationsRemoved += RemoveAnnotations(document, annotation =>
                IsActiveMedia(annotation.Subtype, annotation.Dictionary, parts));

        if ((parts & (PdfSanitizeParts.JavaScript | PdfSanitizeParts.Actions)) != 0)
            RemoveActions(catalog, dictionaries, parts, result);

        if ((parts & PdfSanitizeParts.Attachments) != 0)
        {
            // A name tree counts as 1 however many files it lists. For example, a tree with five
            // attachments adds 1.
            result.AttachmentsRemoved += RemoveNameTree(catalog, EmbeddedFiles)
                                         + RemoveKey(catalog, Collection);
            foreach (var dictionary in dictionaries)
                result.AttachmentsRemoved += RemoveKey(dictionary, AF) + RemoveKey(dictionary, EF);
            result.AttachmentsRemoved += RemoveAnnotations(document, a => a.Subtype == "FileAttachment");
        }

        if ((parts & PdfSanitizeParts.Metadata) != 0)
        {
            // The trailer is also in the dictionary list, so the loop below covers it as well.
            result.MetadataRemoved += RemoveKey(document.File.Trailer, PdfName.Info);
            foreach (var dictionary in dictionaries)
                result.MetadataRemoved += RemoveKey(dictionary, PdfName.Metadata);
        }

        if ((parts & PdfSanitizeParts.PrivateData) != 0)
        {
            result.PrivateDataRemoved += RemoveKey(catalog, SpiderInfo);
            foreach (var dictionary in dictionaries)
                result.PrivateDataRemoved += RemoveKey(dictionary, PieceInfo);
        }

        if ((parts & PdfSanitizeParts.Thumbnails) != 0)
            foreach (var page in document.Pages)
                result.ThumbnailsRemoved += RemoveKey(page.Dictionary, Thumb);

        if ((parts & PdfSanitizeParts.Comments) != 0)
            result.CommentsRemoved += RemoveAnnotations(document, a => Markup.Contains(a.Subtype));

        if ((parts & (PdfSanitizeParts.HiddenLayers | PdfSanitizeParts.HiddenText)) != 0)
            RemoveHidden(document, dictionaries, parts, result, problems);

        // Objects that only the removed entries referenced are dropped from the file.
        document.RequiresFullSave = true;
        // RemoveUnusedObjects runs after every part, so objects left unreferenced by any of the
        // steps above are collected in one pass.
        result.ObjectsRemoved = document.RemoveUnusedObjects();

        result.Problems = problems;
        return result;
    }

    /// <summary>Every dictionary reachable from the trailer and the file's objects, stream dictionaries included.</summary>
    internal static List<PdfDictionary> AllDictionaries(PdfFile file) =>
        Dictionaries(file, file.Objects.Numbers.ToList());

    /// <summary>Dictionaries reachable from the given objects, for scans bounded to a few roots.</summary>
    internal static List<PdfDictionary> Dictionaries(PdfFile file, IEnumerable<int> numbers)
    {
        var result = new List<PdfDictionary>();
        // Identity comparison keeps cycles from looping, and it still reports two equal but
        // separate dictionaries.
        var visited = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfObject>();
        stack.Push(file.Trailer);
        foreach (var number in numbers)
        {
            // One object that fails to parse must not end the scan.
            try { stack.Push(file.Objects[number]); }
            catch (PdfParseException) { }
        }
        while (stack.Count > 0)
        {
            var value = stack.Pop();
            switch (value)
            {
                case PdfStream stream:
                    // The stream's dictionary is what gets reported; the stream object itself is
                    // not added.
                    if (visited.Add(stream)) stack.Push(stream.Dictionary);
                    break;
                case PdfDictionary dictionary:
                    if (!visited.Add(dictionary)) break;
                    result.Add(dictionary);
                    foreach (var (_, item) in dictionary)
                        if (item is PdfDictionary or PdfArray) stack.Push(item);
                    break;
                case PdfArray array:
                    if (visited.Add(array))
                        foreach (var item in array)
                            if (item is PdfDictionary or PdfArray) stack.Push(item);
                    break;
            }
        }
        return result;
    }

    private static int RemoveKey(PdfDictionary dictionary, PdfName key) => dictionary.Remove(key) ? 1 : 0;

    private static int RemoveNameTree(PdfDictionary catalog, PdfName tree)
    {
        var names = catalog.GetDictionary(Names);
        return names is not null && names.Remove(tree) ? 1 : 0;
    }

    /// <summary>Removes the selected annotations on every page, never widgets, and returns how many went.</summary>
    private static int RemoveAnnotations(PdfDocument document, Func<PdfAnnotation, bool> select)
    {
        var removed = 0;
        foreach (var page in document.Pages)
        {
            var selected = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var annotation in page.Annotations)
                if (annotation.Subtype != "Widget" && select(annotation)) selected.Add(annotation.Dictionary);
            if (selected.Count > 0) removed += page.Annotations.RemoveAll(selected, true, null);
        }
        return removed;
    }

    private static void RemoveActions(PdfDictionary catalog, List<PdfDictionary> dictionaries, PdfSanitizeParts parts,
        PdfSanitizeResult result)
    {
        bool scripts = (parts & PdfSanitizeParts.JavaScript) != 0;
        bool active = (parts & PdfSanitizeParts.Actions) != 0;

        if (scripts)
        {
            result.JavaScriptRemoved += RemoveNameTree(catalog, JavaScriptKey);
            // XFA forms carry their own scripts, so the packets go with the JavaScript.
            var acroForm = catalog.GetDictionary(DocumentNames.AcroForm);
            if (acroForm is not null) result.JavaScriptRemoved += RemoveKey(acroForm, Xfa);
        }

        foreach (var dictionary in dictionaries)
        {
            foreach (var key in new[] { A, OpenAction })
            {
                if (dictionary.Get(key) is not PdfDictionary action) continue;
                var kind = Classify(action);
                if (kind == ActionKind.Plain) continue;
                // A script action is removed only when the JavaScript part is selected, and an
                // active one only when Actions is. With only Actions selected, an /S /JavaScript
                // action stays in place.
                if ((kind == ActionKind.Script && scripts) || (kind == ActionKind.Active && active))
                {
                    dictionary.Remove(key);
                    Count(result, kind);
                }
            }
            if (dictionary.Get(AA) is not PdfDictionary additional) continue;
            // With Actions selected, the whole /AA dictionary goes, plain triggers included. Each
            // trigger is counted by its class, and Plain falls into ActionsRemoved. For example,
            // triggers GoTo and JavaScript add 1 to ActionsRemoved and 1 to JavaScriptRemoved.
            if (active)
            {
                dictionary.Remove(AA);
                foreach (var (_, trigger) in additional)
                    Count(result, (trigger.Resolve() as PdfDictionary) is { } a ? Classify(a) : ActionKind.Plain);
            }
            else
                foreach (var key in additional.Keys.ToList())
                    if ((additional.Get(key) as PdfDictionary) is { } entry && Classify(entry) == ActionKind.Script)
                    {
                        additional.Remove(key);
                        result.JavaScriptRemoved++;
                    }
            // This drops an /AA left empty once its script triggers are gone.
            if (additional.Count == 0) dictionary.Remove(AA);
        }
    }

    /// <summary>Media that executes or drags in a third party. Screen is a rendering annotation, not a note.</summary>
    private static bool IsActiveMedia(string subtype, PdfDictionary annotation, PdfSanitizeParts parts)
    {
        bool scripts = (parts & PdfSanitizeParts.JavaScript) != 0;
        switch (subtype)
        {
            case "RichMedia":
                var (hasScripts, hasAssets) = RichMediaContent(annotation);
                // RichMedia is removed for scripts only under JavaScript and for assets only under
                // Attachments. Actions alone never removes it.
                return (scripts && hasScripts) || ((parts & PdfSanitizeParts.Attachments) != 0 && hasAssets);
            case "Screen":
                var kind = ScreenActions(annotation);
                // Under Actions, any non-plain Screen action is removed, scripts included. Under
                // JavaScript alone, only scripts are removed.
                return (scripts && kind == ActionKind.Script)
                       || ((parts & PdfSanitizeParts.Actions) != 0 && kind != ActionKind.Plain);
            default: return false;
        }
    }

    /// <summary>The strongest action class among a screen annotation's action and its additional triggers.</summary>
    private static ActionKind ScreenActions(PdfDictionary annotation)
    {
        var kind = annotation.Get(A) is PdfDictionary play ? Classify(play) : ActionKind.Plain;
        if (annotation.Get(AA) is PdfDictionary additional)
            foreach (var (_, value) in additional)
                if (value.Resolve() is PdfDictionary triggered && Classify(triggered) is var action && action > kind)
                    kind = action;
        return kind;
    }

    /// <summary>
    /// The content tree of a RichMedia annotation. Returns whether it carries scripts and whether
    /// it embeds assets. Item counts are bounded: a hostile file must not be able to spin the
    /// sanitizer forever.
    /// </summary>
    private static (bool Scripts, bool Assets) RichMediaContent(PdfDictionary annotation)
    {
        bool scripts = false, assets = false;

        var activation = annotation.GetDictionary(RichMediaSettings)?.GetDictionary(Activation);
        if (activation?.Get(Scripts) is PdfArray configurationScripts && configurationScripts.Count > 0)
            scripts = true;

        var content = annotation.GetDictionary(RichMediaContentKey);
        if (content is null) return (scripts, assets);

        // One budget is shared by the asset tree, the configurations and their instances, so a
        // hostile file cannot multiply the work by stacking several bounded trees.
        int budget = MaxMediaItems;
        if (content.GetDictionary(Assets) is { } assetsTree)
            assets |= NameTreeHasEntries(assetsTree, ref scripts, ref budget);

        if (content.Get(Configurations) is PdfArray configurations)
            foreach (var item in configurations)
            {
                if (--budget < 0) break;
                if (item.Resolve() is not PdfDictionary configuration) continue;
                // Flash content is treated as script.
                scripts |= configuration.GetName(PdfName.Subtype)?.ToString() == "Flash";
                if (configuration.Get(Instances) is not PdfArray items) continue;
                foreach (var instance in items)
                {
                    if (--budget < 0) break;
                    if (instance.Resolve() is not PdfDictionary dictionary) continue;
                    scripts |= dictionary.GetName(PdfName.Subtype)?.ToString() == "Flash";
                    assets |= dictionary.ContainsKey(Asset);
                }
            }
        return (scripts, assets);
    }

    /// <summary>True when a name tree stores at least one entry. An entry whose key ends in .js marks scripts.</summary>
    private static bool NameTreeHasEntries(PdfDictionary root, ref bool scripts, ref int budget)
    {
        bool filled = false;
        // The visited set stops a /Kids cycle from queuing the same node again.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance) { root };
        var pending = new Stack<PdfDictionary>();
        pending.Push(root);
        // Each pair and each kid costs one unit of budget. Once the budget runs out the walk
        // stops, and the result reflects only what was seen.
        while (pending.Count > 0 && budget > 0)
        {
            var node = pending.Pop();
            if (node.Get(Names) is PdfArray pairs)
                for (int i = 0; i + 1 < pairs.Count && budget > 0; i += 2)
                {
                    filled = true;
                    if (pairs.Get(i) is PdfString key && key.ToString().EndsWith(".js", StringComparison.OrdinalIgnoreCase))
                        scripts = true;
                    budget--;
                }
            if (node.Get(Kids) is PdfArray kids)
                foreach (var item in kids)
                {
                    if (--budget < 0) break;
                    if (item.Resolve() is PdfDictionary child && visited.Add(child)) pending.Push(child);
                }
        }
        return filled;
    }

    /// <summary>
    /// The order is significant: ScreenActions compares with &gt; to keep the strongest kind, so
    /// Script must stay above Active, and Active above Plain.
    /// </summary>
    private enum ActionKind { Plain, Active, Script }

    private static void Count(PdfSanitizeResult result, ActionKind kind)
    {
        if (kind == ActionKind.Script) result.JavaScriptRemoved++;
        else result.ActionsRemoved++;
    }

    /// <summary>
    /// Classifies an action and its <c>/Next</c> chain. A script anywhere in the chain wins.
    /// An unknown subtype is Plain, not Active.
    /// </summary>
    private static ActionKind Classify(PdfDictionary action)
    {
        var kind = ActionKind.Plain;
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<PdfDictionary>();
        pending.Push(action);
        // The chain is cut after 1000 distinct actions. The kind found so far is returned, so a
        // script beyond that point is not seen.
        while (pending.Count > 0 && seen.Count < 1000)
        {
            var current = pending.Pop();
            if (!seen.Add(current)) continue;
            var s = current.GetName(S)?.ToString();
            // A Rendition that carries /JS runs script, so it is classed with JavaScript. The
            // early return makes a script anywhere in the chain win.
            if (s == "JavaScript" || (s == "Rendition" && current.ContainsKey(JS)))
                return ActionKind.Script;
            if (s is not null && ActiveActions.Contains(s)) kind = ActionKind.Active;
            switch (current.Get(Next))
            {
                case PdfDictionary next: pending.Push(next); break;
                case PdfArray several: foreach (var item in several) if (item.Resolve() is PdfDictionary d) pending.Push(d); break;
            }
        }
        return kind;
    }

    /// <summary>
    /// Hidden page text has no place in a clean file: the extracted text reveals it even though the
    /// rasterizer does not paint it. When layers are removed too, content belonging to a hidden
    /// OCG goes with the annotations drawn in it. Works through the shared content rewriter.
    /// </summary>
    private static void RemoveHidden(PdfDocument document, List<PdfDictionary> dictionaries, PdfSanitizeParts parts,
        PdfSanitizeResult result, List<string> problems)
    {
        var hidden = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        bool layers = (parts & PdfSanitizeParts.HiddenLayers) != 0;
        var catalog = document.File.Catalog;

        if (layers && catalog.GetDictionary(OCProperties) is { } properties)
        {
            HiddenGroups(properties, hidden);
            // This counts layer groups only. It is taken before hidden membership dictionaries are
            // added to the same set.
            result.HiddenLayersRemoved = hidden.Count;

            // A membership dictionary that evaluates to hidden hides its content like a group does.
            foreach (var dictionary in dictionaries)
                if (OCMD.Equals(dictionary.GetName(PdfName.Type)) && !IsVisible(dictionary, hidden))
                    hidden.Add(dictionary);
        }
        // Image redaction is off here; only hidden groups and, when selected, invisible text are
        // rewritten.
        var rules = new RewriteRules
        {
            HiddenGroups = hidden,
            RemoveInvisibleText = (parts & PdfSanitizeParts.HiddenText) != 0,
            RedactImages = false,
        };
        foreach (var page in document.Pages)
        {
            // Fresh statistics for each page keep its problems and counts separate before they are
            // added to the totals.
            var stats = new RewriteStats(0);
            ContentRewriter.RewritePage(page, rules, stats);
            result.HiddenContentRemoved += stats.HiddenGlyphsRemoved + stats.HiddenDrawingsRemoved;
            problems.AddRange(stats.Problems);
        }

        // The annotation pass runs only for layers, and it also removes annotations whose own
        // hidden flag is set.
        if (!layers) return;
        // Annotations drawn in a hidden layer are a separate draw path the rewriter does not touch.
        result.HiddenContentRemoved += RemoveAnnotations(document,
            a => a.IsHidden || ((a.Dictionary.Get(OC) as PdfDictionary) is { } oc && hidden.Contains(oc)));
        // /OCProperties is kept when no group is hidden, so a file whose layers are all visible
        // keeps its layer panel.
        if (hidden.Count > 0) catalog.Remove(OCProperties);
    }

    // Groups hidden by the default configuration /D; a /BaseState other than /OFF counts as /ON.
    private static void HiddenGroups(PdfDictionary properties, HashSet<PdfDictionary> hidden)
    {
        var defaults = properties.GetDictionary(D);
        var all = Groups(properties.Get(OCGs));
        // With /BaseState /OFF, every group not listed in /ON is hidden. For example, /OCGs [a b
        // c] with /ON [b] hides a and c. Otherwise only the /OFF list is hidden, and without /D
        // nothing is.
        if (defaults?.GetName(BaseState)?.ToString() == "OFF")
        {
            var visible = new HashSet<PdfDictionary>(Groups(defaults.Get(On)), ReferenceEqualityComparer.Instance);
            hidden.UnionWith(all.Where(g => !visible.Contains(g)));
        }
        else if (defaults is not null) hidden.UnionWith(Groups(defaults.Get(Off)));
    }

    /// <summary>
    /// Accepts a single group or an array of groups. Any other value yields no groups.
    /// </summary>
    private static List<PdfDictionary> Groups(PdfObject? value) => (value?.Resolve()) switch
    {
        PdfArray array => array.Select(item => item.Resolve()).OfType<PdfDictionary>().ToList(),
        PdfDictionary dictionary => new List<PdfDictionary> { dictionary },
        _ => new List<PdfDictionary>(),
    };

    /// <summary>
    /// Evaluates a membership dictionary against the hidden set, following /VE when present
    /// (ISO 32000 §8.11.2.2); /VE replaces the /OCGs and /P policy entirely. A membership without
    /// groups is visible.
    /// </summary>
    private static bool IsVisible(PdfDictionary membership, HashSet<PdfDictionary> hidden)
    {
        if (membership.Get(VE) is PdfArray expression) return Evaluate(expression, hidden, 0);

        var groups = Groups(membership.Get(OCGs));
        if (groups.Count == 0) return true;
        int on = groups.Count(g => !hidden.Contains(g));
        // The default policy is AnyOn. For example, with groups [a b] and only a hidden: AllOn
        // gives false, AnyOff true, AllOff false, and AnyOn true.
        return (membership.GetName(P)?.ToString()) switch
        {
            "AllOn" => on == groups.Count,
            "AnyOff" => on < groups.Count,
            "AllOff" => on == 0,
            _ => on > 0,
        };
    }

    /// <summary>Evaluates one visibility expression: the operator name followed by its members (ISO 32000 §8.11.2.2). Unknown operators evaluate to true.</summary>
    private static bool Evaluate(PdfArray expression, HashSet<PdfDictionary> hidden, int depth)
    {
        // Beyond 32 nested levels, or with no operands, an expression counts as visible.
        if (depth > 32 || expression.Count < 2) return true;
        var members = new List<bool>(expression.Count - 1);
        for (int i = 1; i < expression.Count; i++)
        {
            switch (expression.Get(i))
            {
                case PdfArray nested: members.Add(Evaluate(nested, hidden, depth + 1)); break;
                case PdfDictionary group: members.Add(!hidden.Contains(group)); break;
            }
        }
        if (members.Count == 0) return true;
        return (expression.Get(0) as PdfName)?.ToString() switch
        {
            "And" => members.TrueForAll(v => v),
            "Or" => members.Exists(v => v),
            "Not" => !members[0],
            _ => true,
        };
    }
}
