/*
 * Checks one validation run against the selected PDF/A part: the catalog's XMP metadata and its
 * agreement with the document information dictionary, document-level catalog and page entries, and
 * every font use the content scan recorded. Each method reads from check.Run and reports through
 * check.Fail, and it keeps going after a failure, so one file can collect many failures. Most
 * clause numbers come from handing three candidates to standard.Clause. Font checking passes
 * embedded-program and composite-font rules to a FontProgramRules that FontRules builds for each
 * font.
 */
using System.Globalization;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Conformance;

/// <summary>The PDF/A-specific requirements, their clauses and their work files.</summary>
static partial class PdfARules
{
    #region XMP

    /// <summary>
    /// Runs the metadata checks from the catalog stream down to the packet's properties. It returns
    /// early when the /Metadata stream is absent or run.Xmp is null, so the header, identification
    /// and schema checks only ever see a parsed packet.
    /// </summary>
    static void CheckMetadata(Checker check)
    {
        PdfAConformance standard = check.Standard;
        ValidationRun run = check.Run;
        string xmpAnnex = standard.Clause("6.7.2", "6.6.2.1", "6.7.2.1");

        // Anything other than a stream, including a missing entry, takes this branch.
        if (run.Catalog.Get(PdfName.Metadata) is not PdfStream stream)
        {
            check.Fail("metadata", xmpAnnex,
                "The catalog has no XMP metadata stream (/Metadata).");
            // With no XMP at all, PDF/A-1 still runs the Info comparison with a null packet, so
            // every string Info entry in the mapping is reported as unmatched.
            if (standard.Part == 1 &&
                run.File.Trailer.GetDictionary(Cos.Info) is { } infoNoXmp)
            {
                CheckInfoMatchesXmp(check, infoNoXmp, null,
                    Cos.IdOf(run.File.Trailer[Cos.Info]));
            }
            return;
        }
        // The object id is attached to each later failure so the report points at the metadata
        // stream.
        PdfObjectId? metadataId = Cos.IdOf(run.Catalog[PdfName.Metadata]);
        if (Cos.Text(stream.Dictionary.Get(PdfName.Type)) != "Metadata" ||
            Cos.Text(stream.Dictionary.Get(PdfName.Subtype)) != "XML")
        {
            check.Fail("metadata", xmpAnnex,
                "The metadata stream lacks /Type /Metadata or /Subtype /XML.", id: metadataId);
        }
        // Only the presence of /Filter is tested, so even an empty filter array fails for part 1.
        if (standard.Part == 1 && stream.Dictionary.ContainsKey(PdfName.Filter))
        {
            check.Fail("metadata-filter", "6.7.2",
                "The metadata stream of a PDF/A-1 file must not be compressed (/Filter).",
                id: metadataId);
        }
        // The packet comes from the run, not from this stream, and a null packet is reported as
        // not well-formed.
        XmpPacket? xmp = run.Xmp;
        if (xmp is null)
        {
            check.Fail("xmp-wellformed", standard.Clause("6.7.9", "6.6.2.1", "6.7.2.1"),
                "The metadata stream is not a well-formed XMP packet.", id: metadataId);
            return;
        }

        string streamAnnex = standard.Clause("6.7.5", "6.6.2.1", "6.7.2.1");
        // The two header checks are independent, so a header with both attributes yields two
        // failures.
        if (xmp.HeaderHasBytes)
        {
            check.Fail("xmp-header", streamAnnex,
                "The XMP packet header uses the bytes attribute.", id: metadataId);
        }
        if (xmp.HeaderHasEncoding)
        {
            check.Fail("xmp-header", streamAnnex,
                "The XMP packet header uses the encoding attribute.", id: metadataId);
        }

        string identification = standard.Clause("6.7.11", "6.6.4", "6.7.3");
        // Compared as text after trimming against the invariant-culture part number: " 2 " passes
        // for part 2, but "02" fails.
        string? part = xmp.Get("http://www.aiim.org/pdfa/ns/id/", "part");
        if (part is null)
        {
            check.Fail("pdfaid", identification,
                "The XMP metadata has no PDF/A identification (pdfaid:part).", id: metadataId);
        }
        else
        {
            if (part.Trim() != standard.Part.ToString(CultureInfo.InvariantCulture))
            {
                check.Fail("pdfaid", identification,
                    $"pdfaid:part is {part}, not {standard.Part}.", id: metadataId);
            }
            // The comparison is ordinal and case-sensitive, so "b" fails against "B". When
            // ConformanceValue is null, a missing property passes because two nulls are equal, and
            // any present value fails.
            string? conformance = xmp.Get("http://www.aiim.org/pdfa/ns/id/", "conformance")?.Trim();
            if (!string.Equals(conformance, standard.ConformanceValue, StringComparison.Ordinal))
            {
                check.Fail("pdfaid", identification, standard.ConformanceValue is null
                    ? $"pdfaid:conformance is {conformance ?? "missing"}; the base level" +
                        $" of PDF/A-4 has none."
                    : $"pdfaid:conformance is {conformance ?? "missing"}," +
                        $" not {standard.ConformanceValue}.", id: metadataId);
            }
            // A missing rev reads as null, which is not "2020", so it fails too.
            if (standard.Part == 4 &&
                xmp.Get("http://www.aiim.org/pdfa/ns/id/", "rev")?.Trim() != "2020")
            {
                check.Fail("pdfaid", "6.7.3",
                    "pdfaid:rev of a PDF/A-4 file is not 2020.", id: metadataId);
            }
            // PrefixOf yields the prefix that a present property uses. Each identification
            // property bound to another prefix gets its own failure.
            foreach (string identificationProperty in
                     new[] { "part", "conformance", "rev", "amd", "corr" })
            {
                if (xmp.PrefixOf("http://www.aiim.org/pdfa/ns/id/", identificationProperty) is
                        { } prefix && prefix != "pdfaid")
                {
                    check.Fail("pdfaid", identification,
                        $"The PDF/A identification property {identificationProperty}" +
                        $" uses the prefix '{prefix}', not 'pdfaid'.", id: metadataId);
                }
            }
        }

        // Parts 1 to 3 only. Every namespace used by any property must be predefined or declared
        // in an extension schema. Distinct() reports each offending namespace once, however many
        // properties use it.
        if (standard.Part < 4)
        {
            var described = xmp.ExtensionNamespaces();
            foreach (string ns in xmp.Properties().Select(property => property.Namespace).Distinct())
            {
                if (!XmpPacket.PredefinedNamespaces.Contains(ns) && !described.Contains(ns))
                {
                    check.Fail("xmp-schema", standard.Clause("6.7.9", "6.6.2.3.1", "6.6.2.3.1"),
                        $"XMP properties of the namespace {ns} are neither predefined" +
                        $" nor described by a PDF/A extension schema.", id: metadataId);
                }
            }

            // The predefined schemata are an exhaustive enumeration, not "namespace known
            // and this property no".
            var described13 = xmp.ExtensionPropertyNames("http://ns.adobe.com/pdf/1.3/");
            // Each distinct property name in the Adobe PDF namespace is checked once. A name fails
            // only when it is neither predefined nor listed by an extension schema for that
            // namespace.
            foreach (string name in
                     xmp.Properties().Where(property => property.Namespace == "http://ns.adobe.com/pdf/1.3/")
                         .Select(property => property.Name).Distinct())
            {
                if (!XmpPacket.IsPredefinedProperty("http://ns.adobe.com/pdf/1.3/", name) &&
                    !described13.Contains(name))
                {
                    check.Fail("xmp-schema", standard.Clause("6.7.9", "6.6.2.3.1", "6.6.2.3.1"),
                        $"The XMP property pdf:{name} is not in the predefined Adobe PDF" +
                        $" schema and no PDF/A extension schema describes it.", id: metadataId);
                }
            }
        }

        // The Info comparison comes last, after all packet checks, and only for part 1.
        if (standard.Part == 1 &&
            run.File.Trailer.GetDictionary(Cos.Info) is { } info)
        {
            CheckInfoMatchesXmp(check, info, xmp, Cos.IdOf(run.File.Trailer[Cos.Info]));
        }
    }

