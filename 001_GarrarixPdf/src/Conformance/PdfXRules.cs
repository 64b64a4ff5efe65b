/*
 * Checks a parsed PDF against the PDF/X-4 requirements and reports every failure through the
 * validation run instead of stopping at the first one. Check builds one fail callback that
 * attaches the standard's name, the clause from ClauseOf and Requirement severity. It then calls
 * eleven checkers in a fixed order, and that order sets the order of the reports. Each checker
 * reads facts the run already holds: file bytes, trailer and catalog, the XMP packet, output
 * intents, pages and content facts. The box helpers Box, Inherited, Within and Overlaps serve both
 * the page-box and annotation checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>The PDF/X-4 requirements, after ISO 15930-7. The standard's clause
/// per finding comes from <see cref="ClauseOf" />; findings under no more
/// specific clause go to <see cref="UnmappedClause" />.</summary>
internal static class PdfXRules
{
    /// <summary>
    /// Slack in PDF units used by Within and Overlaps, so rounding in box coordinates does not
    /// cause reports; an inner X0 of 9.995 still counts as within an outer X0 of 10, because 9.995
    /// &gt;= 9.99.
    /// </summary>
    internal const double Tolerance = 0.01;
    /// <summary>
    /// Annotation flag bits read from an annotation's /F entry in CheckAnnotations: Hidden is bit
    /// value 2 and Print is bit value 4, as in the PDF annotation flags.
    /// </summary>
    private const int FlagHidden = 1 << 1;
    private const int FlagPrint = 1 << 2;

    /// <summary>The clause for findings under no more specific clause.</summary>
    internal const string UnmappedClause = "6";

    /// <summary>
    /// Every checker runs even after earlier ones have failed, so one run gathers all findings.
    /// </summary>
    public static void Check(ValidationRun run, PdfXConformance standard)
    {
        // Each report goes out with Requirement severity and the clause chosen by ClauseOf, so a
        // rule name absent from that switch is filed under UnmappedClause.
        FailHandler fail = (rule, message, page, objectRef) =>
            run.Report(standard.Name, ClauseOf(rule), rule, message, page, objectRef, ValidationSeverity.Requirement);

        CheckFileStructure(run, fail);
        CheckMetadata(run, standard, fail);
        CheckOutputIntents(run, fail);
        CheckPageBoxes(run, fail);
        CheckColour(run, fail);
        CheckFonts(run, fail);
        CheckGraphics(run, fail);
        CheckOverprint(run, fail);
        CheckAnnotations(run, fail);
        CheckOptionalContent(run, fail);
        CheckCompleteness(run, fail);
    }

    /// <summary>The ISO 15930-7 clause per conformance rule.</summary>
    internal static string ClauseOf(string rule) => rule switch
    {
        "header" or "catalog-version" => "6.1",
        "opi" or "reference-xobject" => "6.3",
        "output-intent" or "device-rgb" or "device-cmyk" or "icc-profile" => "6.4",
        "font-embedded" => "6.5",
        "external-stream" => "6.7",
        "stream-unreadable" => "6.8",
        "trapped" => "6.9",
        "info-mismatch" or "trailer-id" or "identifiers" or "metadata" or "title" or "dates" => "6.10",
        "version-key" => "6.11",
        "page-boxes" => "6.12",
        "overprint-white" or "transfer-function" or "overprint-mode" => "6.13",
        "postscript" => "6.14",
        "encrypt" => "6.15",
        "printer-mark" or "annotation-printed" => "6.17",
        "optional-content" => "6.24",
        "nesting-depth" or "content-budget" => "6.25",
        _ => UnmappedClause
    };

    /// <summary>
    /// Returns a box only for an array of exactly four numbers, otherwise null; the corners are
    /// reordered so X0 &lt;= X1 and Y0 &lt;= Y1.
    /// </summary>
    internal static (double X0, double Y0, double X1, double Y1)? Box(PdfObject? value)
    {
        // A value that does not come out of SafeResolve as a PdfArray fails the Count check below
        // and gives null.
        PdfArray? box = ValidationRun.SafeResolve(value) as PdfArray;
        double x0, y0, x1, y1;
        if (box is not { Count: 4 }
            || Cos.Number(box[0]) is not { } a || Cos.Number(box[1]) is not { } b
            || Cos.Number(box[2]) is not { } c || Cos.Number(box[3]) is not { } d) return null;
        x0 = a; y0 = b; x1 = c; y1 = d;
        // Normalising lets later comparisons ignore corner order: [612 792 0 0] becomes (0, 0,
        // 612, 792).
        return (Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
    }

    /// <summary>
    /// Looks up a possibly inherited page attribute, starting at the page itself and following
    /// /Parent; the first non-null value wins, and null comes back when no node has the key.
    /// </summary>
    internal static PdfObject? Inherited(PdfDictionary page, PdfName key)
    {
        PdfDictionary? node = page;
        // The walk stops after 65 dictionaries (depth 0 to 64) or when /Parent does not resolve to
        // a dictionary, so a cyclic /Parent chain cannot loop forever.
        for (int depth = 0; node is not null && depth <= 64; depth++, node = ValidationRun.SafeResolve(node[Cos.Parent]) as PdfDictionary)
        {
            PdfObject? value = node[key];
            if (value is not null) return value;
        }
        return null;
    }

    /// <summary>True when <paramref name="inner" /> lies inside
    /// <paramref name="outer" /> within <see cref="Tolerance" />.</summary>
    internal static bool Within(
        (double X0, double Y0, double X1, double Y1) inner,
        (double X0, double Y0, double X1, double Y1) outer) =>
        inner.X0 >= outer.X0 - Tolerance && inner.Y0 >= outer.Y0 - Tolerance
        && inner.X1 <= outer.X1 + Tolerance && inner.Y1 <= outer.Y1 + Tolerance;

    /// <summary>
    /// Counts as overlap only when the boxes share more than Tolerance on both axes; with a.X1 =
    /// 10.005 and b.X0 = 10, the test 10.005 &gt; 10.01 fails, so boxes that merely touch do not
    /// overlap.
    /// </summary>
    internal static bool Overlaps(
        (double X0, double Y0, double X1, double Y1) a,
        (double X0, double Y0, double X1, double Y1) b) =>
        a.X0 < b.X1 - Tolerance && a.X1 > b.X0 + Tolerance
        && a.Y0 < b.Y1 - Tolerance && a.Y1 > b.Y0 + Tolerance;

    /// <summary>
    /// Writes a box for messages with invariant culture and at most two decimals, dropping trailing
    /// zeros: (0, 0, 595.276, 841.89) becomes "[0 0 595.28 841.89]".
    /// </summary>
    private static string Format((double X0, double Y0, double X1, double Y1) box) =>
        string.Create(CultureInfo.InvariantCulture,
            $"[{box.X0:0.##} {box.Y0:0.##} {box.X1:0.##} {box.Y1:0.##}]");

    /// <summary>
    /// Checks the raw header bytes, the catalog version, the trailer /ID, encryption and streams
    /// that take their data from outside the file.
    /// </summary>
    private static void CheckFileStructure(ValidationRun run, FailHandler fail)
    {
        PdfFile file = run.File;
        ReadOnlySpan<byte> head = file.Data.Span;
        // The header must start at byte 0, the file must be longer than 9 bytes, and '%PDF-1.n'
        // must be followed at once by CR or LF; so '%PDF-1.7', '%PDF-1.6 ' with a trailing space,
        // and a header after leading junk all fail.
        bool headerOk = file.HeaderOffset == 0 && head.Length > 9 && head[..5].SequenceEqual("%PDF-"u8)
            && head[5] == '1' && head[6] == '.' && head[7] is >= (byte)'0' and <= (byte)'6'
            && head[8] is (byte)'\n' or (byte)'\r';
        if (!headerOk)
            fail("header", "The file header is not '%PDF-1.n' with n from 0 to 6 at byte 0; PDF/X-4 is based on PDF 1.6.");

        // A catalog /Version can raise the version past the header, so it is checked too, but only
        // when it is a name.
        if (run.Catalog.Get(PdfName.Version) is PdfName version && !IsVersionUpTo16(version.ToString()))
            fail("catalog-version", $"The catalog /Version is {version}; PDF/X-4 allows at most 1.6.");

        PdfArray? id = file.Trailer.GetArray(PdfName.ID);
        // The /ID must be an array of exactly two strings; a missing array, one entry, or
        // non-string entries all report the same failure.
        if (id is not { Count: 2 } || id.Get(0) is not PdfString || id.Get(1) is not PdfString)
            fail("trailer-id", "The trailer has no file identifier (/ID with two strings).");

        if (file.Trailer.ContainsKey(PdfName.Encrypt))
            fail("encrypt", "The file is encrypted (/Encrypt in the trailer).");

        // Only objects the run marks as reachable are scanned; a stream with /F or /FFilter counts
        // as external.
        foreach ((PdfObjectId id2, PdfObject o) in run.Reachable)
        {
            if (o is not PdfStream stream) continue;
            if (stream.Dictionary.ContainsKey(PdfName.F) || stream.Dictionary.ContainsKey(Cos.FFilter))
                fail("external-stream", "A stream takes its data from an external file (/F).", objectRef: id2);
        }
    }

    /// <summary>
    /// Looks only at the first three characters: "1.4" and "1.6" pass, "1.7" and "2.0" fail, and
    /// anything shorter than three characters fails.
    /// </summary>
    internal static bool IsVersionUpTo16(string version) =>
        version.Length >= 3 && version[0] == '1' && version[1] == '.'
        && version[2] is >= '0' and <= '6';

    /// <summary>
    /// The XMP checks run only when a packet was parsed, while the document information checks
    /// after the else run in both cases.
    /// </summary>
    private static void CheckMetadata(ValidationRun run, PdfXConformance standard, FailHandler fail)
    {
        XmpPacket? xmp = run.Xmp;
        PdfDictionary? info = ValidationRun.SafeResolve(run.File.Trailer[Cos.Info]) as PdfDictionary;
        PdfObjectId? metadataId = Cos.IdOf(run.Catalog[PdfName.Metadata]);
        // Separates a catalog that has a metadata entry which could not be read as XMP from a
        // catalog with no entry at all.
        if (xmp is null)
            fail("metadata", run.Catalog.ContainsKey(PdfName.Metadata)
                ? "The catalog metadata stream is not a readable XMP packet."
                : "The catalog has no XMP metadata stream.", objectRef: metadataId);
        else
        {
            // After trimming, the version key must equal standard.VersionKey exactly, with case
            // counting.
            string? version = xmp.Get("http://www.npes.org/pdfx/ns/id/", "GTS_PDFXVersion")?.Trim();
            if (version != standard.VersionKey)
                fail("version-key", version is null
                    ? $"The XMP metadata has no pdfxid:GTS_PDFXVersion; {standard.Name} needs '{standard.VersionKey}'."
                    : $"The XMP metadata claims pdfxid:GTS_PDFXVersion '{version}', not '{standard.VersionKey}'.", objectRef: metadataId);
            if (string.IsNullOrWhiteSpace(xmp.Get("http://purl.org/dc/elements/1.1/", "title")))
                fail("title", "The XMP metadata has no document title (dc:title).", objectRef: metadataId);
            // Each date must parse through PdfDateText.ParseIso, and each missing or bad one gets
            // its own report.
            foreach (string date in new[] { "CreateDate", "ModifyDate" })
                if (PdfDateText.ParseIso(xmp.Get("http://ns.adobe.com/xap/1.0/", date)) is null)
                    fail("dates", $"The XMP metadata has no valid xmp:{date}.", objectRef: metadataId);
            // Each of the three xmpMM entries that is missing or blank is reported separately.
            foreach (string identifier in new[] { "DocumentID", "VersionID", "RenditionClass" })
                if (string.IsNullOrWhiteSpace(xmp.Get("http://ns.adobe.com/xap/1.0/mm/", identifier)))
                    fail("identifiers", $"The XMP metadata has no xmpMM:{identifier}.", objectRef: metadataId);
            // Trapped must be exactly "True" or "False" after trimming; only a valid XMP value is
            // compared with the document information /Trapped, so an invalid XMP value does not
            // also produce a mismatch report.
            string? trapped = xmp.Get("http://ns.adobe.com/pdf/1.3/", "Trapped")?.Trim();
            if (trapped is not ("True" or "False"))
                fail("trapped", trapped is null
                    ? "The XMP metadata has no pdf:Trapped; PDF/X-4 needs True or False."
                    : $"pdf:Trapped is '{trapped}'; PDF/X-4 needs True or False.", objectRef: metadataId);
            else if (info is not null && Cos.Text(info[Cos.Trapped]) is { } infoTrapped && infoTrapped != trapped)
                fail("trapped", $"The document information has /Trapped /{infoTrapped}, but the XMP metadata has {trapped}.",
                    objectRef: Cos.IdOf(run.File.Trailer[Cos.Info]));
            // The comparison runs only when /Title is a string and is an exact text match, so a
            // missing dc:title (null) next to an info /Title is reported as a mismatch.
            if (info?.Get(Cos.Title) is PdfString infoTitle && infoTitle.ToText() != xmp.Get("http://purl.org/dc/elements/1.1/", "title"))
                fail("info-mismatch", "The document information /Title differs from dc:title in the XMP metadata.", objectRef: Cos.IdOf(run.File.Trailer[Cos.Info]));
        }
        if (info is not null)
        {
            PdfObjectId? infoId = Cos.IdOf(run.File.Trailer[Cos.Info]);
            // The document information /Trapped is checked whether or not the XMP packet could be
            // read.
            if (info.ContainsKey(Cos.Trapped) && Cos.Text(info[Cos.Trapped]) is not ("True" or "False"))
                fail("trapped", "The document information /Trapped is not /True or /False.", objectRef: infoId);
            // The info version is compared after trimming, but the message shows the untrimmed
            // text.
            if (info.Get(Cos.GtsPdfxVersion) is PdfString infoVersion && infoVersion.ToText().Trim() != standard.VersionKey)
                fail("info-mismatch", $"The document information claims /GTS_PDFXVersion '{infoVersion.ToText()}', not '{standard.VersionKey}'.", objectRef: infoId);
        }
    }

    /// <summary>
    /// Checks the PDF/X output intent and its embedded printer profile, then checks that all output
    /// intents agree on one destination profile.
    /// </summary>
    private static void CheckOutputIntents(ValidationRun run, FailHandler fail)
    {
        OutputIntentFacts intents = run.OutputIntents;
        // With no PDF/X intent there is nothing further to check, so the method returns after one
        // report.
        if (intents.PdfX.Count == 0)
        {
            fail("output-intent", "The file has no PDF/X output intent (/S /GTS_PDFX) with the printing condition.");
            return;
        }
        if (intents.PdfX.Count > 1)
            fail("output-intent", "The file has more than one PDF/X output intent.");
        // Every PDF/X intent is checked, even when there is more than one and that has already
        // been reported.
        foreach ((PdfDictionary intent, PdfObjectId? id, PdfObject? profile, IccHeader? header) in intents.PdfX)
        {
            if (intent.Get(Cos.OutputConditionIdentifier) is not PdfString identifier || identifier.ToText().Length == 0)
                fail("output-intent", "The PDF/X output intent has no /OutputConditionIdentifier.", objectRef: id);
            if (intent.ContainsKey(Cos.DestOutputProfileRef))
                fail("output-intent", "The PDF/X output intent refers to an external profile (/DestOutputProfileRef, PDF/X-4p); PDF/X-4 needs the profile embedded.", objectRef: id);
            // The profile checks are ordered: a missing profile, then an unreadable ICC header,
            // and only with a readable header its device class, colour space and component count.
            if (profile is null)
                fail("output-intent", "The PDF/X output intent has no embedded printer profile (/DestOutputProfile).", objectRef: id);
            else if (header is not { } h)
                fail("output-intent", "The PDF/X output profile is not a valid ICC profile.", objectRef: id);
            else
            {
                if (h.DeviceClass != "prtr")
                    fail("output-intent", $"The PDF/X output profile is a '{h.DeviceClass}' profile; PDF/X-4 needs an output device (prtr) profile.", objectRef: id);
                if (!IsPrintColorSpace(h.ColorSpace))
                    fail("output-intent", $"The PDF/X output profile is for '{h.ColorSpace.Trim()}'; PDF/X-4 needs grey, RGB, CMYK or a profile with more colourants.", objectRef: id);
                // The stream's /N is compared only when the header reports a non-zero component
                // count; /N 3 on a four-component CMYK profile is reported.
                if (ValidationRun.SafeResolve(profile) is PdfStream stream
                    && stream.Dictionary.GetInt(Cos.N, 0) is { } n
                    && h.Components != 0 && h.Components != n)
                    fail("output-intent", $"The PDF/X output profile stream has /N {n}, but the profile has {h.Components} components.", objectRef: Cos.IdOf(profile));
            }
        }
        // Destination profiles from the PDF/A and PDF/X intents are counted by object identity
        // after resolving, so two intents pointing at the same stream count once, while two
        // separate streams count as different even with equal bytes.
        if (intents.PdfA.Concat(intents.PdfX).Where(i => i.Item3 is not null).Select(i => ValidationRun.SafeResolve(i.Item3) ?? i.Item3)
            .Distinct(ReferenceEqualityComparer.Instance).Count() > 1)
            fail("output-intent", "The output intents name different destination profiles.");
    }

    /// <summary>
    /// ICC colour space signatures are four characters, with RGB padded by a space; the 'nCLR' form
    /// is accepted for hex digits 2 through F, so "6CLR" passes while "1CLR" and "0CLR" fail.
    /// </summary>
    internal static bool IsPrintColorSpace(string space) =>
        space is "GRAY" or "RGB " or "CMYK"
        || (space.Length == 4 && space.EndsWith("CLR", StringComparison.Ordinal) && Uri.IsHexDigit(space[0])
            && space[0] is not ('0' or '1'));

    /// <summary>
    /// The media and crop boxes may be inherited, and the crop box defaults to the media box; trim,
    /// art and bleed boxes are read from the page dictionary only.
    /// </summary>
    private static void CheckPageBoxes(ValidationRun run, FailHandler fail)
    {
        foreach (PageEntry page in run.Pages)
        {
            PdfDictionary dict = page.Dictionary;
            if (Box(Inherited(dict, Cos.MediaBox)) is not { } media)
            {
                fail("page-boxes", "The page has no valid media box.", page: page.Number, objectRef: page.Id);
                continue;
            }
            (double X0, double Y0, double X1, double Y1) crop = Box(Inherited(dict, Cos.CropBox)) ?? media;
            (double X0, double Y0, double X1, double Y1)? trim = Box(dict[Cos.TrimBox]);
            (double X0, double Y0, double X1, double Y1)? art = Box(dict[Cos.ArtBox]);
            (double X0, double Y0, double X1, double Y1)? bleed = Box(dict[Cos.BleedBox]);
            // With neither a trim box nor an art box there is nothing to measure against, so the
            // page's other box checks are skipped.
            if (trim is null && art is null)
            {
                fail("page-boxes", "The page has neither a trim box nor an art box; PDF/X-4 needs one of them.", page: page.Number, objectRef: page.Id);
                continue;
            }
            if (trim is not null && art is not null)
                fail("page-boxes", "The page has both a trim box and an art box; PDF/X-4 allows only one of them.", page: page.Number, objectRef: page.Id);
            (double X0, double Y0, double X1, double Y1) graphic = trim ?? art!.Value;
            // When both boxes are present the trim box is used, and the both-present failure has
            // already been reported.
            string kind = trim is not null ? "trim box" : "art box";
            // The bleed box is optional, and its containment checks run only when it is present
            // and valid.
            if (bleed is not null)
            {
                if (!Within(graphic, bleed.Value))
                    fail("page-boxes", $"The {kind} {Format(graphic)} reaches past the bleed box {Format(bleed.Value)}.", page: page.Number, objectRef: page.Id);
                if (!Within(bleed.Value, media))
                    fail("page-boxes", $"The bleed box {Format(bleed.Value)} reaches past the media box {Format(media)}.", page: page.Number, objectRef: page.Id);
            }
            // The trim or art box must fit inside both the media box and the effective crop box.
            if (!Within(graphic, media) || !Within(graphic, crop))
                fail("page-boxes", $"The {kind} {Format(graphic)} reaches past the media or crop box.", page: page.Number, objectRef: page.Id);
        }
    }

    /// <summary>
    /// Device colour is allowed only when it matches the colour space of the PDF/X printing
    /// condition; when that condition is null, both DeviceRGB and DeviceCMYK are reported.
    /// </summary>
    private static void CheckColour(ValidationRun run, FailHandler fail)
    {
        ContentFacts facts = run.Content;
        string? condition = run.OutputIntents.PdfXColorSpace;
        // Each (space, page) pair in the facts gets its own report; other DeviceColor values match
        // no case and pass here.
        foreach ((DeviceColor space, int page) in facts.DeviceColors)
        {
            switch (space)
            {
                case DeviceColor.Rgb when condition != "RGB ":
                    fail("device-rgb", "DeviceRGB is used, but the PDF/X output intent is not RGB; use an ICC-based colour space such as sRGB, or convert to the printing condition.", page: page);
                    break;
                case DeviceColor.Cmyk when condition != "CMYK":
                    fail("device-cmyk", "DeviceCMYK is used, but the PDF/X output intent is not CMYK.", page: page);
                    break;
            }
        }
        foreach (Found found in facts.IccProfiles)
        {
            // The profile is decoded through run.Decode and its header read; a missing stream and
            // an unreadable header give the same failure.
            if (found.Stream is not { } stream || IccHeader.TryRead(run.Decode(stream)) is not { } header)
            {
                fail("icc-profile", "An ICCBased colour space has no valid ICC profile.", page: found.Page, objectRef: found.Id);
                continue;
            }
            // A header component count of 0 skips the /N comparison, while a missing /N is read as
            // 0 and so mismatches any non-zero header count.
            if (header.Components != 0)
            {
                int n = found.Dictionary.GetInt(Cos.N, 0);
                if (header.Components != n)
                    fail("icc-profile", $"An ICCBased colour space has /N {n}, but its profile has {header.Components} components.", page: found.Page, objectRef: found.Id);
            }
        }
    }

    /// <summary>
    /// Type 3 fonts are exempt, and for every other font the embedding test is left to
    /// PdfARules.IsEmbedded.
    /// </summary>
    private static void CheckFonts(ValidationRun run, FailHandler fail)
    {
        foreach (FontUse font in run.Content.Fonts.Values)
        {
            string? subtype = Cos.Text(font.Font.Get(PdfName.Subtype));
            if (subtype == "Type3" || PdfARules.IsEmbedded(font.Font))
                continue;
            // The message names the font by /BaseFont, falling back to its subtype and then to a
            // fixed phrase.
            string name = Cos.Text(font.Font.Get(Cos.BaseFont)) ?? subtype ?? "without a name";
            fail("font-embedded", $"The font {name} is not embedded; PDF/X-4 needs every font embedded.", page: font.Page, objectRef: font.Id);
        }
    }

    /// <summary>
    /// Covers transfer functions, OPI data, reference XObjects and PostScript, each gathered
    /// beforehand into the run's content facts.
    /// </summary>
    private static void CheckGraphics(ValidationRun run, FailHandler fail)
    {
        ContentFacts facts = run.Content;
        foreach (Found state in facts.GraphicsStates)
        {
            PdfDictionary gs = state.Dictionary;
            // Any /TR entry fails whatever its value, while /TR2 passes only as the name Default.
            if (gs.ContainsKey(Cos.TR))
                fail("transfer-function", $"A graphics state has a /TR key (/{Cos.Text(gs[Cos.TR]) ?? "function"}); ISO 15930-7, 6.13 allows no /TR.", page: state.Page, objectRef: state.Id);
            if (gs.ContainsKey(Cos.TR2) && Cos.Text(gs[Cos.TR2]) != "Default")
                fail("transfer-function", $"A graphics state has /TR2 /{Cos.Text(gs[Cos.TR2]) ?? "function"}; ISO 15930-7, 6.13 allows /TR2 only with the value /Default.", page: state.Page, objectRef: state.Id);
        }
        foreach (Found image in facts.Images)
            if (image.Dictionary.ContainsKey(Cos.OPI))
                fail("opi", "An image carries OPI information.", page: image.Page, objectRef: image.Id);
        foreach (Found form in facts.Forms)
        {
            if (form.Dictionary.ContainsKey(Cos.OPI))
                fail("opi", "A form XObject carries OPI information.", page: form.Page, objectRef: form.Id);
            if (form.Dictionary.ContainsKey(Cos.Ref))
                fail("reference-xobject", "A form XObject is a reference XObject (/Ref), which takes its content from another file.", page: form.Page, objectRef: form.Id);
            // PostScript in a form counts through either /Subtype2 /PS or a /PS key.
            if (Cos.Text(form.Dictionary.Get(Cos.Subtype2)) == "PS" || form.Dictionary.ContainsKey(Cos.PS))
                fail("postscript", "A form XObject carries PostScript (/Subtype2 /PS or /PS).", page: form.Page, objectRef: form.Id);
        }
        // Each PostScript XObject the content scan found is reported on its own.
        foreach (Found post in facts.PostScript)
            fail("postscript", "The file contains a PostScript XObject.", page: post.Page, objectRef: post.Id);
    }

    private static void CheckOverprint(ValidationRun run, FailHandler fail)
    {
        ContentFacts facts = run.Content;
        // The findings are sorted by page and then by paint kind, so the report order does not
        // depend on the order in which the scan found them.
        foreach ((int page, OverprintPaint paint) in facts.WhiteOverprint.OrderBy(w => w.Item1).ThenBy(w => w.Item2))
        {
            string what = paint switch
            {
                OverprintPaint.WhiteText => "White text",
                OverprintPaint.WhiteFill => "A white fill",
                _ => "A white stroke"
            };
            fail("overprint-white", $"{what} is set to overprint (/op or /OP true), so it disappears on press; turn overprint off for white paint (PdfXConversionOptions.TurnOffWhiteOverprint).", page: page);
        }
        string? condition = run.OutputIntents.PdfXColorSpace;
        // The overprint mode check needs a known printing condition; when the condition is null or
        // CMYK, no overprint mode report is made.
        if (condition is not null && condition != "CMYK")
            foreach (int page in facts.CmykOverprintModeOne)
                fail("overprint-mode", $"CMYK paint overprints with overprint mode 1 (/OPM 1), but the printing condition is '{condition.Trim()}', not CMYK; overprint mode 1 only keeps the inks under zero components on CMYK output.", page: page);
    }

    /// <summary>
    /// An annotation is measured against the page's bleed box, or failing that its trim box and
    /// then its art box, each read from the page dictionary only; a page without any of them is
    /// skipped.
    /// </summary>
    private static void CheckAnnotations(ValidationRun run, FailHandler fail)
    {
        foreach (PageEntry page in run.Pages)
        {
            if (ValidationRun.SafeResolve(page.Dictionary[Cos.Annots]) is not PdfArray annots)
                continue;
            if ((Box(page.Dictionary[Cos.BleedBox]) ?? Box(page.Dictionary[Cos.TrimBox]) ?? Box(page.Dictionary[Cos.ArtBox])) is not { } bounds)
                continue;
            foreach (PdfObject annot in annots)
            {
                // Entries that do not resolve to a dictionary with a valid /Rect are skipped
                // silently.
                if (ValidationRun.SafeResolve(annot) is not PdfDictionary dict || Box(dict[Cos.Rect]) is not { } rect)
                    continue;
                string? subtype = Cos.Text(dict.Get(PdfName.Subtype));
                // A missing /F counts as 0, which means not printing; a fractional number is
                // truncated.
                int flags = (int)(Cos.Number(dict[Cos.AnnotF]) ?? 0);
                // /F 4 is printing, while /F 6 has Hidden set as well and is not.
                bool printing = (flags & FlagPrint) != 0 && (flags & FlagHidden) == 0;
                // Printer's marks are reported on overlap whatever their flags are, and TrapNet
                // annotations are exempt from the printed-annotation rule.
                if (subtype == "PrinterMark")
                {
                    if (Overlaps(rect, bounds))
                        fail("printer-mark", $"A printer's mark annotation {Format(rect)} lies inside the bleed box {Format(bounds)}; marks belong outside it.", page: page.Number, objectRef: Cos.IdOf(annot));
                }
                else if (subtype != "TrapNet" && printing && Overlaps(rect, bounds))
                    fail("annotation-printed", $"A printing {subtype ?? "unknown"} annotation lies inside the bleed box {Format(bounds)}; flatten it into the page or turn off its print flag.", page: page.Number, objectRef: Cos.IdOf(annot));
            }
        }
    }

    /// <summary>
    /// Runs only when the catalog has /OCProperties, and then every configuration, the default one
    /// and each one in /Configs, must carry a string /Name.
    /// </summary>
    private static void CheckOptionalContent(ValidationRun run, FailHandler fail)
    {
        if (run.Catalog.GetDictionary(Cos.OCProperties) is not { } properties)
            return;
        if (properties.GetDictionary(Cos.D) is { } defaultConfig && defaultConfig.Get(Cos.Name) is not PdfString)
            fail("optional-content", "The default optional content configuration (/D) has no /Name.");
        // Entries in /Configs that do not resolve to a dictionary are skipped.
        if (properties.GetArray(Cos.Configs) is { } configs)
            foreach (PdfObject config in configs)
                if (ValidationRun.SafeResolve(config) is PdfDictionary dict && dict.Get(Cos.Name) is not PdfString)
                    fail("optional-content", "An optional content configuration (/Configs) has no /Name.", objectRef: Cos.IdOf(config));
    }

    /// <summary>
    /// Reports the parts the other checks could not look at, so that a run with no findings cannot
    /// hide unchecked content.
    /// </summary>
    private static void CheckCompleteness(ValidationRun run, FailHandler fail)
    {
        foreach ((PdfStream stream, string reason) in run.UnreadableStreams)
            fail("stream-unreadable", $"A stream cannot be decoded, so its content was not checked: {reason}", objectRef: run.IdOf(stream));
        foreach (PdfObjectId? id in run.TooDeep)
            fail("nesting-depth", string.Create(CultureInfo.InvariantCulture,
                $"An object is nested more than {ValidationRun.MaxDepth} levels deep; what lies below was not checked."), objectRef: id);
        if (run.Content.RescanBudgetSpent)
            fail("content-budget", PdfARules.ContentBudgetMessage);
    }

    /// <summary>
    /// The page and objectRef parameters are optional, so file-wide findings can leave them out.
    /// </summary>
    private delegate void FailHandler(string rule, string message, int? page = null, PdfObjectId? objectRef = null);
}
