/*
 * Finds the fonts a PDF's pages use and gives them new programs taken from OpenType fonts,
 * rewriting each font dictionary in place. Analyze and the public entry points start from a
 * ValidationRun, whose content scan supplies each FontUse with its dictionary, pages and used
 * codes. Fix decides for each font whether to replace it and with what, then hands simple fonts to
 * Rewrite and composite (Type0) fonts to RewriteComposite. Both rewriters map codes to text
 * through the font's decoder, pick the replacement glyph for that text, optionally subset the
 * program, and add new program, widths, descriptor, encoding and ToUnicode objects to the file.
 * Simple fonts rewritten in one Fix call share a cache of program streams, and the helpers below
 * build CMaps, symbol cmap tables and SFNT files byte by byte.
 */
namespace Garrarix.Pdf.Conformance;

using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Shaping;
using Garrarix.Pdf.Fonts.Subsetting;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

/// <summary>Finds the fonts a document uses, and embeds the ones it relies on only by name.</summary>
/// <remarks>
///   Widths written here are PDF-space (units per 1000), scaled from the replacement's own
///   advances.
/// </remarks>
public static class PdfFonts
{
    /// <summary>
    /// Font descriptor Flags bits, numbered from 1 in the PDF format: FixedPitch is bit 1, Serif
    /// bit 2, Symbolic bit 3, Italic bit 7 and ForceBold bit 19, hence each shift is one less than
    /// the bit number.
    /// </summary>
    private const int FlagFixedPitch = 1 << 0;
    private const int FlagSerif = 1 << 1;
    private const int FlagSymbolic = 1 << 2;
    private const int FlagItalic = 1 << 6;
    private const int FlagForceBold = 1 << 18;

    /// <summary>Every font the pages use, as an audit describes it.</summary>
    public static IReadOnlyList<PdfFontInfo> Analyze(PdfFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        var run = new ValidationRun(file, 100, false);
        // The run's content scan collects every font use, and Describe turns each one into the
        // public audit record.
        return [.. run.Content.Fonts.Values.Select(Describe)];
    }

    /// <summary>Embeds every font the document still names without embedding it.</summary>
    /// <remarks>
    ///   Embedded fonts are left alone: replacing one the document already shipped is the
    ///   rewriter's decision, not something to do as a side effect of making a file compliant.
    /// </remarks>
    public static PdfFontFixResult EmbedMissing(
        PdfFile file,
        Func<PdfFontRequest, OpenTypeFont?> resolver,
        PdfFontFixOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(resolver);

        // Only a resolver is passed, so Fix never touches a font that already has an embedded
        // program.
        return Fix(new(file, 100, false), resolver, null, options ?? PdfFontFixOptions.Default);
    }

    /// <summary>Replaces named fonts with caller-chosen programs.</summary>
    /// <remarks>
    ///   The key is matched with <see cref="PdfFontInfo.Name"/> (case-insensitively); embedded
    ///   fonts are replaced as well.
    /// </remarks>
    public static PdfFontFixResult Replace(
        PdfFile file,
        IReadOnlyDictionary<string, OpenTypeFont> replacements,
        PdfFontFixOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(replacements);

        // Only the replacement map is passed, so fonts not named in it stay as they are, embedded
        // or not.
        return Fix(new(file, 100, false), null, replacements, options ?? PdfFontFixOptions.Default);
    }

    /// <summary>The shared implementation behind both public entry points.</summary>
    internal static PdfFontFixResult Fix(
        ValidationRun run,
        Func<PdfFontRequest, OpenTypeFont?>? resolver,
        IReadOnlyDictionary<string, OpenTypeFont>? replacements,
        PdfFontFixOptions options)
    {
        var embedded = new List<string>();
        var unresolved = new List<string>();
        // Copying into an OrdinalIgnoreCase dictionary makes the lookup case-insensitive whatever
        // comparer the caller's dictionary uses: a key "arial-boldmt" matches a font named
        // "Arial-BoldMT".
        var overrides = replacements is null
            ? null
            : new Dictionary<string, OpenTypeFont>(replacements, StringComparer.OrdinalIgnoreCase);
        // Cache of program streams for simple fonts, shared by every font in this call: two fonts
        // that end up with the same replacement and the same code-to-glyph layout point at one
        // stream object.
        var shared = new Dictionary<(OpenTypeFont, string), PdfReference>();
        // The uses are copied into a list first, so the loop works on a snapshot taken before any
        // font dictionary is rewritten.
        foreach (var use in run.Content.Fonts.Values.ToList())
        {
            var info = Describe(use);
            // Type3 fonts draw their glyphs with content streams and have no program to swap, so
            // they are skipped without a report.
            if (info.Subtype == "Type3")
            {
                continue;
            }
            OpenTypeFont? replacement = null;
            // An explicit replacement wins over the resolver and applies to embedded fonts too;
            // the resolver is asked only about fonts without an embedded program.
            if (overrides is not null && overrides.TryGetValue(info.Name, out var chosen))
            {
                replacement = chosen;
            }
            else if (resolver is not null && !info.IsEmbedded)
            {
                replacement = resolver(Request(use.Font, info));
                if (replacement is null)
                {
                    unresolved.Add($"{info.Name}: not embedded, and no font was found for it.");
                    continue;
                }
            }
            // Reached when a font is embedded and not named in the overrides, or when neither
            // source was given; such a font stays untouched.
            if (replacement is null)
            {
                continue;
            }
            // Instances are refused before the licence check, so a variable instance is reported
            // as such even if its licence would also refuse it.
            if (replacement.IsInstance)
            {
                unresolved.Add($"{info.Name}: the replacement {replacement.FullName} has variation settings; only static fonts can be embedded here.");
                continue;
            }
            // A Restricted embedding bit refuses the font unless the caller set
            // IgnoreEmbeddingRestrictions; the refusal becomes an unresolved entry rather than an
            // exception.
            if ((replacement.EmbeddingPermissions & FontEmbeddingPermissions.Restricted) != 0 && !options.IgnoreEmbeddingRestrictions)
            {
                unresolved.Add($"{info.Name}: the licence of {replacement.FullName} does not allow embedding.");
                continue;
            }
            IReadOnlyList<string> dropped;
            if (info.Subtype == "Type0")
            {
                var decoder = PdfFontDecoder.Load(use.Font);
                // A code without Unicode cannot be located in the replacement's cmap: it writes as
                // .notdef — an empty rectangle — where the shaped text had ink. Refusing beats that.
                var mute = use.Codes.Where(code => decoder.GetText(code) is not { Length: > 0 }).ToList();
                if (mute.Count > 0)
                {
                    unresolved.Add($"{info.Name}: {mute.Count} code(s) of this composite font have no Unicode value, so no glyph of {replacement.FullName} can be chosen.");
                    continue;
                }
                // At this point every used code has non-empty text, which RewriteComposite relies
                // on when it picks a glyph from the first character of that text without a glyph
                // plan.
                dropped = RewriteComposite(run.File, use, decoder, replacement, options, null);
            }
            else
            {
                dropped = Rewrite(run.File, use, replacement, shared, options, null);
            }
            // The font counts as embedded even when some of its characters lost their glyph; those
            // texts are reported separately just below.
            embedded.Add($"{info.Name}: {(info.IsEmbedded ? "replaced by" : "embedded")} {replacement.FullName}");
            if (dropped.Count > 0)
            {
                // Only the first eight missing texts are quoted: eleven dropped characters give
                // eight quoted ones followed by ", ...".
                unresolved.Add($"{info.Name}: {replacement.FullName} has no glyph for {string.Join(", ", dropped.Take(8).Select(text => "'" + text + "'"))}{(dropped.Count > 8 ? ", ..." : string.Empty)}.");
            }
        }
        return new(embedded, unresolved);
    }