    /// <summary>Clause 6.7.3: each entry of the document information dictionary appears,
    /// with an equal value, as an XMP property; Trapped is the documented exception.</summary>
    static void CheckInfoMatchesXmp(
        Checker check, PdfDictionary info, XmpPacket? xmp, PdfObjectId? infoId)
    {
        // Only entries whose value is a PDF string are compared. A missing entry, or one of
        // another type, is skipped rather than reported.
        foreach ((string key, string ns, string property) in InfoMapping)
        {
            if (info.Get(PdfName.Of(key)) is not PdfString value)
            {
                continue;
            }
            // Dates are compared as parsed values, so different spellings of the same instant
            // match, and a date either side cannot parse counts as unequal. Author needs exactly
            // one XMP item equal to the text, so two authors fail even when the first matches.
            // Every other key needs exact string equality, with no trimming.
            bool equal = xmp is not null && (key is "CreationDate" or "ModDate"
                ? PdfDateText.Parse(value.ToText()) is { } when1
                    && PdfDateText.ParseIso(xmp.Get(ns, property)) is { } when2
                    && when1 == when2
                : key == "Author"
                    ? xmp.GetItems(ns, property) is { Count: 1 } authors && authors[0] == value.ToText()
                    : xmp.Get(ns, property) == value.ToText());
            if (!equal)
            {
                check.Fail("info-xmp", "6.7.3",
                    $"The document information entry /{key} has no equal XMP property" +
                    $" {Prefix(ns)}:{property}.", id: infoId);
            }
        }
    }

