/*
 * Serializes a PDF analysis report to a JSON string by walking its model by hand and sending each
 * property through one Utf8JsonWriter. Write opens the root object and calls the section writers
 * in a fixed order: file, pages, fonts, images, color, structure, text, findings, then the
 * optional ink. That call order is the key order of the output. Each section writer expects the
 * writer to sit where a property or array element may go, and it closes every object and array it
 * opens. Rectangle, Strings and Numbers emit the repeated array shapes, and a few values are
 * rounded or turned into null on the way out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using System.Text.Json;

namespace Garrarix.Pdf.Tools;

//Custom JSON writer over System.Text.Json — the model tree and the three shapes
//(object / array / primitive) map onto it with no reflection or schema.

internal static class PdfReportJson
{
    //Writes the report as JSON - indented for people, compact for machines.

    public static string Write(PdfReport report, bool indented)
    {
        using MemoryStream buffer = new();
        // The writer lives in its own using block so that disposing it flushes its pending bytes
        // into the buffer before ToArray reads them at the end. Reading the buffer inside this
        // block could return truncated JSON. NewLine is fixed to "\n", so indented output does not
        // change line endings between platforms.
        using (Utf8JsonWriter json = new(buffer, new JsonWriterOptions
        {
            Indented = indented,
            NewLine = "\n",
        }))
        {
            // Opens the root object. The section writers that start a named object (WriteFile,
            // WriteColor, WriteStructure, WriteText, WriteInk) are only valid while this object is
            // the current container.
            json.WriteStartObject();
            // WriteFile runs first, so "file" is always the first key of the root object.
            WriteFile(json, report.File);

            // WritePage, WriteFont and WriteImage each write a nameless object, so they may only
            // be called inside an open array like this one.
            json.WriteStartArray("pages");

            foreach (PdfPageReport page in report.Pages)
                WritePage(json, page);

            json.WriteEndArray();
            // The fonts list reuses the same open-array pattern: WriteFont's nameless objects must
            // sit between this start and the matching end.
            json.WriteStartArray("fonts");

            foreach (PdfFontReport font in report.Fonts)
                WriteFont(json, font);

            json.WriteEndArray();
            // Images follow fonts, so "images" comes directly after "fonts" in the output. Each
            // element comes from WriteImage.
            json.WriteStartArray("images");

            foreach (PdfImageReport image in report.Images)
                WriteImage(json, image);

            json.WriteEndArray();

            // These three sections go straight into the root object as the named keys "color",
            // "structure" and "text".
            WriteColor(json, report.Color);
            WriteStructure(json, report.Structure);
            WriteText(json, report.Text);

            // Findings are written inline and do not use a helper method.
            json.WriteStartArray("findings");

            foreach (PdfPreflightFinding finding in report.Findings)
            {
                json.WriteStartObject();
                json.WriteString("rule", finding.Rule);
                json.WriteString("message", finding.Message);

                // When a finding has no page number, the "pageNumber" key is left out entirely
                // rather than written as null. Consumers must therefore test for the key's
                // presence.
                if (finding.PageNumber is {} number)
                    json.WriteNumber("pageNumber", number);

                json.WriteEndObject();
            }

            json.WriteEndArray();

            // The "ink" key appears only when the report carries ink data. A report without it
            // ends after "findings".
            if (report.Ink is {} ink)
                WriteInk(json, ink);

            json.WriteEndObject();
        }

        // The buffer holds UTF-8 bytes from the now-disposed writer, and they are decoded to a
        // .NET string here.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Writes the "file" object of document-wide statistics, with a nested byte breakdown.
    /// </summary>
    private static void WriteFile(Utf8JsonWriter json, PdfFileStatistics file)
    {
        json.WriteStartObject("file");
        json.WriteNumber("fileSize", file.FileSize);
        json.WriteString("version", file.Version);
        json.WriteString("effectiveVersion", file.EffectiveVersion);
        json.WriteBoolean("isLinearized", file.IsLinearized);
        json.WriteNumber("incrementalUpdates", file.IncrementalUpdates);
        json.WriteBoolean("isEncrypted", file.IsEncrypted);
        json.WriteBoolean("wasRepaired", file.WasRepaired);
        json.WriteNumber("objectCount", file.ObjectCount);
        json.WriteNumber("streamCount", file.StreamCount);

        // The nested "bytes" object splits sizes into content, fonts, images, metadata,
        // attachments and other. It must be closed before the following stream-byte keys so those
        // keys land back in "file".
        json.WriteStartObject("bytes");
        json.WriteNumber("content", file.Bytes.Content);
        json.WriteNumber("fonts", file.Bytes.Fonts);
        json.WriteNumber("images", file.Bytes.Images);
        json.WriteNumber("metadata", file.Bytes.Metadata);
        json.WriteNumber("attachments", file.Bytes.Attachments);
        json.WriteNumber("other", file.Bytes.Other);
        json.WriteEndObject();

        json.WriteNumber("storedStreamBytes", file.StoredStreamBytes);
        json.WriteNumber("decodedStreamBytes", file.DecodedStreamBytes);
        // The ratio is written unrounded, unlike the coverage values elsewhere. Utf8JsonWriter
        // rejects NaN and infinity, so the value must be finite by the time it gets here.
        json.WriteNumber("compressionRatio", file.CompressionRatio);
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes one nameless page object and relies on Write having opened the "pages" array.
    /// </summary>
    private static void WritePage(Utf8JsonWriter json, PdfPageReport page)
    {
        json.WriteStartObject();
        json.WriteNumber("number", page.Number);
        json.WriteString("label", page.Label);
        json.WriteNumber("width", page.Width);
        json.WriteNumber("height", page.Height);

        // Each of the four page boxes becomes a four-number array from Rectangle, in left, bottom,
        // right, top order.
        Rectangle(json, "mediaBox", page.MediaBox);
        Rectangle(json, "cropBox", page.CropBox);
        Rectangle(json, "bleedBox", page.BleedBox);
        Rectangle(json, "trimBox", page.TrimBox);

        json.WriteNumber("rotation", page.Rotation);
        json.WriteNumber("contentBytes", page.ContentBytes);
        json.WriteNumber("annotations", page.Annotations);
        json.WriteNumber("formFields", page.FormFields);
        json.WriteNumber("links", page.Links);
        json.WriteNumber("images", page.Images);
        json.WriteNumber("characters", page.Characters);
        json.WriteNumber("words", page.Words);
        json.WriteBoolean("likelyScanned", page.LikelyScanned);
        json.WriteEndObject();
    }

    private static void WriteFont(Utf8JsonWriter json, PdfFontReport font)
    {
        json.WriteStartObject();
        json.WriteString("name", font.Name);
        json.WriteString("postScriptName", font.PostScriptName);
        json.WriteString("type", font.Type);
        json.WriteBoolean("isEmbedded", font.IsEmbedded);
        json.WriteBoolean("isSubset", font.IsSubset);
        json.WriteString("encoding", font.Encoding);
        json.WriteBoolean("hasToUnicode", font.HasToUnicode);
        // The font's page list is written as a plain JSON array of integers, which is empty when
        // the collection is empty.
        Numbers(json, "pages", font.Pages);
        json.WriteNumber("glyphCount", font.GlyphCount);
        json.WriteNumber("characterCount", font.CharacterCount);
        json.WriteBoolean("isUsed", font.IsUsed);
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes one nameless image object inside the "images" array.
    /// </summary>
    private static void WriteImage(Utf8JsonWriter json, PdfImageReport image)
    {
        json.WriteStartObject();
        json.WriteNumber("pageNumber", image.PageNumber);
        json.WriteNumber("index", image.Index);

        // A missing image name is written as an explicit null, so the "name" key is present on
        // every image. Findings take the opposite approach and omit a missing page number.
        if (image.Name is {} name) json.WriteString("name", name);
        else json.WriteNull("name");

        json.WriteNumber("width", image.Width);
        json.WriteNumber("height", image.Height);
        // Bounds use the same rounded [left, bottom, right, top] shape as the page boxes.
        Rectangle(json, "bounds", image.Bounds);
        json.WriteNumber("horizontalPpi", image.HorizontalPpi);
        json.WriteNumber("verticalPpi", image.VerticalPpi);
        json.WriteNumber("effectivePpi", image.EffectivePpi);
        json.WriteString("colorSpace", image.ColorSpace);
        json.WriteNumber("bitsPerComponent", image.BitsPerComponent);
        // Filter names are written in the order the collection yields them.
        Strings(json, "filters", image.Filters);
        json.WriteNumber("storedBytes", image.StoredBytes);
        json.WriteBoolean("hasSoftMask", image.HasSoftMask);
        json.WriteBoolean("hasMask", image.HasMask);
        json.WriteBoolean("isImageMask", image.IsImageMask);
        json.WriteBoolean("isInline", image.IsInline);
        json.WriteBoolean("isLowResolution", image.IsLowResolution);
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes the named "color" object, holding string lists, ICC profile objects, output intent
    /// objects and transparency and overprint flags.
    /// </summary>
    private static void WriteColor(Utf8JsonWriter json, PdfColorReport color)
    {
        json.WriteStartObject("color");
        Strings(json, "colorSpaces", color.ColorSpaces);
        Strings(json, "spotColors", color.SpotColors);

        // Each ICC profile becomes a small object with its component count, color space,
        // description and byte size.
        json.WriteStartArray("iccProfiles");

        foreach (PdfIccProfileInfo profile in color.IccProfiles)
        {
            json.WriteStartObject();
            json.WriteNumber("components", profile.Components);
            json.WriteString("colorSpace", profile.ColorSpace);
            json.WriteString("description", profile.Description);
            json.WriteNumber("bytes", profile.Bytes);
            json.WriteEndObject();
        }

        json.WriteEndArray();
        // Output intents are written as objects of four strings in the same array-of-objects
        // pattern.
        json.WriteStartArray("outputIntents");

        foreach (PdfOutputIntentInfo intent in color.OutputIntents)
        {
            json.WriteStartObject();
            json.WriteString("subtype", intent.Subtype);
            json.WriteString("identifier", intent.Identifier);
            json.WriteString("info", intent.Info);
            json.WriteString("profile", intent.Profile);
            json.WriteEndObject();
        }

        json.WriteEndArray();
        json.WriteBoolean("usesTransparency", color.UsesTransparency);
        Strings(json, "blendModes", color.BlendModes);
        json.WriteBoolean("usesOverprint", color.UsesOverprint);
        json.WriteBoolean("usesOverprintMode1", color.UsesOverprintMode1);
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes the named "structure" object of tagging, navigation, form, signature, security and
    /// scripting facts.
    /// </summary>
    private static void WriteStructure(Utf8JsonWriter json, PdfStructureReport structure)
    {
        json.WriteStartObject("structure");
        json.WriteString("title", structure.Title);
        json.WriteString("language", structure.Language);
        json.WriteBoolean("isTagged", structure.IsTagged);
        json.WriteNumber("structureDepth", structure.StructureDepth);
        json.WriteNumber("structureElements", structure.StructureElements);
        json.WriteNumber("figures", structure.Figures);
        json.WriteNumber("figuresWithAltText", structure.FiguresWithAltText);
        json.WriteNumber("readingOrderIssues", structure.ReadingOrderIssues);

        // Coverage is rounded to four decimals, for example 0.666666 becomes 0.6667. A missing
        // value becomes an explicit null, so the key is always present. Math.Round's default mode
        // rounds exact midpoints to even.
        if (structure.AltTextCoverage is {} coverage) json.WriteNumber("altTextCoverage", Math.Round(coverage, 4));
        else json.WriteNull("altTextCoverage");

        json.WriteNumber("bookmarks", structure.Bookmarks);
        json.WriteNumber("links", structure.Links);
        json.WriteNumber("layers", structure.Layers);
        json.WriteNumber("attachments", structure.Attachments);
        json.WriteNumber("formFields", structure.FormFields);
        json.WriteNumber("signatureFields", structure.SignatureFields);
        json.WriteNumber("signatures", structure.Signatures);
        json.WriteBoolean("isEncrypted", structure.IsEncrypted);
        Strings(json, "permissions", structure.Permissions);
        json.WriteBoolean("hasJavaScript", structure.HasJavaScript);
        json.WriteBoolean("hasOpenAction", structure.HasOpenAction);
        json.WriteBoolean("hasAdditionalActions", structure.HasAdditionalActions);
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes the named "text" object: counts, averages, readability scores, top terms, languages
    /// and sections.
    /// </summary>
    private static void WriteText(Utf8JsonWriter json, PdfTextStatistics text)
    {
        json.WriteStartObject("text");
        json.WriteNumber("characters", text.Characters);
        json.WriteNumber("charactersWithoutSpaces", text.CharactersWithoutSpaces);
        json.WriteNumber("letters", text.Letters);
        json.WriteNumber("digits", text.Digits);
        json.WriteNumber("punctuation", text.Punctuation);
        json.WriteNumber("words", text.Words);
        json.WriteNumber("uniqueWords", text.UniqueWords);
        json.WriteNumber("sentences", text.Sentences);
        json.WriteNumber("paragraphs", text.Paragraphs);
        json.WriteNumber("lines", text.Lines);
        json.WriteNumber("hyphenatedLineBreaks", text.HyphenatedLineBreaks);
        json.WriteNumber("syllables", text.Syllables);
        json.WriteNumber("averageWordLength", text.AverageWordLength);
        json.WriteNumber("averageSentenceLength", text.AverageSentenceLength);
        json.WriteNumber("readingTimeMinutes", text.ReadingTimeMinutes);
        json.WriteString("language", text.Language);

        // Readability scores are written as name/value pairs in collection order.
        json.WriteStartArray("readability");

        foreach (PdfReadabilityScore score in text.Readability)
        {
            json.WriteStartObject();
            json.WriteString("name", score.Name);
            json.WriteNumber("value", score.Value);
            json.WriteEndObject();
        }

        json.WriteEndArray();
        json.WriteStartArray("topTerms");

        foreach (PdfTermCount term in text.TopTerms)
        {
            json.WriteStartObject();
            json.WriteString("term", term.Term);
            json.WriteNumber("count", term.Count);
            json.WriteEndObject();
        }

        json.WriteEndArray();
        // Page numbers without extracted text use the integer-array helper, giving [] when every
        // page has text.
        Numbers(json, "pagesWithoutText", text.PagesWithoutText);
        json.WriteNumber("headings", text.Headings);
        json.WriteNumber("footnotes", text.Footnotes);
        json.WriteNumber("excludedLines", text.ExcludedLines);
        json.WriteNumber("excludedWords", text.ExcludedWords);

        json.WriteStartArray("languages");

        foreach (PdfLanguageStatistics language in text.Languages)
        {
            json.WriteStartObject();
            json.WriteString("language", language.Language);
            json.WriteNumber("characters", language.Characters);
            json.WriteNumber("words", language.Words);
            json.WriteNumber("sentences", language.Sentences);
            json.WriteEndObject();
        }

        json.WriteEndArray();
        json.WriteStartArray("sections");

        // The decision is made once for the whole list: if any section has a level above 1, every
        // section gets a "level" key. For example, levels {1, 1} produce no level keys, while {1,
        // 2} put one on both. An empty list yields false and an empty array.
        bool nested = text.Sections.Any(static s => s.Level > 1);

        foreach (PdfSectionStatistics section in text.Sections)
        {
            json.WriteStartObject();
            json.WriteString("title", section.Title);

            if (nested)
                json.WriteNumber("level", section.Level);

            json.WriteNumber("firstPage", section.FirstPage);
            json.WriteNumber("lastPage", section.LastPage);
            json.WriteNumber("characters", section.Characters);
            json.WriteNumber("words", section.Words);
            json.WriteNumber("sentences", section.Sentences);
            json.WriteNumber("readingTimeMinutes", section.ReadingTimeMinutes);
            json.WriteEndObject();
        }

        json.WriteEndArray();
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes the optional "ink" object: the limit and method settings, notes, then one entry per
    /// page with its separations.
    /// </summary>
    private static void WriteInk(Utf8JsonWriter json, PdfInkReport ink)
    {
        json.WriteStartObject("ink");
        json.WriteNumber("resolution", ink.Resolution);
        json.WriteNumber("totalAreaCoverageLimit", ink.TotalAreaCoverageLimit);
        json.WriteNumber("maximumTotalAreaCoverage", ink.MaximumTotalAreaCoverage);
        json.WriteString("method", ink.Method);
        Strings(json, "notes", ink.Notes);
        json.WriteStartArray("pages");

        // Each page entry nests a "separations" array, which must be closed before the page's own
        // totals are written.
        foreach (PdfPageInk page in ink.Pages)
        {
            json.WriteStartObject();
            json.WriteNumber("pageNumber", page.PageNumber);
            json.WriteStartArray("separations");

            foreach (PdfSeparationInk separation in page.Separations)
            {
                json.WriteStartObject();
                json.WriteString("name", separation.Name);
                json.WriteNumber("averageCoverage", separation.AverageCoverage);
                json.WriteNumber("maximumCoverage", separation.MaximumCoverage);
                json.WriteEndObject();
            }

            json.WriteEndArray();
            // Total coverage is rounded to two decimals, for example 287.456 becomes 287.46. The
            // per-page maximum on the next line is written as is.
            json.WriteNumber("totalCoverage", Math.Round(page.TotalCoverage, 2));
            json.WriteNumber("maximumTotalAreaCoverage", page.MaximumTotalAreaCoverage);

            // The location of the maximum is a two-element [x, y] array when known, and otherwise
            // an explicit null, so the key is always present.
            if (page.MaximumAt is {} maximum)
            {
                json.WriteStartArray("maximumAt");
                json.WriteNumberValue(maximum.X);
                json.WriteNumberValue(maximum.Y);
                json.WriteEndArray();
            }
            else json.WriteNull("maximumAt");

            json.WriteNumber("areaAboveLimit", page.AreaAboveLimit);
            json.WriteNumber("pixelWidth", page.PixelWidth);
            json.WriteNumber("pixelHeight", page.PixelHeight);
            Strings(json, "warnings", page.Warnings);
            json.WriteEndObject();
        }

        json.WriteEndArray();
        json.WriteEndObject();
    }

    /// <summary>
    /// Writes a rectangle as a four-number array in left, bottom, right, top order, each value
    /// rounded to three decimals. For example, 595.27559 becomes 595.276.
    /// </summary>
    private static void Rectangle(Utf8JsonWriter json, string name, Graphics.PdfRectangle rectangle)
    {
        json.WriteStartArray(name);
        json.WriteNumberValue(Math.Round(rectangle.Left, 3));
        json.WriteNumberValue(Math.Round(rectangle.Bottom, 3));
        json.WriteNumberValue(Math.Round(rectangle.Right, 3));
        json.WriteNumberValue(Math.Round(rectangle.Top, 3));
        json.WriteEndArray();
    }

    /// <summary>
    /// Writes a named array of strings in enumeration order, and an empty sequence yields []. It
    /// must be called where a property name is allowed, that is, inside an object.
    /// </summary>
    private static void Strings(Utf8JsonWriter json, string name, IEnumerable<string> values)
    {
        json.WriteStartArray(name);

        foreach (string value in values)
            json.WriteStringValue(value);

        json.WriteEndArray();
    }

    /// <summary>
    /// The integer counterpart of Strings, with the same placement rule and the same empty-array
    /// result.
    /// </summary>
    private static void Numbers(Utf8JsonWriter json, string name, IEnumerable<int> values)
    {
        json.WriteStartArray(name);

        foreach (int value in values)
            json.WriteNumberValue(value);

        json.WriteEndArray();
    }
}
