using System.Text;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Generators for the document field blocks: a list of objects as a table and one value as a text. The field
/// names come in from the editor; nothing here invents what the data contains.
/// </summary>
public static class FieldBlocks
{
    /// <summary>The most columns a generated list table gets.</summary>
    public const int MaxListColumns = 6;

    /// <summary>
    /// A <c>&lt;table&gt;</c> rendering <paramref name="list"/>: up to <see cref="MaxListColumns"/> distinct, non-blank
    /// item fields ("value" when there are none), a repeating header, and rows from a <c>for</c> over the items.
    /// A header names its column by its last path segment: <c>participant.id</c> → "id".
    /// </summary>
    public static string ListTable(string list, IReadOnlyList<string> itemFields)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(list);
        ArgumentNullException.ThrowIfNull(itemFields);
        var row = TemplateEditor.ItemName(list);
        // Blanks and duplicates are removed before the cap of MaxListColumns is applied. So six
        // distinct fields survive even if repeats came first.
        var fields = itemFields.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.Ordinal).Take(MaxListColumns).ToList();
        // A table always gets at least one column.
        if (fields.Count == 0) fields.Add("value");
        var sb = new StringBuilder();
        // Columns get equal shares, so three fields give "1fr 1fr 1fr".
        sb.Append("<table columns=\"").Append(string.Join(' ', Enumerable.Repeat("1fr", fields.Count))).Append("\" lines=\"head rows\" repeat-head=\"true\">\n  <head>");
        foreach (var field in fields)
            sb.Append("\n    <cell bold=\"true\">").Append(Encode(field[(field.LastIndexOf('.') + 1)..])).Append("</cell>");
        // Encode leaves quotes alone, so they are replaced here for the attribute. This must come
        // after Encode, or the "&" in "&quot;" would turn into "&amp;quot;".
        sb.Append("\n  </head>\n  <for each=\"").Append(Encode(row + " in " + list).Replace("\"", "&quot;", StringComparison.Ordinal)).Append("\">\n    <row>");
        foreach (var field in fields)
            sb.Append("\n      <cell>").Append(Encode("{" + row + "." + field + "}")).Append("</cell>");
        return sb.Append("\n    </row>\n  </for>\n</table>").ToString();
    }

    /// <summary>The non-blank <paramref name="values"/> as one text, a line each; the value of <paramref name="path"/> when there are none.</summary>
    public static string ObjectText(string path, IReadOnlyList<string> values)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(values);
        var text = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => Encode("{" + v + "}")).ToList();
        // When there are no values, the list becomes a single placeholder for the path itself.
        return text.Count == 0 ? ValueText(path) : "<text>" + string.Join("<br/>", text) + "</text>";
    }

    /// <summary>A single value as a text.</summary>
    public static string ValueText(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return "<text>" + Encode("{" + path + "}") + "</text>";
    }

    /// <summary>
    /// "&amp;" is escaped first so the entities added for "&lt;" and "&gt;" are not escaped twice.
    /// Quotes are left as they are, which only suits element content.
    /// </summary>
    private static string Encode(string text) => text.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal);
}