    /// <summary>
    /// Used only to label failure messages. Any namespace other than Dublin Core and the Adobe PDF
    /// namespace is shown with the prefix xmp.
    /// </summary>
    static string Prefix(string ns) => ns switch
    {
        "http://purl.org/dc/elements/1.1/" => "dc",
        "http://ns.adobe.com/pdf/1.3/" => "pdf",
        _ => "xmp"
    };

    #endregion

    /// <summary>
    /// PDF/A-1 fails on the mere presence of /OCProperties, while later parts validate its
    /// contents. Tagging and language checks depend on RequiresTagging, not on the part number.
    /// </summary>
    static void CheckDocument(Checker check)
    {
        PdfAConformance standard = check.Standard;
        PdfDictionary catalog = check.Run.Catalog;
        if (standard.Part == 1 && catalog.ContainsKey(Cos.OCProperties))
        {
            check.Fail("optional-content", "6.1.13",
                "PDF/A-1 does not allow optional content (/OCProperties in the catalog).");
        }
        if (standard.Part > 1)
        {
            if (catalog.GetDictionary(Cos.OCProperties) is { } oc)
            {
                CheckOptionalContent(check, oc);
            }
            if (catalog.GetDictionary(Cos.Names)?.ContainsKey(Cos.AlternatePresentations) == true)
            {
                check.Fail("alternate-presentations", standard.Clause("6.10", "6.10", "6.11"),
                    "The name dictionary has /AlternatePresentations.");
            }
            foreach (PageEntry page in
                     check.Run.Pages.Where(p => p.Dictionary.ContainsKey(Cos.PresSteps)))
            {
                check.Fail("alternate-presentations", standard.Clause("6.10", "6.10", "6.11"),
                    "A page has /PresSteps.", page.Number, page.Id);
            }
            if (catalog.ContainsKey(Cos.Requirements))
            {
                check.Fail("requirements", standard.Clause("6.11", "6.11", "6.12"),
                    "The catalog has /Requirements.");
            }
            if (catalog.GetDictionary(Cos.Perms) is { } perms)
            {
                // /DocMDP is always allowed. /UR3 is allowed for parts 2 and 3 but reported for
                // part 4. Every other key gets its own failure.
                foreach (PdfName key in perms.Keys.Where(k => !k.Equals(Cos.DocMDP) &&
                         (standard.Part == 4 || !k.Equals(Cos.UR3))))
                {
                    check.Fail("permissions", standard.Clause("6.1.12", "6.1.12", "6.1.11"),
                        $"The permissions dictionary has /{key}.");
                }
            }
            // Part 4 gets an empty list, so the page box size rule applies to parts 2 and 3 only.
            var pagesToCheck = standard.Part == 4 ? [] : (IReadOnlyList<PageEntry>)check.Run.Pages;
            foreach (PageEntry page in pagesToCheck)
            {
                CheckPageBoxes(check, page);
            }
        }
        if (standard.RequiresTagging)
        {
            // A missing /MarkInfo, a missing /Marked, a false value or a non-boolean value all
            // fail.
            if (catalog.GetDictionary(Cos.MarkInfo)?.Get(Cos.Marked) is not PdfBoolean { Value: true })
            {
                check.Fail("tagged", standard.Clause("6.8.2.2", "6.7.2.2", "6.7.2.2"),
                    "The catalog has no /MarkInfo with /Marked true.");
            }
            if (!catalog.ContainsKey(Cos.StructTreeRoot))
            {
                check.Fail("structure-tree", standard.Clause("6.8.3.3", "6.7.3.3", "6.7.3.3"),
                    "The catalog has no structure tree (/StructTreeRoot).");
            }
            // Only a non-empty string /Lang is validated. An empty string, a null text or a
            // non-string value is passed over.
            if (catalog.Get(Cos.Lang) is PdfString lang)
            {
                string? text = lang.ToText();
                if (text is { Length: > 0 } && !IsLanguageTag(text))
                {
                    check.Fail("language", standard.Clause("6.8.4", "6.7.4", "6.7.4"),
                        $"The catalog /Lang '{text}' is not a language identifier.");
                }
            }
        }
    }

