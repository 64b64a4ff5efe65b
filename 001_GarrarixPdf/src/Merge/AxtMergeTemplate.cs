using System.Collections.Generic;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Templates;

namespace Garrarix.Pdf.Merge;

internal sealed class AxtMergeTemplate : MergeTemplate
{
    private Template _template;
    public AxtMergeTemplate(Template template) { _template = template; }

    /// <summary>
    /// Print options are only handed on when the template declares a variable-data conformance;
    /// otherwise this is null.
    /// </summary>
    internal override PdfXConversionOptions VariableData => _template.VariableDataConformance != null ? _template.PrintOptions : null;
    internal override System.Collections.Generic.IReadOnlyList<string> BoundDocumentAttributes => _template.BoundDocumentAttributes;

    internal override async System.Threading.Tasks.ValueTask PrefetchAsync(MergeRecord record,
        MergeContext context, System.Threading.CancellationToken cancellationToken)
    {
        // Cleared first, so that a template without bound pictures, or a failed fetch, never
        // leaves the previous record's pictures for RenderFile.
        context.Prefetched = null;
        if (!_template.HasBoundPictures) return;
        // A template can be merged for many thousands of records: clear the per-run image cache
        // when it grew large (it is reused across records within it).
        if (context.Fetched.Count >= 64) context.Fetched.Clear();
        try
        {
            context.Prefetched = await _template.FetchBoundPicturesAsync(Data(record), context.Culture, context.Fetched, cancellationToken).ConfigureAwait(false);
        }
        catch (TemplateException)
        {
            // Not usable here: the pass below will meet the same problem and report it.
        }
    }

    internal override PdfDocument Render(MergeRecord record, MergeContext context)
        => PdfDocument.Open(RenderFile(record, context).Pdf, context.OpenOptions);

    internal override RenderedFile RenderFile(MergeRecord record, MergeContext context)
    {
        var data = Data(record);
        var pictures = context.Prefetched;
        // The pictures belong to this record only. Resetting them means a following record that
        // was not prefetched renders with null rather than stale images.
        context.Prefetched = null;
        var composed = context.Combined
            ? _template.RenderRecord(data, context.Culture, pictures)
            : _template.RenderFetched(data, context.Culture, pictures);
        // Subsets are cached once for the whole job: every record of a run shares them.
        composed.SharedFonts = context.Fonts;
        var bytes = composed.ToArray();
        LayoutWarnings.Report(composed, record, context);
        return new RenderedFile(bytes, composed.PageCount);
    }

    /// <summary>
    /// Keys are case-sensitive.
    /// </summary>
    private static Dictionary<string, object> Data(MergeRecord record)
    {
        // A template reads the record like a data object (record.amount, record.merge.number).
        var data = new Dictionary<string, object>(System.StringComparer.Ordinal);
        foreach (var (key, value) in record) data[key] = value;
        // Set after the record's own fields, so a record field named "record" or "merge" is
        // replaced.
        data["record"] = record;
        data["merge"] = new Dictionary<string, object>(System.StringComparer.Ordinal) { ["number"] = record.Number };
        return data;
    }
}
