/*
 * Turns an already computed PdfReport into a single Markdown string of headings, pipe tables and
 * bullet lists. Write walks the report in a fixed order (file, pages, fonts, images, colour,
 * structure, text, optional ink coverage, findings) and appends everything to one StringBuilder.
 * Small helpers render booleans, comma lists and page ranges, and escape cell text so that it
 * cannot break a table row. Numbers that Write formats itself use the invariant culture, so the
 * output does not change with the machine's culture.
 */
using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Renders a <see cref="PdfReport"/> as Markdown — the format that reads well in a terminal, in a
/// pull request, and gets pasted into issues.
/// </summary>
internal static class PdfReportMarkdown
{
    /// <summary>
    /// Reads the report without changing it and returns the whole document at once. The Ink section
    /// is left out when report.Ink is null, and the per-language and per-section subtables are left
    /// out when their lists are empty.
    /// </summary>
    public static string Write(PdfReport report)
    {
        var md = new StringBuilder();
        PdfFileStatistics file = report.File;

        md.AppendLine("# PDF report");
        md.AppendLine();

        // ---- File ----------------------------------------------------------
        md.AppendLine("## File");
        md.AppendLine();
        md.AppendLine("| Field | Value |");
        md.AppendLine("| --- | --- |");
        // The interpolated string binds to Row's FormattableString parameter, so N0 groups with
        // commas under the invariant culture, for example 1234567 becomes "1,234,567 bytes".
        Row(md, "Size", $"{file.FileSize:N0} bytes");
        RowText(md, "Version", file.Version);
        RowText(md, "Effective version", file.EffectiveVersion);
        RowText(md, "Linearized", YesNo(file.IsLinearized));
        RowText(md, "Incremental updates", file.IncrementalUpdates.ToString(CultureInfo.InvariantCulture));
        RowText(md, "Encrypted", YesNo(file.IsEncrypted));
        RowText(md, "Repaired", YesNo(file.WasRepaired));
        Row(md, "Objects / streams", $"{file.ObjectCount:N0} / {file.StreamCount:N0}");
        Row(md, "Bytes: content, fonts, images", $"{file.Bytes.Content:N0}, {file.Bytes.Fonts:N0}, {file.Bytes.Images:N0}");
        Row(md, "Bytes: metadata, attachments, other", $"{file.Bytes.Metadata:N0}, {file.Bytes.Attachments:N0}, {file.Bytes.Other:N0}");
        // "0.##" drops trailing zeros: a ratio of 3.14159 prints as "3.14" and 2.0 prints as "2".
        Row(md, "Compression ratio", $"{file.CompressionRatio:0.##}");
        md.AppendLine();

        // ---- Pages ---------------------------------------------------------
        md.AppendLine("## Pages");
        md.AppendLine();
        md.AppendLine("| Page | Label | Size (pt) | Rotation | Content bytes | Annotations | Fields | Images | Words |");
        md.AppendLine("| --- | --- | --- | --- | --- | --- | --- | --- | --- |");
        foreach (PdfPageReport page in report.Pages)
        {
            // Only the label is escaped, because the other cells are numbers. A page flagged
            // LikelyScanned gets " (scan?)" after its word count, for example "0 (scan?)".
            md.AppendLine(FormattableString.Invariant(
                $"| {page.Number} | {Escape(page.Label)} | {page.Width:0.##} × {page.Height:0.##} | {page.Rotation} | {page.ContentBytes:N0} | {page.Annotations} | {page.FormFields} | {page.Images} | {page.Words:N0}{(page.LikelyScanned ? " (scan?)" : string.Empty)} |"));
        }
        md.AppendLine();

        // ---- Fonts ---------------------------------------------------------
        md.AppendLine("## Fonts");
        md.AppendLine();
        // An empty list gets a sentence instead of a table with a header and no rows; Images and
        // Findings do the same.
        if (report.Fonts.Count == 0)
        {
            md.AppendLine("No fonts.");
        }
        else
        {
            md.AppendLine("| Name | Type | Embedded | Subset | Encoding | ToUnicode | Glyphs | Pages |");
            md.AppendLine("| --- | --- | --- | --- | --- | --- | --- | --- |");
            foreach (PdfFontReport font in report.Fonts)
            {
                md.AppendLine(FormattableString.Invariant(
                    $"| {Escape(font.Name)} | {font.Type} | {YesNo(font.IsEmbedded)} | {YesNo(font.IsSubset)} | {Escape(font.Encoding)} | {YesNo(font.HasToUnicode)} | {font.GlyphCount} | {Pages(font.Pages)} |"));
            }
        }
        md.AppendLine();

        // ---- Images --------------------------------------------------------
        md.AppendLine("## Images");
        md.AppendLine();
        if (report.Images.Count == 0)
        {
            md.AppendLine("No images.");
        }
        else
        {
            md.AppendLine("| Page | Name | Pixels | ppi | Colour space | Bits | Filters | Bytes | Mask |");
            md.AppendLine("| --- | --- | --- | --- | --- | --- | --- | --- | --- |");
            foreach (PdfImageReport image in report.Images)
            {
                // The checks run in a fixed order, so a soft mask wins over a mask and a mask wins
                // over a stencil: an image with both HasSoftMask and HasMask shows "soft".
                string mask = image.HasSoftMask ? "soft" : image.HasMask ? "mask" : image.IsImageMask ? "stencil" : "-";
                // A null Name is shown as "(inline)", and the filters are joined with ", ".
                md.AppendLine(FormattableString.Invariant(
                    $"| {image.PageNumber} | {Escape(image.Name ?? "(inline)")} | {image.Width} × {image.Height} | {image.EffectivePpi:0}{(image.IsLowResolution ? " (low)" : string.Empty)} | {image.ColorSpace} | {image.BitsPerComponent} | {string.Join(", ", image.Filters)} | {image.StoredBytes:N0} | {mask} |"));
            }
        }
        PdfColorReport color = report.Color;
        md.AppendLine();

        // ---- Colour --------------------------------------------------------
        md.AppendLine("## Colour");
        md.AppendLine();
        md.AppendLine("| Field | Value |");
        md.AppendLine("| --- | --- |");
        RowText(md, "Colour spaces", List(color.ColorSpaces));
        RowText(md, "Spot colours", List(color.SpotColors));
        // A profile with an empty description falls back to its colour space, and its byte count
        // is grouped, for example "(3 components, 3,144 bytes)".
        RowText(md, "ICC profiles", List(color.IccProfiles.Select(
            p => FormattableString.Invariant($"{(p.Description.Length > 0 ? p.Description : p.ColorSpace)} ({p.Components} components, {p.Bytes:N0} bytes)"))));
        // Trim removes the joining space when either part is empty, so an intent with only a
        // subtype shows just the subtype.
        RowText(md, "Output intents", List(color.OutputIntents.Select(
            i => (i.Subtype + " " + i.Identifier).Trim())));
        // Blend modes are added in parentheses only when there are any, for example "yes
        // (Multiply, Screen)".
        RowText(md, "Transparency", YesNo(color.UsesTransparency) + (color.BlendModes.Count > 0 ? " (" + List(color.BlendModes) + ")" : string.Empty));
        RowText(md, "Overprint", YesNo(color.UsesOverprint) + (color.UsesOverprintMode1 ? " (mode 1)" : string.Empty));

        PdfStructureReport structure = report.Structure;
        md.AppendLine();

        // ---- Structure -----------------------------------------------------
        md.AppendLine("## Structure");
        md.AppendLine();
        md.AppendLine("| Field | Value |");
        md.AppendLine("| --- | --- |");
        // An empty title or language is shown as "-" so that the cell is never blank.
        RowText(md, "Title", structure.Title.Length > 0 ? structure.Title : "-");
        RowText(md, "Language", structure.Language.Length > 0 ? structure.Language : "-");
        RowText(md, "Tagged", structure.IsTagged
            ? FormattableString.Invariant($"yes ({structure.StructureElements:N0} elements, depth {structure.StructureDepth})")
            : "no");
        // A reading-order count only applies to a tagged document, so untagged documents get no
        // such row.
        if (structure.IsTagged)
        {
            RowText(md, "Reading-order issues", structure.ReadingOrderIssues.ToString(CultureInfo.InvariantCulture));
        }
        // No figures gives "-" instead of "0 of 0".
        RowText(md, "Figures with alternative text", structure.Figures == 0
            ? "-"
            : FormattableString.Invariant($"{structure.FiguresWithAltText} of {structure.Figures}"));
        RowText(md, "Bookmarks, links, layers", FormattableString.Invariant($"{structure.Bookmarks}, {structure.Links}, {structure.Layers}"));
        RowText(md, "Attachments", structure.Attachments.ToString(CultureInfo.InvariantCulture));
        RowText(md, "Form fields (signatures)", FormattableString.Invariant(
            $"{structure.FormFields} ({structure.Signatures} of {structure.SignatureFields} signed)"));
        // Permissions go through List, so an encrypted document with an empty permission list
        // reads "yes, allows -".
        RowText(md, "Encrypted", structure.IsEncrypted
            ? "yes, allows " + List(structure.Permissions)
            : "no");
        Row(md, "JavaScript, open action, additional actions", $"{YesNo(structure.HasJavaScript)}, {YesNo(structure.HasOpenAction)}, {YesNo(structure.HasAdditionalActions)}");
        PdfTextStatistics text = report.Text;
        md.AppendLine();

        // ---- Text ----------------------------------------------------------
        md.AppendLine("## Text");
        md.AppendLine();
        md.AppendLine("| Field | Value |");
        md.AppendLine("| --- | --- |");
        RowText(md, "Characters (without spaces)", FormattableString.Invariant($"{text.Characters:N0} ({text.CharactersWithoutSpaces:N0})"));
        RowText(md, "Letters, digits, punctuation", FormattableString.Invariant($"{text.Letters:N0}, {text.Digits:N0}, {text.Punctuation:N0}"));
        RowText(md, "Words (unique)", FormattableString.Invariant($"{text.Words:N0} ({text.UniqueWords:N0})"));
        RowText(md, "Sentences, paragraphs, lines", FormattableString.Invariant($"{text.Sentences:N0}, {text.Paragraphs:N0}, {text.Lines:N0}"));
        RowText(md, "Hyphenated line breaks", text.HyphenatedLineBreaks.ToString(CultureInfo.InvariantCulture));
        RowText(md, "Average word / sentence length", FormattableString.Invariant($"{text.AverageWordLength:0.#} letters / {text.AverageSentenceLength:0.#} words"));
        RowText(md, "Reading time", FormattableString.Invariant($"{text.ReadingTimeMinutes:0.#} min"));
        // One row per readability score, with the text language in the label, for example "<score
        // name> (<language>)".
        foreach (PdfReadabilityScore score in text.Readability)
        {
            RowText(md, score.Name + " (" + text.Language + ")", score.Value.ToString("0.#", CultureInfo.InvariantCulture));
        }
        RowText(md, "Most frequent terms", List(text.TopTerms.Select(t => FormattableString.Invariant($"{t.Term} ({t.Count})"))));
        // Page numbers are compressed into ranges by Pages.
        RowText(md, "Pages without text", text.PagesWithoutText.Count == 0 ? "-" : Pages(text.PagesWithoutText));
        RowText(md, "Headings, footnotes", FormattableString.Invariant($"{text.Headings:N0}, {text.Footnotes:N0}"));
        // This row appears only when some lines were left out of the counts.
        if (text.ExcludedLines > 0)
        {
            RowText(md, "Left out (lines, words)", FormattableString.Invariant($"{text.ExcludedLines:N0}, {text.ExcludedWords:N0}"));
        }

        if (text.Languages.Count > 0)
        {
            md.AppendLine();
            md.AppendLine("### Text per language");
            md.AppendLine();
            md.AppendLine("| Language | Characters | Words | Sentences |");
            md.AppendLine("| --- | --- | --- | --- |");
            foreach (PdfLanguageStatistics language in text.Languages)
            {
                md.AppendLine(FormattableString.Invariant($"| {Escape(language.Language)} | {language.Characters:N0} | {language.Words:N0} | {language.Sentences:N0} |"));
            }
        }
        if (text.Sections.Count > 0)
        {
            md.AppendLine();
            md.AppendLine("### Text per section");
            md.AppendLine();
            md.AppendLine("| Section | Pages | Characters | Words | Sentences | Reading time |");
            md.AppendLine("| --- | --- | --- | --- | --- | --- |");
            foreach (PdfSectionStatistics section in text.Sections)
            {
                // A section on one page shows "4" rather than "4-4".
                string pages = section.FirstPage == section.LastPage
                    ? section.FirstPage.ToString(CultureInfo.InvariantCulture)
                    : FormattableString.Invariant($"{section.FirstPage}-{section.LastPage}");
                // One "› " per level below the top: Level 1 gets no prefix and Level 3 gets "› ›
                // ". Level must be at least 1, because Enumerable.Repeat does not accept a
                // negative count.
                string indent = string.Concat(Enumerable.Repeat("› ", section.Level - 1));
                md.AppendLine(FormattableString.Invariant(
                    $"| {indent}{Escape(section.Title)} | {pages} | {section.Characters:N0} | {section.Words:N0} | {section.Sentences:N0} | {section.ReadingTimeMinutes:0.#} min |"));
            }
        }

        PdfInkReport? ink = report.Ink;
        if (ink is not null)
        {
            md.AppendLine();

            // ---- Ink coverage (raster) ----------------------------------------
            md.AppendLine("## Ink coverage");
            md.AppendLine();
            // The method description is written as its own paragraph and is not escaped.
            md.AppendLine(ink.Method);
            md.AppendLine();

            // One column per separation, ordered by first appearance inside the report.
            List<string> inks = ink.Pages.SelectMany(p => p.Separations.Select(s => s.Name)).Distinct(StringComparer.Ordinal).ToList();
            md.AppendLine("| Page | " + string.Join(" | ", inks.Select(Escape)) + " | Total | Max TAC | Above limit |");
            md.AppendLine("| --- | " + string.Concat(inks.Select(_ => "--- | ")) + "--- | --- | --- |");
            foreach (PdfPageInk page in ink.Pages)
            {
                // A page that lacks a separation gets "-" in that column. The match is an exact,
                // case-sensitive string comparison, the same one Distinct used to build the column
                // list.
                IEnumerable<string> cells = inks.Select(n =>
                {
                    PdfSeparationInk? channel = page.Separations.FirstOrDefault(s => s.Name == n);
                    return channel is null ? "-" : FormattableString.Invariant($"{channel.AverageCoverage:0.#} %");
                });
                // The position of the maximum appears only when MaximumAt has a value, for example
                // "320 % at (120, 540)".
                md.AppendLine(FormattableString.Invariant(
                    $"| {page.PageNumber} | {string.Join(" | ", cells)} | {page.TotalCoverage:0.#} % | {page.MaximumTotalAreaCoverage:0} %{(page.MaximumAt is { } where ? FormattableString.Invariant($" at ({where.X:0}, {where.Y:0})") : string.Empty)} | {page.AreaAboveLimit:0.##} % |"));
            }
            md.AppendLine();
            md.AppendLine("Accuracy notes:");
            md.AppendLine();
            // Each note becomes a bullet exactly as given, without escaping.
            foreach (string note in ink.Notes)
            {
                md.AppendLine("- " + note);
            }
        }

        md.AppendLine();

        // ---- Findings --------------------------------------------------------
        md.AppendLine("## Findings");
        md.AppendLine();
        if (report.Findings.Count == 0)
        {
            md.AppendLine("No findings.");
        }
        else
        {
            foreach (PdfPreflightFinding finding in report.Findings)
            {
                // Each finding is rendered through its own ToString and then escaped.
                md.AppendLine("- " + Escape(finding.ToString()));
            }
        }

        return md.ToString();
    }

