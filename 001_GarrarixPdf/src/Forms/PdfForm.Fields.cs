using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Text;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// The interactive form (AcroForm) of a document: its fields, their typed
/// view, their filling and the exchange of their data.
/// </summary>
/// <remarks>
/// The form is read from the document's catalog.
///
/// An XFA form is a separate layer some applications prefer to the AcroForm
/// tree. <see cref="Fill"/> and <see cref="UpdateAppearances"/> check a form
/// with XFA first (see <see cref="RemoveXfaOnChange"/>), while
/// <see cref="RemoveXfa"/> discards it deliberately.
/// </remarks>
public sealed partial class PdfForm
{
    // The page count, to rebuild the widget index when the page tree changes.
    private int _pagesCount = -1;

    /// <summary>
    /// Makes filling the form and updating its appearances remove the form's XFA
    /// rather than refuse on it.
    /// </summary>
    /// <remarks>
    /// An XFA form keeps a second copy of its fields, which this class does not fill;
    /// viewers that prefer the XFA would show the old values again.
    /// </remarks>
    public bool RemoveXfaOnChange { get; set; } = true;

    /// <summary>Whether the form carries XFA data.</summary>
    public bool HasXfa => AcroForm?.ContainsKey(FormNames.XFA) == true;

    // The font used for new text appearances, owned per document.
    internal EmbeddedFieldFont CurrentAppearanceFont
    {
        get
        {
            var font = _appearanceFont;
            if (font is null)
            {
                return null;
            }

            // Each public font gets one field-font mapping, keyed by reference. The setter creates
            // the dictionary before any font can be stored, so a non-null font always finds it.
            if (!_appearanceFonts.TryGetValue(font, out var mapping))
            {
                mapping = new EmbeddedFieldFont(Document, font);
                _appearanceFonts.Add(font, mapping);
            }

            return mapping;
        }
    }

    // The form's default appearance string.
    internal string DefaultAppearanceString =>
        FormCos.Text(AcroForm?.Get(FormNames.DA));

    // The composite fonts already built, by their font dictionary.
    internal System.Collections.Generic.Dictionary<PdfDictionary, CompositeFieldFont>
        CompositeFonts { get; } = new(ReferenceEqualityComparer.Instance);

    // The widgets whose generated appearance streams have been written.
    internal HashSet<int> GeneratedAppearances { get; } = [];

    /// <summary>
    /// Instances come only from Of, which hands out one form per document.
    /// </summary>
    private PdfForm(PdfDocument document) => Document = document;

    /// <summary>The document this is the form of.</summary>
    public PdfDocument Document { get; }

    /// <summary>Whether the document declares an interactive form at all.</summary>
    public bool Exists => AcroForm is not null;

    /// <summary>Every field, including those nested in field groups, in document order.</summary>
    public IReadOnlyList<PdfFormField> Fields => _fields ??= FieldTree.Collect(this);

    /// <summary>The font new text appearances are drawn with.</summary>
    /// <remarks>
    /// A vertical font is refused. Pass <see langword="null"/> to stop using one.
    /// </remarks>
    public PdfEmbeddedFont AppearanceFont
    {
        get => _appearanceFont;
        set
        {
            // A vertical font is rejected before any state changes.
            if (value is { IsVertical: true })
            {
                throw new ArgumentException(
                    "Appearances set text horizontally; use a font without PdfEmbeddedFontOptions.Vertical.",
                    nameof(value));
            }

            // The dictionary and the commit hook are created only once, on the first non-null
            // font. Setting null later keeps both, and the hook can rely on the dictionary
            // existing.
            if (value is not null && _appearanceFonts is null)
            {
                _appearanceFonts = new Dictionary<PdfEmbeddedFont, EmbeddedFieldFont>(ReferenceEqualityComparer.Instance);
                Document.AddCommitHook(CommitAppearanceFonts);
            }

            _appearanceFont = value;
        }
    }

    /// <summary>Whether the reader is asked to draw the widgets itself.</summary>
    public bool NeedAppearances
    {
        // Only a boolean true counts. A missing entry or any other value reads as false.
        get => AcroForm?.Get(FormNames.NeedAppearances) is PdfBoolean { Value: true };
        set
        {
            if (value)
            {
                EnsureAcroForm()[FormNames.NeedAppearances] = PdfBoolean.True;
            }
            else
            {
                // Clearing never creates a form that does not exist.
                AcroForm?.Remove(FormNames.NeedAppearances);
            }
        }
    }

