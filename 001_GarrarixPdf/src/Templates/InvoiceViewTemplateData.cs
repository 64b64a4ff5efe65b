using System.Text;
using System.Buffers;
using System.Text.Encodings.Web;
using System.Text.Json;
using Garrarix.Pdf.EInvoice;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Flattens an <see cref="InvoiceViewModel"/> into the plain data tree a template renders: nested
/// dictionaries carrying only strings, numbers, booleans, and enumerable collections, the shape
/// the template data contract reads directly. Headings are labels, every other string is a value
/// the template prints as given.
/// </summary>
public static class InvoiceViewTemplateData
{
    /// <summary>
    /// Flattens <paramref name="model"/>: the direction and culture to set the document apart, a
    /// number and a title, a footer, the sections as nested objects, the line table as column
    /// order plus rows, and the attached files. The nested section tree is also exposed as a flat
    /// <c>allSections</c> list in document order, so a template runs its loops at the root.
    /// </summary>
    /// <param name="model">The model to flatten.</param>
    /// <param name="showTermIds">
    /// Appends each term to the heading and caption it belongs to; true by default.
    /// </param>
    public static IReadOnlyDictionary<string, object?> From(InvoiceViewModel model, bool showTermIds = true)
    {
        // Every argument fails here before any list is built, so a null model never yields a
        // half-filled tree.
        ArgumentNullException.ThrowIfNull(model);

        // The flat list walks the tree depth first in document order, each heading once with the
        // fields it owns; the nested section objects below carry their subtrees themselves.
        var allSections = new List<object?>();
        // Top-level sections enter at level 2. With the clamp at six, depths 0 to 4 get distinct
        // levels (2 to 6), and anything deeper shares level 6.
        var sections = new List<object?>(model.Sections.Count);
        foreach (var section in model.Sections)
        {
            sections.Add(Section(section, 2, showTermIds, allSections));
        }

        // Each row is mapped onto the seven line keys. A short row is padded and a long one is
        // cut.
        var lines = new List<object?>(model.LineRows.Count);
        foreach (var cells in model.LineRows)
        {
            lines.Add(Line(cells));
        }

        var attachments = new List<object?>(model.Attachments.Count);
        foreach (var attachment in model.Attachments)
        {
            // A missing description becomes an empty string, so a template never meets null in
            // that slot.
            attachments.Add(new Dictionary<string, object?>
            {
                ["fileName"] = attachment.FileName,
                ["mimeType"] = attachment.MimeType,
                ["description"] = attachment.Description ?? string.Empty,
                ["isSource"] = attachment.IsSource,
                ["size"] = attachment.Content.Length,
            });
        }

        // lineHead passes the column titles through the same key mapping as the rows. A header
        // cell and the row cells below it therefore share one name.
        return new Dictionary<string, object?>
        {
            ["language"] = model.Language.ToString(),
            ["languageTag"] = model.LanguageTag,
            ["rightToLeft"] = model.IsRightToLeft,
            ["number"] = model.Number,
            ["title"] = model.Title,
            ["subtitle"] = model.Subtitle,
            ["footer"] = model.Footer,
            ["showTermIds"] = showTermIds,
            ["sections"] = sections,
            ["allSections"] = allSections,
            ["lineColumns"] = model.LineColumns.ToList<object?>(),
            ["lineHead"] = Line(model.LineColumns),
            ["lines"] = lines,
            ["hasLines"] = lines.Count > 0,
            ["attachments"] = attachments,
        };
    }

    /// <summary>Serializes <see cref="From"/> to JSON for the template's JSON data source.</summary>
    /// <param name="model">The model to flatten.</param>
    /// <param name="showTermIds">As <see cref="From"/>'s <c>showTermIds</c>.</param>
    /// <param name="indented">Indents the output; false (the default) is compact.</param>
    /// <returns>UTF-8 JSON text.</returns>
    public static string ToJson(InvoiceViewModel model, bool showTermIds = true, bool indented = false)
    {
        var data = From(model, showTermIds);

        // The building form: the buffer grows as the serializer emits, so the tree's size is
        // never a constant the code carries.
        var buffer = new ArrayBufferWriter<byte>();
        // A fixed "\n" keeps indented output the same on every platform.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Indented = indented,
            NewLine = "\n",

            // Escapes only what JSON itself requires, so the invoice text reaches a consumer in
            // the characters it was written with, not behind \u escapes.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            Write(writer, data);
        }

