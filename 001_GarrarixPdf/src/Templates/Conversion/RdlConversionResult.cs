using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Garrarix.Pdf.Templates.Conversion;

/// <summary>
/// The product of <see cref="RdlConverter.Convert(string,RdlConversionOptions?)"/>: the pdfmd
/// template, the converted dataset when the report bound one, and the ordered conversion
/// report.
/// </summary>
public sealed class RdlConversionResult
{
    internal RdlConversionResult(
        string template, string? sampleData, IReadOnlyList<RdlConversionNote> notes,
        IReadOnlyDictionary<string, string>? fragments = null)
    {
        Template = template;
        SampleData = sampleData;
        Notes = notes;
        // Falls back to an empty ordinal dictionary, so Fragments is never null.
        Fragments = fragments ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>The converted markdown template.</summary>
    public string Template { get; }

    /// <summary>Named fragments that belong with the template; empty when there are none.</summary>
    public IReadOnlyDictionary<string, string> Fragments { get; }

    /// <summary>
    /// The converted dataset; <see langword="null"/> when there is none.
    /// </summary>
    public string? SampleData { get; }

    /// <summary>The conversion report, in document order.</summary>
    public IReadOnlyList<RdlConversionNote> Notes { get; }

    /// <summary>
    /// The conversion report as a Markdown table.
    /// </summary>
    public string ToMarkdown(string? title = null)
    {
        var builder = new StringBuilder();
        builder.Append("# ").Append(title ?? "Conversion report").Append("\n\n");
        // With no notes the report is a single sentence and has no table.
        if (Notes.Count == 0)
        {
            builder.Append("Every item of the report was converted.\n");
            return builder.ToString();
        }

        int approximated = Notes.Count(n => n.Kind == RdlConversionNoteKind.Approximated);
        // Every note whose kind is not Approximated counts as not converted, here and in the
        // Result column. For 5 notes with 2 approximated, this writes "2 approximated, 3 not
        // converted."
        builder.Append(CultureInfo.InvariantCulture, $"{approximated} approximated, {Notes.Count - approximated} not converted.\n\n");
        builder.Append("| Line | Element | Name | Result | Note |\n|---|---|---|---|---|\n");
        foreach (var note in Notes)
            builder.Append(CultureInfo.InvariantCulture,
                $"| {note.Line} | {Cell(note.Element)} | {Cell(note.Name ?? string.Empty)} | {(note.Kind == RdlConversionNoteKind.Approximated ? "approximated" : "not converted")} | {Cell(note.Message)} |\n");

        return builder.ToString();
    }

    /// <summary>The conversion report as JSON: an array of objects with the fields of each note.</summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, NewLine = "\n" }))
        {
            json.WriteStartObject();
            json.WriteStartArray("notes");
            foreach (var note in Notes)
            {
                json.WriteStartObject();
                json.WriteString("kind", note.Kind == RdlConversionNoteKind.Approximated ? "approximated" : "not-converted");
                json.WriteString("element", note.Element);
                // A note without a name gets no "name" field rather than a null one.
                if (note.Name != null)
                    json.WriteString("name", note.Name);
                json.WriteNumber("line", note.Line);
                json.WriteString("message", note.Message);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        // The writer was disposed above, which flushes it, before the stream is read.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Escapes pipes so cell text cannot start a new column, and turns newlines into spaces so each
    /// note stays on one table row.
    /// </summary>
    private static string Cell(string text) => text.Replace("|", "\\|", StringComparison.Ordinal).Replace('\n', ' ');
}
