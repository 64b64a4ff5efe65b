/*
 * Builds a complete HTML page as one string from an invoice view model, appending the head, inline
 * stylesheet, header, sections, line table, attachment list and footer to a single StringBuilder
 * in that order. Write drives the output: Section recurses through nested sections, Lines emits
 * the line-item table, and Value, Term and E handle each piece of text. Model text is HTML-encoded
 * by E before it is appended, apart from the attachment type, which ForDataUrl limits to a fixed
 * list, and the base64 content. For right-to-left documents, each field and cell value is wrapped
 * in a bdi element.
 */
using System.Text;
using System;
using System.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>Renders <see cref="InvoiceViewModel"/> to a self-contained UTF-8 HTML page.</summary>
/// <remarks>
/// Everything is HTML-encoded; there are no scripts, external resources, web fonts, or
/// <c>http</c>/<c>https</c> URLs, and binary attachments are inlined as <c>data:</c> links.
/// <c>dir="rtl"</c> accompanies right-to-left languages. The lines table scrolls horizontally
/// rather than losing a column. When <c>showTerms</c> is set, each heading and field carries its
/// EN 16931 ID inline (for example "INVOICE NUMBER BT-1").
/// </remarks>
internal static class InvoiceViewHtml
{
    /// <summary>
    /// Normalising to "\n" keeps the stylesheet's line endings the same as the rest of the page,
    /// whatever line endings the source file was saved with.
    /// </summary>
    private static readonly string Style = """
        body{font-family:system-ui,-apple-system,"Segoe UI",Roboto,"Noto Sans",sans-serif;font-size:14px;line-height:1.45;color:#1f2328;background:#fff;margin:0}
        main{max-width:960px;margin:0 auto;padding:24px 16px}
        h1{font-size:24px;margin:0 0 4px}
        h2{font-size:17px;margin:24px 0 8px;padding-bottom:4px;border-bottom:1px solid #d0d7de}
        h3,h4,h5,h6{font-size:15px;margin:16px 0 6px}
        .subtitle{color:#57606a;margin:0 0 16px}
        .term{font-weight:normal;font-size:12px;color:#57606a;margin-inline-start:6px}
        dl{display:grid;grid-template-columns:minmax(160px,2fr) 3fr;gap:4px 16px;margin:0}
        dt{color:#57606a}
        dd{margin:0;white-space:pre-wrap;overflow-wrap:anywhere}
        section section{margin-inline-start:16px}
        table{border-collapse:collapse;width:100%;margin:8px 0}
        th,td{border-bottom:1px solid #d0d7de;padding:4px 6px;text-align:start;vertical-align:top}
        td.num,th.num{text-align:end;white-space:nowrap}
        .lines{overflow-x:auto}
        footer{margin-top:32px;color:#57606a;font-size:12px}
        @media print{main{max-width:none}a{color:inherit}}
        """.ReplaceLineEndings("\n");

    public static string Write(InvoiceViewModel model, bool showTerms)
    {
        // The initial capacity of 16K chars is only a starting size, and the builder grows past it
        // as needed.
        var html = new StringBuilder(16 * 1024);
        // The language tag goes into an attribute value, so it is encoded like any other text. The
        // dir attribute is added only for right-to-left models.
        _ = html.Append("<!DOCTYPE html>\n<html lang=\"").Append(E(model.LanguageTag));
        _ = html.Append(model.IsRightToLeft ? "\" dir=\"rtl\">" : "\">");
        _ = html.Append("\n<head>\n<meta charset=\"utf-8\">\n");
        _ = html.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // The title is the model title and number joined by one space, for example "Invoice 123".
        _ = html.Append("<title>").Append(E(model.Title)).Append(' ').Append(E(model.Number)).Append("</title>\n");
        _ = html.Append("<style>\n").Append(Style).Append("\n</style>\n</head>\n<body>\n<main>\n");
        _ = html.Append("<header>\n<h1>").Append(E(model.Title)).Append("</h1>\n<p class=\"subtitle\">");
        _ = html.Append(E(model.Subtitle)).Append("</p>\n</header>\n");

        var lines = false;
        foreach (var section in model.Sections)
        {
            // The line table is emitted once, just before the first section whose term is "BG-25".
            // For example, sections BG-1, BG-25, BG-22 put the table between BG-1 and BG-25, even
            // if there are no rows, which gives a header-only table.
            if (!lines && section.Term == "BG-25") { Lines(html, model); lines = true; }
            Section(html, section, level: 2, showTerms, model.IsRightToLeft);
        }
        // Without a BG-25 section, the table follows all sections, and only when there is at least
        // one row.
        if (!lines && model.LineRows.Count > 0) Lines(html, model);

        // Attachments flagged IsSource are left out. The others are inlined as base64 data links
        // with a download file name.
        var embedded = model.Attachments.Where(a => !a.IsSource).ToList();
        if (embedded.Count > 0)
        {
            _ = html.Append("<section>\n<h2>").Append(E(InvoiceViewText.Get("BT-125", model.Language))).Append("</h2>\n<ul>\n");
            foreach (var att in embedded)
            {
                _ = html.Append("<li><a download=\"").Append(E(att.FileName)).Append("\" href=\"data:");
                // ForDataUrl maps any type outside its allowed list to application/octet-stream.
                // Base64 output uses only letters, digits, '+', '/' and '=', so it needs no
                // encoding inside the attribute.
                _ = html.Append(InvoiceViewMime.ForDataUrl(att.MimeType)).Append(";base64,");
                _ = html.Append(Convert.ToBase64String(att.Content.Span)).Append("\">").Append(E(att.FileName));
                _ = html.Append("</a></li>\n");
            }
            _ = html.Append("</ul>\n</section>\n");
        }

        _ = html.Append("<footer>").Append(E(model.Footer)).Append("</footer>\n");
        _ = html.Append("</main>\n</body>\n</html>\n");
        return html.ToString();
    }