    /// <summary>Syntactic validity of a BCP 47 language tag.</summary>
    internal static bool IsLanguageTag(string text)
    {
        // Delegates the whole syntax check to LanguageTag.IsValid.
        return LanguageTag.IsValid(text);
    }

    /// <summary>
    /// The MediaBox and, when present, the CropBox, the BleedBox, the TrimBox and the
    /// ArtBox are each between 3 and 14 400 units wide and high.
    /// </summary>
    static void CheckPageBoxes(Checker check, PageEntry page)
    {
        // Each box key is checked separately and gets its own failure. A box that is absent, not
        // four elements long, or has a non-numeric entry is skipped without a report.
        foreach (string key in new[] { "MediaBox", "CropBox", "BleedBox", "TrimBox", "ArtBox" })
        {
            PdfArray? box = page.Dictionary.GetArray(PdfName.Of(key));
            if (box is not { Count: 4 } ||
                Cos.Number(box[0]) is not { } x0 || Cos.Number(box[1]) is not { } y0 ||
                Cos.Number(box[2]) is not { } x1 || Cos.Number(box[3]) is not { } y1)
            {
                continue;
            }
            // Absolute differences accept corners in either order. [0 0 612 792] is 612 x 792 and
            // passes, while [0 0 2 792] has width 2 and fails.
            double width = Math.Abs(x1 - x0), height = Math.Abs(y1 - y0);
            if (width is < 3.0 or > 14400.0 || height is < 3.0 or > 14400.0)
            {
                check.Fail("page-boxes", "6.1.13",
                    string.Create(CultureInfo.InvariantCulture,
                        $"The {key} is {width:0.##} x {height:0.##}; boxes must be 3 to 14 400 units in each direction."),
                    page.Number, page.Id);
            }
        }
    }

