/*
 * Checks the graphics and font-text rules of PDF/A against facts already gathered from the file's
 * content (`check.Run.Content` and `check.Run.OutputIntents`). Each rule that is broken is
 * reported through `Checker.Fail` with a rule id, a clause chosen by `standard.Clause` from three
 * numbers according to the standard, a message and a page, offset or object id. `CheckGraphics` is
 * the entry point. It checks the output intents first, then device colours, ICC profiles and
 * DeviceN colourants, and then hands off to the separation, image, XObject, graphics-state and
 * content-operator checks. The standard's part number decides many of the rules: part 1 forbids
 * transparency, and part 4 drops several limits. The font helpers decide whether character codes
 * decode to real Unicode, and whether Private Use Area text is covered by /ActualText.
 */
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Objects;
using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Conformance;

internal static partial class PdfARules
{
    /// <summary>The codes a font uses whose text does not decode to a Unicode value; none when no CID-to-Unicode
    /// data is loaded or the font names a CMap other than Identity-H or Identity-V.</summary>
    internal static List<int> CodesOutsideCollection(FontUse use)
    {
        // `&&` binds tighter than `||`, so the third test means "the encoding is a name other than
        // Identity-H or Identity-V". A font with no /Encoding, or with a non-name encoding such as
        // an embedded CMap stream, is still checked.
        if (use.Codes.Count == 0 || Extract.FontDecoding.CidToUnicode.Current == null
            || use.Font.Get(Cos.Encoding) is PdfName { } encoding && encoding.ToString() is not ("Identity-H" or "Identity-V"))
            return [];
        var decoder = PdfFontDecoder.Load(use.Font);
        // Each code is decoded on its own, and the failing codes are returned in ascending order,
        // so a message built from the list stays stable between runs.
        return use.Codes.Where(c => !IsUnicodeValue(decoder.GetText(c))).Order().ToList();
    }

    /// <summary>Is the decoded text a Unicode value? Not empty, NUL, a byte order mark, U+FFFE or the
    /// replacement character.</summary>
    private static bool IsUnicodeValue(string? text) =>
        text is { Length: > 0 } && text != "\0" && text != "\uFEFF" && text != "\uFFFE" && text != "�";

    /// <summary>Does the font map to Unicode on its own: a non-symbolic simple font, or a composite font with a
    /// predefined CMap for one of the standard CJK orderings?</summary>
    private static bool HasStandardUnicode(PdfDictionary font)
    {
        // Type3 fonts never qualify, because their glyphs are procedures with no implied character
        // set.
        var subtype = Cos.Text(font.Get(PdfName.Subtype));
        if (subtype == "Type3") return false;
        if (subtype == "Type0")
        {
            // The ordering comes from the descendant font's /CIDSystemInfo. If any link in that
            // chain is missing, it is null and the Type0 font does not qualify.
            string? ordering = (EmbeddedFontProgram.Descendant(font)?.GetDictionary(Cos.CIDSystemInfo)?.Get(Cos.Ordering) as PdfString)?.ToText();
            // All three conditions must hold. For example, /Encoding /UniJIS-UCS2-H with ordering
            // Japan1 passes, provided the name is in `PredefinedCMaps`. Identity-H fails even with
            // a standard ordering.
            return font.Get(Cos.Encoding) is PdfName encoding && encoding.ToString() is not ("Identity-H" or "Identity-V")
                && FontProgramRules.PredefinedCMaps.Contains(encoding.ToString())
                && ordering is "GB1" or "CNS1" or "Japan1" or "Korea1";
        }
        // For a simple font, the symbolic flag in the font descriptor decides when there is a
        // descriptor.
        if (EmbeddedFontProgram.Descriptor(font) is { } descriptor) return !EmbeddedFontProgram.IsSymbolicFlag(descriptor);
        // With no descriptor, only the base font name is left to judge by, and the two symbolic
        // standard fonts are excluded.
        return Cos.Text(font.Get(Cos.BaseFont)) is not ("Symbol" or "ZapfDingbats");
    }

    /// <summary>Is the byte string well-formed UTF-8?</summary>
    private static bool IsUtf8(ReadOnlySpan<byte> bytes) => System.Text.Unicode.Utf8.IsValid(bytes);