    /// <summary>Applies a glyph plan that the embedding planner made for this font.</summary>
    /// <remarks>
    ///   The bytes written here are exactly the plan's: its glyph and text tables for the
    ///   original codes.
    /// </remarks>
    internal static void RewriteWithGlyphs(PdfFile file, FontUse use, OpenTypeFont program, FontGlyphChoice choice, PdfFontFixOptions options)
    {
        // Composite fonts go to RewriteComposite with a freshly loaded decoder; every other
        // subtype takes the simple-font path.
        if (Cos.Type0.Equals(use.Font.GetName(PdfName.Subtype)))
        {
            RewriteComposite(file, use, PdfFontDecoder.Load(use.Font), program, options, choice);
            return;
        }
        // A new, empty cache is passed, so a glyph plan's program is never shared with another
        // font's stream.
        Rewrite(file, use, program, new(), options, choice);
    }

    /// <summary>What a PDF/UA audit needs to know about one font.</summary>
    internal static PdfFontInfo Describe(FontUse use)
    {
        var font = use.Font;
        // A font without Subtype is treated as Type1, and a Type3 font without BaseFont is
        // reported under the name "Type3".
        var subtype = Cos.Text(font.Get(PdfName.Subtype)) ?? "Type1";
        var baseName = Cos.Text(font.Get(Cos.BaseFont)) ?? (subtype == "Type3" ? "Type3" : string.Empty);
        var descriptor = EmbeddedFontProgram.Descriptor(font);
        var format = subtype == "Type3" ? PdfFontProgramFormat.Type3 : PdfFontProgramFormat.NotEmbedded;
        // The descriptor keys are tried in this order: FontFile means a Type 1 program, FontFile2
        // a TrueType one, and FontFile3 is CFF unless its stream Subtype says OpenType; with none
        // of them the format stays NotEmbedded, or Type3 for Type3 fonts.
        if (descriptor?.ContainsKey(Cos.FontFile) == true)
        {
            format = PdfFontProgramFormat.Type1;
        }
        else if (descriptor?.ContainsKey(Cos.FontFile2) == true)
        {
            format = PdfFontProgramFormat.TrueType;
        }
        else if (descriptor?.GetStream(Cos.FontFile3) is { } stream)
        {
            format = Cos.Text(stream.Dictionary.Get(PdfName.Subtype)) == "OpenType"
                ? PdfFontProgramFormat.OpenType
                : PdfFontProgramFormat.Cff;
        }
        var encodingObject = font.Get(Cos.Encoding);
        // A name encoding is reported as itself, a dictionary by its BaseEncoding or as
        // "Differences" when it has none, a stream as "embedded CMap", and an absent entry of any
        // other type as null.
        var encoding = encodingObject switch
        {
            PdfName name => name.ToString(),
            PdfDictionary dictionary => Cos.Text(dictionary.Get(Cos.BaseEncoding)) ?? "Differences",
            PdfStream => "embedded CMap",
            _ => null,
        };
        // A font counts as symbolic when its descriptor sets the Symbolic flag or its base name is
        // Symbol or ZapfDingbats; pages are sorted before they are stored.
        return new(
            baseFont: baseName,
            subtype: subtype,
            program: format,
            symbolic: EmbeddedFontProgram.IsSymbolicFlag(descriptor) || baseName is "Symbol" or "ZapfDingbats",
            hasToUnicode: font.ContainsKey(Cos.ToUnicode),
            encoding: encoding!,
            pages: [.. use.Pages.Order()],
            objectRef: use.Id,
            usedCodes: use.Codes.Count);
    }

    /// <summary>How the embedder's resolver is asked about one of this document's fonts.</summary>
    internal static PdfFontRequest Request(PdfDictionary font, PdfFontInfo info)
    {
        var descriptor = EmbeddedFontProgram.Descriptor(font);
        // A missing descriptor or Flags entry gives 0, so the traits below then come only from the
        // name and the descriptor's numbers.
        var flags = descriptor?.GetInt(Cos.Flags, 0) ?? 0;
        var name = info.Name;
        // Name tests run on a lower-cased copy with ordinal comparison, so "Helvetica-BoldOblique"
        // comes out bold through "bold" and italic through "oblique".
        var lower = name.ToLowerInvariant();
        var weight = descriptor?.Get(Cos.FontWeight) is { } weightObject ? Cos.Number(weightObject) : null;
        // A FontWeight of 600 or more counts as bold; when the weight is missing the nullable
        // comparison is false and only the flag and name decide.
        var bold = (flags & FlagForceBold) != 0 || lower.Contains("bold", StringComparison.Ordinal)
            || lower.Contains("black", StringComparison.Ordinal) || lower.Contains("heavy", StringComparison.Ordinal)
            || weight >= 600;
        var angle = descriptor?.Get(Cos.ItalicAngle) is { } angleObject ? Cos.Number(angleObject) : null;
        // Any non-zero ItalicAngle counts as italic, negative values such as -12 included.
        var italic = (flags & FlagItalic) != 0 || lower.Contains("italic", StringComparison.Ordinal) || lower.Contains("oblique", StringComparison.Ordinal)
            || angle is not null && angle != 0;
        // "serif" in the name counts only without "sans": "NotoSerif" is serif, while a name
        // holding both words is not, unless the flag or a "times" prefix says otherwise.
        var serif = (flags & FlagSerif) != 0 || (lower.StartsWith("times", StringComparison.Ordinal))
            || (lower.Contains("serif", StringComparison.Ordinal) && !lower.Contains("sans", StringComparison.Ordinal));
        var fixedPitch = (flags & FlagFixedPitch) != 0 || lower.StartsWith("courier", StringComparison.Ordinal) || lower.Contains("mono", StringComparison.Ordinal);

        // The character collection is read from the descendant font's CIDSystemInfo Ordering, so
        // it is set only for composite fonts that carry one.
        var descendant = EmbeddedFontProgram.Descendant(font);
        var system = descendant?.GetDictionary(Cos.CIDSystemInfo);
        var collection = system?.Get(Cos.Ordering) is PdfString ordering ? ordering.ToText() : null;
        return new(
            Name: name,
            IsBold: bold,
            IsItalic: italic,
            IsSerif: serif,
            IsFixedPitch: fixedPitch,
            IsSymbolic: info.IsSymbolic)
        {
            CharacterCollection = collection,
        };
    }

