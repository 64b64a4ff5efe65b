using Garrarix.Pdf.Document;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Merge;

internal sealed class LayoutMergeTemplate : MergeTemplate
{
    private System.Action<IDocumentBuilder, MergeRecord> _build;
    public LayoutMergeTemplate(System.Action<IDocumentBuilder, MergeRecord> build) { _build = build; }

    internal override PdfDocument Render(MergeRecord record, MergeContext context)
        => PdfDocument.Open(RenderFile(record, context).Pdf, context.OpenOptions);

    internal override RenderedFile RenderFile(MergeRecord record, MergeContext context)
    {
        // The builder is called once per record, with that record.
        var composed = Pdf.Compose(d => _build(d, record));
        // As for templates, the font subsets are shared by every record of the run.
        composed.SharedFonts = context.Fonts;
        var bytes = composed.ToArray();
        LayoutWarnings.Report(composed, record, context);
        return new RenderedFile(bytes, composed.PageCount);
    }
}

// A layout that does not fit or references a missing resource is the same problem for every
// record: it is reported as a warning about the run rather than about the record.
internal static class LayoutWarnings
{
    /// <summary>
    /// Every diagnostic becomes a warning, so none stops the run. Both kinds carry the record
    /// number.
    /// </summary>
    public static void Report(ComposedDocument composed, MergeRecord record, MergeContext context)
    {
        foreach (var warning in composed.Diagnostics)
        {
            if (AboutTheTemplate(warning.Kind)) context.Report.AddRunWarning(record.Number, warning.Message);
            else context.Report.AddWarning(record.Number, warning.Message);
        }
    }

    /// <summary>
    /// Only these four kinds count against the template. Any other kind is reported against the
    /// record.
    /// </summary>
    private static bool AboutTheTemplate(LayoutDiagnosticKind kind) => kind switch
    {
        LayoutDiagnosticKind.ElementExceedsArea or
        LayoutDiagnosticKind.BreakInsideUnbreakable or
        LayoutDiagnosticKind.MissingResource or
        LayoutDiagnosticKind.ImageNotUsable => true,
        _ => false,
    };
}