    /// <summary>
    /// Formats the interpolation holes with the invariant culture.
    /// </summary>
    private static string Invariant(FormattableString text)
    {
        return text.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lets callers pass an interpolated string directly. The compiler builds a FormattableString,
    /// so the formatting is invariant, and the result is still escaped by RowText.
    /// </summary>
    private static void Row(StringBuilder md, string field, FormattableString value)
    {
        RowText(md, field, Invariant(value));
    }

    /// <summary>
    /// The field label is written as given and only the value is escaped, so labels must not
    /// contain a pipe or a line break.
    /// </summary>
    private static void RowText(StringBuilder md, string field, string value)
    {
        md.AppendLine(FormattableString.Invariant($"| {field} | {Escape(value)} |"));
    }

    private static string YesNo(bool value)
    {
        return value ? "yes" : "no";
    }

    /// <summary>
    /// An empty sequence gives "-", and so does a sequence of empty strings, because the test is on
    /// the joined length.
    /// </summary>
    private static string List(IEnumerable<string> values)
    {
        string joined = string.Join(", ", values);
        return joined.Length == 0 ? "-" : joined;
    }

    /// <summary>
    /// Ranges only form over ascending, consecutive numbers: [1, 2, 3, 7] gives "1-3,7", while [5,
    /// 4] gives "5,4" because no run forms.
    /// </summary>
    private static string Pages(IReadOnlyList<int> pages)
    {
        if (pages.Count == 0)
        {
            return "-";
        }

        // Compress "1, 2, 3, 7" into "1-3,7" so a template font used on every page reads well.
        var parts = new List<string>();
        var index = 0;
        while (index < pages.Count)
        {
            var end = index;
            // A run grows while each next number is the previous one plus one. A duplicate breaks
            // the run: [2, 2, 3] gives "2,2-3".
            while (end + 1 < pages.Count && pages[end + 1] == pages[end] + 1)
            {
                end++;
            }

            parts.Add(index == end
                ? pages[index].ToString(CultureInfo.InvariantCulture)
                : FormattableString.Invariant($"{pages[index]}-{pages[end]}"));
            index = end + 1;
        }

        return string.Join(",", parts);
    }

    /// <summary>
    /// The replacements run in order: pipes become "\|", then line feeds become spaces, then
    /// carriage returns are removed. So "A|B\r\nC" becomes "A\|B C" with a single space.
    /// </summary>
    private static string Escape(string text)
    {
        // A font name or a form field name can contain a pipe; a line break splits a table row.
        return text
            .Replace("|", "\\|", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal);
    }
}