    /// <summary>
    /// Rewrites a simple single-byte font around the replacement: each of the 256 codes gets text
    /// and a replacement glyph, the glyphs are renumbered when subsetting or writing CFF, the
    /// program stream is written or taken from the cache, and Encoding, widths, descriptor and
    /// ToUnicode are replaced. CFF replacements become a Type1 font with a FontFile3 program and a
    /// Differences encoding; TrueType ones become a TrueType font whose symbol cmap maps character
    /// 0xF000 + code to the code's glyph. Returns the used texts the replacement has no glyph for.
    /// </summary>
    private static IReadOnlyList<string> Rewrite(
        PdfFile file,
        FontUse use,
        OpenTypeFont replacement,
        Dictionary<(OpenTypeFont, string), PdfReference> programs,
        PdfFontFixOptions options,
        FontGlyphChoice? choice)
    {
        var subset = options.Subset;
        // Any outline format other than TrueType goes down the CFF branches.
        var cff = replacement.OutlineFormat != FontOutlineFormat.TrueType;
        var font = use.Font;
        var decoder = PdfFontDecoder.Load(font);

        // Code to text and to program glyph, in character order (for firstChar / lastChar).
        var programGlyph = new int[256];
        var texts = new string[256];
        var dropped = new List<string>();
        var firstChar = -1;
        var lastChar = -1;
        for (var code = 0; code < 256; code++)
        {
            // A glyph plan's text and glyph take precedence; without a plan the decoder supplies
            // the text and the glyph is looked up below.
            var text = choice?.Texts.GetValueOrDefault(code) ?? decoder.GetText(code);
            texts[code] = text!;
            var glyph = choice?.Glyphs.GetValueOrDefault(code) ?? 0;
            // A code with neither text nor planned glyph keeps glyph 0 and does not move firstChar
            // or lastChar.
            if (text is not { Length: > 0 } && glyph == 0)
            {
                continue;
            }
            if (choice is not null)
            {
                programGlyph[code] = glyph;
            }
            else
            {
                // Only the first code point of the text selects the glyph; a surrogate pair is
                // combined so that, say, U+1D400 is looked up instead of its high surrogate.
                var text1 = char.IsSurrogatePair(text!, 0) ? char.ConvertToUtf32(text!, 0) : text![0];
                programGlyph[code] = replacement.GetGlyphId(text1);
                // A missing glyph is reported only for codes the pages use, and each text only
                // once; unused codes simply map to glyph 0.
                if (programGlyph[code] == 0 && use.Codes.Contains(code) && !dropped.Contains(text))
                {
                    dropped.Add(text);
                }
            }
            // firstChar ends as the lowest code with text or a glyph and lastChar as the highest,
            // so codes between them without either still get a Widths entry.
            firstChar = firstChar < 0 ? code : firstChar;
            lastChar = code;
        }
        if (firstChar < 0)
        {
            // With no mapped code at all the font still gets a one-entry range at the space code,
            // whose width is that of glyph 0.
            firstChar = lastChar = 32;
        }

        // Outlines: code to new glyph id, and the glyphs the new program must keep.
        var map = programGlyph;
        // New glyph 0 is always .notdef. Without subsetting or CFF, map stays the very same array
        // as programGlyph and the full TrueType program keeps its own glyph numbering.
        var keep = new List<int> { 0 };
        if (subset || cff)
        {
            // Widths and names are indexed by code, so a glyph drawn several times must be kept
            // once but still be reachable through every code that uses it.
            map = new int[256];
            var index = new Dictionary<int, int> { [0] = 0 };
            // Subsetting looks only at codes the pages use, while an unsubset CFF program
            // renumbers every mapped code.
            foreach (var code in Enumerable.Range(0, 256).Where(code => !subset || use.Codes.Contains(code)))
            {
                // When the glyph is already kept, TryGetValue writes its new id into map[code];
                // otherwise the glyph takes the next id. Codes 65 and 97 both drawn by glyph 36
                // give keep [0, 36] and map[65] = map[97] = 1.
                if (programGlyph[code] is not 0 and var glyph && !index.TryGetValue(glyph, out map[code]))
                {
                    index[glyph] = map[code] = keep.Count;
                    keep.Add(glyph);
                }
            }
        }
        // Names are indexed by new glyph id minus one, so there are keep.Count - 1 of them.
        var names = cff ? GlyphNames(map, texts, keep.Count) : [];

        // The cache key spells out the code-to-glyph map, plus the kept glyph list when subsetting
        // and the glyph names and bare-CFF choice for CFF, so a cached stream is reused only for a
        // matching layout.
        var key = string.Join(',', map.Select(g => g.ToString(CultureInfo.InvariantCulture)))
            + (subset ? "|" + string.Join(',', keep.Select(g => g.ToString(CultureInfo.InvariantCulture))) : string.Empty)
            + (cff ? "|" + string.Join(',', names) + (options.BareCff ? "|bare" : string.Empty) : string.Empty);
        var postScriptName = SafeName(replacement.PostScriptName);
        // SubsetTag hashes the name with the kept glyph list, so the same subset of the same font
        // always gets the same tag.
        if (subset)
        {
            // §5.5.3: a subset carries a six-capital tag followed by '+', so that a consumer can
            // tell two different subsets of the same font apart.
            postScriptName = SubsetTag(postScriptName, keep) + "+" + postScriptName;
        }
        // On a cache hit the existing program stream is referenced again and nothing new is
        // written for the program.
        if (!programs.TryGetValue((replacement, key), out var reference))
        {
            PdfStream program;
            if (cff)
            {
                // A CFF font needs charstrings for every code the PDF can name, and a NameKeyed
                // font reaches a glyph through its name; a code without an encoding entry would
                // make a consumer that falls back to the font's own encoding show .notdef.
                var sent = keep.Count;
                // Without subsetting, every other glyph of the replacement follows the kept ones
                // under the name "g" plus its original id, so the whole font ships with the used
                // glyphs first.
                var glyphs = subset
                    ? keep
                    : [.. keep, .. Enumerable.Range(1, replacement.GlyphCount - 1).Except(keep)];
                var sentNames = names.Concat(Enumerable.Skip(glyphs, sent).Select(g => "g" + g.ToString(CultureInfo.InvariantCulture))).ToList();
                // One byte per kept glyph after .notdef: the code that reaches new glyph n is
                // stored at n - 1. Codes run downward, so when several codes share a glyph the
                // lowest is written last and wins.
                var bareEncoding = new byte[sent - 1];
                for (var code = 255; code >= 0; code--)
                {
                    if (map[code] != 0)
                    {
                        bareEncoding[map[code] - 1] = (byte)code;
                    }
                }
                var subset1 = CffSubsetter.SubsetNameKeyed(replacement, glyphs, sentNames, bareEncoding);
                // BareCff ships the CFF data alone as Type1C; otherwise it is wrapped in an
                // OpenType file whose symbol cmap points codes at the new glyph ids.
                var wrapped = options.BareCff ? subset1.Data : CffSubsetter.WrapOpenType(replacement, subset1, SymbolCmap(map));
                program = new(
                    new()
                    {
                        [PdfName.Filter] = Cos.FlateDecode,
                        [PdfName.Subtype] = PdfName.Of(options.BareCff ? "Type1C" : "OpenType"),
                    },
                    Deflate(wrapped));
            }
            else
            {
                // A subset is written by the TrueType subsetter with a cmap of renumbered ids; the
                // full program keeps original ids and gets a cmap built from programGlyph.
                var wrapped = subset ? WriteSubset(replacement, keep, map) : WriteProgram(replacement, programGlyph);
                // Length1 records the program's size before compression.
                program = new(
                    new()
                    {
                        [PdfName.Filter] = Cos.FlateDecode,
                        [Cos.Length1] = PdfInteger.Of(wrapped.Length),
                    },
                    Deflate(wrapped));
            }
            // The stream is added once and cached under the replacement and key for later fonts of
            // the same call.
            reference = file.Objects.Add(program);
            programs[(replacement, key)] = reference;
        }

        // Widths are in thousandths of the em: with 2048 units per em an advance of 1229 scales to
        // 600.1 and rounds to 600, and exact halves round away from zero.
        var scale = 1000d / replacement.UnitsPerEm;
        int Scaled(double value) => (int)Math.Round(value * scale, MidpointRounding.AwayFromZero);
        var widths = new PdfArray();
        for (var code = firstChar; code <= lastChar; code++)
        {
            // Widths read programGlyph, the replacement's own glyph ids, because advances come
            // from the replacement rather than the written program; codes in range without a glyph
            // get the width of glyph 0.
            widths.Add(PdfInteger.Of(Scaled(replacement.GetAdvanceWidth(programGlyph[code]))));
        }
        var descriptor = DescriptorFor(replacement, postScriptName, Scaled);
        descriptor[cff ? Cos.FontFile3 : Cos.FontFile2] = reference;
        // CharSet lists the names of the subset's glyphs, each prefixed with a slash, as in
        // "/uni0041/uni0042".
        if (cff && subset)
        {
            descriptor[Cos.CharSet] = new PdfString(string.Concat(names.Select(name => "/" + name)));
        }

        // The old entries are removed first so nothing of the former font survives; the TrueType
        // path then sets no Encoding at all and leaves code lookup to the program's symbol cmap.
        foreach (var stale in new PdfName[] { Cos.Encoding, Cos.FontDescriptor, Cos.ToUnicode, Cos.Widths, Cos.FirstChar, Cos.LastChar })
        {
            font.Remove(stale);
        }
        font[PdfName.Type] = PdfName.Font;
        font[PdfName.Subtype] = cff ? Cos.Type1 : Cos.TrueType;
        font[Cos.BaseFont] = PdfName.Of(postScriptName);
        if (cff)
        {
            // A Type1 program carries no Unicode mapping, so the glyph names have to say it.
            font[Cos.Encoding] = Differences(map, names);
        }
        font[Cos.FirstChar] = PdfInteger.Of(firstChar);
        font[Cos.LastChar] = PdfInteger.Of(lastChar);
        font[Cos.Widths] = widths;
        font[Cos.FontDescriptor] = file.Objects.Add(descriptor);
        // The ToUnicode CMap is built from all 256 texts, not only the used codes, so every code
        // the decoder knew keeps its text.
        font[Cos.ToUnicode] = file.Objects.Add(new PdfStream(new()
        {
            [PdfName.Filter] = Cos.FlateDecode,
        }, Deflate(ToUnicode(texts))));
        return dropped;
    }

