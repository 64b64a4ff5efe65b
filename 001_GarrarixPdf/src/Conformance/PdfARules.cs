namespace Garrarix.Pdf.Conformance;

using System.Globalization;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Forms;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Signatures;

/// <summary>
/// The PDF/A conformance clauses that go beyond the three levels (§6.1): the file structure,
/// the objects allowed to exist, and the fonts, colour profiles and graphics states they name.
/// </summary>
internal static partial class PdfARules
{
    /// <summary>Depth beyond which a walk over an object falls back to references.</summary>
    private const int MaxWalkDepth = 64;

    /// <summary>What <see cref="ValidationRun.ContentBudgetExceeded" /> says.</summary>
    internal static readonly string ContentBudgetMessage =
        Usage.Message(UsageError.ContentBudgetExceeded);

    /// <summary>The filters whose data a reader can decode with no further information.</summary>
    private static readonly HashSet<string> StandardFilters = new(StringComparer.Ordinal)
    {
        "ASCIIHexDecode", "AHx",
        "ASCII85Decode", "A85",
        "RunLengthDecode", "RL",
        "FlateDecode", "Fl",
        "CCITTFaxDecode", "CCF",
        "JBIG2Decode",
        "DCTDecode", "DCT",
        "JPXDecode",
    };

    /// <summary>The document information entries and the XMP properties they must agree with.</summary>
    internal static readonly (string Key, string Namespace, string Property)[] InfoMapping =
    [
        ("Title", "http://purl.org/dc/elements/1.1/", "title"),
        ("Author", "http://purl.org/dc/elements/1.1/", "creator"),
        ("Subject", "http://purl.org/dc/elements/1.1/", "description"),
        ("Keywords", "http://ns.adobe.com/pdf/1.3/", "Keywords"),
        ("Producer", "http://ns.adobe.com/pdf/1.3/", "Producer"),
        ("CreationDate", "http://ns.adobe.com/xap/1.0/", "CreateDate"),
        ("ModDate", "http://ns.adobe.com/xap/1.0/", "ModifyDate"),
    ];

    /// <summary>The fourteen standard fonts (§9.6.2.2).</summary>
    private static readonly HashSet<string> StandardFonts = new(StringComparer.Ordinal)
    {
        "Times-Roman", "Times-Bold", "Times-Italic", "Times-BoldItalic",
        "Helvetica", "Helvetica-Bold", "Helvetica-Oblique", "Helvetica-BoldOblique",
        "Courier", "Courier-Bold", "Courier-Oblique", "Courier-BoldOblique", "Symbol", "ZapfDingbats",
    };

    /// <summary>The rendering intents of Table 45 (§8.6.5.3).</summary>
    private static readonly HashSet<string> RenderingIntents = new(StringComparer.Ordinal)
    {
        "AbsoluteColorimetric", "RelativeColorimetric", "Saturation", "Perceptual",
    };

    /// <summary>The blend modes the transparency model defines (§11.3.5 and §11.6.3.2).</summary>
    private static readonly HashSet<string> BlendModes = new(StringComparer.Ordinal)
    {
        "Normal", "Compatible", "Multiply", "Screen", "Overlay", "Darken", "Lighten", "ColorDodge",
        "ColorBurn", "HardLight", "SoftLight", "Difference", "Exclusion", "Hue", "Saturation", "Color", "Luminosity",
    };

    /// <summary>Enough of a JPEG 2000 codestream to reach the marker segment that names the colour space.</summary>
    internal const int MaxJpxHeader = 4 * 1024 * 1024;

    /// <summary>The colourant names of §8.6.4.4 figure 19: the process and device colorants.</summary>
    private static readonly HashSet<string> ProcessColorants = new(StringComparer.Ordinal)
    {
        "Black", "Cyan", "Magenta", "Yellow", "Red", "Green", "Blue", "All", "Cyan_PC", "Magenta_PC", "Yellow_PC", "Black_PC",
    };

    /// <summary>How many nodes one <see cref="ValuesEqual" /> call walks at most.</summary>
    internal const int MaxCompareNodes = 1_000_000;

    // The annotation flags that describe visibility.
    private const int FlagInvisible = 1 << 0;
    private const int FlagHidden = 1 << 1;
    private const int FlagPrint = 1 << 2;
    private const int FlagNoView = 1 << 5;
    private const int FlagToggleNoView = 1 << 8;