    /// <summary>
    /// The field with this fully-qualified name; throws <see cref="KeyNotFoundException"/> when there is none.
    /// </summary>
    public PdfFormField this[string fullName] =>
        Find(fullName) ?? throw new KeyNotFoundException($"The form has no field named \"{fullName}\".");

    /// <summary>The form of <paramref name="document"/>; created once per document.</summary>
    public static PdfForm Of(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Forms.GetValue(document, static d => new PdfForm(d));
    }

    /// <summary>The field with this fully-qualified name, or <c>null</c>.</summary>
    public PdfFormField Find(string fullName)
    {
        ArgumentNullException.ThrowIfNull(fullName);
        // The index is rebuilt whenever the field list was dropped too, so a Refresh always yields
        // names from the new tree.
        if (_byName is null || _fields is null)
        {
            _byName = new Dictionary<string, PdfFormField>(StringComparer.Ordinal);
            foreach (var field in Fields)
            {
                // When full names repeat, the first field in document order is the one found.
                _byName.TryAdd(field.FullName, field);
            }
        }

        return _byName.GetValueOrDefault(fullName);
    }

    /// <summary>The text field with this fully-qualified name.</summary>
    public PdfTextField Text(string fullName) => Get<PdfTextField>(fullName);

    /// <summary>The check box with this fully-qualified name.</summary>
    public PdfCheckBoxField CheckBox(string fullName) => Get<PdfCheckBoxField>(fullName);

    /// <summary>The radio button group with this fully-qualified name.</summary>
    public PdfRadioButtonField Radio(string fullName) => Get<PdfRadioButtonField>(fullName);

    /// <summary>The choice field with this fully-qualified name.</summary>
    public PdfChoiceField Choice(string fullName) => Get<PdfChoiceField>(fullName);

    /// <summary>The signature field with this fully-qualified name.</summary>
    public PdfSignatureField Signature(string fullName) => Get<PdfSignatureField>(fullName);

    /// <summary>Several values at once, for the common case of filling a form from data.</summary>
    public PdfFormFillResult Fill(IEnumerable<KeyValuePair<string, string>> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A null value becomes an empty value list, never a list holding null.
        return Apply(values.Select(static v => new KeyValuePair<string, IReadOnlyList<string>>(
            v.Key, v.Value is null ? [] : [v.Value])));
    }

    /// <summary>Returns every field to its default value.</summary>
    public void Reset()
    {
        foreach (var field in Fields)
        {
            field.Reset();
        }
    }

    /// <summary>
    /// Generates the appearance of every field and clears <see cref="NeedAppearances"/>.
    /// </summary>
    public void UpdateAppearances()
    {
        RefuseDynamicXfa();
        foreach (var field in Fields)
        {
            field.UpdateAppearance();
        }

        // The flag is cleared only after every field has an appearance. If one field throws, the
        // flag stays as it was.
        NeedAppearances = false;
    }

    /// <summary>
    /// Removes the form's XFA and the objects only it used; <c>false</c> when there was none.
    /// </summary>
    public bool RemoveXfa()
    {
        var dictionary = AcroForm;
        if (dictionary?[FormNames.XFA] is not { } xfa)
        {
            return false;
        }

        var orphans = new HashSet<int>();
        // The XFA's references are gathered before its entry is removed, because afterwards they
        // can no longer be reached through the form.
        CollectReferences(xfa, orphans);
        dictionary.Remove(FormNames.XFA);
        Document.File.Catalog.Remove(FormNames.NeedsRendering);
        // The removals are committed first, so the reachability check only sees the XFA objects as
        // candidates for removal once nothing in the form points at them any more.
        Document.Commit();

        PdfObjectGraph.RemoveUnreachable(Document.File, orphans);
        return true;
    }

    /// <summary>Rebuilds what is read from the document: after adding fields by hand.</summary>
    public void Refresh()
    {
        // Dropping these caches forces the next access to read the tree again. The page index is
        // rebuilt because it is now null.
        _fields = null;
        _byName = null;
        _pages = null;
        CompositeFonts.Clear();
    }