    /// <summary>
    /// Rewrites a composite font over the codes its pages use: each code gets text, a replacement
    /// glyph and a CID, glyphs are renumbered when subsetting, and a new descendant CIDFont with
    /// program, widths, optional vertical metrics, encoding CMap and ToUnicode CMap is written.
    /// Without a glyph plan every code must decode to non-empty text, since its first code point
    /// picks the glyph. Programs are never shared between fonts here. Returns the texts that found
    /// no glyph.
    /// </summary>
    private static IReadOnlyList<string> RewriteComposite(
        PdfFile file,
        FontUse use,
        PdfFontDecoder decoder,
        OpenTypeFont replacement,
        PdfFontFixOptions options,
        FontGlyphChoice? choice)
    {
        var font = use.Font;
        var cff = replacement.OutlineFormat != FontOutlineFormat.TrueType;
        // A CFF replacement always counts as subset: its program is always built by CffSubsetter
        // from the glyphs of the used CIDs, so it gets a subset tag and may get a CIDSet.
        var subset = options.Subset || cff;

        // An Identity-H/-V encoding makes the codes the CIDs themselves.
        var encoding = font.Get(Cos.Encoding) as PdfName;
        var identity = encoding?.ToString() is "Identity-H" or "Identity-V";
        // Vertical writing is detected from a predefined CMap name ending in V or from an embedded
        // CMap whose WMode is 1.
        var vertical = encoding?.ToString().EndsWith('V') == true
            || font.Get(Cos.Encoding) is PdfStream cmap && cmap.Dictionary.GetInt(Cos.WMode, 0) == 1;

        // Codes are sorted as unsigned values, which fixes the order in which non-Identity CIDs
        // are handed out.
        var codes = use.Codes.OrderBy(c => (uint)c).ToList();
        // Text, and the glyph that draws it best (vertical form, when the file ships one).
        var dropped = new List<string>();
        var glyphs = new SortedDictionary<int, int>();
        var texts = new List<(int Code, int Cid, string? Text)>(codes.Count);
        for (var index = 0; index < codes.Count; index++)
        {
            var text = choice?.Texts.GetValueOrDefault(codes[index]) ?? decoder.GetText(codes[index]);
            var glyph = choice is not null
                ? choice.Glyphs.GetValueOrDefault(codes[index])
                : replacement.GetGlyphId(char.IsSurrogatePair(text!, 0) ? char.ConvertToUtf32(text!, 0) : text![0]);
            // A missing glyph is recorded once per text, but the code still gets a CID mapped to
            // glyph 0 so it keeps a width and its text.
            if (choice is null && glyph == 0)
            {
                if (!dropped.Contains(text!))
                {
                    dropped.Add(text!);
                }
            }
            else if (choice is null && vertical && glyph != 0)
            {
                // In vertical writing the shaper may swap in a vertical alternate; a planned glyph
                // is never changed.
                glyph = VerticalForm(replacement, text!, glyph);
            }
            // Under Identity the code already is the CID; otherwise CIDs are dense from 1 in code
            // order, so codes 0x8140 and 0x8141 become CIDs 1 and 2.
            var cid = identity ? codes[index] : index + 1;
            texts.Add((codes[index], cid, text));
            glyphs[cid] = glyph;
        }
        // Subsetting renumbers the distinct glyphs in ascending CID order after .notdef; without
        // it keep stays [0] and original glyph ids are written.
        var keep = new List<int> { 0 };
        var index1 = new Dictionary<int, int> { [0] = 0 };
        foreach (var glyph in glyphs.Values)
        {
            if (subset && !index1.ContainsKey(glyph))
            {
                index1[glyph] = keep.Count;
                keep.Add(glyph);
            }
        }
        var postScriptName = SafeName(replacement.PostScriptName);
        postScriptName = subset ? SubsetTag(postScriptName, keep) + "+" + postScriptName : postScriptName;

        // maxCid sizes the CIDToGIDMap and the CIDSet; with no used codes it is 0.
        var maxCid = glyphs.Count == 0 ? 0 : glyphs.Keys.Max();
        var type0 = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Font,
            [PdfName.Subtype] = cff ? Cos.CIDFontType0 : Cos.CIDFontType2,
            [Cos.BaseFont] = PdfName.Of(postScriptName),
            [Cos.CIDSystemInfo] = IdentitySystemInfo(),
        };
        var scale = 1000d / replacement.UnitsPerEm;
        int Scaled(double value) => (int)Math.Round(value * scale, MidpointRounding.AwayFromZero);
        var descriptor = DescriptorFor(replacement, postScriptName, Scaled);
        if (cff)
        {
            // CID 0 is .notdef in a CIDFontType0 program, so text that landed on it cannot be drawn.
            if (glyphs.TryGetValue(0, out var zero) && zero != 0)
            {
                // Only possible under Identity, where a used code 0 is CID 0; the text may be null
                // when a glyph plan gave none.
                var incompatible = texts.First(t => t.Cid == 0).Text;
                if (incompatible is not null && !dropped.Contains(incompatible))
                {
                    dropped.Add(incompatible);
                }
            }
            // The CID-keyed program gets .notdef at CID 0 and then one glyph per used CID, in
            // ascending CID order because glyphs is a sorted dictionary.
            var sentGlyphs = new List<int> { 0 };
            var sentCids = new List<int> { 0 };
            foreach (var pair in glyphs)
            {
                if (pair.Key != 0)
                {
                    sentGlyphs.Add(pair.Value);
                    sentCids.Add(pair.Key);
                }
            }
            var subset1 = CffSubsetter.Subset(replacement, sentGlyphs, sentCids);
            descriptor[Cos.FontFile3] = file.Objects.Add(new PdfStream(new()
            {
                [PdfName.Filter] = Cos.FlateDecode,
                [PdfName.Subtype] = Cos.CIDFontType0C,
            }, Deflate(subset1.Data)));
        }
        else
        {
            // Without subsetting the full program is written with no cmap, since the CIDToGIDMap
            // below reaches glyphs by id.
            var wrapped = subset
                ? TrueTypeSubsetter.Subset(replacement, keep, false, null).Data
                : WriteProgram(replacement, null);
            descriptor[Cos.FontFile2] = file.Objects.Add(new PdfStream(new()
            {
                [PdfName.Filter] = Cos.FlateDecode,
                [Cos.Length1] = PdfInteger.Of(wrapped.Length),
            }, Deflate(wrapped)));
            // Two big-endian bytes per CID from 0 to maxCid hold its glyph id and unused CIDs stay
            // 0: CID 3 with new glyph 2 writes 00 02 at bytes 6 and 7.
            var map1 = new byte[2 * (maxCid + 1)];
            foreach (var (cid, glyph) in glyphs)
            {
                BinaryPrimitives.WriteUInt16BigEndian(map1.AsSpan(2 * cid), (ushort)(subset ? index1[glyph] : glyph));
            }
            type0[Cos.CIDToGIDMap] = file.Objects.Add(new PdfStream(new()
            {
                [PdfName.Filter] = Cos.FlateDecode,
            }, Deflate(map1)));
        }
        if (options.WriteCidSet && subset)
        {
            // One bit per CID from 0 to maxCid, most significant bit first: maxCid 9 needs two
            // bytes, and CID 9 sets 0x40 in byte 1.
            var bits = new byte[(maxCid + 8) / 8];
            // CID 0 is always marked.
            bits[0] |= 0x80;
            foreach (var cid in glyphs)
            {
                // Under TrueType a CID that resolved to glyph 0 stays unmarked; under CFF every
                // used CID has its own charstring in the program and is marked.
                if (cid.Value != 0 || cff)
                {
                    bits[cid.Key / 8] |= (byte)(0x80 >> cid.Key % 8);
                }
            }
            descriptor[Cos.CIDSet] = file.Objects.Add(new PdfStream(new()
            {
                [PdfName.Filter] = Cos.FlateDecode,
            }, Deflate(bits)));
        }

