using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Rendering;

// Finds the soft breaks that would add no page. A template with a break and nothing after
// it renders to the same document without that break, so reading the source is enough.
public static class EmptyPageBreaks
{
    public const string Code = "DSG0701";
    public const string Message =
        "This break adds no page: the page is still empty. Use Blank page to add one.";

    public static IReadOnlyList<PreviewDiagnostic> Find(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Without the text page-break anywhere, the source is not parsed at all.
        if (!source.Contains("page-break", StringComparison.Ordinal))
        {
            return [];
        }

        AxtElement root;
        try
        {
            // A leading byte order mark is stripped first; a template that fails to parse gets no
            // warnings.
            root = AxtDocument.Parse(source.TrimStart('\uFEFF')).Root;
        }
        catch (FormatException)
        {
            return [];
        }

        if (root is null)
        {
            return [];
        }

        var found = new List<PreviewDiagnostic>();
        foreach (var element in root.Descendants().Where(TemplateEditor.IsBreakWithoutPage))
        {
            // Each warning points at the break element's own source line and column.
            var at = TemplateEditor.PositionOf(element);
            found.Add(new PreviewDiagnostic(
                PreviewSeverity.Warning,
                Code,
                Message,
                at.Line,
                at.Column));
        }

        return found;
    }
}
