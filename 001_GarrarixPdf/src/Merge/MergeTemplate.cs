using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Templates;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// What a mail merge fills in for every record: an AXT template, a layout built in code, a PDF form, or a
/// PDF with text stamped on it. Make one with <see cref="FromTemplate"/>, <see cref="FromLayout"/>,
/// <see cref="FromForm"/> or <see cref="FromStamps"/> and hand it to <see cref="PdfMerge.Run"/>.
/// </summary>
public abstract class MergeTemplate
{
    private protected MergeTemplate()
    {
    }

    /// <summary>A template whose data is each record (as <c>record</c> and as its fields).</summary>
    public static MergeTemplate FromTemplate(Template template)
    {
        ArgumentNullException.ThrowIfNull(template);
        return new AxtMergeTemplate(template);
    }

    /// <summary>A layout that <paramref name="build"/> makes for each record.</summary>
    public static MergeTemplate FromLayout(Action<IDocumentBuilder, MergeRecord> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        return new LayoutMergeTemplate(build);
    }

    /// <summary>A PDF form whose fields are filled from each record's fields of the same (or the mapped)
    /// name.</summary>
    /// <param name="pdf">The PDF with the form.</param>
    /// <param name="options">How the form is filled; the defaults when omitted.</param>
    public static MergeTemplate FromForm(ReadOnlyMemory<byte> pdf, MergeFormOptions? options = null)
    {
        options ??= MergeFormOptions.Default;
        // The form is read once here for the record fields it needs, so a data set can be checked
        // against them before anything renders.
        using var document = PdfDocument.Open(pdf, options.Limits is null ? null : new PdfOpenOptions { Limits = options.Limits });
        var fields = document.Form.Fields
            .Where(field => field is not PdfSignatureField && field.FullName is not null)
            .Select(field => FormMergeTemplate.Key(options, field.FullName!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new FormMergeTemplate(pdf, options, fields);
    }

    /// <summary>A PDF with text stamped on it, the text's <c>{field}</c> placeholders filled from each
    /// record.</summary>
    public static MergeTemplate FromStamps(ReadOnlyMemory<byte> pdf, IEnumerable<MergeStamp> stamps)
    {
        ArgumentNullException.ThrowIfNull(stamps);
        var list = stamps.ToList();
        foreach (var stamp in list)
        {
            ArgumentNullException.ThrowIfNull(stamp, nameof(stamps));
            stamp.Validate();
        }
        return new StampMergeTemplate(pdf, list);
    }

    /// <summary>The record fields the template reads.</summary>
    internal virtual IEnumerable<string> Fields => [];

    /// <summary>The conversion the template's combined output is made with; <see langword="null"/> for plain
    /// PDF.</summary>
    internal virtual PdfXConversionOptions? VariableData => null;

    /// <summary>The names of the document attributes the template binds to record fields.</summary>
    internal virtual IReadOnlyList<string> BoundDocumentAttributes => [];

    /// <summary>Reads what a record's document needs from its sources before it is rendered.</summary>
    internal virtual ValueTask PrefetchAsync(MergeRecord record, MergeContext context, CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;

    /// <summary>Renders one record's document; the caller owns it.</summary>
    internal abstract PdfDocument Render(MergeRecord record, MergeContext context);

    /// <summary>Renders one record's document as the bytes of a file.</summary>
    internal virtual RenderedFile RenderFile(MergeRecord record, MergeContext context)
    {
        using var document = Render(record, context);
        return new RenderedFile(document.ToArray(), document.Pages.Count);
    }
}