    /// <summary>A font that maps a code to the Unicode Private Use Area needs an /ActualText for that text;
    /// without one, the code has no Unicode meaning and a search for the ordinary text would miss it.</summary>
    private static void CheckPrivateUse(Checker check, FontUse use, string label)
    {
        var standard = check.Standard;
        // PDF/A-1 is never checked. PDF/A-2 and PDF/A-3 are checked only when the standard
        // requires tagging, and PDF/A-4 is always checked.
        if (use.CodesWithoutActualText.Count == 0 || standard.Part is not 4 && !(standard.Part > 1 && standard.RequiresTagging)) return;
        var decoder = PdfFontDecoder.Load(use.Font);
        var unmapped = new SortedSet<int>();
        int first = 0;
        // Only code uses that were collected as lacking /ActualText are examined. The structure
        // tree is then asked whether it supplies /ActualText for that byte range.
        foreach (var (code, offset, length, accessible) in use.CodesWithoutActualText)
            if (IsPrivateUse(decoder.GetText(code)) && !check.StructureHasActualText(offset, length))
            {
                unmapped.Add(code);
                // 0 stands for "not yet set". Otherwise the smallest offset among the failing uses
                // is kept: matches at 120 and then 40 report 40.
                first = first == 0 ? offset : Math.Min(first, offset);
            }
        // One failure is raised per font. It lists every offending code once, in sorted order, and
        // points at the earliest use.
        if (unmapped.Count > 0)
            check.Fail("unicode-pua", standard.Clause("6.3.8", "6.2.11.7.3", "6.2.10.8"),
                $"The font {label} maps the code(s) {FontProgramRules.Codes([.. unmapped])} to the Unicode Private Use Area, and the text has no /ActualText.",
                first, use.Id);
    }

