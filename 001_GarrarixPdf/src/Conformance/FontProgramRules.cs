using System.Globalization;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Conformance;

/// <summary>
/// The PDF/A rules on font dictionaries and their embedded programs: the CMaps, CIDSystemInfo
/// and CIDToGIDMap of composite fonts, CharSet and CIDSet, the encodings and cmaps of TrueType
/// fonts, and the glyphs and widths the drawn codes select. Each failure is reported under the
/// clause the standard's <c>clauseOf</c> gives its rule name.
/// </summary>
internal sealed class FontProgramRules(ValidationRun run, string standard, FontRuleProfile profile, Func<string, string> clauseOf)
{
    /// <summary>At most this many codes are listed in one message.</summary>
    private const int ListedCodes = 16;

    /// <summary>Widths may differ from the program's by this much (in 1/1000 text space units).</summary>
    private const double WidthTolerance = 1;

    /// <summary>The predefined CMaps of ISO 32000-1, table 118.</summary>
    public static readonly HashSet<string> PredefinedCMaps = new(StringComparer.Ordinal)
    {
        "GB-EUC-H", "GB-EUC-V", "GBpc-EUC-H", "GBpc-EUC-V", "GBK-EUC-H", "GBK-EUC-V", "GBKp-EUC-H", "GBKp-EUC-V",
        "GBK2K-H", "GBK2K-V", "UniGB-UCS2-H", "UniGB-UCS2-V", "UniGB-UTF16-H", "UniGB-UTF16-V",
        "B5pc-H", "B5pc-V", "HKscs-B5-H", "HKscs-B5-V", "ETen-B5-H", "ETen-B5-V", "ETenms-B5-H", "ETenms-B5-V",
        "CNS-EUC-H", "CNS-EUC-V", "UniCNS-UCS2-H", "UniCNS-UCS2-V", "UniCNS-UTF16-H", "UniCNS-UTF16-V",
        "83pv-RKSJ-H", "90ms-RKSJ-H", "90ms-RKSJ-V", "90msp-RKSJ-H", "90msp-RKSJ-V", "90pv-RKSJ-H",
        "Add-RKSJ-H", "Add-RKSJ-V", "EUC-H", "EUC-V", "Ext-RKSJ-H", "Ext-RKSJ-V", "H", "V",
        "UniJIS-UCS2-H", "UniJIS-UCS2-V", "UniJIS-UCS2-HW-H", "UniJIS-UCS2-HW-V", "UniJIS-UTF16-H", "UniJIS-UTF16-V",
        "KSC-EUC-H", "KSC-EUC-V", "KSCms-UHC-H", "KSCms-UHC-V", "KSCms-UHC-HW-H", "KSCms-UHC-HW-V", "KSCpc-EUC-H",
        "UniKS-UCS2-H", "UniKS-UCS2-V", "UniKS-UTF16-H", "UniKS-UTF16-V",
        "Identity-H", "Identity-V",
    };

    /// <summary>Codes for a message, in the order given: "65, 66, 67", the first sixteen and a count of the rest.</summary>
    public static string Codes(IEnumerable<int> codes)
    {
        var list = codes.ToList();
        string shown = string.Join(", ", list.Take(ListedCodes).Select(c => c.ToString(CultureInfo.InvariantCulture)));
        return list.Count > ListedCodes
            ? string.Create(CultureInfo.InvariantCulture, $"{shown} and {list.Count - ListedCodes} more")
            : shown;
    }

    /// <summary>
    /// The glyph names an encoding dictionary's <c>/Differences</c> array gives codes: each number
    /// starts a run of consecutive codes for the names after it. Codes outside 0 to 255 are left out.
    /// </summary>
    public static Dictionary<int, string> Differences(PdfDictionary encoding)
    {
        var names = new Dictionary<int, string>();
        if (ValidationRun.SafeResolve(encoding.Get(Cos.Differences)) is not PdfArray differences)
        {
            return names;
        }
        int code = -1;
        foreach (PdfObject item in differences)
        {
            switch (ValidationRun.SafeResolve(item))
            {
                case PdfInteger start:
                    code = (int)Math.Clamp(start.Value, -1, 256);
                    break;
                case PdfName name when code >= 0:
                    if (code <= 255)
                    {
                        names[code] = name.ToString();
                    }
                    code++;
                    break;
            }
        }
        return names;
    }