        // Each CID gets its own W entry "cid [width]", scaled as in the simple path; DW 1000
        // covers CIDs not listed.
        var advances = new PdfArray();
        foreach (var pair in glyphs)
        {
            advances.Add(PdfInteger.Of(pair.Key));
            advances.Add(new PdfArray([PdfInteger.Of(Scaled(replacement.GetAdvanceWidth(pair.Value)))]));
        }
        type0[Cos.FontDescriptor] = file.Objects.Add(descriptor);
        type0[Cos.DW] = PdfInteger.Of(1000);
        type0[Cos.W] = advances;
        if (vertical)
        {
            // Each W2 entry holds the vertical advance (the negated advance height) and the
            // position vector (half the advance width, then the vertical origin), in thousandths
            // of the em; DW2 uses glyph 0's metrics.
            var xw2 = new PdfArray();
            foreach (var pair in glyphs)
            {
                xw2.Add(PdfInteger.Of(pair.Key));
                xw2.Add(new PdfArray(
                    PdfInteger.Of(-Scaled(replacement.GetAdvanceHeight(pair.Value))),
                    PdfInteger.Of(Scaled(replacement.GetAdvanceWidth(pair.Value) / 2d)),
                    PdfInteger.Of(Scaled(replacement.GetVerticalOrigin(pair.Value)))));
            }
            type0[Cos.DW2] = new PdfArray(PdfInteger.Of(Scaled(replacement.GetVerticalOrigin(0))), PdfInteger.Of(-Scaled(replacement.GetAdvanceHeight(0))));
            type0[Cos.W2] = xw2;
        }