    /// <summary>The form dictionary in the catalog, or <c>null</c> when there is none.</summary>
    internal PdfDictionary AcroForm => Document.File.Catalog.GetDictionary(FormNames.AcroForm);

    // The form dictionary in the catalog, created with an empty field array when missing.
    internal PdfDictionary EnsureAcroForm()
    {
        var catalog = Document.File.Catalog;
        var acroForm = catalog.GetDictionary(FormNames.AcroForm);
        if (acroForm is null)
        {
            acroForm = new PdfDictionary();
            // The form dictionary becomes an indirect object in the catalog, while its field array
            // and default resources stay direct.
            catalog[FormNames.AcroForm] = Document.File.Objects.Add(acroForm);
        }

        if (acroForm.GetArray(FormNames.Fields) is null)
        {
            acroForm[FormNames.Fields] = new PdfArray();
        }

        return acroForm;
    }

    // The form's default resources, created when missing.
    internal PdfDictionary EnsureDefaultResources()
    {
        var acroForm = EnsureAcroForm();
        var resources = acroForm.GetDictionary(FormNames.DR);
        if (resources is null)
        {
            resources = new PdfDictionary();
            acroForm[FormNames.DR] = resources;
        }

        return resources;
    }

    // The field's quadding, inherited or the form's, or left when neither sets it.
    internal PdfTextAlignment AlignmentOf(PdfDictionary field) =>
        FormCos.Number(FormCos.Inherited(field, FormNames.Q) ?? AcroForm?.Get(FormNames.Q), 0) switch
        {
            1 => PdfTextAlignment.Center,
            2 => PdfTextAlignment.Right,
            _ => PdfTextAlignment.Left,
        };

    // Each widget's page, found through the pages' annotation arrays.
    internal PdfPage PageOf(PdfDictionary widget)
    {
        // The index is rebuilt only when it has been dropped or the page count has changed. If an
        // annotation appears on several pages, the first page wins. A widget listed on no page
        // gives null.
        if (_pages is null || _pagesCount != Document.Pages.Count)
        {
            _pages = new Dictionary<PdfDictionary, PdfPage>(ReferenceEqualityComparer.Instance);
            foreach (var page in Document.Pages)
            {
                if (page.Dictionary.GetArray(FormNames.Annots) is { } annotations)
                {
                    foreach (var item in annotations)
                    {
                        // Entries that do not resolve to a dictionary cannot be widgets and are
                        // skipped.
                        if (item.Resolve() is PdfDictionary { } annotation)
                        {
                            _pages.TryAdd(annotation, page);
                        }
                    }
                }
            }

            _pagesCount = Document.Pages.Count;
        }

        return _pages.GetValueOrDefault(widget);
    }

    // Drops what was read from the document.
    internal void Invalidate() => Refresh();

    // Commits every appearance font used, when the document commits.
    private void CommitAppearanceFonts()
    {
        foreach (var mapping in _appearanceFonts.Values)
        {
            mapping.Commit();
        }
    }

    // The named field as the requested kind, or an error naming the kind it is.
    private T Get<T>(string fullName) where T : PdfFormField
    {
        // The indexer throws KeyNotFoundException when the name is missing, before the kind is
        // checked.
        var field = this[fullName];
        return field is T typed
            ? typed
            : throw new InvalidOperationException(
                $"The field \"{fullName}\" is a {field.Kind} field, not a {typeof(T).Name[3..^5]} field.");
    }

    /// <summary>Applies a collected value set to the form and returns what it did.</summary>
    /// <remarks>
    /// A name that matches no field, or a push button or signature field, is reported as
    /// unmatched. The form's calculations run once all values are set.</remarks>
    internal PdfFormFillResult Apply(IEnumerable<KeyValuePair<string, IReadOnlyList<string>>> values)
    {
        // The XFA check comes before any value is written, so a refusal leaves the form unchanged.
        RefuseDynamicXfa();
        var applied = new List<string>();
        var unmatched = new List<string>();
        foreach (var (name, fieldValues) in values)
        {
            var field = Find(name);
            // Push buttons and signatures hold no fillable value. They are reported as unmatched
            // rather than set.
            if (field is null || field.Kind is PdfFieldKind.PushButton or PdfFieldKind.Signature)
            {
                unmatched.Add(name);
            }
            else
            {
                field.SetValues(fieldValues);
                applied.Add(name);
            }
        }

        // Calculations run once, after every value is set, so calculated fields see all the new
        // inputs together. A name given twice is applied twice and the last value stands.
        var calculation = Calculate();
        return new PdfFormFillResult(applied, unmatched)
        {
            Calculated = calculation.Calculated,
            ScriptIssues = calculation.ScriptIssues,
        };
    }