    /// <summary>Does the text hold a code point in a Unicode Private Use Area?</summary>
    internal static bool IsPrivateUse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            int codePoint = text[i];
            // A surrogate pair is combined into one code point before the range test. A lone
            // surrogate is tested as its own value and never falls in a Private Use range.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                codePoint = char.ConvertToUtf32(text[i], text[i + 1]);
                i++;
            }
            if (codePoint is >= 0xE000 and <= 0xF8FF or >= 0xF0000) return true;
        }
        return false;
    }

    private static void CheckGraphics(Checker check)
    {
        var standard = check.Standard;
        var run = check.Run;
        var facts = run.Content;
        // The output intents are validated before the device colour checks read `intents`, so a
        // broken intent is reported on its own as well as through any device colour that depends
        // on it.
        CheckOutputIntents(check);
        var intents = run.OutputIntents;
        var noView = standard.Clause("6.2.3.3", "6.2.4.3", "6.2.4.3");
        foreach (var (family, offset) in facts.DeviceColors)
            switch (family)
            {
                case DeviceColor.Rgb:
                    // `ColorSpace` holds the four-character ICC colour space signature, so RGB is
                    // compared with its trailing space.
                    if (intents.ColorSpace != "RGB ") check.Fail("device-rgb", noView, "DeviceRGB is used without a PDF/A output intent with an RGB profile.", offset);
                    break;
                case DeviceColor.Cmyk:
                    if (intents.ColorSpace != "CMYK") check.Fail("device-cmyk", noView, "DeviceCMYK is used without a PDF/A output intent with a CMYK profile.", offset);
                    break;
                case DeviceColor.Gray:
                    // DeviceGray is satisfied by any PDF/A output intent, whatever the colour
                    // space of its profile.
                    if (!intents.HasIntent) check.Fail("device-gray", noView, "DeviceGray is used without a PDF/A output intent.", offset);
                    break;
            }
        foreach (var profile in facts.IccProfiles)
        {
            // A profile with no stream, or whose decoded header cannot be read, leaves `header`
            // null and is reported as invalid.
            var header = profile.Stream == null ? null : IccHeader.TryRead(check.Run.Decode(profile.Stream));
            // A missing /N reads as 0, so it differs from any header that states a component
            // count.
            var declared = profile.Dictionary.GetInt(Cos.N, 0);
            if (header == null) check.Fail("icc-profile", standard.Clause("6.2.3.2", "6.2.4.2", "6.2.4.2"), "An ICCBased colour space has no valid ICC profile.", profile.Page, profile.Id);
            else
            {
                // A header component count of 0 is not compared against /N.
                if (header.Value.Components != 0 && header.Value.Components != declared)
                    check.Fail("icc-profile", standard.Clause("6.2.3.2", "6.2.4.2", "6.2.4.2"), $"An ICCBased colour space has /N {declared}, but its profile has {header.Value.Components} components.", profile.Page, profile.Id);
                // PDF/A-1 accepts ICC versions below 3, and the later parts accept versions below
                // 5. A version 4.2 profile therefore fails only under part 1.
                if (header.Value.Version >= (standard.Part == 1 ? 3 : 5)) check.Fail("icc-profile", standard.Clause("6.2.3.2", "6.2.4.2", "6.2.4.2"), $"An ICC profile has version {header.Value.Version.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}, too new for {standard.Name}.", profile.Page, profile.Id);
            }
        }
        foreach (var (offset, colorants) in facts.DeviceNComponents)
        {
            var limit = standard.Part == 1 ? 8 : 32;
            // The colourant limit is 8 for part 1 and 32 for parts 2 and 3. Part 4 has no limit
            // here.
            if (standard.Part < 4 && colorants > limit) check.Fail("limits", standard.Clause("6.1.12", "6.1.13", "6.1.13"), $"A DeviceN colour space has {colorants} colourants; the limit is {limit}.", offset);
        }
        // Separation colour spaces are checked only after part 1.
        if (standard.Part > 1) CheckSeparations(check, facts);
        CheckImages(check, facts);
        CheckXObjects(check, facts);
        CheckGraphicsStates(check, facts);
        CheckContentOperators(check, facts);
    }

    private static void CheckOutputIntents(Checker check)
    {
        var standard = check.Standard;
        var intents = check.Run.OutputIntents;
        var clause = standard.Clause("6.2.2", "6.2.3", "6.2.3");
        foreach (var (dictionary, id, profile, header) in intents.PdfA)
        {
            // An intent without a destination profile is skipped here. It is also left out of the
            // "different profiles" count below.
            if (profile == null) continue;
            if (header is not { } profileHeader)
            {
                check.Fail("output-intent", clause, "The PDF/A output intent has no valid ICC profile.", null, id);
                continue;
            }
            // `prtr` and `mntr` are the ICC device classes for output and display profiles. The
            // colour space must be one of the three signatures, written with their padding.
            if (profileHeader.DeviceClass is not ("prtr" or "mntr") || profileHeader.ColorSpace is not ("RGB " or "CMYK" or "GRAY"))
                check.Fail("output-intent", clause, $"The output profile is a '{profileHeader.DeviceClass}' profile for '{profileHeader.ColorSpace.Trim()}'; PDF/A needs an output or monitor profile for gray, RGB or CMYK.", null, id);
            // This uses the same version limit as the ICC-based colour spaces: below 3 for part 1,
            // below 5 otherwise.
            if (profileHeader.Version >= (standard.Part == 1 ? 3 : 5)) check.Fail("output-intent", clause, $"The output profile has ICC version {profileHeader.Version.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}, too new for {standard.Name}.", null, id);
            if (standard.Part > 1 && dictionary.ContainsKey(Cos.DestOutputProfileRef))
                check.Fail("output-intent", clause, "An output intent has /DestOutputProfileRef.", null, id);
        }
        // Before part 4, PDF/X intents must also share the PDF/A destination profile. Part 4
        // compares only its PDF/A intents.
        var all = standard.Part >= 4 ? intents.PdfA : intents.PdfA.Concat(intents.PdfX);
        // Indirect profiles are compared by object id, so two intents that reference the same
        // stream count once. Direct profiles are compared as objects.
        if (all.Where(i => i.Profile != null).Select(i => i.Profile is PdfReference r ? (object)r.Id : i.Profile).Distinct().Count() > 1)
            check.Fail("output-intent", clause, "The output intents name different destination profiles.");
        if (standard.Part == 4 && intents.PdfA.Count > 1)
            check.Fail("output-intent", clause, "PDF/A-4 allows at most one PDF/A output intent.");
    }

    private static void CheckImages(Checker check, ContentFacts facts)
    {
        var standard = check.Standard;
        var media = standard.Clause("6.2.4", "6.2.8", "6.2.7.1");
        foreach (var image in facts.Images)
        {
            var dictionary = image.Dictionary;
            if (dictionary.ContainsKey(Cos.Alternates)) check.Fail("image-alternates", media, "An image has /Alternates.", image.Page, image.Id);
            if (dictionary.ContainsKey(Cos.OPI)) check.Fail("opi", media, "An image has /OPI.", image.Page, image.Id);
            if ((dictionary.Get(Cos.Interpolate) as PdfBoolean)?.Value == true) check.Fail("image-interpolate", media, "An image sets /Interpolate true.", image.Page, image.Id);
            var isMask = (dictionary.Get(Cos.ImageMask) as PdfBoolean)?.Value == true;
            // A missing /BitsPerComponent is not checked here.
            if (dictionary.TryGetInteger(PdfName.BitsPerComponent, out var bits))
            {
                // Masks must use 1 bit, and other images use 1, 2, 4 or 8. A value of 16 is
                // accepted only after part 1: 16 passes under part 2 but fails under part 1.
                if (isMask && bits != 1) check.Fail("image-bits", media, $"An image mask has /BitsPerComponent {bits}.", image.Page, image.Id);
                else if (!isMask && bits is not (1 or 2 or 4 or 8)) { if (bits != 16 || standard.Part <= 1) check.Fail("image-bits", media, $"An image has /BitsPerComponent {bits}.", image.Page, image.Id); }
            }
            if (Cos.Text(dictionary.Get(Cos.Intent)) is { } renderingIntent && !RenderingIntents.Contains(renderingIntent))
                check.Fail("rendering-intent", standard.Clause("6.2.9", "6.2.6", "6.2.4.6"), $"An image uses the rendering intent {renderingIntent}.", image.Page, image.Id);
            if (standard.Part == 1 && dictionary.ContainsKey(Cos.SMask)) check.Fail("transparency", "6.4", "PDF/A-1 does not allow soft masks (/SMask on an image).", image.Page, image.Id);
            // JPEG 2000 data is examined only when JPXDecode is the last filter in the chain, and
            // only after part 1.
            if (standard.Part > 1 && image.Stream is { } data && Filters(dictionary).LastOrDefault() == "JPXDecode") CheckJpeg2000(check, image, data);
        }
        // Every inline image recorded here is reported. `request` completes the message sentence.
        // When it mentions Interpolate, the media clause applies instead of the inline-image
        // clause.
        foreach (var (page, request) in facts.InlineImages)
        {
            var interpolate = request.Contains("Interpolate", StringComparison.Ordinal);
            check.Fail("inline-image", interpolate ? media : standard.Clause("6.1.10", "6.1.10", "6.1.9"), $"An inline image {request}.", page);
        }
    }

    private static void CheckXObjects(Checker check, ContentFacts facts)
    {
        var standard = check.Standard;
        foreach (var form in facts.Forms)
        {
            var dictionary = form.Dictionary;
            if (dictionary.ContainsKey(Cos.OPI)) check.Fail("opi", standard.Clause("6.2.4", "6.2.9", "6.2.8.1"), "A form XObject has /OPI.", form.Page, form.Id);
            // PostScript in a form XObject, given either by /Subtype2 /PS or by a /PS entry, is
            // reported only before part 4.
            if (standard.Part < 4 && Cos.Text(dictionary.Get(Cos.Subtype2)) == "PS" || standard.Part < 4 && dictionary.ContainsKey(Cos.PS)) check.Fail("postscript", standard.Clause("6.2.5", "6.2.9", "6.2.8.1"), "A form XObject carries PostScript (/Subtype2 /PS or /PS).", form.Page, form.Id);
            if (dictionary.ContainsKey(Cos.Ref)) check.Fail("reference-xobject", standard.Clause("6.2.6", "6.2.9", "6.2.8.2"), "The file contains a reference XObject (/Ref).", form.Page, form.Id);
        }
        // Each PostScript XObject fails under every part.
        foreach (var postscript in facts.PostScript)
            check.Fail("postscript", standard.Clause("6.2.7", "6.2.9", "6.2.2"), "The file contains a PostScript XObject.", postscript.Page, postscript.Id);
        // Only groups whose /S is /Transparency are reported, and only under part 1.
        if (standard.Part == 1) foreach (var group in facts.Groups.Where(g => Cos.Transparency.Equals(g.Dictionary.GetName(Cos.S))))
            check.Fail("transparency", "6.4", "PDF/A-1 does not allow transparency groups.", group.Page, group.Id);
    }

    private static void CheckGraphicsStates(Checker check, ContentFacts facts)
    {
        var standard = check.Standard;
        var clause = standard.Clause("6.2.8", "6.2.5", "6.2.5");
        foreach (var state in facts.GraphicsStates)
        {
            var dictionary = state.Dictionary;
            // Any /TR entry fails, whatever its value.
            if (dictionary.ContainsKey(Cos.TR)) check.Fail("transfer-function", clause, "A graphics state has a transfer function (/TR).", state.Page, state.Id);
            // /TR2 is allowed only when it is the name /Default.
            if (dictionary.ContainsKey(Cos.TR2) && !Cos.Default.Equals(dictionary.GetName(Cos.TR2))) check.Fail("transfer-function", clause, "A graphics state has /TR2 other than /Default.", state.Page, state.Id);
            // /HTP is checked for parts 2 and 3, and /HTO for part 4, so part 1 checks neither.
            if (standard.Part is 2 or 3 && dictionary.ContainsKey(Cos.HTP)) check.Fail("halftone", clause, "A graphics state has /HTP.", state.Page, state.Id);
            if (standard.Part == 4 && dictionary.ContainsKey(Cos.HTO)) check.Fail("halftone", clause, "A graphics state has /HTO.", state.Page, state.Id);
            if (standard.Part > 1 && dictionary.GetDictionary(Cos.HT) is { } halftone)
            {
                // A halftone without /HalftoneType is not reported. Types other than 1 and 5 are.
                if (halftone.TryGetInteger(Cos.HalftoneType, out var type) && type is not (1 or 5)) check.Fail("halftone", clause, $"A halftone has /HalftoneType {type}.", state.Page, state.Id);
                if (halftone.ContainsKey(Cos.HalftoneName)) check.Fail("halftone", clause, "A halftone has /HalftoneName.", state.Page, state.Id);
            }
            if (Cos.Text(dictionary.Get(Cos.RI)) is { } graphicsIntent && !RenderingIntents.Contains(graphicsIntent))
                check.Fail("rendering-intent", standard.Clause("6.2.9", "6.2.6", "6.2.4.6"), $"A graphics state uses the rendering intent {graphicsIntent}.", state.Page, state.Id);
            // The names are read once and used by both branches below.
            var modes = BlendNames(dictionary.Get(Cos.BM)).ToList();
            if (standard.Part == 1)
            {
                // A soft mask of /None is allowed, because it means no mask.
                if (dictionary.Get(Cos.SMask) is { } soft && !Cos.None.Equals(soft)) check.Fail("transparency", "6.4", "PDF/A-1 does not allow soft masks (/SMask in a graphics state).", state.Page, state.Id);
                if (modes.Any(b => b is not ("Normal" or "Compatible"))) check.Fail("transparency", "6.4", "PDF/A-1 allows only the Normal and Compatible blend modes.", state.Page, state.Id);
                // /CA and /ca must be exactly 1 when they are numbers. For example, /ca 0.5 fails,
                // and a non-numeric value is not reported.
                foreach (var name in new[] { Cos.CA, Cos.CaLower })
                    if (Cos.Number(dictionary.Get(name)) is { } alpha and not 1) check.Fail("transparency", "6.4", $"PDF/A-1 does not allow constant alpha (/{name} {alpha.ToString(System.Globalization.CultureInfo.InvariantCulture)}).", state.Page, state.Id);
            }
            else if (modes.Any(b => !BlendModes.Contains(b)))
                check.Fail("blend-mode", standard.Clause("6.4", "6.2.10", "6.2.9"), "A graphics state uses an unknown blend mode (" + string.Join(", ", modes.Where(b => !BlendModes.Contains(b))) + ").", state.Page, state.Id);
        }
    }

    /// <summary>
    /// A single name gives one mode, and an array gives its text entries, dropping any that do not
    /// convert. Any other value yields no modes.
    /// </summary>
    private static IEnumerable<string> BlendNames(PdfObject? value) => value switch
    {
        PdfName name => [name.ToString()],
        PdfArray array => array.Select(Cos.Text).OfType<string>(),
        _ => [],
    };

    /// <summary>Reports content operators ISO 32000 does not define, rendering intents in content streams that
    /// are not defined ones, and, before PDF/A-4, graphics states nested more than 28 levels deep.</summary>
    private static void CheckContentOperators(Checker check, ContentFacts facts)
    {
        var standard = check.Standard;
        // Each use of an undefined operator is reported separately, at its own offset.
        foreach (var (offset, operatorName) in facts.UndefinedOperators)
            check.Fail("undefined-operator", standard.Clause("6.2.10", "6.2.2", "6.2.2"),
                "A content stream uses the operator '" + operatorName + "', which ISO 32000 does not define.", offset);
        foreach (var (offset, intent) in facts.RenderingIntents)
            check.Fail("rendering-intent", standard.Clause("6.2.9", "6.2.6", "6.2.4.6"),
                "A content stream uses the rendering intent " + intent + ".", offset);
        // The 28-level q/Q nesting limit applies only before part 4.
        if (standard.Part < 4)
            foreach (var offset in facts.DeepNesting)
                check.Fail("limits", standard.Clause("6.1.12", "6.1.13", "6.1.13"),
                    "A content stream nests q/Q more than 28 levels deep.", offset);
    }
}