    /// <summary>
    /// Gathers the default configuration /D and every /Configs entry, then requires each to have a
    /// string /Name that is unique across all of them, compared ordinally.
    /// </summary>
    static void CheckOptionalContent(Checker check, PdfDictionary properties)
    {
        PdfAConformance standard = check.Standard;
        string clause = standard.Clause("6.9", "6.9", "6.10");
        var configurations = new List<PdfDictionary>();
        if (properties.GetDictionary(Cos.D) is { } defaultConfiguration)
        {
            configurations.Add(defaultConfiguration);
        }
        if (properties.GetArray(Cos.Configs) is { } configList)
        {
            // Entries that SafeResolve does not turn into a dictionary are dropped without a
            // failure.
            configurations.AddRange(configList.Select(ValidationRun.SafeResolve).OfType<PdfDictionary>());
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (PdfDictionary configuration in configurations)
        {
            // A /Name that is not a string counts as missing.
            if (configuration.Get(Cos.Name) is not PdfString name)
            {
                check.Fail("optional-content", clause,
                    "An optional content configuration has no /Name.");
            }
            else if (!names.Add(name.ToText()))
            {
                // If /D and a /Configs entry are both named "Print", the second one seen is
                // reported.
                check.Fail("optional-content", clause,
                    $"The optional content configuration name '{name.ToText()}' is used twice.");
            }
            // /AS is reported only for parts 2 and 3.
            if (standard.Part is 2 or 3 && configuration.ContainsKey(Cos.AS))
            {
                check.Fail("optional-content", clause,
                    "An optional content configuration has /AS.");
            }
        }
    }

    #region Fonts

    /// <summary>
    /// A null name is never a standard font.
    /// </summary>
    internal static bool IsStandardFontName(string? name) =>
        name is not null && StandardFonts.Contains(name);

    /// <summary>Whether a font dictionary itself supplies an embedded font program.</summary>
    internal static bool IsEmbedded(PdfDictionary font)
    {
        // Only the presence of a FontFile, FontFile2 or FontFile3 key counts, and a font with no
        // descriptor is not embedded.
        PdfDictionary? descriptor = EmbeddedFontProgram.Descriptor(font);
        return descriptor is not null && (descriptor.ContainsKey(Cos.FontFile)
            || descriptor.ContainsKey(Cos.FontFile2) || descriptor.ContainsKey(Cos.FontFile3));
    }

    /// <summary>The drawn codes that no derivation — the font's /ToUnicode CMap, the
    /// standard Unicode table of its symbolic encoding, or its Adobe character collection —
    /// maps to a character.</summary>
    internal static List<int> UnmappedCodes(FontUse use)
    {
        // No drawn codes means nothing can be unmapped.
        if (use.Codes.Count == 0)
        {
            return [];
        }
        // The collection branch is taken only when the font has no /ToUnicode stream.
        PdfDictionary font = use.Font;
        // A composite font keyed by an Adobe CJK collection maps to Unicode through that
        // collection's published table, with or without a /ToUnicode CMap of its own.
        if (font.Get(Cos.ToUnicode) is not PdfStream && UsesAdobeCharacterCollection(font))
        {
            return CodesOutsideCollection(use);
        }
        // When no derivation exists, every drawn code is unmapped. Otherwise a code is unmapped
        // when its decoded text fails IsUnicodeValue.
        bool derivable = font.Get(Cos.ToUnicode) is PdfStream
            || HasStandardUnicode(font);
        PdfFontDecoder decoder = PdfFontDecoder.Load(font);
        // For codes {66, 65} with no derivation, the result is [65, 66]. If the font is derivable
        // and only 66 decodes to a non-Unicode value, the result is [66]. Results are always
        // sorted ascending.
        return use.Codes.Where(code => !derivable || !IsUnicodeValue(decoder.GetText(code)))
            .Order().ToList();
    }

    static void CheckFonts(Checker check)
    {
        // One FontUse per entry the content scan recorded.
        foreach (FontUse use in check.Run.Content.Fonts.Values)
        {
            CheckFont(check, use);
        }
    }

    /// <summary>
    /// Checks, in order: /Type, /Subtype (the method stops if it is missing), /BaseFont, the name
    /// encoding, widths, embedding, the composite and program rules, then Unicode. Type3 fonts skip
    /// everything from widths to the program rules.
    /// </summary>
    static void CheckFont(Checker check, FontUse use)
    {
        PdfAConformance standard = check.Standard;
        PdfDictionary font = use.Font;
        int page = use.Page;
        PdfObjectId? id = use.Id;
        string? subtype = Cos.Text(font.Get(PdfName.Subtype));
        string clause = standard.Clause("6.3.2", "6.2.11.2", "6.2.10.2");
        if (Cos.Text(font.Get(PdfName.Type)) != "Font")
        {
            check.Fail("font-dictionary", clause,
                "A font dictionary has no /Type /Font.", page, id);
        }
        if (subtype is null)
        {
            check.Fail("font-dictionary", clause,
                "A font dictionary has no /Subtype.", page, id);
            return;
        }
        string? baseFont = Cos.Text(font.Get(Cos.BaseFont));
        if (subtype != "Type3" && baseFont is null)
        {
            check.Fail("font-dictionary", clause,
                $"A {subtype} font has no /BaseFont.", page, id);
        }
        // Messages fall back to the subtype when there is no /BaseFont, for example an unnamed
        // Type3 font.
        string label = baseFont ?? subtype;

        // The UTF-8 test runs on the raw name bytes, not the decoded text.
        if (standard.Part > 1 && baseFont is not null &&
            !IsUtf8(font.GetName(Cos.BaseFont).Bytes))
        {
            check.Fail("font-name", standard.Clause("6.1.8", "6.1.8", "6.1.7"),
                $"The font name {label} is not valid UTF-8.", page, id);
        }

        if (subtype == "Type3")
        {
            CheckUnicode(check, use, label);
            CheckPrivateUse(check, use, label);
            return;
        }

        PdfDictionary? descriptor = EmbeddedFontProgram.Descriptor(font);
        // Same presence test as IsEmbedded.
        bool embedded = descriptor is not null &&
            (descriptor.ContainsKey(Cos.FontFile) || descriptor.ContainsKey(Cos.FontFile2) ||
             descriptor.ContainsKey(Cos.FontFile3));

        // A non-embedded Helvetica may lack /Widths, but the same font embedded, or any
        // non-standard simple font, must have /FirstChar, /LastChar and /Widths. Type0 fonts are
        // exempt here.
        if (subtype != "Type0" && (embedded || !IsStandardFontName(baseFont)))
        {
            // Only a standard font left to the viewer may omit its widths.
            if (!font.ContainsKey(Cos.FirstChar) || !font.ContainsKey(Cos.LastChar) ||
                font.GetArray(Cos.Widths) is null)
            {
                check.Fail("font-dictionary", clause,
                    $"The simple font {label} lacks /FirstChar, /LastChar or /Widths.",
                    page, id);
            }
        }
        // The only font excused from embedding is one that was shown but never visibly. A font
        // never shown at all is still reported.
        if (!embedded && (use.Visible || !use.Shown))
        {
            check.Fail("font-embedded",
                standard.Clause("6.3.4", "6.2.11.4.1", "6.2.10.4.1"),
                $"The font {label} is not embedded.", page, id);
        }

        FontProgramRules rules = FontRules(check);
        // Composite rules run whether or not the font is embedded. Program rules run only when a
        // font file is present, and the descriptor may be null for a Type0 font.
        if (subtype == "Type0")
        {
            rules.CheckComposite(use, label, descriptor);
        }
        if (embedded)
        {
            rules.CheckProgram(use, label, subtype, descriptor);
        }
        CheckUnicode(check, use, label);
        CheckPrivateUse(check, use, label);
    }

    /// <summary>
    /// Builds a rules object bound to this run, with the standard's name, a profile and a clause
    /// lookup.
    /// </summary>
    static FontProgramRules FontRules(Checker check)
    {
        PdfAConformance standard = check.Standard;
        // Parts 1 and 4 have their own profiles, and every other part uses the PDF/A-2 one.
        var profile = standard.Part switch
        {
            1 => FontRuleProfile.PdfA1,
            4 => FontRuleProfile.PdfA4,
            _ => FontRuleProfile.PdfA2
        };
        // The lookup maps rule keys to clauses. "cidset" is always 6.3.5, and any unlisted key
        // falls back to the font dictionary clause.
        return new FontProgramRules(check.Run, standard.Name, profile, rule => rule switch
        {
            "cidtogidmap" => standard.Clause("6.3.3.2", "6.2.11.3.2", "6.2.10.3.2"),
            "cid-system-info" => standard.Clause("6.3.3.1", "6.2.11.3.1", "6.2.10.3.1"),
            "cmap-embedded" or "cmap-wmode" or "cmap-reference" =>
                standard.Clause("6.3.3.3", "6.2.11.3.3", "6.2.10.3.3"),
            "cidset" => "6.3.5",
            "charset" => standard.Clause("6.3.5", "6.2.11.4.2", "6.2.10.4.2"),
            "truetype-cmap" or "truetype-encoding" =>
                standard.Clause("6.3.7", "6.2.11.6", "6.2.10.6"),
            "glyph-missing" => standard.Clause("6.3.5", "6.2.11.4.1", "6.2.10.4.1"),
            "glyph-notdef" => standard.Clause("6.3.5", "6.2.11.8", "6.2.10.9"),
            "glyph-width" => standard.Clause("6.3.6", "6.2.11.5", "6.2.10.5"),
            _ => standard.Clause("6.3.2", "6.2.11.2", "6.2.10.2")
        });
    }

    static void CheckUnicode(Checker check, FontUse use, string label)
    {
        PdfAConformance standard = check.Standard;
        // PDF/A-4: drawn codes whose /ToUnicode CMap result is U+0000, U+FEFF or U+FFFE
        // fail even though a mapping exists.
        if (standard.Part == 4 && use.Font.Get(Cos.ToUnicode) is PdfStream && use.Codes.Count > 0)
        {
            PdfFontDecoder decoder = PdfFontDecoder.Load(use.Font);
            var forbidden = use.Codes.Where(code =>
                {
                    string text = decoder.GetText(code);
                    // The whole decoded text must equal the single character, so a mapping to two
                    // characters that includes U+0000 is not caught.
                    return text is "\0" or "\uFEFF" or "\uFFFE";
                }).Order().ToList();
            if (forbidden.Count > 0)
            {
                check.Fail("unicode", "6.2.10.7",
                    $"The ToUnicode CMap of the font {label} maps the code(s)" +
                    $" {FontProgramRules.Codes(forbidden)} to U+0000, U+FEFF or U+FFFE.",
                    use.Page, use.Id);
            }
            return;
        }
        // The check is skipped when the standard does not require Unicode or the font drew no
        // codes.
        if (!standard.RequiresUnicode || use.Codes.Count == 0)
        {
            return;
        }
        bool hasToUnicode = use.Font.Get(Cos.ToUnicode) is PdfStream;
        // Every drawn glyph is mapped to Unicode, through the font's /ToUnicode CMap or
        // the standard Unicode table of its symbolic encoding.
        List<int> unmapped = UnmappedCodes(use);
        if (unmapped.Count > 0)
        {
            // The message says /ToUnicode is missing only when the font really has no such stream.
            check.Fail("unicode", standard.Clause("6.3.8", "6.2.11.7.2", "6.2.10.7"),
                $"The font {label} gives no Unicode value for the code(s)" +
                $" {FontProgramRules.Codes(unmapped)}{(hasToUnicode ? "" : " and has no /ToUnicode CMap")}.",
                use.Page, use.Id);
        }
    }

    /// <summary>Whether a composite font is keyed by a named Adobe character
    /// collection.</summary>
    internal static bool UsesAdobeCharacterCollection(PdfDictionary font)
    {
        // True only for a Type0 font whose descendant yields a non-null Adobe ordering.
        if (Cos.Text(font.Get(PdfName.Subtype)) != "Type0" ||
            Extract.FontDecoding.TextFont.AdobeOrdering(EmbeddedFontProgram.Descendant(font)) is null)
        {
            return false;
        }
        return true;
    }

    #endregion
}
