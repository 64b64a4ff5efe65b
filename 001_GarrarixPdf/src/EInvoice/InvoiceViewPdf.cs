/*
 * Builds the readable PDF view of an e-invoice model and can embed the invoice files in it.
 * Compose creates a new tagged document: it registers the view font and numbered fallback fonts,
 * sets base styles, schedules Attach as a save step and lays out the title, sections, line table
 * and footer through Content. ViewCopy instead hooks the Output of an already composed document.
 * That hook checks standard-font fallbacks when no font is available, attaches the files, then
 * converts the bytes to PDF/UA-1 plus the chosen level. Both paths run CheckLevel first, and
 * Attach gives source files fixed names while making every other name unique.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Lays out the readable view of an e-invoice as a tagged PDF/A-3 document and embeds its attachments.
/// </summary>
internal static class InvoiceViewPdf
{
    /// <summary>
    /// Family under which the regular and the explicit bold font are both registered; the base
    /// style names it only when a regular font exists.
    /// </summary>
    internal const string FontFamily = "Garrarix Invoice View";
    /// <summary>
    /// The trailing space is intended: the 1-based index is appended, giving names such as
    /// "Garrarix Invoice View Fallback 1".
    /// </summary>
    internal const string FallbackFamily = "Garrarix Invoice View Fallback ";
    /// <summary>
    /// Style class defined only for right-to-left models; elsewhere null is passed, so value cells
    /// get no class.
    /// </summary>
    private const string ValueClass = "value";
    private const string AttachStep = "Garrarix.Pdf.EInvoice.InvoiceView.Attachments";
    /// <summary>
    /// Field sections with 1 to 12 rows and line tables with up to 12 rows are wrapped in
    /// KeepTogether; 13 or more are left to break across pages.
    /// </summary>
    private const int KeepTogetherRows = 12;

    private static readonly PdfColor Muted = DeviceGray.Of(0.35);
    private static readonly PdfColor Rule = DeviceGray.Of(0.75);
    /// <summary>
    /// Modification date given to every attachment when the model's IssueDate is the default value.
    /// </summary>
    internal static readonly DateOnly NoIssueDate = new DateOnly(2000, 1, 1);

    public static ComposedDocument Compose(InvoiceViewModel model, InvoiceViewOptions options)
    {
        // Compose needs one of these two, while ViewCopy also accepts neither and falls back to
        // checking the standard fonts used.
        if (options.Font == null && options.FontResolver == null)
        {
            throw new ArgumentException("PDF/A needs an embedded font: set InvoiceViewOptions.Font or InvoiceViewOptions.FontResolver.", nameof(options));
        }

        CheckLevel(options);
        // The source name is only checked when source XML is supplied.
        if (!options.SourceXml.IsEmpty)
        {
            CheckSourceName(options);
        }

        OpenTypeFont regular = options.Font;
        OpenTypeFont bold = options.BoldFont ?? options.Font;
        // The default resolver answers bold requests with BoldFont, or the regular font when
        // BoldFont is null, and all other requests with the regular font.
        Func<PdfFontRequest, OpenTypeFont> resolver = options.FontResolver
            ?? new Func<PdfFontRequest, OpenTypeFont>(request => request.IsBold ? bold : regular);
        var conformance = new DocumentConformanceOptions { FontResolver = resolver, Language = model.LanguageTag };
        IReadOnlyList<OpenTypeFont> fallbacks = options.FallbackFonts;
        Direction direction = model.IsRightToLeft ? Direction.RightToLeft : Direction.LeftToRight;

        return Pdf.Compose(d =>
        {
            d.Info($"{model.Title} {model.Number}", null, model.Subtitle, null, "Garrarix.Pdf invoice view", model.LanguageTag);

            // With only a FontResolver and no fallbacks, no font is registered in the document.
            if (regular != null || fallbacks.Count > 0)
            {
                d.Fonts(f =>
                {
                    if (regular != null)
                    {
                        f.Add(FontFamily, regular);
                        // The bold font is added to the same family only when set explicitly, so
                        // the family otherwise holds the regular face alone.
                        OpenTypeFont boldFont = options.BoldFont;
                        if (boldFont != null)
                        {
                            f.Add(FontFamily, boldFont);
                        }
                    }

                    if (fallbacks.Count > 0)
                    {
                        var names = new string[fallbacks.Count];
                        for (int i = 0; i < fallbacks.Count; i++)
                        {
                            // With two fallbacks the families are "...Fallback 1" and "...Fallback
                            // 2", passed to Fallback in list order.
                            names[i] = FallbackFamily + (i + 1).ToString(CultureInfo.InvariantCulture);
                            f.Add(names[i], fallbacks[i]);
                        }

                        f.Fallback(names);
                    }
                });
            }

            d.Styles(s =>
            {
                if (regular != null)
                {
                    // The family is only referenced when it was registered above; otherwise the
                    // base style sets no font.
                    s.Base(t => t.Font(FontFamily).Size(9d).LineHeight(1.3).Direction(direction));
                }
                else
                {
                    s.Base(t => t.Size(9d).LineHeight(1.3).Direction(direction));
                }

                if (model.IsRightToLeft)
                {
                    // In right-to-left views, value cells use automatic direction and right
                    // alignment.
                    s.Class(ValueClass, t => t.Direction(Direction.Auto).Align(Align.Right));
                }
            });

            if (model.Attachments.Count > 0)
            {
                // Attachments are added to the saved bytes in a save step named AttachStep, after
                // layout is done.
                d.OnSave(file => Attach(file, model.Attachments, model.IssueDate), AttachStep);
            }

            // A PDF/UA target reads the structure of the content, so the view is tagged.
            d.Tagged();
            d.Conformance(PdfUa.Ua1, options.Conformance, conformance);
            d.Flow(f => Content(f, model, options.ShowTermIds));
        });
    }

    internal static void ViewCopy(ComposedDocument document, InvoiceViewModel model, InvoiceViewOptions options)
    {
        CheckLevel(options);
        if (!PdfAConversionFeature.IsSupported)
        {
            throw PdfAConversionFeature.Unavailable();
        }

        PdfAConformance level = options.Conformance;
        OpenTypeFont regular = options.Font;
        OpenTypeFont bold = options.BoldFont ?? options.Font;
        Func<PdfFontRequest, OpenTypeFont> resolver = options.FontResolver
            ?? (regular == null ? null : new Func<PdfFontRequest, OpenTypeFont>(request => request.IsBold ? bold : regular));
        var settings = new DocumentConformanceOptions { FontResolver = resolver, Language = model.LanguageTag };
        IReadOnlyList<InvoiceViewAttachment> attachments = model.Attachments;
        DateOnly issued = model.IssueDate;

        // Asks the document to record fonts that fell back to a standard font, which the Output
        // hook below inspects.
        document.ReportStandardFallback = true;
        document.Output = file =>
        {
            // Standard fallbacks are only checked when no resolver exists; the locate callback, if
            // set, first receives the recorded list with the clause text and a hint, then
            // RefuseStandardFallback is called.
            if (resolver == null)
            {
                Action<IReadOnlyList<StandardFallback>, string, string> locate = document.LocateStandardFallback;
                if (locate != null && document.StandardFallback.Count > 0)
                {
                    locate(
                        document.StandardFallback,
                        $"{level.Name} and {PdfUa.Ua1.Name} need every font embedded (ISO 19005-{level.Part}, {level.Clause("6.3.4", "6.2.11.4.1", "6.2.10.4.1")}; ISO 14289-1, 7.21.4.1)",
                        "Register a font that has these characters in the TemplateOptions of the engine, or set Font, BoldFont or FontResolver in the InvoiceViewOptions.");
                }

                DocumentConformanceExtensions.RefuseStandardFallback(document.StandardFallback, PdfUa.Ua1, level, null);
            }

            if (attachments.Count > 0)
            {
                // Files are attached before conversion, so the converted output contains them.
                file = Attach(file, attachments, issued);
            }

            // Only the converted bytes are used; the second tuple element is discarded.
            var (converted, _) = DocumentConformanceExtensions.Convert(file, PdfUa.Ua1, level, settings, null, null, null);
            return converted.ToArray();
        };
    }

    internal static void CheckSourceName(InvoiceViewOptions options)
    {
        // The name is compared with the hybrid e-invoice names in any letter case.
        if (EInvoiceReader.KnownNames.AsSpan().Contains(options.SourceXmlFileName, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "'" + options.SourceXmlFileName + "' is the attachment name of a hybrid e-invoice, so the readable view could pass as a second invoice: choose another SourceXmlFileName, such as invoice.xml.",
                nameof(options));
        }
    }

    private static void CheckLevel(InvoiceViewOptions options)
    {
        ArgumentNullException.ThrowIfNull(options.Conformance);
        // Only part 3 is accepted, since attachments are embedded.
        if (options.Conformance.Part != 3)
        {
            throw new ArgumentException(
                "The readable view carries attachments, which need PDF/A-3; " + options.Conformance.Name + " is not a PDF/A-3 level.",
                nameof(options));
        }
    }

    private static void Content(IContent flow, InvoiceViewModel model, bool showTerms)
    {
        string valueClass = model.IsRightToLeft ? ValueClass : null;

        flow.Heading(1, model.Title, null, null, null, false, true, null);
        flow.Text(model.Subtitle, null, null, null, null, Muted, null, null, (Length)8d, null, null);

        // The line table is written once, just before the first section whose term is BG-25, even
        // if it has no rows.
        bool linesWritten = false;
        foreach (InvoiceViewSection section in model.Sections)
        {
            if (!linesWritten && section.Term == "BG-25")
            {
                Lines(flow, model);
                linesWritten = true;
            }

            Section(flow, section, 2, showTerms, valueClass);
        }

        // Without a BG-25 section the table goes after all sections, and only when there are rows.
        if (!linesWritten && model.LineRows.Count > 0)
        {
            Lines(flow, model);
        }

        // The footer gets 16 points of space above it, while the subtitle got 8 below.
        flow.Text(model.Footer, null, null, null, null, Muted, null, (Length)16d, null, null, null);
    }

    private static void Lines(IContent flow, InvoiceViewModel model)
    {
        // Short tables stay together with their heading; longer ones flow without that wrap.
        if (model.LineRows.Count <= KeepTogetherRows)
        {
            flow.KeepTogether(c => LinesBody(c, model));
            return;
        }

        LinesBody(flow, model);
    }

    private static void LinesBody(IContent flow, InvoiceViewModel model)
    {
        string valueClass = model.IsRightToLeft ? ValueClass : null;
        flow.Heading(2, InvoiceViewText.Get("section.lines", model.Language), null, null, null, false, true, null);
        flow.Table(
            t =>
            {
                // Seven column widths are given, only the second one being flexible.
                t.Columns("auto 3fr auto auto auto auto auto")
                    .RepeatHead(true)
                    .Lines(TableLines.Head | TableLines.Rows, Rule, null)
                    .Padding((Length)3d, (Length)2d);
                // Columns numbered 3, 5 and 7 are right-aligned.
                foreach (int column in new[] { 3, 5, 7 })
                {
                    t.Align(column, Align.Right);
                }

                // RepeatHead repeats these column titles where the table continues.
                t.Head(model.LineColumns.ToArray());
                foreach (IReadOnlyList<string> row in model.LineRows)
                {
                    t.Row(
                        r =>
                        {
                            foreach (string cell in row)
                            {
                                // Each string of a row becomes one cell spanning one row and one
                                // column, so rows are expected to have as many strings as there
                                // are columns.
                                r.Text(cell, 1, 1, null, null, null, null, null, null, valueClass, null, null);
                            }
                        },
                        null,
                        null,
                        false);
                }
            },
            null,
            (Length)6d);
    }

    private static void Section(IContent flow, InvoiceViewSection section, int level, bool showTerms, string valueClass)
    {
        int fieldCount = section.Fields.Count;
        // An empty section is never wrapped, since it only adds a heading.
        if (fieldCount > 0 && fieldCount <= KeepTogetherRows)
        {
            flow.KeepTogether(c => SectionBody(c, section, level, showTerms, valueClass));
        }
        else
        {
            SectionBody(flow, section, level, showTerms, valueClass);
        }

        // Child sections follow the parent's body one level deeper and sit outside the parent's
        // KeepTogether.
        foreach (InvoiceViewSection child in section.Sections)
        {
            Section(flow, child, level + 1, showTerms, valueClass);
        }
    }

    private static void SectionBody(IContent flow, InvoiceViewSection section, int level, bool showTerms, string valueClass)
    {
        // With term ids shown, a title "Seller" with term "BG-4" becomes "Seller (BG-4)"; a null
        // term leaves the title unchanged.
        string title = showTerms && section.Term != null
            ? section.Title + " (" + section.Term + ")"
            : section.Title;
        // Heading depth is capped at 6, so a section nested at level 8 still gets a level 6
        // heading; the flag is true for levels 1 to 3.
        flow.Heading(Math.Min(level, 6), title, null, null, null, false, level <= 3, null);

        if (section.Fields.Count > 0)
        {
            flow.Table(
                t =>
                {
                    t.Columns("2fr 3fr")
                        .RowHeaders(1)
                        .Lines(TableLines.Rows, Rule, null)
                        .Padding((Length)3d, (Length)2d);
                    foreach (InvoiceViewField field in section.Fields)
                    {
                        string label = showTerms && field.Term != null
                            ? field.Label + " (" + field.Term + ")"
                            : field.Label;
                        t.Row(
                            r => r
                                .Text(label, 1, 1, null, null, null, null, Muted, null, null, null, null)
                                .Text(field.Value, 1, 1, null, null, null, null, null, null, valueClass, null, null),
                            null,
                            null,
                            false);
                    }
                },
                null,
                (Length)4d);
        }
    }

    private static byte[] Attach(byte[] file, IReadOnlyList<InvoiceViewAttachment> attachments, DateOnly issued)
    {
        // A default IssueDate is replaced by NoIssueDate, and the time is set to midnight UTC.
        DateOnly date = issued == default ? NoIssueDate : issued;
        var modified = new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

        using PdfDocument document = PdfDocument.Open(file);
        // The hybrid invoice names and every source name are reserved first, in any letter case,
        // so a supplement can never take them.
        var names = new HashSet<string>(EInvoiceReader.KnownNames, StringComparer.OrdinalIgnoreCase);
        foreach (InvoiceViewAttachment source in attachments.Where(a => a.IsSource))
        {
            names.Add(SourceName(source));
        }

        foreach (InvoiceViewAttachment attachment in attachments)
        {
            // Source files keep their own name, or invoice.xml, without any uniqueness check;
            // other files go through Unique.
            string name = attachment.IsSource ? SourceName(attachment) : Unique(attachment.FileName, names);
            document.Attachments.Add(new Attachment
            {
                Name = name,
                Content = AttachmentContent.FromBytes(attachment.Content),
                MimeType = InvoiceViewMime.ForEmbeddedFile(attachment.MimeType),
                Description = attachment.Description,
                Relationship = attachment.IsSource ? AFRelationship.Source : AFRelationship.Supplement,
                Modified = modified,
            });
        }

        return document.ToArray();
    }

    private static string SourceName(InvoiceViewAttachment source)
    {
        // A blank or whitespace-only name falls back to invoice.xml.
        if (!string.IsNullOrWhiteSpace(source.FileName))
        {
            return source.FileName;
        }

        return "invoice.xml";
    }

    private static string Unique(string name, HashSet<string> names)
    {
        // Blank names become "attachment" before the uniqueness check.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "attachment";
        }

        // Add both tests and reserves the name, so later attachments see it as taken.
        if (names.Add(name))
        {
            return name;
        }

        // If "scan.pdf" is taken, the loop tries "scan-2.pdf", then "scan-3.pdf", and so on; a
        // name without an extension, such as "notes", gives "notes-2".
        string extension = Path.GetExtension(name);
        string stem = name.Substring(0, name.Length - extension.Length);
        for (int counter = 2; ; counter++)
        {
            string candidate = $"{stem}-{counter}{extension}";
            if (names.Add(candidate))
            {
                return candidate;
            }
        }
    }
}