    private void Fail(string rule, string message, FontUse use) =>
        run.Report(standard, clauseOf(rule), rule, message, use.Page, use.Id);

    /// <summary>The rules of a Type 0 font: its CMap, its descendant's CIDSystemInfo and CIDToGIDMap, and its CIDSet.</summary>
    public void CheckComposite(FontUse use, string label, PdfDictionary? descriptor)
    {
        PdfDictionary font = use.Font;
        PdfDictionary? descendant = EmbeddedFontProgram.Descendant(font);
        if (descendant is null)
        {
            Fail("font-dictionary", $"The composite font {label} has no descendant CIDFont.", use);
            return;
        }

        // The CMap: predefined by name, or embedded with matching /WMode and only predefined parents.
        PdfDictionary? cmapSystem = null;
        switch (ValidationRun.SafeResolve(font.Get(Cos.Encoding)))
        {
            case PdfName name when !PredefinedCMaps.Contains(name.ToString()):
                Fail("cmap-embedded", $"The composite font {label} uses the CMap {name}, which is neither predefined nor embedded.", use);
                break;
            case PdfStream cmap:
                cmapSystem = ValidationRun.SafeResolve(cmap.Dictionary.Get(Cos.CIDSystemInfo)) as PdfDictionary;
                int declared = cmap.Dictionary.GetInt(Cos.WMode, 0);
                if (ProgramWMode(run.Decode(cmap)) is { } written && written != declared)
                {
                    Fail("cmap-wmode", string.Create(CultureInfo.InvariantCulture,
                        $"The embedded CMap of the font {label} has /WMode {declared} in its dictionary and {written} in its data."), use);
                }
                switch (ValidationRun.SafeResolve(cmap.Dictionary.Get(Cos.UseCMap)))
                {
                    case null:
                        break;
                    case PdfName parent when PredefinedCMaps.Contains(parent.ToString()):
                        break;
                    default:
                        Fail("cmap-reference", $"The embedded CMap of the font {label} refers to a CMap that is not predefined.", use);
                        break;
                }
                break;
            case null:
                Fail("cmap-embedded", $"The composite font {label} has no /Encoding CMap.", use);
                break;
        }

        // CIDSystemInfo: an embedded CMap and its CIDFont name the same character collection.
        var system = ValidationRun.SafeResolve(descendant.Get(Cos.CIDSystemInfo)) as PdfDictionary;
        if (system is null)
        {
            Fail("cid-system-info", $"The CIDFont of {label} has no /CIDSystemInfo.", use);
        }
        else if (cmapSystem is not null)
        {
            string? registry = Cos.Text(system.Get(Cos.Registry)), ordering = Cos.Text(system.Get(Cos.Ordering));
            if (registry != Cos.Text(cmapSystem.Get(Cos.Registry)) || ordering != Cos.Text(cmapSystem.Get(Cos.Ordering)))
            {
                Fail("cid-system-info", $"The CIDSystemInfo of the font {label} names another character collection than its CMap.", use);
            }
            else if (Cos.Number(system.Get(Cos.Supplement)) > Cos.Number(cmapSystem.Get(Cos.Supplement)))
            {
                Fail("cid-system-info", $"The CIDSystemInfo of the font {label} has a higher /Supplement than its CMap.", use);
            }
        }

        if (Cos.Text(descendant.Get(PdfName.Subtype)) == "CIDFontType2" && descendant.Get(Cos.CIDToGIDMap) is null
            && descriptor?.ContainsKey(Cos.FontFile2) == true)
        {
            Fail("cidtogidmap", $"The embedded CIDFontType2 font {label} has no /CIDToGIDMap.", use);
        }

        CheckCidSet(use, label, descriptor);
    }

    /// <summary>
    /// A CIDSet names every CID the program has: in PDF/A-1 a subset must carry one, in later
    /// parts one that is present must be complete; PDF/A-4 does not look at it.
    /// </summary>
    private void CheckCidSet(FontUse use, string label, PdfDictionary? descriptor)
    {
        if (profile == FontRuleProfile.PdfA4 || descriptor is null)
        {
            return;
        }
        string rule = profile == FontRuleProfile.PdfA1 ? "cidset" : "charset";
        if (ValidationRun.SafeResolve(descriptor.Get(Cos.CIDSet)) is not PdfStream set)
        {
            if (profile == FontRuleProfile.PdfA1 && IsSubset(label))
            {
                Fail(rule, $"The subset font {label} has no /CIDSet.", use);
            }
            return;
        }
        if (PdfAConverter.ProgramCids(use.Font, descriptor) is not { } cids)
        {
            return;
        }
        byte[] bits = run.Decode(set);
        var missing = cids
            .Where(cid => cid / 8 >= bits.Length || (bits[cid / 8] & (0x80 >> (cid % 8))) == 0).ToList();
        if (missing.Count > 0)
        {
            Fail(rule, $"The /CIDSet of the font {label} does not list the CID(s) {Codes(missing)} that its program has.", use);
        }
    }

