using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Merge;

internal sealed class FormMergeTemplate : MergeTemplate
{
    private ReadOnlyMemory<byte> pdf;
    private MergeFormOptions options;
    private IReadOnlyList<string> fieldNames;
    public FormMergeTemplate(ReadOnlyMemory<byte> pdf, MergeFormOptions options, IReadOnlyList<string> fields)
    {
        this.pdf = pdf;
        this.options = options;
        fieldNames = fields;
    }

    internal override System.Collections.Generic.IEnumerable<string> Fields => fieldNames;

    internal override PdfDocument Render(MergeRecord record, MergeContext context)
    {
        // Each record opens a fresh copy of the source bytes, so no fill carries over to the next
        // record. The caller owns the returned document, and on failure it is disposed here.
        var document = PdfDocument.Open(pdf, context.OpenOptions);
        try
        {
            var form = document.Form;
            foreach (var field in form.Fields)
            {
                // A source form can mark fields read-only (a filler app protects them against
                // editing): a merge is not editing, so a mapped field is filled regardless.
                if (field.IsReadOnly && !options.FieldMap.ContainsKey(field.FullName)) continue;
                // A read-only field reaches this point only when it has a map entry.
                var key = Key(field.FullName);
                if (!record.Has(key))
                {
                    // The Warned set keeps this to one warning per form field for the whole run.
                    // Signature fields never warn because they are never filled.
                    if (field is not PdfSignatureField && context.Warned.Add("form:" + field.FullName))
                        context.Report.AddWarning(null, $"The form field '{field.FullName}' has no data field '{key}'; it stays as it is.");
                    continue;
                }
                var value = record.Get(key);
                if (field is PdfCheckBoxField check)
                {
                    var text = MergeRecord.ToText(value, context.Culture);
                    // Null text leaves the box unchecked. Otherwise the trimmed text is compared
                    // case-insensitively, so " YES " checks the box, and "0" checks it only when
                    // the export value is "0".
                    check.Checked = text != null && (Truthy.Contains(text.Trim()) || string.Equals(text.Trim(), check.ExportValue, StringComparison.OrdinalIgnoreCase));
                }
                else if (field is PdfSignatureField)
                {
                    // A signature cannot be produced without the user's certificate.
                }
                else field.SetValues(Values(value, context.Culture));
            }
            // The field calculation order and the computed values follow the form: a record only
            // provides the inputs, so every record is an output of the template it is merged into.
            form.Calculate();
            // Appearances are rebuilt after Calculate so computed values are shown, and before
            // Flatten, which draws them into the page.
            form.UpdateAppearances();
            if (options.Flatten) form.Flatten();
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The record field a form field is filled from: the mapped name, or the form field's name
    /// itself. Used to check a merge before any record is rendered.
    /// </summary>
    internal static string Key(MergeFormOptions options, string fieldName)
        => options.FieldMap.TryGetValue(fieldName, out var mapped) ? mapped : fieldName;

    private string Key(string fieldName) => Key(options, fieldName);

    // A record value is either a number/text to put in the field as shown, or an array of such
    // values for a multi-select list.
    private static string[] Values(object value, CultureInfo culture) => value switch
    {
        null => [],
        JsonElement { ValueKind: JsonValueKind.Array } array => [.. array.EnumerateArray().Select(e => MergeRecord.ToText(e, culture)).OfType<string>()],
        _ => MergeRecord.ToText(value, culture) is { } text ? [text] : [],
    };

    private static readonly HashSet<string> Truthy = new(StringComparer.OrdinalIgnoreCase)
    {
        "true", "1", "yes", "y", "x", "on", "ja", "j", "oui", "sí", "si", "sim", "checked",
    };
}