    /// <summary>Every standard annotation type, those allowed and those not (Tables 169 and 170).</summary>
    private static readonly HashSet<string> AnnotationTypes14 = new(StringComparer.Ordinal)
    {
        // §6.5.3.2 and §6.5.3.3 list exactly these.
        "Text", "Link", "FreeText", "Line", "Square", "Circle", "Highlight", "Underline", "Squiggly", "StrikeOut",
        "Stamp", "Ink", "Popup", "Widget", "PrinterMark", "TrapNet",
        // Allowed only off printed pages (§6.5.3.3).
        "Screen",
        // Not allowed in any PDF/A-1 file (Table 169).
        "3D", "Caret", "FileAttachment", "Projection", "Redact", "RichMedia", "Sound",
    };

    /// <summary>Every standard annotation type, those allowed and those not (Table 170).</summary>
    private static readonly HashSet<string> AnnotationTypes = new(AnnotationTypes14, StringComparer.Ordinal)
    {
        // Table 170 adds nothing to the PDF/A-1 allow list ...
        "Text", "Link", "FreeText", "Line", "Square", "Circle", "Highlight", "Underline", "Squiggly", "StrikeOut",
        "Stamp", "Ink", "Popup", "Widget", "PrinterMark", "TrapNet",
        // ... and only Redact from its not-allowed list.
        "Screen", "3D", "Caret", "FileAttachment", "Projection", "RichMedia", "Sound",
    };