    // A printable widget annotation on the page, with the style's colours, border and layer.
    private static PdfDictionary NewWidget(PdfPage page, PdfRectangle rectangle, PdfFieldStyle style)
    {
        var characteristics = new PdfDictionary();
        if (style.BorderColor is { } border)
        {
            characteristics[FormNames.BC] = new PdfArray(
                Components(border, "style").Select<double, PdfObject>(static c => new PdfReal(c)));
        }

        if (style.BackgroundColor is { } background)
        {
            characteristics[FormNames.BG] = new PdfArray(
                Components(background, "style").Select<double, PdfObject>(static c => new PdfReal(c)));
        }

        var widget = new PdfDictionary
        {
            { PdfName.Type, FormNames.Annot },
            { PdfName.Subtype, FormNames.Widget },
            { FormNames.Rect, rectangle.ToPdfArray() },
            { FormNames.P, page.Reference },
            { PdfName.F, PdfInteger.Of(4) },
            { FormNames.MK, characteristics },
            {
                FormNames.BS, new PdfDictionary
                {
                    { FormNames.W, new PdfReal(style.BorderColor is null ? 0 : style.BorderWidth) },
                    { FormNames.S, PdfName.Of("S") },
                }
            },
        };

        if (style.Layer is { } layer)
        {
            widget[DocumentNames.OC] = layer.Reference;
        }

        return widget;
    }

    // Adds the annotation to the page's annotation array, creating it when missing.
    private static void AddAnnotation(PdfPage page, PdfReference annotation)
    {
        if (page.Dictionary.GetArray(FormNames.Annots) is { } annotations)
        {
            annotations.Add(annotation);
            return;
        }

        page.Dictionary[FormNames.Annots] = new PdfArray([annotation]);
    }

    /// <summary>The value of every exported field, by its fully-qualified name.</summary>
    /// <remarks>
    /// A check box gives a <see cref="bool"/>, a multi-select list a <see cref="string"/> array,
    /// and every other field its first value or <c>null</c>.
    /// </remarks>
    public IReadOnlyDictionary<string, object> GetData()
    {
        var data = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var field in DataFields())
        {
            // When exported names repeat, the first field in document order supplies the value.
            data.TryAdd(field.FullName, DataValue(field));
        }