    private static void Lines(StringBuilder html, InvoiceViewModel model)
    {
        _ = html.Append("<section>\n<h2>").Append(E(InvoiceViewText.Get("section.lines", model.Language))).Append("</h2>\n");
        // The overflow wrapper keeps every column reachable at any width.
        _ = html.Append("<div class=\"lines\"><table>\n<thead><tr>");
        for (var c = 0; c < model.LineColumns.Count; c++)
            _ = html.Append(Numeric(c) ? "<th scope=\"col\" class=\"num\">" : "<th scope=\"col\">").Append(E(model.LineColumns[c])).Append("</th>");
        _ = html.Append("</tr></thead>\n<tbody>\n");
        foreach (var row in model.LineRows)
        {
            _ = html.Append("<tr>");
            for (var c = 0; c < row.Count; c++)
            {
                _ = html.Append(Numeric(c) ? "<td class=\"num\">" : "<td>");
                // Cells are written per row up to the row's own count, independently of the number
                // of header columns.
                Value(html, row[c], model.IsRightToLeft);
                _ = html.Append("</td>");
            }
            _ = html.Append("</tr>\n");
        }
        _ = html.Append("</tbody>\n</table></div>\n</section>\n");
    }

    // Numeric line columns read better right-aligned.
    private static bool Numeric(int column) => column is 2 or 4 or 6;

    private static void Section(StringBuilder html, InvoiceViewSection section, int level, bool showTerms, bool isolate)
    {
        // Heading levels stop at h6. A section nested five levels below the top has level 7 but
        // still renders as h6, while the section elements keep nesting.
        var heading = Math.Min(level, 6);
        _ = html.Append("<section>\n<h").Append(heading).Append('>').Append(E(section.Title));
        // When showTerms is false, passing null makes Term write nothing.
        Term(html, showTerms ? section.Term : null);
        _ = html.Append("</h").Append(heading).Append(">\n");
        if (section.Fields.Count > 0)
        {
            _ = html.Append("<dl>\n");
            foreach (var field in section.Fields)
            {
                // A div groups each pair for the grid.
                _ = html.Append("<div style=\"display:contents\"><dt>").Append(E(field.Label));
                Term(html, showTerms ? field.Term : null);
                _ = html.Append("</dt><dd>");
                // Here isolate is the model's right-to-left flag, which Write passes down and each
                // recursive call keeps.
                Value(html, field.Value, isolate);
                _ = html.Append("</dd></div>\n");
            }
            _ = html.Append("</dl>\n");
        }
        foreach (var child in section.Sections) Section(html, child, level + 1, showTerms, isolate);
        _ = html.Append("</section>\n");
    }

    private static void Value(StringBuilder html, string value, bool isolate)
    {
        // One bidi isolate per value keeps mixed-direction text in order.
        if (isolate) { _ = html.Append("<bdi>").Append(E(value)).Append("</bdi>"); return; }
        _ = html.Append(E(value));
    }

    private static void Term(StringBuilder html, string? term)
    {
        if (term != null) _ = html.Append("<span class=\"term\">").Append(E(term)).Append("</span>");
    }

    private static string E(string text)
    {
        // Text without any of the five special characters is returned as the same instance with no
        // allocation. Otherwise each one is replaced, so "A&B" becomes "A&amp;B".
        if (text.AsSpan().IndexOfAny("&<>\"'") < 0) return text;
        var sb = new StringBuilder(text.Length + 16);
        foreach (var c in text)
        {
            _ = c switch
            {
                '&' => sb.Append("&amp;"),
                '<' => sb.Append("&lt;"),
                '>' => sb.Append("&gt;"),
                '"' => sb.Append("&quot;"),
                '\'' => sb.Append("&#39;"),
                _ => sb.Append(c),
            };
        }
        return sb.ToString();
    }
}
