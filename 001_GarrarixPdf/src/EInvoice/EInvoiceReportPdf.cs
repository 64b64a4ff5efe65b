/*
 * Composes a tagged PDF/UA-1 report of an e-invoice check, with an embedded font required so the
 * result can meet the caller's conformance level. Compose validates the options, builds a font
 * resolver and the document language, registers the fonts and base text style, then hands the flow
 * to Content. Content writes a summary table and the verdict, then one section per severity
 * through Violations, and adds the LostTerms section only for conversion reports. Counted builds
 * the section headings, and the two gray colors are shared by every table.
 */
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The pdf/a and pdf/ua 1 e-invoice report composition: a tagged document listing the check's profile, verdict,
/// violations and, for conversions, the lost terms. An embedded font is mandatory.
/// </summary>
internal static class EInvoiceReportPdf
{
    /// <summary>
    /// The family name under which the report's regular and bold fonts are registered.
    /// </summary>
    internal const string FontFamily = "Garrarix E-Invoice Report";

    public static ComposedDocument Compose(EInvoiceReport report, EInvoiceReportPdfOptions options)
    {
        // Either a concrete font or a resolver must be supplied, so the check fails before any
        // document work starts.
        if (options.Font is null && options.FontResolver is null)
        {
            throw new ArgumentException(
                "PDF/A needs an embedded font: set EInvoiceReportPdfOptions.Font or EInvoiceReportPdfOptions.FontResolver.", nameof(options));
        }

        ArgumentNullException.ThrowIfNull(options.Conformance);

        var regular = options.Font;
        // Without a separate bold face, bold text is drawn with the regular font.
        var bold = options.BoldFont ?? options.Font;
        // A caller's resolver takes precedence; otherwise the guard ensures Font is non-null, so
        // the fallback lambda never returns null and the null-forgiving operator holds.
        Func<PdfFontRequest, OpenTypeFont> fonts = options.FontResolver ?? (request => request.IsBold ? bold : regular)!;
        var language = EInvoiceRuleTexts.Code(report.Language);

        var conformance = new DocumentConformanceOptions
        {
            FontResolver = fonts,
            // The requested report language becomes the document's natural language.
            Language = language
        };

        return Pdf.Compose(d =>
        {
            d.Info(report.Title, null, report.Profile, null, "Garrarix.Pdf e-invoice report", language);
            // With only a resolver supplied, no family is registered and the base style sets just
            // size and line height, naming no font.
            if (regular is not null)
            {
                d.Fonts(f =>
                {
                    f.Add(FontFamily, regular);
                    // The bold face is registered under the same family only when one is given, so
                    // bold lookups can match it.
                    if (options.BoldFont is not null)
                    {
                        f.Add(FontFamily, options.BoldFont);
                    }
                });
                d.Styles(s => s.Base(t => t.Font(FontFamily).Size(9).LineHeight(1.3)));
            }
            else
            {
                d.Styles(s => s.Base(t => t.Size(9).LineHeight(1.3)));
            }

            // A PDF/UA target reads the structure of the content, so the report is tagged.
            d.Tagged();
            // Pairs PDF/UA-1 with the caller's conformance level, passing the resolver and
            // language built above.
            d.Conformance(PdfUa.Ua1, options.Conformance, conformance);
            d.Flow(f => Content(f, report));
        });
    }

    private static void Content(IContent flow, EInvoiceReport report)
    {
        flow.Heading(1, report.Title);

        flow.Table(t =>
        {
            // The 1fr/3fr split gives labels a quarter of the width, and marking the first column
            // as row headers lets tagged readers associate each value with its label.
            t.Columns("1fr 3fr").RowHeaders(1).Lines(TableLines.Rows, Rule).Padding(3, 2);
            // A missing profile still produces a row, showing the localized "unknown" label.
            t.Row(r => r.Text(report.Label("profile"), 1, 1, color: Muted).Text(report.Profile ?? report.Label("unknown")));
            if (report.Syntax is not null)
            {
                t.Row(r => r.Text(report.Label("syntax"), 1, 1, color: Muted).Text(report.Syntax));
            }

            if (report.RulePacks.Count > 0)
            {
                t.Row(r => r.Text(report.Label("rulePacks"), 1, 1, color: Muted).Text(string.Join(", ", report.RulePacks)));
            }
        }, null, 6);

        flow.Text(report.Label(report.IsValid ? "valid" : "invalid"), bold: true, spaceAfter: 6);

        // Both sections always get a heading, even with zero entries; violations of any other
        // severity are not listed.
        Violations(flow, report, "errors", EInvoiceSeverity.Fatal);
        Violations(flow, report, "warnings", EInvoiceSeverity.Warning);

        if (report.Kind == EInvoiceReportKind.Conversion)
        {
            LostTerms(flow, report);
        }
    }

    private static void Violations(IContent flow, EInvoiceReport report, string label, EInvoiceSeverity severity)
    {
        // Exact severity matching keeps the report's original order within each section.
        var entries = report.Violations.Where(v => v.Severity == severity).ToList();
        flow.Heading(2, Counted(report, label, entries.Count));

        if (entries.Count == 0)
        {
            flow.Text(report.Label("none"), spaceAfter: 6);
            return;
        }

        flow.Table(t =>
        {
            // The rule column sizes to its content, and the header row repeats on every page a
            // long table spans.
            t.Columns("auto 3fr 2fr").RepeatHead().Lines(TableLines.Head | TableLines.Rows, Rule).Padding(3, 2);
            t.Head(report.Label("rule"), report.Label("requirement"), report.Label("details"));
            foreach (var entry in entries)
            {
                // A message that only repeats the requirement adds nothing; a dash marks the cell as
                // deliberately empty.
                var details = string.Equals(entry.Text, entry.LocalizedMessage, StringComparison.Ordinal)
                    ? "-"
                    : entry.LocalizedMessage;

                t.Row(r => r
                    .Text(entry.Rule)
                    .Text(entry.Text)
                    .Text(details, color: Muted));
            }
        }, null, 6);
    }

    private static void LostTerms(IContent flow, EInvoiceReport report)
    {
        flow.Heading(2, Counted(report, "lostTerms", report.LostTerms.Count));
        // An empty list still gets its heading with count 0 and a "lossless" sentence instead of a
        // table.
        flow.Text(report.Label(report.LostTerms.Count == 0 ? "lossless" : "lost"), spaceAfter: 4);
        if (report.LostTerms.Count == 0)
        {
            return;
        }

        flow.Table(t =>
        {
            t.Columns("auto 3fr 2fr").RepeatHead().Lines(TableLines.Head | TableLines.Rows, Rule).Padding(3, 2);
            t.Head(report.Label("term"), report.Label("termName"), report.Label("path"));
            foreach (var loss in report.LostTerms)
            {
                t.Row(r => r
                    .Text(loss.Term)
                    .Text(report.NameOf(loss))
                    .Text(loss.Path, color: Muted));
            }
        }, null, 6);
    }

    /// <summary>
    /// For label "errors" and 3 entries this yields the localized label followed by " (3)";
    /// invariant culture keeps the digits independent of the current culture.
    /// </summary>
    private static string Counted(EInvoiceReport report, string label, int count) =>
        report.Label(label) + " (" + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// The darker gray marks secondary text, and the lighter gray draws the table lines.
    /// </summary>
    private static readonly PdfColor Muted = DeviceGray.Of(0.35);
    private static readonly PdfColor Rule = DeviceGray.Of(0.75);
}