        return data;
    }

    /// <summary>Writes the form's data to <paramref name="output"/> as JSON.</summary>
    public void ExportJson(Stream output, PdfFormJsonOptions options = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        options ??= PdfFormJsonOptions.Default;

        using var json = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = options.Indented, NewLine = "\n" });
        var root = new JsonNode();
        foreach (var field in DataFields())
        {
            var value = DataValue(field);
            // The empty check uses the field itself, not the exported value, so an unchecked check
            // box counts as empty only if the field says so.
            if (!options.IncludeEmpty && field.IsEmpty)
            {
                continue;
            }

            if (!options.Nested)
            {
                // In flat mode the dotted name is the key, and the first of any repeated names
                // wins.
                root.Children.TryAdd(field.FullName, new JsonNode { Value = value, IsLeaf = true });
                continue;
            }

            var node = root;
            var parts = field.FullName.Split('.');
            for (var i = 0; i < parts.Length - 1; i++)
            {
                // A name that was first a leaf and is now also a prefix turns into an object that
                // keeps the old value under the empty key. For example, "a" = x and then "a.b" = y
                // gives {"a":{"":x,"b":y}}.
                if (!node.Children.TryGetValue(parts[i], out var child) || child.IsLeaf)
                {
                    var leaf = child;
                    child = new JsonNode();
                    if (leaf is not null)
                    {
                        child.Children[string.Empty] = leaf;
                    }

                    node.Children[parts[i]] = child;
                }

                node = child;
            }

            var entry = new JsonNode { Value = value, IsLeaf = true };
            // The opposite order: "a.b" came first, so "a" is already an object and its own value
            // goes under the empty key. TryAdd keeps the first value when a name repeats.
            if (node.Children.TryGetValue(parts[^1], out var existing) && !existing.IsLeaf)
            {
                existing.Children.TryAdd(string.Empty, entry);
            }
            else
            {
                node.Children.TryAdd(parts[^1], entry);
            }
        }

        Write(json, root);
        json.Flush();
    }

    /// <summary>The form's data as a JSON string.</summary>
    public string ToJson(PdfFormJsonOptions options = null)
    {
        using var stream = new MemoryStream();
        ExportJson(stream, options);
        // GetBuffer avoids a copy. Its array can be longer than what was written, so only Length
        // bytes are decoded.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    /// <summary>Writes the form's data to <paramref name="output"/> as a CSV header and row.</summary>
    public void ExportCsv(Stream output, PdfFormCsvOptions options = null) =>
        ExportCsv([this], output, options);

    /// <summary>
    /// Writes the data of several forms to <paramref name="output"/> as CSV: one column per
    /// field name, in the order first met, and one row per form.
    /// </summary>
    public static void ExportCsv(IEnumerable<PdfForm> forms, Stream output, PdfFormCsvOptions options = null)
    {
        ArgumentNullException.ThrowIfNull(forms);
        ArgumentNullException.ThrowIfNull(output);
        options ??= PdfFormCsvOptions.Default;
        // Quote relies on the quote and the line breaks marking a cell that needs quoting, so none
        // of them can also serve as the delimiter.
        if (options.Delimiter is '\n' or '\r' or '"')
        {
            throw new ArgumentException("The CSV delimiter cannot be a quote or a line break.", nameof(options));
        }

        var columns = new List<string>();
        var known = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<Dictionary<string, string>>();
        foreach (var form in forms)
        {
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in form.DataFields())
            {
                // Columns follow the order in which a name is first met across all the forms. A
                // form that lacks a column writes an empty cell for it.
                if (known.Add(field.FullName))
                {
                    columns.Add(field.FullName);
                }

                // A check box is written as "true" or "false". A multi-value field joins its
                // values with the separator, and a single-value field becomes its one value.
                row.TryAdd(field.FullName, field is PdfCheckBoxField checkBox
                    ? checkBox.Checked ? "true" : "false"
                    : string.Join(options.MultiValueSeparator, field.GetValues()));
            }

            rows.Add(row);
        }

        // The caller's stream stays open. A buffer size of -1 selects the default size.
        using var writer = new StreamWriter(output, new UTF8Encoding(options.ByteOrderMark), -1, leaveOpen: true)
        {
            NewLine = "\r\n",
        };
        writer.WriteLine(string.Join(options.Delimiter, columns.Select(c => Cell(c, options))));
        foreach (var row in rows)
        {
            writer.WriteLine(string.Join(options.Delimiter,
                columns.Select(c => Cell(row.GetValueOrDefault(c, string.Empty), options))));
        }
    }

    // A CSV cell, with a leading formula character defused when asked and quoted when needed.
    private static string Cell(string value, PdfFormCsvOptions options)
    {
        // The test is case by case on the first character. For example, "=SUM(A1)" becomes
        // "'=SUM(A1)" and "-5" becomes "'-5". Header names pass through here too.
        var defuse = options.EscapeFormulas && value.Length > 0
            && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r';
        return Quote(defuse ? "'" + value : value, options.Delimiter);
    }

    // The value in quotes, with its quotes doubled, when it holds a quote, a line break or the delimiter.
    private static string Quote(string value, char delimiter) =>
        value.AsSpan().IndexOfAny(['"', '\r', '\n', delimiter]) >= 0
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;

    // The exported value of a field.
    private static object DataValue(PdfFormField field) => field switch
    {
        PdfCheckBoxField checkBox => checkBox.Checked,
        PdfChoiceField { IsMultiSelect: true } choice => choice.GetValues().ToArray(),
        _ => field.GetValues() is { Count: > 0 } values ? values[0] : null,
    };

    // Writes a node of the JSON export.
    private static void Write(Utf8JsonWriter json, JsonNode node)
    {
        if (node.IsLeaf)
        {
            switch (node.Value)
            {
                case null:
                    json.WriteNullValue();
                    break;
                case bool flag:
                    json.WriteBooleanValue(flag);
                    break;
                case string[] items:
                    json.WriteStartArray();
                    foreach (var item in items)
                    {
                        json.WriteStringValue(item);
                    }

                    json.WriteEndArray();
                    break;
                default:
                    // Any other value type is written as its string form.
                    json.WriteStringValue(node.Value.ToString());
                    break;
            }

            return;
        }

        json.WriteStartObject();
        foreach (var (name, child) in node.Children)
        {
            json.WritePropertyName(name);
            Write(json, child);
        }

        json.WriteEndObject();
    }

    // The fields whose data is exported: not marked no-export, and neither push buttons nor signatures.
    private IEnumerable<PdfFormField> DataFields() =>
        Fields.Where(static f => !f.IsNoExport && f.Kind is not (PdfFieldKind.PushButton or PdfFieldKind.Signature));

    /// <summary>Writes the form's values to <paramref name="output"/> as an FDF file.</summary>
    /// <param name="output">The stream to write to.</param>
    /// <param name="href">The document the FDF refers to, or <c>null</c>.</param>
    public void ExportFdf(Stream output, string href = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        var fields = new PdfArray();
        foreach (var (name, values) in ExchangeValues(true))
        {
            Insert(fields, name.Split('.'), values);
        }

        var fdf = new PdfDictionary { { FormNames.Fields, fields } };
        if (href is not null)
        {
            fdf[PdfName.F] = new PdfString(href);
        }

        var catalog = new PdfDictionary { { FormNames.FDF, fdf } };
        // The second line holds bytes above 127 so that transfer tools treat the file as binary.
        // The file has a single object, which the trailer names as its root.
        output.Write("%FDF-1.2\n%âãÏÓ\n1 0 obj\n"u8);
        output.Write(PdfObjectWriter.ToBytes(catalog));
        output.Write("\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n"u8);
    }

    /// <summary>The form's values as the bytes of an FDF file.</summary>
    public byte[] ExportFdf(string href = null)
    {
        using var stream = new MemoryStream();
        ExportFdf(stream, href);
        return stream.ToArray();
    }

    /// <summary>Fills the form with the values of an FDF file.</summary>
    public PdfFormFillResult ImportFdf(ReadOnlySpan<byte> fdf)
    {
        // The header need not start at byte zero. Leading bytes within the first 1024 are
        // tolerated, and the copy below is patched at the position where the header was found.
        var header = fdf[..Math.Min(fdf.Length, 1024)].IndexOf("%FDF-"u8);
        if (header < 0)
        {
            throw new PdfParseException("No %FDF- header in the first 1024 bytes.", PdfErrorCode.MissingHeader, 0, null);
        }

        // The FDF is read as a PDF file, whose header it then carries.
        var bytes = fdf.ToArray();
        "%PDF-"u8.CopyTo(bytes.AsSpan(header));
        // Lenient parsing accepts the FDF layout, which lacks parts a PDF file normally carries.
        using var file = PdfFile.Open(new ReadOnlyMemory<byte>(bytes), new PdfOpenOptions { Mode = ParseMode.Lenient });

        var fields = file.Catalog.GetDictionary(FormNames.FDF)?.GetArray(FormNames.Fields)
            ?? throw new PdfParseException("The FDF file has no /FDF /Fields array.", PdfErrorCode.InvalidTrailer, -1, null);

        var values = new List<KeyValuePair<string, IReadOnlyList<string>>>();
        // One visited set serves all top-level entries.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var item in fields)
        {
            CollectFdf(item, null, 0, visited, values);
        }

        return Apply(values);
    }

    /// <summary>Fills the form with the values of an FDF file read from <paramref name="fdf"/>.</summary>
    public PdfFormFillResult ImportFdf(Stream fdf)
    {
        ArgumentNullException.ThrowIfNull(fdf);
        using var buffer = new MemoryStream();
        fdf.CopyTo(buffer);
        // The buffer is passed without copying, cut to the bytes actually read.
        return ImportFdf(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
    }
}