        // The using block has ended by now, and disposing the writer flushes it, so WrittenSpan
        // holds the whole document.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    // Only what From produces reaches here; any other type is a bug in this file, not the caller.
    private static void Write(Utf8JsonWriter writer, object? value)
    {
        // The cases cover the value kinds From builds: strings, flags, int sizes and levels,
        // dictionaries, and lists.
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;

            case string text:
                writer.WriteStringValue(text);
                break;

            case bool flag:
                writer.WriteBooleanValue(flag);
                break;

            case int number:
                writer.WriteNumberValue(number);
                break;

            case IReadOnlyDictionary<string, object?> dictionary:
                writer.WriteStartObject();
                foreach (var (key, item) in dictionary)
                {
                    writer.WritePropertyName(key);
                    Write(writer, item);
                }

                writer.WriteEndObject();
                break;

            // Both the List<object?> instances and the lineColumns copy match here. The dictionary
            // case sits above, so objects are written as objects.
            case IEnumerable<object?> items:
                writer.WriteStartArray();
                foreach (var item in items)
                {
                    Write(writer, item);
                }

                writer.WriteEndArray();
                break;

            default:
                throw new InvalidOperationException(
                    $"The view data holds a value of type {value.GetType().Name}, which has no JSON form.");
        }
    }

    /// <summary>
    /// Appends the node to all before its children, so the flat list is in pre-order.
    /// </summary>
    private static Dictionary<string, object?> Section(
        InvoiceViewSection section,
        int level,
        bool showTermIds,
        List<object?> all)
    {
        var fields = new List<object?>(section.Fields.Count);
        foreach (var field in section.Fields)
        {
            fields.Add(new Dictionary<string, object?>
            {
                ["term"] = field.Term ?? string.Empty,
                ["label"] = field.Label,
                ["caption"] = WithTerm(field.Label, field.Term, showTermIds),
                ["value"] = field.Value,
            });
        }

        // This list goes into the node while still empty and is filled by the loop below. The node
        // holds the same instance, so it ends up complete.
        var sections = new List<object?>(section.Sections.Count);
        var node = new Dictionary<string, object?>
        {
            ["term"] = section.Term ?? string.Empty,
            ["title"] = section.Title,
            ["heading"] = WithTerm(section.Title, section.Term, showTermIds),

            // Clamped at six heading levels, however deep the section tree goes.
            ["level"] = Math.Min(level, 6),
            ["fields"] = fields,
            ["sections"] = sections,
        };

        // Document order: each heading lands in the flat list before any heading inside it.
        all.Add(node);

        foreach (var child in section.Sections)
        {
            sections.Add(Section(child, level + 1, showTermIds, all));
        }

        return node;
    }

    // The cells pair with these names by position, so a consumer finds a cell by its name or by
    // its place, whichever is closer.
    private static readonly string[] LineKeys = ["number", "item", "quantity", "unit", "price", "vat", "amount"];

    /// <summary>
    /// Pairs cells with LineKeys by position. A five-cell row gets empty "vat" and "amount", and
    /// cells past the seventh are dropped.
    /// </summary>
    private static Dictionary<string, object?> Line(IReadOnlyList<string> cells)
    {
        var line = new Dictionary<string, object?>(LineKeys.Length);
        for (var i = 0; i < LineKeys.Length; i++)
        {
            line[LineKeys[i]] = i < cells.Count ? cells[i] : string.Empty;
        }

        return line;
    }

    /// <summary>
    /// For example, "Seller" with term "T" gives "Seller (T)". A null term, or showTermIds false,
    /// leaves the text unchanged. An empty term is not null, so it still appends " ()".
    /// </summary>
    private static string WithTerm(string text, string? term, bool showTermIds) =>
        showTermIds && term is not null ? $"{text} ({term})" : text;
}