    /// <summary>The named actions an interactive document may use (§6.6.2.2).</summary>
    private static readonly HashSet<string> AllowedNamedActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "NextPage", "PrevPage", "FirstPage", "LastPage",
    };

    /// <summary>The additional-action triggers PDF/A-4 still allows (§6.6.2.3).</summary>
    private static readonly HashSet<string> AllowedAdditionalActions4 =
        new(["D", "U", "Fo", "Bl", "PO", "PC", "PV", "PI"], StringComparer.Ordinal);

    /// <summary>The largest XMP packet part 1 allows to be embedded.</summary>
    private const int MaxAttachmentXmpBytes = 1024 * 1024;

    /// <summary>The most packets one attachment's metadata may consist of.</summary>
    private const int MaxAttachmentXmpPackets = 16;
    private const string SignedDataOid = "1.2.840.113549.1.7.2";

    private static readonly PdfName ByteRangeKey = PdfName.Of("ByteRange");
    private static readonly PdfName ContentsKey = PdfName.Of("Contents");
    private static readonly PdfName SubFilterKey = PdfName.Of("SubFilter");
    private static readonly PdfName ReferenceKey = PdfName.Of("Reference");

    /// <summary>The most tagged elements one document may declare (§6.8.2 and §6.3.6).</summary>
    private const int MaxStructureElements = 1_000_000;

    private static readonly HashSet<string> Pdf14Types = new(StringComparer.Ordinal)
    {
        "Document", "Part", "Art", "Sect", "Div", "BlockQuote", "Caption", "TOC", "TOCI", "Index", "NonStruct", "Private",
        "P", "H", "H1", "H2", "H3", "H4", "H5", "H6", "L", "LI", "Lbl", "LBody", "Table", "TR", "TH", "TD",
        "Span", "Quote", "Note", "Reference", "BibEntry", "Code", "Link", "Figure", "Formula", "Form",
    };

    /// <summary>Runs every PDF/A rule against the file of the given validation run.</summary>
    public static void Check(ValidationRun run, PdfAConformance standard)
    {
        var check = new Checker(run, standard);
        CheckFileStructure(check);
        CheckObjects(check);
        CheckMetadata(check);
        CheckGraphics(check);
        CheckFonts(check);
        CheckAnnotations(check);
        CheckActions(check);
        CheckForms(check);
        CheckEmbeddedFiles(check);
        CheckSignatures(check);
        CheckDocument(check);
        CheckRoleMap(check);
        CheckLogicalStructure(check);
        CheckLexical(check);
        // Runs last so that notes gathered during the earlier checks, such as the objects
        // CheckLimits stops at through NoteTooDeep, are turned into failures.
        CheckCompleteness(check);
    }

    /// <summary>
    /// Fails for what part eight routes here: a stream that could not be read and a walk that had to
    /// stop. Both mean the values left unexamined might have contradicted a failure already reported.
    /// </summary>
    private static void CheckCompleteness(Checker check)
    {
        var run = check.Run;
        // Unreadable streams are reported under the same clause as streams with external data in
        // CheckObjects.
        var clause = check.Standard.Clause("6.1.7", "6.1.7.1", "6.1.6.1");
        foreach (var (stream, reason) in run.UnreadableStreams)
        {
            check.Fail("stream-unreadable", clause,
                $"A stream cannot be decoded, so its content was not checked: {reason}",
                id: run.IdOf(stream));
        }

        foreach (var id in run.TooDeep)
        {
            check.Fail("nesting-depth", check.Standard.Clause("6.1.12", "6.1.13", "6.1.13"),
                string.Create(CultureInfo.InvariantCulture,
                    $"An object is nested more than {MaxWalkDepth} levels deep; what lies below was not checked."),
                id: id);
        }

        // A spent content budget is reported once for the whole document, with no object id.
        if (run.Content.RescanBudgetSpent)
        {
            check.Fail("content-budget", clause, ContentBudgetMessage);
        }
    }

    /// <summary>Checks the parts of clause 6.1 that concern the file itself (§6.1.2, §6.1.3, §6.1.4).</summary>
    private static void CheckFileStructure(Checker check)
    {
        var file = check.Run.File;
        var data = file.Data.Span;
        var standard = check.Standard;
        // Part 4 needs a '%PDF-2.' header and the other parts '%PDF-1.', so '%PDF-1.7' fails for
        // PDF/A-4.
        var version = standard.Part == 4 ? '2' : '1';

        // §6.1.2: the header is in the first eight bytes and followed by an end-of-line.
        var headerOk = file.HeaderOffset == 0
            && data.Length > 9
            && data[..5].SequenceEqual("%PDF-"u8)
            && data[5] == version
            && data[6] == '.'
            && char.IsAsciiDigit((char)data[7])
            && data[8] is (byte)'\n' or (byte)'\r';
        if (!headerOk)
        {
            check.Fail("header", standard.Clause("6.1.2", "6.1.2", "6.1.2"),
                $"The file header is not '%PDF-{(char)version}.n' at byte 0 followed by an end-of-line.");
        }

        // The binary comment is only looked for when the header is valid, because its offset
        // depends on the end-of-line sitting at byte 8.
        if (headerOk)
        {
            // The comment starts after the end-of-line: at byte 9 after a lone LF or CR, at byte
            // 10 after CR LF. Reading data[9] is in range because headerOk required more than nine
            // bytes.
            var binary = data[8] == '\r' && data[9] == '\n' ? 10 : 9;
            // The length test covers the '%' and the four high bytes read next, so a file ending
            // right after the header fails instead of reading past the end.
            var comment = data.Length >= binary + 5
                && data[binary] == '%'
                && data[binary + 1] > 127 && data[binary + 2] > 127 && data[binary + 3] > 127 && data[binary + 4] > 127;
            if (!comment)
            {
                check.Fail("header-binary", standard.Clause("6.1.2", "6.1.2", "6.1.2"),
                    "The header line is not followed by a comment with at least four bytes above 127.");
            }
        }

        // §6.1.3: the file identifier and the absence of encryption.
        var id = file.Trailer.GetArray(PdfName.ID);
        // An absent /ID gives null and fails the pattern, as does an array of any other length or
        // with a non-string element.
        if (id is not { Count: 2 } || id.Get(0) is not PdfString || id.Get(1) is not PdfString)
        {
            check.Fail("trailer-id", standard.Clause("6.1.3", "6.1.3", "6.1.3"),
                "The trailer has no file identifier (/ID with two strings).");
        }

        if (file.Trailer.ContainsKey(PdfName.Encrypt))
        {
            check.Fail("encrypt", standard.Clause("6.1.3", "6.1.3", "6.1.3"),
                "The file is encrypted (/Encrypt in the trailer).");
        }

        // §6.1.3: nothing follows the last end-of-file marker but line breaks.
        int data_end = data.Length;
        // Trailing CR and LF bytes are stripped first so that %%EOF can be found before them.
        while (data_end > 0 && data[data_end - 1] is (byte)'\r' or (byte)'\n')
        {
            data_end--;
        }

        int trailingBreaks = data.Length - data_end;
        bool marker = data_end >= 5 && data[(data_end - 5)..data_end].SequenceEqual("%%EOF"u8);
        // Zero or one line break after %%EOF passes, and two only as CR LF. For example
        // "%%EOF\n\n" fails and "%%EOF\r\n" passes. An empty file fails because no marker fits.
        // data[data_end + 1] is in range because two bytes were stripped.
        if (!marker || trailingBreaks > 2 || (trailingBreaks == 2 && (data[data_end] != '\r' || data[data_end + 1] != '\n')))
        {
            check.Fail("eof", standard.Clause("6.1.3", "6.1.3", "6.1.3"),
                "Data follows the last %%EOF marker.");
        }

        if (standard.Part == 1)
        {
            // Only part 1 rejects cross-reference streams, so a part 2, 3 or 4 file may use them.
            if (file.XrefSections.Any(s => s.IsStream))
            {
                check.Fail("xref-stream", "6.1.4",
                    "PDF/A-1 does not allow cross-reference streams (PDF 1.5); save with a cross-reference table.");
            }
        }

        if (standard.Part == 4)
        {
            // §6.1.3: the information dictionary of a PDF/A-4 file only carries /ModDate.
            if (file.Trailer.ContainsKey(Cos.Info) && !check.Run.Catalog.ContainsKey(Cos.PieceInfo))
            {
                check.Fail("info-dictionary", "6.1.3",
                    "PDF/A-4 allows a document information dictionary only when the catalog has /PieceInfo.");
            }

            var info = file.Trailer.GetDictionary(Cos.Info);
            // Any key besides /ModDate fails, but an empty information dictionary passes this
            // test.
            if (info is not null && info.Keys.Any(k => !k.Equals(Cos.ModDate)))
            {
                check.Fail("info-dictionary", "6.1.3",
                    "The document information dictionary of a PDF/A-4 file may contain only /ModDate.",
                    id: Cos.IdOf(file.Trailer[Cos.Info]));
            }

            var catalogVersion = check.Run.Catalog.Get(PdfName.Version) as PdfName;
            // An absent catalog /Version is not reported. A present one must start with '2', so
            // /2.0 passes and /1.7 fails.
            if (catalogVersion is not null && !catalogVersion.ToString().StartsWith('2'))
            {
                check.Fail("catalog-version", "6.1.12", $"The catalog /Version is {catalogVersion}; a PDF/A-4 file needs 2.x.");
            }
        }
    }

    /// <summary>
    /// Checks the objects part five allows (§6.1.7, §6.1.8, §6.1.9, §6.1.10, §6.1.11, §6.1.12 and §6.1.13).
    /// </summary>
    private static void CheckObjects(Checker check)
    {
        var standard = check.Standard;
        // Part 1 allows strings of up to 65535 bytes and the other parts 32767.
        var stringLimit = standard.Part == 1 ? 65535 : 32767;
        // The object count limit applies only to parts 1 to 3 and counts the reachable objects.
        if (standard.Part < 4 && check.Run.Reachable.Count > 8_388_607)
        {
            check.Fail("limits", standard.Clause("6.1.12", "6.1.13", "6.1.13"),
                "The file has more than 8 388 607 indirect objects.");
        }

        foreach (var (id, value) in check.Run.Reachable)
        {
            if (value is PdfStream stream)
            {
                var dictionary = stream.Dictionary;
                if (dictionary.ContainsKey(PdfName.F) || dictionary.ContainsKey(Cos.FFilter) || dictionary.ContainsKey(Cos.FDecodeParms))
                {
                    check.Fail("stream-external", standard.Clause("6.1.7", "6.1.7.1", "6.1.6.1"),
                        "A stream refers to external data (/F, /FFilter or /FDecodeParms).", id: id);
                }

                foreach (var filter in Filters(dictionary))
                {
                    // LZW is reported for every part. Crypt and unlisted filters are reported only
                    // beyond part 1, so a part 1 file with an unknown filter passes this loop.
                    if (filter is "LZWDecode" or "LZW")
                    {
                        check.Fail("filter-lzw", standard.Clause("6.1.10", "6.1.7.2", "6.1.6.2"),
                            "A stream uses the LZWDecode filter.", id: id);
                    }
                    else if (standard.Part > 1 && filter == "Crypt")
                    {
                        check.Fail("filter-crypt", standard.Clause("6.1.10", "6.1.7.2", "6.1.6.2"),
                            "A stream uses the Crypt filter.", id: id);
                    }
                    else if (standard.Part > 1 && !StandardFilters.Contains(filter))
                    {
                        check.Fail("filter-unknown", standard.Clause("6.1.10", "6.1.7.2", "6.1.6.2"),
                            "A stream uses the non-standard filter " + filter + ".", id: id);
                    }
                }
            }

            if (standard.Part < 4)
            {
                // For a stream only its dictionary is walked, never its data. Part 4 has no size
                // limits, so nothing is walked for it.
                CheckLimits(check, value is PdfStream s ? s.Dictionary : value, id, stringLimit, depth: 0);
            }
        }
    }

    /// <summary>The filters a stream dictionary names, in the order they were given (§7.4).</summary>
    internal static IEnumerable<string> Filters(PdfDictionary dictionary)
    {
        // An absent /Filter resolves to something that is neither a name nor an array, so nothing
        // is yielded. The method is an iterator, so it resolves only when enumerated.
        var value = ValidationRun.SafeResolve(dictionary[PdfName.Filter]);
        if (value is PdfName single)
        {
            yield return single.ToString();
            yield break;
        }

        if (value is not PdfArray array)
        {
            yield break;
        }

        foreach (var item in array)
        {
            // Array items that do not resolve to a name are skipped rather than reported.
            if (ValidationRun.SafeResolve(item) is PdfName name)
            {
                yield return name.ToString();
            }
        }
    }

    /// <summary>Checks the size limits on one object and everything it contains (§6.1.12).</summary>
    private static void CheckLimits(Checker check, PdfObject value, PdfObjectId id, int maxString, int depth)
    {
        var standard = check.Standard;
        var limits = standard.Clause("6.1.12", "6.1.13", "6.1.13");
        // depth is 0 at the indirect object itself. Every nested value is reported under that
        // object's id, so several failures can share one id.
        if (depth > MaxWalkDepth)
        {
            // Deeper values only arise under a dictionary or an array of this standard's own objects,
            // so the clause applies; they are not walked, because the walk is recursive.
            check.Run.NoteTooDeep(id);
            return;
        }

        switch (value)
        {
            // Integers must fit in 32 bits in every part checked here; for example 2147483648
            // fails.
            case PdfInteger integer when integer.Value is > int.MaxValue or < int.MinValue:
                check.Fail("limits", limits, $"The integer {integer.Value} is outside the 32-bit range.", id: id);
                break;
            // Part 1 limits reals to a magnitude of 32767, so 32767.5 fails.
            case PdfReal real when standard.Part == 1 && Math.Abs(real.Value) > 32767:
                check.Fail("limits", limits,
                    "The real number " + real.Value.ToString(CultureInfo.InvariantCulture) + " exceeds 32767 in magnitude.", id: id);
                break;
            // && binds tighter than ||. A real fails if it is above the single-precision maximum,
            // or if it is non-zero and below the smallest normal single; 0 always passes.
            case PdfReal real when standard.Part > 1 && (Math.Abs(real.Value) > 3.403e38 || real.Value != 0 && Math.Abs(real.Value) < 1.175e-38):
                check.Fail("limits", limits,
                    "The real number " + real.Value.ToString(CultureInfo.InvariantCulture) + " is outside the single-precision range.", id: id);
                break;
            case PdfString value_:
            {
                // The limit counts bytes, not characters.
                var length = value_.Bytes.Length;
                if (length > maxString)
                {
                    check.Fail("limits", limits,
                        $"A string is {length} bytes long; the limit is {maxString}.", id: id);
                }

                break;
            }

            // The 127-byte name limit applies in every part checked here.
            case PdfName name when name.Bytes.Length > 127:
                check.Fail("limits", limits,
                    $"A name is {name.Bytes.Length} bytes long; the limit is 127.", id: id);
                break;
            case PdfArray array:
                // The 8191-element array limit applies only to part 1. The elements are still
                // walked in every part.
                if (standard.Part == 1 && array.Count > 8191)
                {
                    check.Fail("limits", limits,
                        $"An array has {array.Count} elements; the limit is 8191.", id: id);
                }

                foreach (var item in array)
                {
                    CheckLimits(check, item, id, maxString, depth + 1);
                }

                break;
            case PdfDictionary dictionary:
                // The 4095-entry dictionary limit applies only to part 1.
                if (standard.Part == 1 && dictionary.Count > 4095)
                {
                    check.Fail("limits", limits,
                        $"A dictionary has {dictionary.Count} entries; the limit is 4095.", id: id);
                }

                foreach (var (key, item) in dictionary)
                {
                    // Keys are walked as well, so an over-long key name fails the name limit like
                    // any other name.
                    CheckLimits(check, key, id, maxString, depth + 1);
                    CheckLimits(check, item, id, maxString, depth + 1);
                }

                break;
        }
    }
}