        // The decoder's codespace ranges are reused so the new CMaps split byte strings into codes
        // exactly as before.
        var ranges = decoder.Codespaces.ToList();
        // Under Identity the existing encoding is kept since codes are already CIDs; otherwise a
        // new embedded CMap maps each used code to its new CID.
        if (!identity)
        {
            var cmapData = CidCMap(ranges, texts.Select(t => (t.Code, decoder.CodeLength(t.Code), t.Cid)), vertical);
            font[Cos.Encoding] = file.Objects.Add(new PdfStream(new()
            {
                [PdfName.Type] = Cos.CMap,
                [Cos.CMapName] = PdfName.Of(vertical ? "Garrarix-Codes-V" : "Garrarix-Codes-H"),
                [Cos.CIDSystemInfo] = IdentitySystemInfo(),
                [Cos.WMode] = PdfInteger.Of(vertical ? 1 : 0),
                [PdfName.Filter] = Cos.FlateDecode,
            }, Deflate(cmapData)));
        }
        font[PdfName.Type] = PdfName.Font;
        font[PdfName.Subtype] = Cos.Type0;
        font[Cos.BaseFont] = PdfName.Of(postScriptName);
        font[Cos.DescendantFonts] = new PdfArray(file.Objects.Add(type0));
        // ToUnicode lists only codes with non-empty text, written in the file's own code lengths.
        font[Cos.ToUnicode] = file.Objects.Add(new PdfStream(new()
        {
            [PdfName.Filter] = Cos.FlateDecode,
        }, Deflate(CompositeToUnicode(ranges, texts.Where(t => t.Text is { Length: > 0 }).Select(t => (t.Code, decoder.CodeLength(t.Code), t.Text!))))));
        return dropped;
    }

    /// <summary>The glyph a vertical shaper would draw for this text, when the font can do so.</summary>
    private static int VerticalForm(OpenTypeFont font, string text, int glyph)
    {
        // Shapes vertically with basic fallbacks allowed; exactly one non-zero glyph is taken as
        // the vertical form, and any other outcome keeps the horizontal glyph.
        var shaped = OpenTypeShaper.Instance.Shape(font, text.AsSpan(), VerticalShaping);
        return shaped.Count == 1 && shaped[0].GlyphId != 0 ? shaped[0].GlyphId : glyph;
    }

    /// <summary>The CIDSystemInfo an Identity encoding is paired with (§9.7.5.2).</summary>
    private static PdfDictionary IdentitySystemInfo() => new()
    {
        [Cos.Registry] = new PdfString("Adobe"),
        [Cos.Ordering] = new PdfString("Identity"),
        [Cos.Supplement] = PdfInteger.Of(0),
    };

    /// <summary>The encoding CMap that maps each of the file's codes to its new CID.</summary>
    private static byte[] CidCMap(List<(int Length, int Low, int High)> ranges, IEnumerable<(int Code, int Length, int Cid)> codes, bool vertical)
    {
        // The name and WMode follow the writing direction and match the CMapName and WMode that
        // RewriteComposite puts on the stream dictionary.
        var name = vertical ? "Garrarix-Codes-V" : "Garrarix-Codes-H";
        var cmap = new StringBuilder();
        cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        cmap.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> def\n");
        cmap.Append("/CMapName /").Append(name).Append(" def\n/CMapType 1 def\n/WMode ").Append(vertical ? '1' : '0').Append(" def\n");
        AppendCodespace(cmap, ranges);
        // Entries go out in blocks of at most 100, the limit the CMap format sets for each
        // begincidchar block.
        foreach (var chunk in codes.Chunk(100))
        {
            cmap.Append(chunk.Length.ToString(CultureInfo.InvariantCulture)).Append(" begincidchar\n");
            foreach (var (code, length, cid) in chunk)
            {
                cmap.Append(Hex(code, length)).Append(' ').Append(cid.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            cmap.Append("endcidchar\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return Encoding.ASCII.GetBytes(cmap.ToString());
    }

    /// <summary>
    ///   The ToUnicode CMap of a composite font, in the file's own code lengths so that its
    ///   variable-width codes resolve.
    /// </summary>
    private static byte[] CompositeToUnicode(List<(int Length, int Low, int High)> ranges, IEnumerable<(int Code, int Length, string Text)> codes)
    {
        // Same layout as the simple-font ToUnicode, but with the font's own codespace ranges
        // instead of one 00 to FF range.
        var cmap = new StringBuilder();
        cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        cmap.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        cmap.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        AppendCodespace(cmap, ranges);
        foreach (var chunk in codes.Chunk(100))
        {
            cmap.Append(chunk.Length.ToString(CultureInfo.InvariantCulture)).Append(" beginbfchar\n");
            foreach (var (code, length, text) in chunk)
            {
                cmap.Append(Hex(code, length)).Append(" <");
                // Text is written as UTF-16 code units, four hex digits each, so a supplementary
                // character becomes its surrogate pair: U+1F600 gives D83DDE00.
                foreach (var unit in text)
                {
                    cmap.Append(((int)unit).ToString("X4", CultureInfo.InvariantCulture));
                }
                cmap.Append(">\n");
            }
            cmap.Append("endbfchar\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return Encoding.ASCII.GetBytes(cmap.ToString());
    }

    /// <summary>
    /// Codespace ranges are chunked by 100 like the mappings, each range written at its own byte
    /// length.
    /// </summary>
    private static void AppendCodespace(StringBuilder cmap, List<(int Length, int Low, int High)> ranges)
    {
        foreach (var chunk in ranges.Chunk(100))
        {
            cmap.Append(chunk.Length.ToString(CultureInfo.InvariantCulture)).Append(" begincodespacerange\n");
            foreach (var (length, low, high) in chunk)
            {
                cmap.Append(Hex(low, length)).Append(' ').Append(Hex(high, length)).Append('\n');
            }
            cmap.Append("endcodespacerange\n");
        }
    }

    /// <summary>
    /// The code is formatted as eight hex digits and the last 2 × length are kept, so 0x41 at
    /// length 1 gives "&lt;41&gt;" and 0x8140 at length 2 gives "&lt;8140&gt;"; length must lie
    /// between 1 and 4.
    /// </summary>
    private static string Hex(int code, int length) => "<" + ((uint)code).ToString("X8", CultureInfo.InvariantCulture)[(8 - 2 * length)..] + ">";

    /// <summary>A unique glyph name for each program glyph of a <c>Differences</c> encoding.</summary>
    private static List<string> GlyphNames(int[] programGlyphs, string[] texts, int count)
    {
        // Slot n names new glyph n + 1; codes run downward so that when several codes share a
        // glyph, the lowest code's text names it.
        var names = new string[count - 1];
        for (var code = 255; code >= 0; code--)
        {
            if (programGlyphs[code] is not 0 and var glyph)
            {
                var text = texts[code];
                if (text is { Length: > 0 })
                {
                    var ch = char.IsSurrogatePair(text, 0) ? char.ConvertToUtf32(text, 0) : text[0];
                    // BMP characters get uniXXXX names and others uXXXXX, so U+0041 gives
                    // "uni0041" and U+1D400 "u1D400"; a code without text is named after its byte
                    // value, such as "c8F".
                    names[glyph - 1] = ch <= 0xFFFF ? $"uni{ch:X4}" : $"u{ch:X5}";
                }
                else
                {
                    names[glyph - 1] = $"c{code:X2}";
                }
            }
        }
        // A name already taken gets the glyph id as suffix: if glyphs 1 and 3 are both "uni0041",
        // glyph 3 becomes "uni0041.3".
        var used = new HashSet<string>(StringComparer.Ordinal);
        for (var glyph = 0; glyph < names.Length; glyph++)
        {
            if (!used.Add(names[glyph]))
            {
                names[glyph] = $"{names[glyph]}.{glyph + 1}";
                used.Add(names[glyph]);
            }
        }
        return [.. names];
    }

    /// <summary>
    /// Consecutive codes share one starting number, so codes 65, 66 and 70 give [65 /name /name 70
    /// /name], each name being that of the code's new glyph.
    /// </summary>
    private static PdfDictionary Differences(int[] programGlyphs, List<string> names)
    {
        var differences = new PdfArray();
        // Starting at -2 forces a number before the first entry, even when that entry is code 0.
        var previous = -2;
        for (var code = 0; code < 256; code++)
        {
            if (programGlyphs[code] != 0)
            {
                if (code != previous + 1)
                {
                    differences.Add(PdfInteger.Of(code));
                }
                differences.Add(PdfName.Of(names[programGlyphs[code] - 1]));
                previous = code;
            }
        }
        return new()
        {
            [PdfName.Type] = Cos.Encoding,
            [Cos.Differences] = differences,
        };
    }

    /// <summary>
    /// Builds a font descriptor from the replacement's own metrics, scaled by the caller's function
    /// into thousandths of the em.
    /// </summary>
    private static PdfDictionary DescriptorFor(OpenTypeFont replacement, string name, Func<double, int> scale)
    {
        // The Symbolic bit is set for every rewritten font; FixedPitch, Serif and Italic come from
        // the replacement, and ForceBold is never set.
        var flags = 1 << 2
            | (replacement.IsFixedPitch ? FlagFixedPitch : 0)
            | (replacement.IsSerif ? FlagSerif : 0)
            | (replacement.IsItalic ? FlagItalic : 0);
        var box = replacement.BoundingBox;
        var descriptor = new PdfDictionary();
        descriptor.Add(PdfName.Type, Cos.FontDescriptor);
        descriptor.Add(Cos.FontName, PdfName.Of(name));
        descriptor.Add(Cos.Flags, PdfInteger.Of(flags));
        descriptor.Add(Cos.FontBBox, new PdfArray(
            PdfInteger.Of(scale(box.XMin)), PdfInteger.Of(scale(box.YMin)), PdfInteger.Of(scale(box.XMax)), PdfInteger.Of(scale(box.YMax))));
        descriptor.Add(Cos.ItalicAngle, new PdfReal(replacement.ItalicAngle));
        descriptor.Add(Cos.Ascent, PdfInteger.Of(scale(replacement.Ascender)));
        descriptor.Add(Cos.Descent, PdfInteger.Of(scale(replacement.Descender)));
        // A font reporting a cap height of 0 gets its ascender instead.
        descriptor.Add(Cos.CapHeight, PdfInteger.Of(scale(replacement.CapHeight != 0 ? replacement.CapHeight : replacement.Ascender)));
        // 80 marks a regular stroke and 120 a strong one.
        descriptor.Add(Cos.StemV, PdfInteger.Of(replacement.IsBold ? 120 : 80));
        return descriptor;
    }

    /// <summary>Something a PDF name can carry whatever the font calls itself.</summary>
    private static string SafeName(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            // Each character outside printable ASCII, space included, and each PDF delimiter or
            // '#' becomes '-', so "My Font(1)" gives "My-Font-1-".
            builder.Append(ch is > ' ' and < (char)127 && ch is not ('(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%' or '#') ? ch : '-');
        }
        // A name with no characters at all becomes "Embedded".
        return builder.Length == 0 ? "Embedded" : builder.ToString();
    }

    /// <summary>
    /// Every stream written here goes through this helper, and each dictionary marks the result as
    /// FlateDecode.
    /// </summary>
    internal static byte[] Deflate(ReadOnlySpan<byte> data) => RatioCappedDeflate.Compress(data, CompressionLevel.Optimal, PdfLimits.Default);

    /// <summary>The tables worth shipping inside a PDF.</summary>
    private static readonly string[] KeptTables =
    [
        "OS/2", "cvt ", "fpgm", "gasp", "glyf", "head", "hhea", "hmtx",
        "loca", "maxp", "name", "post", "prep",
    ];

    /// <summary>
    /// Used by VerticalForm to ask the shaper for vertical forms.
    /// </summary>
    private static readonly TextShapingOptions VerticalShaping = new() { Vertical = true, AllowBasicShaping = true };

    /// <summary>The code-to-text table of a simple font: one line per code, in code order.</summary>
    internal static byte[] ToUnicode(string?[] texts)
    {
        // Codes with empty text, or text longer than 256 UTF-16 units, get no entry.
        var mapped = new List<(int Code, string Text)>();
        for (var code = 0; code < texts.Length; code++)
        {
            if (texts[code] is { Length: > 0 } text && text.Length <= 256)
            {
                mapped.Add((code, text));
            }
        }
        var cmap = new StringBuilder();
        cmap.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        cmap.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        cmap.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        // Simple-font codes are single bytes, so one codespace range from 00 to FF covers all of
        // them.
        cmap.Append("1 begincodespacerange\n<00> <FF>\nendcodespacerange\n");
        for (var index = 0; index < mapped.Count; index += 100)
        {
            // Mappings go out in blocks of at most 100, the per-block limit of the CMap format.
            var chunk = mapped.Skip(index).Take(100).ToList();
            cmap.Append(chunk.Count.ToString(CultureInfo.InvariantCulture)).Append(" beginbfchar\n");
            foreach (var (code, text) in chunk)
            {
                cmap.Append('<').Append(code.ToString("X2", CultureInfo.InvariantCulture)).Append("> <");
                foreach (var unit in text)
                {
                    cmap.Append(((int)unit).ToString("X4", CultureInfo.InvariantCulture));
                }
                cmap.Append(">\n");
            }
            cmap.Append("endbfchar\n");
        }
        cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return Encoding.ASCII.GetBytes(cmap.ToString());
    }

    /// <summary>
    ///   An SFNT holding the font's <see cref="KeptTables"/>; when code glyphs are given, a symbol
    ///   <c>cmap</c> is added that points each code at the glyph its text calls for.
    /// </summary>
    internal static byte[] WriteProgram(OpenTypeFont font, int[]? glyphs)
    {
        // Only KeptTables present in the font are copied; ordinal sorting puts them in the tag
        // order the SFNT directory needs, so "OS/2" comes before "cmap" because capitals precede
        // lowercase.
        var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var tag in KeptTables)
        {
            if (font.TryGetTableData(tag, out var data))
            {
                tables[tag] = data.ToArray();
            }
        }
        // Composite callers pass null and the program then has no cmap at all.
        if (glyphs is not null)
        {
            tables["cmap"] = SymbolCmap(glyphs);
        }
        return WriteSfnt(tables);
    }

    /// <summary>
    ///   The font restricted to the given glyphs through <see cref="TrueTypeSubsetter"/>, with a
    ///   code-indexed symbol <c>cmap</c> that names the glyph of each code.
    /// </summary>
    internal static byte[] WriteSubset(OpenTypeFont font, IReadOnlyList<int> glyphs, int[] codeGlyphs)
        => TrueTypeSubsetter.Subset(font, glyphs, false, new Dictionary<string, byte[]>
        {
            ["cmap"] = SymbolCmap(codeGlyphs),
        }).Data;

    /// <summary>The six-letter tag that marks a subset of a font.</summary>
    private static string SubsetTag(string name, List<int> glyphs)
    {
        // Six hash-derived letters are enough to tell two subsets of one font apart, and do it
        // deterministically: the same glyphs always get the same tag.
        var hash = 2166136261u;
        // An FNV-1a style hash: each character, then each glyph id and that id shifted right by 8,
        // is XORed in and multiplied by the prime.
        foreach (var ch in name)
        {
            hash = (hash ^ ch) * 16777619u;
        }
        foreach (var glyph in glyphs)
        {
            hash = (hash ^ (uint)glyph) * 16777619u;
            hash = (hash ^ (uint)(glyph >> 8)) * 16777619u;
        }
        var tag = new StringBuilder(6);
        // Each letter is the hash modulo 26 added to 'A', so it is always A to Z; the remaining
        // hash is divided by 26, remixed with the prime and XORed with the glyph count before the
        // next letter.
        for (var index = 0; index < 6; index++)
        {
            tag.Append((char)('A' + hash % 26));
            hash = hash / 26 * 16777619u ^ (uint)glyphs.Count;
        }
        return tag.ToString();
    }

    /// <summary>
    /// Builds a cmap with one Windows Symbol (3,0) format-4 subtable in which character 0xF000 + c
    /// maps to glyphs[c] for each c from 0 to 255; glyphs must hold at least 256 entries.
    /// </summary>
    internal static byte[] SymbolCmap(int[] glyphs)
    {
        // The subtable is 544 bytes: 14 of header, 18 for the two segments' end codes, pad, start
        // codes, deltas and range offsets, and 512 for 256 two-byte glyph ids.
        const int SubtableLength = 544;
        var cmap = new byte[12 + SubtableLength];

        // Header, one (3,0) record, then a format-4 subtable covering 0xF000..0xF0FF.
        var c = cmap.AsSpan();
        // Table version 0 and one encoding record for platform 3, encoding 0, whose subtable
        // starts at offset 12, right after the 4-byte header and the 8-byte record.
        BinaryPrimitives.WriteUInt16BigEndian(c, 0);
        BinaryPrimitives.WriteUInt16BigEndian(c[2..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(c[4..], 3);
        BinaryPrimitives.WriteUInt16BigEndian(c[6..], 0);
        BinaryPrimitives.WriteUInt32BigEndian(c[8..], 12);

        var i = c[12..];
        BinaryPrimitives.WriteUInt16BigEndian(i, 4); // format
        BinaryPrimitives.WriteUInt16BigEndian(i[2..], SubtableLength); // length
        BinaryPrimitives.WriteUInt16BigEndian(i[4..], 0); // language
        BinaryPrimitives.WriteUInt16BigEndian(i[6..], 4); // segCountX2
        // segCountX2 of 4 means two segments, and for two segments searchRange 4, entrySelector 1
        // and rangeShift 0 follow.
        BinaryPrimitives.WriteUInt16BigEndian(i[8..], 4); // searchRange
        BinaryPrimitives.WriteUInt16BigEndian(i[10..], 1); // entrySelector
        BinaryPrimitives.WriteUInt16BigEndian(i[12..], 0); // rangeShift

        // Two segments: 0xF000..0xF0FF through the glyph array, and the mandatory closing 0xFFFF.
        var k = 14;
        BinaryPrimitives.WriteUInt16BigEndian(i[k..], 0xF0FF);
        BinaryPrimitives.WriteUInt16BigEndian(i[(k + 2)..], 0xFFFF);
        k += 6; // end codes and reservedPad
        BinaryPrimitives.WriteUInt16BigEndian(i[k..], 0xF000);
        BinaryPrimitives.WriteUInt16BigEndian(i[(k + 2)..], 0xFFFF);
        k += 4;
        // The first segment's delta is 0 so glyph ids from the array are used unchanged; the
        // closing segment's delta of 1 maps 0xFFFF to glyph 0.
        BinaryPrimitives.WriteInt16BigEndian(i[k..], 0);
        BinaryPrimitives.WriteInt16BigEndian(i[(k + 2)..], 1);
        k += 4;
        // The first range offset of 4 points from its own slot past the second slot to the glyph
        // array, so character 0xF041 reads array entry 0x41.
        BinaryPrimitives.WriteUInt16BigEndian(i[k..], 4);
        BinaryPrimitives.WriteUInt16BigEndian(i[(k + 2)..], 0);

        k += 4;
        // Glyph ids are cast to 16 bits as the format stores them.
        for (var code = 0; code < 256; code++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(i[(k + 2 * code)..], (ushort)glyphs[code]);
        }
        return cmap;
    }

    /// <summary>Writes the table directory and lays the tables out, each padded to four bytes.</summary>
    private static byte[] WriteSfnt(SortedDictionary<string, byte[]> tables)
    {
        // The search fields follow the table count: 14 tables give range 3, searchRange 128,
        // entrySelector 3 and rangeShift 96.
        var entries = tables.Count;
        var range = (int)Math.Floor(Math.Log2(entries));
        var directory = 12 + 16 * entries;
        // Each table is padded to a multiple of four; + binds tighter than &, so a 10-byte table
        // takes 12 bytes.
        var bytes = new byte[directory + tables.Values.Sum(t => t.Length + 3 & ~3)];

        var header = bytes.AsSpan();
        // The version tag always says TrueType outlines, since only glyf-based tables are shipped.
        BinaryPrimitives.WriteUInt32BigEndian(header, 0x00010000); // TrueType outlines
        BinaryPrimitives.WriteUInt16BigEndian(header[4..], (ushort)entries);
        BinaryPrimitives.WriteUInt16BigEndian(header[6..], (ushort)((1 << range) * 16));
        BinaryPrimitives.WriteUInt16BigEndian(header[8..], (ushort)range);
        BinaryPrimitives.WriteUInt16BigEndian(header[10..], (ushort)(entries * 16 - (1 << range) * 16));

        var head = -1;
        var offset = directory;
        var entry = 0;
        foreach (var (tag, data) in tables)
        {
            // checkSumAdjustment sits at byte 8 of head and is zeroed before the table's checksum
            // is taken; the table's offset is kept for the final adjustment.
            if (tag == "head" && data.Length >= 12) // checkSumAdjustment is computed over the whole file below
            {
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), 0);
                head = offset;
            }
            var record = bytes.AsSpan(12 + 16 * entry);
            Encoding.ASCII.GetBytes(tag.AsSpan(), record);
            BinaryPrimitives.WriteUInt32BigEndian(record[4..], Checksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(record[8..], (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(record[12..], (uint)data.Length);
            data.CopyTo(bytes.AsSpan(offset));
            offset += data.Length + 3 & ~3;
            entry++;
        }
        if (head >= 0)
        {
            // Once every table is in place the adjustment becomes 0xB1B0AFBA minus the checksum of
            // the whole file, as the OpenType format defines it.
            BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(head + 8), 0xB1B0AFBA - Checksum(bytes));
        }
        return bytes;
    }

    /// <summary>
    /// Sums the data as big-endian 32-bit words with wrap-around; a trailing partial word is
    /// zero-padded, so bytes 00 00 00 01 02 sum to 0x02000001.
    /// </summary>
    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        var nibble = 0u;
        var index = 0;
        for (; index + 4 <= data.Length; index += 4)
        {
            nibble += BinaryPrimitives.ReadUInt32BigEndian(data[index..]);
        }
        if (index < data.Length)
        {
            Span<byte> trailing = stackalloc byte[4];
            trailing.Clear();
            data[index..].CopyTo(trailing);
            nibble += BinaryPrimitives.ReadUInt32BigEndian(trailing);
        }
        return nibble;
    }
}