    /// <summary>
    /// The rules on an embedded program: a Type 1 subset's CharSet, a TrueType font's encoding
    /// and cmap, and for every drawn code a glyph that is present, not <c>.notdef</c>, and as wide
    /// as the font dictionary says.
    /// </summary>
    public void CheckProgram(FontUse use, string label, string subtype, PdfDictionary? descriptor)
    {
        if (descriptor is null)
        {
            return;
        }
        PdfDictionary font = use.Font;
        bool type1 = descriptor.ContainsKey(Cos.FontFile)
            || descriptor.GetStream(Cos.FontFile3) is { } file3 && Cos.Text(file3.Dictionary.Get(PdfName.Subtype)) == "Type1C";
        if (type1 && subtype != "Type0" && profile == FontRuleProfile.PdfA1 && IsSubset(label)
            && ValidationRun.SafeResolve(descriptor.Get(Cos.CharSet)) is not PdfString)
        {
            Fail("charset", $"The Type 1 subset font {label} has no /CharSet.", use);
        }

        if (subtype == "TrueType")
        {
            CheckTrueTypeEncoding(use, label, descriptor);
        }

        if (EmbeddedFontProgram.Load(font, run) is not { } program)
        {
            return;
        }
        if (subtype == "TrueType" && program.Cmap is { } cmap)
        {
            bool symbolic = EmbeddedFontProgram.IsSymbolicFlag(descriptor);
            if (symbolic && cmap.Count != 1 && !cmap.Has(3, 0))
            {
                Fail("truetype-cmap", $"The symbolic TrueType font {label} has neither a (3,0) cmap nor exactly one cmap.", use);
            }
            else if (!symbolic && !cmap.Has(3, 1) && !cmap.Has(1, 0))
            {
                Fail("truetype-cmap", $"The non-symbolic TrueType font {label} has neither a (3,1) nor a (1,0) cmap.", use);
            }
        }
        CheckGlyphs(use, label, subtype, program);
    }

    /// <summary>A non-symbolic TrueType font names a standard encoding; a symbolic one names none.</summary>
    private void CheckTrueTypeEncoding(FontUse use, string label, PdfDictionary descriptor)
    {
        PdfObject? encoding = ValidationRun.SafeResolve(use.Font.Get(Cos.Encoding));
        if (EmbeddedFontProgram.IsSymbolicFlag(descriptor))
        {
            if (encoding is not null && profile != FontRuleProfile.PdfA1)
            {
                Fail("truetype-encoding", $"The symbolic TrueType font {label} has an /Encoding.", use);
            }
            return;
        }
        string? name = encoding switch
        {
            PdfName direct => direct.ToString(),
            PdfDictionary dictionary => Cos.Text(dictionary.Get(Cos.BaseEncoding)),
            _ => null,
        };
        if (name is not ("MacRomanEncoding" or "WinAnsiEncoding"))
        {
            Fail("truetype-encoding", $"The non-symbolic TrueType font {label} has neither MacRomanEncoding nor WinAnsiEncoding as its encoding.", use);
        }
    }

