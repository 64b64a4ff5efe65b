/*
 * Handles three jobs for a PDF form: it reads XFA data into the AcroForm fields, it exports and
 * imports field values as XFDF, and it flattens chosen fields into page content. XfaKind drives
 * RefuseDynamicXfa, and every entry point that changes values calls it first. OnValueChanging and
 * ImportXfaData use TakeXfaValues and RemoveXfa so that XFA values reach the fields before the XFA
 * is dropped. Export and import use dotted full names, which ExportXfdf splits into nested field
 * elements and ReadXfdf joins back. Flatten gathers object numbers, detaches the fields from the
 * field tree and calculation order, prunes actions, commits, and only then removes unreachable
 * objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

public sealed partial class PdfForm
{
    // The depth bound keeps a /Parent or /Kids cycle from looping when the hierarchy is walked.
    internal const int MaximumFieldDepth = 64;

    /// <summary>Whether the form carries XFA data and, if so, whether it is static or dynamic.</summary>
    public PdfXfaKind XfaKind
    {
        get
        {
            // A form without XFA is None. It is Static only when the catalog's NeedsRendering is
            // not true and at least one field has a widget; every other XFA form counts as
            // Dynamic.
            if (!HasXfa)
            {
                return PdfXfaKind.None;
            }

            // A missing key or a non-boolean value counts as false. Example: NeedsRendering true
            // gives Dynamic even when fields have widgets.
            bool needsRendering = Document.File.Catalog.Get(FormNames.NeedsRendering) is PdfBoolean { Value: true };
            return !needsRendering && Fields.Any(@field => @field.Widgets.Count > 0)
                ? PdfXfaKind.Static
                : PdfXfaKind.Dynamic;
        }
    }

    /// <summary>The result of the last import of XFA data.</summary>
    public PdfFormFillResult LastXfaImport { get; private set; }

    /// <summary>Resolves XFA fragment references to their data.</summary>
    public Func<string, byte[]>? XfaFragmentResolver { get; set; }

    /// <summary>Fills the AcroForm fields from the form's XFA data, then recalculates the form.</summary>
    public PdfFormFillResult ImportXfaData()
    {
        // The refusal comes first, so a dynamic form throws before anything is read or removed.
        RefuseDynamicXfa();
        if (!HasXfa)
        {
            // Without XFA, nothing is read and no calculation runs.
            return new PdfFormFillResult(Array.Empty<string>(), Array.Empty<string>());
        }

        // The values are taken before RemoveXfa runs, because that removal would drop their
        // source.
        PdfFormFillResult imported = TakeXfaValues();
        if (RemoveXfaOnChange)
        {
            RemoveXfa();
        }

        PdfFormCalculationResult calculation = Calculate();
        // The calculation's outcome is merged into the import result instead of replacing it.
        return imported with { Calculated = calculation.Calculated, ScriptIssues = calculation.ScriptIssues };
    }

    internal void RefuseDynamicXfa()
    {
        if (XfaKind == PdfXfaKind.Dynamic)
        {
            throw new NotSupportedException(
                "This is a dynamic XFA form: a reader builds its pages and fields at run time, so the file has no AcroForm fields to fill or flatten. Convert it to a static form in an XFA form designer first. PdfForm.RemoveXfa() removes the XFA data, but what remains is an empty form.");
        }
    }

    internal void OnValueChanging()
    {
        // While _importingXfa is set, this hook neither refuses nor takes and removes XFA, so
        // value writes made in that state do not re-enter it.
        if (_importingXfa)
        {
            return;
        }

        RefuseDynamicXfa();
        // Before a value changes on a form that still has XFA, the XFA values are copied into the
        // fields and the XFA is removed.
        if (RemoveXfaOnChange && HasXfa)
        {
            TakeXfaValues();
            RemoveXfa();
        }
    }

    /// <summary>Writes the form's editable field states as XFDF, a portable XML data interchange format.</summary>
    public void ExportXfdf(Stream output, string? href = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        // The output is UTF-8 without a byte-order mark, with LF line ends and two-space indents.
        XmlWriterSettings settings = new()
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
        };
        using XmlWriter xml = XmlWriter.Create(output, settings);
        xml.WriteStartDocument();
        xml.WriteStartElement("xfdf", XfdfNamespace);
        // xml:space="preserve" asks readers to keep whitespace inside values as written.
        xml.WriteAttributeString("xml", "space", null, "preserve");
        if (href is not null)
        {
            xml.WriteStartElement("f", XfdfNamespace);
            xml.WriteAttributeString("href", href);
            xml.WriteEndElement();
        }

        xml.WriteStartElement("fields", XfdfNamespace);
        // An unnamed builder root lets dotted names share parents. Example: "a.b" and "a.c" become
        // one field element named "a" with two child elements named "b" and "c".
        XfdfNode root = new("");
        foreach ((string name, IReadOnlyList<string> values) in ExchangeValues(buttonStates: true))
        {
            XfdfNode node = root;
            foreach (string part in name.Split('.'))
            {
                node = node.Child(part);
            }

            // Only the last segment gets values; intermediate nodes keep Values null and write no
            // value elements.
            node.Values = values;
        }

        // The builder root is not written, only its children.
        foreach (XfdfNode field in root.Children)
        {
            WriteXfdf(xml, field);
        }

        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndDocument();
    }

    /// <summary>Returns the form's editable field states as XFDF text.</summary>
    public string ExportXfdf(string? href = null)
    {
        using MemoryStream output = new();
        ExportXfdf(output, href);
        // GetBuffer avoids a copy, but the buffer can be longer than the data, so the length
        // bounds the decode.
        return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
    }

    /// <summary>Fills matching fields from XFDF field data. Comments and annotations in the XFDF are ignored.</summary>
    public PdfFormFillResult ImportXfdf(Stream xfdf)
    {
        ArgumentNullException.ThrowIfNull(xfdf);
        // DTDs are refused, no external resolver is used, and the document size is capped at
        // MaxXfdfCharacters characters.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            MaxCharactersInDocument = MaxXfdfCharacters,
        };
        List<KeyValuePair<string, IReadOnlyList<string>>> values;
        try
        {
            using XmlReader reader = XmlReader.Create(xfdf, settings);
            values = ReadXfdf(reader);
        }
        catch (ArgumentOutOfRangeException error)
        {
            // An out-of-range error raised while reading surfaces as an XML exception through
            // MalformedXml.AsXmlException.
            throw MalformedXml.AsXmlException(error);
        }

        return Apply(values);
    }

    /// <summary>Fills matching fields from XFDF field data.</summary>
    public PdfFormFillResult ImportXfdf(string xfdf)
    {
        ArgumentNullException.ThrowIfNull(xfdf);
        using MemoryStream input = new(Encoding.UTF8.GetBytes(xfdf));
        return ImportXfdf(input);
    }

    private IEnumerable<(string Name, IReadOnlyList<string> Values)> ExchangeValues(bool buttonStates)
    {
        foreach (PdfFormField field in Fields)
        {
            // Fields marked NoExport, push buttons and signature fields are never exchanged.
            if (field.IsNoExport || field.Kind is PdfFieldKind.Button or PdfFieldKind.Signature)
            {
                continue;
            }

            if (buttonStates && field.Kind is PdfFieldKind.CheckBox or PdfFieldKind.RadioButton)
            {
                // Check boxes and radio buttons report their current state name, or "Off" when
                // they have none.
                yield return (field.FullName, [ButtonStates.Current(field) ?? "Off"]);
            }
            else
            {
                yield return (field.FullName, field.GetValues());
            }
        }
    }

    private static void Insert(PdfArray siblings, ReadOnlySpan<string> parts, IReadOnlyList<string> values)
    {
        // The first sibling whose /T equals the segment is reused. Entries are compared as they
        // stand, without resolving references, so only direct dictionaries can match. parts must
        // hold at least one segment.
        PdfDictionary? node = null;
        foreach (PdfObject entry in siblings)
        {
            if (entry is PdfDictionary candidate && FormCos.Text(candidate.Get(FormNames.T)) == parts[0])
            {
                node = candidate;
                break;
            }
        }

        if (node is null)
        {
            node = new PdfDictionary { { FormNames.T, new PdfString(parts[0]) } };
            siblings.Add(node);
        }

        // Remaining segments descend into /Kids, which is created when missing. Example: parts
        // ["a","b"] with values ["x"] yields {/T a /Kids [{/T b /V (x)}]}.
        if (parts.Length > 1)
        {
            PdfArray? children = node.GetArray(PdfName.Kids);
            if (children is null)
            {
                children = new PdfArray();
                node[PdfName.Kids] = children;
            }

            Insert(children, parts[1..], values);
        }
        else
        {
            // No values writes an empty string, one value writes a string, and several values
            // write an array of strings.
            node[FormNames.V] = values.Count switch
            {
                0 => new PdfString(string.Empty),
                1 => new PdfString(values[0]),
                _ => new PdfArray(values.Select(v => (PdfObject)new PdfString(v))),
            };
        }
    }

    private static void CollectFdf(
        PdfObject item, string? parent, int depth, HashSet<PdfDictionary> visited,
        List<KeyValuePair<string, IReadOnlyList<string>>> values)
    {
        // The depth bound and the visited set end the walk on cycles or shared nodes, so each
        // dictionary is read at most once.
        if (depth > MaximumFieldDepth || item.Resolve() is not PdfDictionary node || !visited.Add(node))
        {
            return;
        }

        string part = FormCos.Text(node.Get(FormNames.T)) ?? string.Empty;
        // A node without /T adds an empty segment. Example: a nameless kid under "a" is named
        // "a.".
        string? name = parent is null ? part : parent + "." + part;
        PdfObject? value = node.Get(FormNames.V);
        if (value is not null)
        {
            // Any node with /V is reported, including nodes that also have kids, in pre-order.
            values.Add(new(name, PdfFormField.ValuesOf(value)));
        }

        if (node.GetArray(PdfName.Kids) is { } children)
        {
            foreach (PdfObject child in children)
            {
                CollectFdf(child, name, depth + 1, visited, values);
            }
        }
    }

    private static void WriteXfdf(XmlWriter xml, XfdfNode node)
    {
        xml.WriteStartElement("field", XfdfNamespace);
        xml.WriteAttributeString("name", node.Name);
        // Child fields are written before this field's own value elements.
        foreach (XfdfNode child in node.Children)
        {
            WriteXfdf(xml, child);
        }

        if (node.Values is { } values)
        {
            // An empty value list writes one empty value element; ReadXfdf reads that back as an
            // empty list, so the round trip keeps it.
            if (values.Count == 0)
            {
                xml.WriteElementString("value", XfdfNamespace, string.Empty);
            }

            foreach (string value in values)
            {
                xml.WriteElementString("value", XfdfNamespace, value);
            }
        }

        xml.WriteEndElement();
    }

    private static List<KeyValuePair<string, IReadOnlyList<string>>> ReadXfdf(XmlReader reader)
    {
        List<KeyValuePair<string, IReadOnlyList<string>>> values = [];
        // stack holds the full dotted name of each open field. collectors runs in parallel and
        // holds null until the field's first value is seen.
        Stack<string> stack = new();
        Stack<List<string>?> collectors = new();
        // fieldsDepth counts the open, non-empty fields elements; field and value elements count
        // only inside one.
        int fieldsDepth = 0;
        // Skip and ReadElementContentAsString leave the reader on the next node already. advanced
        // then stops the loop from calling Read and losing that node.
        bool advanced = false;
        while (advanced || reader.Read())
        {
            advanced = false;
            // Elements from other namespaces are ignored; the XFDF namespace and the empty
            // namespace are both accepted.
            if (reader.NodeType is not (XmlNodeType.Element or XmlNodeType.EndElement) || IsXfdf(reader))
            {
                switch (reader.NodeType, reader.LocalName)
                {
                    case (XmlNodeType.Element, "fields"):
                        if (!reader.IsEmptyElement)
                        {
                            fieldsDepth++;
                        }

                        break;
                    // A field nested MaximumFieldDepth deep is skipped with its whole subtree.
                    // Skip passes its end tag, so stack and collectors stay paired.
                    case (XmlNodeType.Element, "field") when fieldsDepth > 0 && stack.Count >= MaximumFieldDepth:
                        reader.Skip();
                        advanced = true;
                        break;
                    case (XmlNodeType.Element, "field") when fieldsDepth > 0:
                        string part = reader.GetAttribute("name") ?? string.Empty;
                        // Names join with dots. Example: a field named "b" inside a field named
                        // "a" gives "a.b"; a missing name attribute gives an empty segment.
                        stack.Push(stack.Count == 0 ? part : stack.Peek() + "." + part);
                        // An empty field element is pushed and popped at once and reports nothing.
                        if (reader.IsEmptyElement)
                        {
                            stack.Pop();
                        }
                        else
                        {
                            collectors.Push(null);
                        }

                        break;
                    case (XmlNodeType.Element, "value" or "value-richtext") when fieldsDepth > 0 && stack.Count > 0:
                        bool richText = reader.LocalName == "value-richtext";
                        string text;
                        if (reader.IsEmptyElement)
                        {
                            text = string.Empty;
                        }
                        else if (richText)
                        {
                            // ReadSubtree leaves the reader on the rich-text end tag once it is
                            // disposed, so the loop's next Read moves on normally and advanced
                            // stays false.
                            text = PlainText(reader);
                        }
                        else
                        {
                            text = reader.ReadElementContentAsString();
                            advanced = true;
                        }

                        // The first value of a field replaces its null placeholder with a new
                        // list.
                        List<string> collector = collectors.Pop() ?? [];
                        collector.Add(text);
                        collectors.Push(collector);
                        break;
                    case (XmlNodeType.EndElement, "fields") when fieldsDepth > 0:
                        fieldsDepth--;
                        break;
                    case (XmlNodeType.EndElement, "field") when fieldsDepth > 0 && stack.Count > 0:
                        string name = stack.Pop();
                        List<string>? collected = collectors.Pop();
                        // A field with no value elements is not reported, so parent groups add no
                        // entries. A single empty value becomes an empty list: <value/> gives [],
                        // and two values "a" and "b" give [a,b].
                        if (collected is not null)
                        {
                            values.Add(new(name, collected.Count == 1 && collected[0].Length == 0 ? [] : collected));
                        }

                        break;
                }
            }
        }

        return values;
    }

    private static bool IsXfdf(XmlReader reader) => reader.NamespaceURI is XfdfNamespace or "";

    private static string PlainText(XmlReader reader)
    {
        // Only character data is kept and markup is dropped, with no separator added. Example:
        // <p>Hi</p><p>there</p> gives "Hithere".
        StringBuilder text = new();
        using (XmlReader subtree = reader.ReadSubtree())
        {
            while (subtree.Read())
            {
                if (subtree.NodeType is XmlNodeType.Text or XmlNodeType.CDATA
                    or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace)
                {
                    text.Append(subtree.Value);
                }
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Flattens every field whose full name is not listed in <paramref name="keep"/>: merges it into static
    /// page content and removes its widgets. Widgets without an appearance stream receive a generated one.
    /// Dynamic XFA forms are refused. Returns the number of fields flattened.
    /// </summary>
    public int Flatten(IEnumerable<string>? keep = null)
    {
        // Names are compared ordinally; a null list keeps nothing, so every field is selected.
        HashSet<string> kept = keep is null ? [] : new(keep, StringComparer.Ordinal);
        return Flatten(field => !kept.Contains(field.FullName));
    }

    /// <summary>
    /// Flattens every field selected by <paramref name="select"/>. Returns the number of fields flattened.
    /// </summary>
    public int Flatten(Func<PdfFormField, bool> select)
    {
        ArgumentNullException.ThrowIfNull(select);
        RefuseDynamicXfa();
        // The selection is copied into a list before the tree changes.
        List<PdfFormField> fields = Fields.Where(select).ToList();
        if (fields.Count == 0)
        {
            // With nothing selected, the form is left untouched and no XFA is removed.
            return 0;
        }

        // This is read before OnValueChanging, which may remove the XFA and make HasXfa false.
        // Calculate then runs only when the XFA values were just taken in.
        bool removeXfaOnChange = RemoveXfaOnChange && HasXfa;
        OnValueChanging();
        if (removeXfaOnChange)
        {
            Calculate();
        }

        // Before the widgets are removed, every field that needs it gets an appearance.
        bool repair = NeedAppearances;
        foreach (PdfFormField field in fields)
        {
            if (field.Kind == PdfFieldKind.Signature
                || (!repair && !field.Widgets.Any(w => NormalAppearance(w.Dictionary) is null)))
            {
                continue;
            }

            field.UpdateAppearance();
        }

        // The sets compare dictionaries by identity, because two distinct dictionaries with equal
        // content must stay distinct.
        HashSet<PdfDictionary> removedWidgets = new(ReferenceEqualityComparer.Instance);
        HashSet<int> removedObjects = [];
        HashSet<PdfDictionary> assumedStructure = new(ReferenceEqualityComparer.Instance);
        foreach (PdfFormField field in fields)
        {
            // The reachable object numbers of the fields and widgets are gathered, together with
            // their own numbers, and later handed to PdfObjectGraph.RemoveUnreachable.
            CollectReferences(field.Dictionary, removedObjects);
            AddReference(field.Reference, removedObjects);
            foreach (PdfFormWidget widget in field.Widgets)
            {
                removedWidgets.Add(widget.Dictionary);
                CollectReferences(widget.Dictionary, removedObjects);
                AddReference(widget.Reference, removedObjects);
            }
        }

        // Detaches the selected fields from the field tree, the calculation order and reset or submit actions.
        HashSet<PdfDictionary> removedFields = new(removedWidgets, ReferenceEqualityComparer.Instance);
        List<PdfReference> removedNodes = [];
        foreach (PdfFormField field in fields)
        {
            removedFields.Add(field.Dictionary);
            RemoveFromTree(field.Dictionary, removedNodes);
        }

        // Ancestors emptied by RemoveFromTree are added after the calculation order is pruned, so
        // they are dropped only from action field lists.
        PruneCalculationOrder(removedFields);
        foreach (PdfReference parentReference in removedNodes)
        {
            if (parentReference.Resolve() is PdfDictionary parent)
            {
                removedFields.Add(parent);
            }
        }

        // Action field entries are matched both by the dictionary they reference and by text equal
        // to a flattened full name.
        PruneActionFields(removedFields, fields.Select(field => field.FullName).ToHashSet(StringComparer.Ordinal));

        foreach (PdfPage page in Document.Pages)
        {
            // Each page receives the same sets; assumedStructure is filled there and passed on to
            // StructureRetagger.
            page.Annotations.FlattenWidgets(removedWidgets, removedObjects, assumedStructure);
        }

        PdfDictionary? acroForm = AcroForm;
        // This holds when /Fields is missing, is not an array, or is empty.
        if (acroForm is not null && acroForm.GetArray(FormNames.Fields) is not { Count: > 0 })
        {
            // An AcroForm left without fields is removed together with its resources.
            AddReference(Document.File.Catalog[FormNames.AcroForm] as PdfReference, removedObjects);
            CollectReferences(acroForm, removedObjects);
            if (acroForm[FormNames.DR] is { } defaultResources)
            {
                CollectReferences(defaultResources, removedObjects);
            }

            // Appearance objects recorded in GeneratedAppearances are also handed over for
            // removal.
            removedObjects.UnionWith(GeneratedAppearances);
            Document.File.Catalog.Remove(FormNames.AcroForm);
        }

        foreach (PdfReference removedNode in removedNodes)
        {
            // The subtrees of tree nodes detached by RemoveFromTree are gathered as well.
            CollectReferences(removedNode, removedObjects);
        }

        // Structure references go first, then Commit, then removal of unreachable objects.
        // Afterwards the generated-appearance numbers and the resource writer are trimmed to the
        // objects that remain, and cached form state is invalidated.
        StructureRetagger.RemoveReferences(Document.File, removedWidgets, removedObjects, assumedStructure);
        Document.Commit();
        PdfObjectGraph.RemoveUnreachable(Document.File, removedObjects);
        GeneratedAppearances.RemoveWhere(number => !Document.File.Objects.Contains(number));
        Document.ResourceWriter.ForgetRemoved(Document.File.Objects);
        Invalidate();
        // The count is the number of fields selected, not of widgets.
        return fields.Count;
    }

    internal static PdfStream? NormalAppearance(PdfDictionary widget)
    {
        // Either a stream (the only state — nothing to choose) or a dictionary of states.
        if (widget.GetDictionary(FormNames.AP)?.Get(PdfName.N) is not { } normal)
        {
            return null;
        }

        // Example: /N {/On s1 /Off s2} with /AS /On gives s1. A missing /AS, or an /AS naming no
        // stream, gives null.
        return normal switch
        {
            PdfStream stream => stream,
            PdfDictionary states when widget.GetName(FormNames.AS) is { } state => states.Get(state) as PdfStream,
            _ => null,
        };
    }

    // Records only a reference object's own number.
    private static void AddReference(PdfReference? reference, HashSet<int> numbers)
    {
        // A null reference is ignored.
        if (reference is not null)
        {
            numbers.Add(reference.Id.Number);
        }
    }

    private static void CollectReferences(PdfObject? value, HashSet<int> numbers)
    {
        // The walk uses an explicit stack instead of recursion. A number is added before its
        // target is followed, so shared or cyclic references are walked once. Direct objects are
        // walked but add no number.
        Stack<PdfObject?> pending = new();
        pending.Push(value);
        while (pending.Count > 0)
        {
            switch (pending.Pop())
            {
                case PdfReference reference:
                    if (numbers.Add(reference.Id.Number))
                    {
                        pending.Push(reference.Resolve());
                    }

                    break;
                case PdfStream stream:
                    // Only a stream's dictionary is walked; its data is not parsed.
                    pending.Push(stream.Dictionary);
                    break;
                case PdfArray array:
                    foreach (PdfObject? element in array)
                    {
                        pending.Push(element);
                    }

                    break;
                case PdfDictionary dictionary:
                    foreach ((PdfName key, PdfObject? child) in dictionary)
                    {
                        // A field's /Parent, its page and shared resources are not followed, so that objects
                        // still used elsewhere are not collected.
                        if (!key.Equals(FormNames.P) && !key.Equals(PdfName.Parent) && !key.Equals(PdfName.Resources)
                            && !key.Equals(FormNames.DR))
                        {
                            pending.Push(child);
                        }
                    }

                    break;
            }
        }
    }

    // Removes a field from the form's field hierarchy, then each ancestor left without kids. The step bound
    // keeps a cyclic /Parent from stalling the removal.
    private void RemoveFromTree(PdfDictionary field, List<PdfReference> removed)
    {
        // Example: field c is the only kid of b, and b sits under a beside other kids. c is
        // removed from b's /Kids, then b from a's /Kids, and the walk stops at a. The references
        // of c and b are recorded.
        PdfDictionary node = field;
        for (int depth = 0; depth < MaximumFieldDepth; depth++)
        {
            PdfDictionary? parent = node.GetDictionary(PdfName.Parent);
            // A field without /Parent is looked for in the AcroForm's /Fields array.
            PdfArray? siblings = parent is null ? AcroForm?.GetArray(FormNames.Fields) : parent.GetArray(PdfName.Kids);
            if (siblings is null || FormCos.RemoveResolved(siblings, node) is not { } removedEntry)
            {
                return;
            }

            // Only entries that were references are recorded, because a direct dictionary has no
            // object number.
            if (removedEntry is PdfReference removedReference)
            {
                removed.Add(removedReference);
            }

            // The walk stops once siblings remain or a top-level entry was removed.
            if (siblings.Count > 0 || parent is null)
            {
                return;
            }

            node = parent;
        }
    }

    // Removes the flattened fields from the reset and submit actions of the annotations and remaining fields.
    private void PruneActionFields(HashSet<PdfDictionary> removed, HashSet<string> names)
    {
        // One visited set serves every owner, so an action dictionary shared by several
        // annotations or fields is pruned once.
        HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
        foreach (PdfPage page in Document.Pages)
        {
            // A page without /Annots is treated as having an empty list.
            foreach (PdfObject item in page.Dictionary.GetArray(FormNames.Annots) ?? new PdfArray())
            {
                if (item.Resolve() is PdfDictionary annotation)
                {
                    PruneActionsOf(annotation, removed, names, visited);
                }
            }
        }

        foreach (PdfFormField field in Fields)
        {
            if (!removed.Contains(field.Dictionary))
            {
                PruneActionsOf(field.Dictionary, removed, names, visited);
            }
        }
    }

    private static void PruneActionsOf(
        PdfDictionary owner, HashSet<PdfDictionary> removed, HashSet<string> names, HashSet<PdfDictionary> visited)
    {
        // The pending work starts from /A and from every /AA entry.
        Stack<PdfObject?> pending = new();
        if (owner.Get(DocumentNames.A) is { } action)
        {
            pending.Push(action);
        }

        if (owner.GetDictionary(FormNames.AA) is { } additionalActions)
        {
            foreach ((_, PdfObject? additional) in additionalActions)
            {
                pending.Push(additional);
            }
        }

        // The step cap of 4096 bounds the work, since arrays are not tracked in visited and chains
        // may loop through them.
        for (int steps = 0; pending.Count > 0 && steps < 4096; steps++)
        {
            switch (pending.Pop().Resolve())
            {
                case PdfArray array:
                    // An array holds alternative actions; each one is queued.
                    foreach (PdfObject? alternative in array)
                    {
                        pending.Push(alternative);
                    }

                    break;
                case PdfDictionary candidate when visited.Add(candidate):
                    if (candidate.GetName(FormNames.S) is { } kind
                        && (FormNames.ResetForm.Equals(kind) || FormNames.SubmitForm.Equals(kind))
                        && candidate.Get(FormNames.Fields) is PdfArray fields)
                    {
                        // Removal runs backwards so the remaining indices stay valid. A direct
                        // dictionary entry matches neither test.
                        for (int index = fields.Count - 1; index >= 0; index--)
                        {
                            PdfObject item = fields[index];
                            bool selected =
                                (item is PdfReference && item.Resolve() is PdfDictionary dictionary && removed.Contains(dictionary))
                                || (FormCos.Text(item) is { } name && names.Contains(name));
                            if (selected)
                            {
                                fields.RemoveAt(index);
                            }
                        }
                    }

                    // /Next may be one action or an array of them; the next loop pass resolves it.
                    if (candidate.Get(FormNames.Next) is { } next)
                    {
                        pending.Push(next);
                    }

                    break;
            }
        }
    }

    // Drops the flattened fields, and entries that are no field, from the calculation order.
    private void PruneCalculationOrder(HashSet<PdfDictionary> fields)
    {
        if (AcroForm?.GetArray(FormNames.CO) is not { } co)
        {
            return;
        }

        // Entries are removed backwards so indices stay valid. Entries that do not resolve to a
        // dictionary are dropped as well.
        for (int index = co.Count - 1; index >= 0; index--)
        {
            if (co[index].Resolve() is not PdfDictionary field || fields.Contains(field))
            {
                co.RemoveAt(index);
            }
        }

        if (co.Count == 0)
        {
            // An emptied /CO is removed entirely; AcroForm cannot be null here because co was read
            // from it.
            AcroForm!.Remove(FormNames.CO);
        }
    }

    // Finds the one field whose name path contains the given path; an ambiguous match or too much work gives none.
    private static PdfFormField? Match(
        string[] path, int index, Dictionary<(string Leaf, int Index), List<(PdfFormField Field, string[] Path)>> byLeaf,
        ref int comparisons)
    {
        // Candidates are indexed by the last segment of the path together with index; path must
        // not be empty.
        if (!byLeaf.TryGetValue((path[^1], index), out List<(PdfFormField Field, string[] Path)>? candidates))
        {
            return null;
        }

        PdfFormField? match = null;
        foreach ((PdfFormField field, string[] fieldPath) in candidates)
        {
            // The counter is passed by reference and shared across calls, so once ten million
            // comparisons are reached, every later match gives null.
            if (comparisons >= 10_000_000)
            {
                return null;
            }

            comparisons++;
            if (IsSubsequence(path, fieldPath))
            {
                // A second candidate for which IsSubsequence holds makes the match ambiguous, and
                // the result is null.
                if (match is not null)
                {
                    return null;
                }

                match = field;
            }
        }

        return match;
    }

    private static bool IsAlreadySet(PdfFormField field, string text)
    {
        // A null value list falls through to false, as do lists with two or more values.
        IReadOnlyList<string>? values = field.GetValues();
        return values switch
        {
            { Count: 0 } => field is PdfCheckBoxField or PdfRadioButtonField
                && (text == "Off" || PdfCheckBoxField.IsOff(text))
                && ButtonStates.ExactStateOf(field, text) is null,
            { Count: 1 } => values[0] == text,
            _ => false,
        };
    }
}