    /// <summary>The glyph each drawn code selects in a TrueType or OpenType program, and its width.</summary>
    private void CheckGlyphs(FontUse use, string label, string subtype, EmbeddedFontProgram program)
    {
        if (use.Codes.Count == 0)
        {
            return;
        }
        PdfDictionary font = use.Font;
        bool composite = subtype == "Type0";
        // Only Identity CMaps give a code's CID without reading the CMap, and only a CIDFontType2
        // maps CIDs to glyphs through a CIDToGIDMap.
        if (composite && (Cos.Text(font.Get(Cos.Encoding)) is not ("Identity-H" or "Identity-V")
            || Cos.Text(EmbeddedFontProgram.Descendant(font)?.Get(PdfName.Subtype)) != "CIDFontType2"))
        {
            return;
        }
        PdfFontDecoder? decoder = composite ? null : PdfFontDecoder.Load(font);
        var widths = composite ? CompositeWidths(EmbeddedFontProgram.Descendant(font)!) : null;
        var missing = new List<int>();
        var notdef = new List<int>();
        var wrongWidth = new List<int>();
        foreach (int code in use.Codes.Order())
        {
            int glyph = composite ? program.CidGlyph(code) : program.SimpleGlyph(code, decoder!.GetText(code));
            if (glyph < 0)
            {
                continue;
            }
            if (glyph >= program.Font.GlyphCount)
            {
                missing.Add(code);
                continue;
            }
            // PDF/A-1 has no rule against drawing .notdef.
            if (glyph == 0 && profile != FontRuleProfile.PdfA1)
            {
                notdef.Add(code);
                continue;
            }
            double? declared = composite ? widths!.TryGetValue(code, out double w) ? w : Cos.Number(EmbeddedFontProgram.Descendant(font)!.Get(Cos.DW)) ?? 1000
                : SimpleWidth(font, code);
            if (declared is { } width && Math.Abs(width - program.Width(glyph)) > WidthTolerance)
            {
                wrongWidth.Add(code);
            }
        }
        if (missing.Count > 0)
        {
            Fail("glyph-missing", $"The embedded program of the font {label} has no glyph for the code(s) {Codes(missing)}.", use);
        }
        if (notdef.Count > 0)
        {
            Fail("glyph-notdef", $"The code(s) {Codes(notdef)} of the font {label} draw the .notdef glyph.", use);
        }
        if (wrongWidth.Count > 0)
        {
            Fail("glyph-width", $"The widths the font {label} gives the code(s) {Codes(wrongWidth)} differ from its program's.", use);
        }
    }

    /// <summary>A simple font's <c>/Widths</c> entry for a code, or null when the code lies outside it.</summary>
    private static double? SimpleWidth(PdfDictionary font, int code)
    {
        int first = font.GetInt(Cos.FirstChar, 0);
        return font.GetArray(Cos.Widths) is { } widths && code >= first && code - first < widths.Count
            ? Cos.Number(widths[code - first]) : null;
    }

    /// <summary>The widths a CIDFont's <c>/W</c> array gives CIDs: <c>c [w1 w2 …]</c> and <c>c1 c2 w</c> runs.</summary>
    private static Dictionary<int, double> CompositeWidths(PdfDictionary descendant)
    {
        var widths = new Dictionary<int, double>();
        if (ValidationRun.SafeResolve(descendant.Get(Cos.W)) is not PdfArray array)
        {
            return widths;
        }
        for (int i = 0; i + 1 < array.Count;)
        {
            if (Cos.Number(array[i]) is not { } first)
            {
                break;
            }
            if (ValidationRun.SafeResolve(array[i + 1]) is PdfArray run)
            {
                for (int k = 0; k < run.Count; k++)
                {
                    if (Cos.Number(run[k]) is { } width)
                    {
                        widths.TryAdd((int)first + k, width);
                    }
                }
                i += 2;
            }
            else if (i + 2 < array.Count && Cos.Number(array[i + 1]) is { } last && Cos.Number(array[i + 2]) is { } width)
            {
                // A range is capped, so a damaged array cannot ask for billions of entries.
                for (long cid = (long)first; cid <= Math.Min(last, first + 65535); cid++)
                {
                    widths.TryAdd((int)cid, width);
                }
                i += 3;
            }
            else
            {
                break;
            }
        }
        return widths;
    }

    /// <summary>The <c>/WMode</c> an embedded CMap's data defines, or null when it defines none.</summary>
    private static int? ProgramWMode(byte[] data)
    {
        string text = System.Text.Encoding.Latin1.GetString(data);
        int at = text.IndexOf("/WMode", StringComparison.Ordinal);
        if (at < 0)
        {
            return null;
        }
        var digits = text.AsSpan(at + 6).TrimStart();
        int length = 0;
        while (length < digits.Length && char.IsAsciiDigit(digits[length]))
        {
            length++;
        }
        return length > 0 && int.TryParse(digits[..length], NumberStyles.None, CultureInfo.InvariantCulture, out int mode) ? mode : null;
    }

    /// <summary>Whether a font name carries a subset prefix: six uppercase letters and a plus sign.</summary>
    private static bool IsSubset(string name) =>
        name.Length > 7 && name[6] == '+' && name[..6].All(char.IsAsciiLetterUpper);
}
