using System.Buffers;
using System.Text;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract.Encodings;
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.TrueType;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Cos = Garrarix.Pdf.Conformance.Cos;
using InstanceBudget = Garrarix.Pdf.Fonts.TrueType.TrueTypeOutlines.InstanceBudget;

namespace Garrarix.Pdf.Redaction;

/// <summary>
/// Adds glyphs to the font subsets already embedded in the file, so
/// replacements can be written in fonts that remain embedded and
/// subsetted rather than rendered in the standard substitute.
/// </summary>
/// <remarks>
/// Only fonts whose own program is present are touched, and only fonts
/// that <see cref="Conformance.ValidationRun"/>'s content scan reports as
/// used somewhere in the file.
/// </remarks>
internal sealed class SubsetExtender
{
    /// <summary>How close the measured width of a replacement must be to the advances the glyphs were chosen to use.</summary>
    private const double WidthTolerance = 0.002;

    private readonly PdfDocument _document;
    private readonly PdfReplaceOptions _options;
    /// <summary>
    /// Keyed by object identity, so two separate dictionaries with equal contents get separate
    /// entries.
    /// </summary>
    private readonly Dictionary<PdfDictionary, FontEntry> _fonts = new(ReferenceEqualityComparer.Instance);
    private readonly List<(FontEntry Font, string Text, NewCode Value)> _log = [];

    private ValidationRun? _run;

    public SubsetExtender(PdfDocument document, PdfReplaceOptions options)
    {
        _document = document;
        _options = options;
    }

    /// <summary>
    /// Returns the code bytes that draw <paramref name="rune"/>
    /// in <paramref name="font"/>'s subset, adding a glyph and a code to
    /// the subset when it does not already have that text available.
    /// </summary>
    public bool TryEncode(TextFont font, Rune rune, out byte[] code, out double advance, out bool added, out PdfReplaceSkipReason failure)
    {
        code = [];
        advance = 0;
        added = false;
        failure = PdfReplaceSkipReason.FontNotExtendable;
        if(font.Dictionary == null)
        {
            return false;
        }
        if(!_fonts.TryGetValue(font.Dictionary, out var entry))
        {
            entry = Prepare(font.Dictionary, font);
            _fonts[font.Dictionary] = entry;
        }
        if(entry.Failure != default)
        {
            failure = entry.Failure;
            return false;
        }
        // A supplementary-plane rune becomes a two-char surrogate string.
        var text = rune.ToString();

        // Anything the font already draws wins over adding a new code, so
        // a second request for the same text reuses its first code.
        if(entry.Existing.TryGetValue(text, out var existing))
        {
            code = Bytes(existing, font.CodeLength(existing));
            advance = font.GetWidth(existing);
            return true;
        }
        var program = entry.Program;
        if(!entry.Added.TryGetValue(text, out var value))
        {
            var glyph = program.GetGlyphId(rune.Value);
            // Glyph 0 is the notdef glyph, so the program cannot draw this character.
            if(glyph == 0)
            {
                failure = PdfReplaceSkipReason.MissingGlyphs;
                return false;
            }
            var next = entry.NextCode(text);
            // Running out of free codes leaves the failure as FontNotExtendable.
            if(next is not { } candidate)
            {
                return false;
            }
            value = candidate;
            entry.Added[text] = value;
            entry.AddedGlyphs[value] = glyph;
            _log.Add((entry, text, value));
        }
        code = Bytes(value.Code, value.Length);
        // Advance in em fractions: 600 units at 2048 units per em gives about 0.293.
        advance = (double)program.GetAdvanceWidth(entry.AddedGlyphs[value]) / program.UnitsPerEm;
        added = true;
        return true;
    }

    public int Mark() => _log.Count;

    public void Rollback(int mark)
    {
        // Entries are released newest first, each freeing its code for later requests; a mark at
        // or beyond the log's length releases nothing.
        for(var i = _log.Count - 1; i >= mark; i--)
        {
            var (font, text, value) = _log[i];
            font.Release(text, value);
        }
        if(mark < _log.Count)
        {
            _log.RemoveRange(mark, _log.Count - mark);
        }
    }

    /// <summary>Rewrites every font that gained codes and is actually written in place.</summary>
    public void Apply(IReadOnlyList<ReplaceTarget> targets)
    {
        // Only codes written in place by an edited operator need glyphs.
        var written = new HashSet<(PdfDictionary Font, string Code)>();
        foreach(var target in targets)
        {
            if(!target.IsWrittenInPlace || !target.ExtendsFont)
            {
                continue;
            }
            if(target.Font?.Dictionary is not { } dictionary)
            {
                continue;
            }
            foreach(var piece in target.Pieces.OfType<byte[]>())
            {
                written.Add((dictionary, Convert.ToHexString(piece)));
            }
        }
        foreach(var (dictionary, font) in _fonts)
        {
            // Codes are compared as hex strings because byte arrays compare by reference. A code
            // handed out but never written in place is left out of the rewrite.
            var drawn = font.Added
                .Where(pair => written.Contains((dictionary, Convert.ToHexString(Bytes(pair.Value.Code, pair.Value.Length)))))
                .ToList();
            // Failed entries have an empty Added map, so they always stop here and their unset Use
            // and Program are never reached.
            if(drawn.Count == 0)
            {
                continue;
            }
            // Starting from Kept leaves every code already in the file on its matched glyph.
            var glyphs = new Dictionary<int, int>(font.Kept);
            var text = new Dictionary<int, string>();
            foreach(var (name, value) in drawn)
            {
                glyphs[value.Code] = font.AddedGlyphs[value];
                text[value.Code] = name;
                // The new codes join the font's used set before the rewrite.
                font.Use.Codes.Add(value.Code);
            }
            var fix = new PdfFontFixOptions { BareCff = font.BareCff, WriteCidSet = font.HasCidSet };
            PdfFonts.RewriteWithGlyphs(_document.File, font.Use, font.Program, new FontGlyphChoice(glyphs, text), fix);
        }
    }

    private static byte[] Bytes(int code, int length)
    {
        var bytes = new byte[length];
        // Big-endian and cut to length: code 0x1234 at length 2 gives 0x12 0x34, and at length 1
        // only 0x34.
        for(var i = length - 1; i >= 0; i--)
        {
            bytes[i] = (byte)code;
            code >>= 8;
        }
        return bytes;
    }

    /// <summary>
    /// A code added to a subset and its length in bytes. Equality and
    /// hashing are value based, so the glyph recorded against a code can
    /// be looked up again.
    /// </summary>
    private readonly record struct NewCode(int Code, int Length);

    private FontEntry Prepare(PdfDictionary dictionary, TextFont font)
    {
        if(_run == null)
        {
            // The content scan runs once, on first use, and is shared by every font.
            _run = new ValidationRun(_document.File, 100, false);
        }
        // Vertical fonts and fonts the scan found in no content are not extended.
        if(font.IsVertical || !_run.Content.Fonts.TryGetValue(dictionary, out var use))
        {
            return FontEntry.Failed(PdfReplaceSkipReason.FontNotExtendable);
        }
        var info = PdfFonts.Describe(use);
        var embedded = EmbeddedGlyphs.Load(dictionary, info);
        if(embedded == null)
        {
            return FontEntry.Failed(PdfReplaceSkipReason.FontNotExtendable);
        }

        // The supplied programs first, then whatever the provider returns
        // for this font.
        var candidates = _options.OriginalFonts.ToList();
        if(_options.OriginalFontProvider != null)
        {
            var request = PdfFonts.Request(dictionary, info);
            if(_options.OriginalFontProvider(request) is { } supplied)
            {
                candidates.Add(supplied);
            }
        }
        // Candidates are tried in order and the first that passes both checks wins.
        foreach(var candidate in candidates)
        {
            try
            {
                if(!IsUsable(candidate, info, embedded))
                {
                    continue;
                }
                if(TryMatchGlyphs(candidate, use, font, embedded) is { } kept)
                {
                    return new FontEntry(use, font, candidate, kept, info, dictionary);
                }
            }
            catch(Exception exception) when (exception is not OutOfMemoryException)
            {
                // A program that fails part-way matches nothing.
            }
        }
        // Reached when no candidate qualifies, including when every one threw.
        return FontEntry.Failed(PdfReplaceSkipReason.NoMatchingFontProgram);
    }

    /// <summary>
    /// A candidate must have the embedded program's outline format, allow
    /// embedding unless restrictions are ignored, not be a variation
    /// instance, and carry the font's name as its PostScript or full name.
    /// </summary>
    private bool IsUsable(OpenTypeFont candidate, PdfFontInfo info, EmbeddedGlyphs embedded)
    {
        // The program must match what the file embeds: OpenType files
        // carry outlines in either table format, and a candidate whose
        // outlines differ from the embedded program would draw a different
        // shape for every glyph it was then asked to supply.
        var format = embedded.NeedsCff
            ? candidate.OutlineFormat == FontOutlineFormat.Cff
            : candidate.OutlineFormat == FontOutlineFormat.TrueType;
        // Any restricted-license bit rejects the candidate unless the options waive restrictions.
        var permitted = _options.IgnoreEmbeddingRestrictions || (candidate.EmbeddingPermissions & FontEmbeddingPermissions.Restricted) == 0;
        var wanted = Normalize(info.Name);
        return format
            && permitted
            && !candidate.IsInstance
            && (Normalize(candidate.PostScriptName) == wanted || Normalize(candidate.FullName) == wanted);
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, upper-cased: "Arial-BoldMT" and "Arial Bold MT" both
    /// become "ARIALBOLDMT".
    /// </summary>
    private static string Normalize(string name) => new string(name.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Decides, code by code, whether this face draws exactly what the
    /// file's own program draws; the codes that stay keep their original
    /// glyphs, so everything already on the page is unchanged.
    /// </summary>
    /// <remarks>
    /// Width is the outer gate, not the whole decision: the outlines are
    /// compared too, but only for glyphs whose width already matches.
    /// </remarks>
    private static Dictionary<int, int>? TryMatchGlyphs(OpenTypeFont candidate, FontUse use, TextFont font, EmbeddedGlyphs embedded)
    {
        var codes = use.Codes;
        Dictionary<long, List<int>>? shapes = null;
        var kept = new Dictionary<int, int>(codes.Count);
        var cff = candidate.Core.Cff;
        foreach(var code in codes)
        {
            var text = font.GetText(code);
            var width = font.GetWidth(code);

            // Widths are in em fractions, so the 0.002 tolerance is 2 units at 1000 units per em;
            // an advance of 556 at 1000 units per em matches a width of 0.556.
            bool Matches(int glyph) => Math.Abs((double)candidate.GetAdvanceWidth(glyph) / candidate.UnitsPerEm - width) <= WidthTolerance;

            var needed = embedded.GlyphOf(code, font, text);
            if(needed == 0)
            {
                // Kept at 0 so the code's text is never entered in Existing.
                kept[code] = 0; // Runs that draw nothing in the file draw nothing here.
                continue;
            }
            // What the candidate draws for the same code: its own cmap
            // through the decoded text, then the width it puts there.
            var offered = text is { Length: > 0 } && Rune.DecodeFromUtf16(text, out var rune, out var consumed) == OperationStatus.Done && consumed == text.Length
                ? candidate.GetGlyphId(rune.Value)
                : 0;
            // A program-neutral code (embedded CFF) can only be verified
            // from the candidate's cmap: fingerprinting the same index
            // against the candidate's other glyphs finds nothing.
            if(needed < 0)
            {
                // One unmatched code rejects the whole candidate, because every code must keep its
                // original drawing.
                if(offered == 0 || !Matches(offered))
                {
                    return null;
                }
                kept[code] = offered;
                continue;
            }
            var outline = embedded.Outline(needed);
            if(offered != 0 && Matches(offered) && EmbeddedGlyphs.Fingerprint(candidate, cff, offered) == outline)
            {
                kept[code] = offered; // the common case: the producer's own program
                continue;
            }
            // Not drawn by the offered glyph: find one that is — a glyph
            // with the same shape under another index. The shape map is
            // built only once a code needs it.
            if(shapes == null)
            {
                shapes = IndexOutlines(candidate, cff);
            }
            // The first glyph of that shape whose width also matches is taken.
            var index = shapes.TryGetValue(outline, out var shapeGlyphs) ? shapeGlyphs.FindIndex(Matches) : -1;
            if(index < 0)
            {
                return null;
            }
            kept[code] = shapeGlyphs![index];
        }
        return kept;
    }

    /// <summary>Outline fingerprints of every glyph the candidate draws, grouped by shape.</summary>
    private static Dictionary<long, List<int>> IndexOutlines(OpenTypeFont font, CffFont? cff)
    {
        var shapes = new Dictionary<long, List<int>>();
        var budget = EmbeddedGlyphs.FontBudget();
        // Glyph 0, the notdef glyph, is never indexed.
        for(var glyph = 1; glyph < font.GlyphCount; glyph++)
        {
            var fingerprint = EmbeddedGlyphs.Fingerprint(font, cff, glyph, budget);
            if(!shapes.TryGetValue(fingerprint, out var list))
            {
                shapes[fingerprint] = list = [];
            }
            list.Add(glyph);
        }
        return shapes;
    }

    /// <summary>One font's codes, text and the codes still free for new glyphs.</summary>
    private sealed class FontEntry
    {
        private readonly HashSet<int> _taken;
        private readonly TextFont? _font;

        private FontEntry(PdfReplaceSkipReason failure)
        {
            Failure = failure;
            _taken = [];
        }

        public FontEntry(FontUse use, TextFont font, OpenTypeFont program, Dictionary<int, int> kept, PdfFontInfo info, PdfDictionary dictionary)
        {
            Use = use;
            Program = program;
            Kept = kept;
            _font = font;
            var taken = new HashSet<int>();
            // Every code the file already uses is taken, so added codes never collide with them.
            foreach(var code in use.Codes)
            {
                taken.Add(code);
            }
            _taken = taken;
            BareCff = info.Program is PdfFontProgramFormat.Type1 or PdfFontProgramFormat.Cff;
            HasCidSet = EmbeddedFontProgram.Descriptor(dictionary)?.ContainsKey(Cos.CIDSet) ?? false;
            // The lowest code that draws a text is the one reused for it.
            foreach(var code in use.Codes.Order())
            {
                var text = font.GetText(code);
                // Only codes matched to a real glyph are reused; ascending order makes TryAdd keep
                // the lowest code for each text.
                if(text is { Length: > 0 } && kept.GetValueOrDefault(code) != 0)
                {
                    Existing.TryAdd(text, code);
                }
            }
        }

        public Dictionary<int, int> Kept { get; } = [];

        public Dictionary<string, int> Existing { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, NewCode> Added { get; } = new(StringComparer.Ordinal);

        public Dictionary<NewCode, int> AddedGlyphs { get; } = [];

        public PdfReplaceSkipReason Failure { get; }

        public FontUse Use { get; }

        public OpenTypeFont Program { get; }

        public bool BareCff { get; }

        public bool HasCidSet { get; }

        public static FontEntry Failed(PdfReplaceSkipReason failure) => new(failure);

        public void Release(string text, NewCode value)
        {
            Added.Remove(text);
            AddedGlyphs.Remove(value);
            // Freeing the code lets NextCode hand it out again.
            _taken.Remove(value.Code);
        }

        public NewCode? NextCode(string text)
        {
            var next = _font!.IsComposite ? CompositeCode() : SimpleCode(text);
            if(next is { } value)
            {
                _taken.Add(value.Code);
            }
            return next;
        }

        private NewCode? SimpleCode(string text)
        {
            // A free code whose encoding already names the text is preferred.
            for(var code = 0; code < 256; code++)
            {
                // Code 32 is never reused, for the same word-spacing reason; reusing a code whose
                // encoding already names the text keeps text extraction correct.
                if(code != ' ' && !_taken.Contains(code) && _font!.GetText(code) == text)
                {
                    return new NewCode(code, 1);
                }
            }
            // Fallback runs from 255 down to 33, so codes 0 to 32 are never handed out here; null
            // once all of 33 to 255 are taken.
            for(var code = 255; code > ' '; code--)
            {
                if(!_taken.Contains(code))
                {
                    return new NewCode(code, 1);
                }
            }
            return null;
        }

        private NewCode? CompositeCode()
        {
            foreach(var (length, low, high) in _font!.Codespaces)
            {
                if(length > 2)
                {
                    continue;
                }
                // Starting at 1 keeps code 0 out of every range.
                for(var code = Math.Max(low, 1); code <= high; code++)
                {
                    // Two-byte ranges bound each byte separately.
                    if(length != 1 && ((code & 0xFF) < (low & 0xFF) || (code & 0xFF) > (high & 0xFF)))
                    {
                        continue;
                    }
                    // Single-byte code 32 is skipped because PDF word spacing applies to it.
                    if(length == 1 && code == ' ')
                    {
                        continue;
                    }
                    if(!_taken.Contains(code))
                    {
                        return new NewCode(code, length);
                    }
                }
            }
            return null;
        }
    }

    /// <summary>One font's worth of drawing, already open: the glyphs the file itself must draw with.</summary>
    private sealed class EmbeddedGlyphs
    {
        private readonly EmbeddedFontProgram? _openType;
        private readonly CffFont? _cff;
        private readonly Type1FontProgram? _type1;
        private readonly NamedGlyphProgram? _named;
        private readonly BaseEncoding? _baseEncoding;
        private readonly Dictionary<int, string> _differences = [];
        private readonly bool _composite;
        private readonly bool _cidKeyed;
        private readonly bool _viaCidMap;
        private readonly Dictionary<int, int>? _glyphByCid;

        private readonly InstanceBudget _budget = FontBudget();

        private EmbeddedGlyphs(EmbeddedFontProgram? openType, CffFont? cff, bool composite, bool viaCidMap, NamedGlyphProgram? named = null, PdfDictionary? font = null)
        {
            _openType = openType;
            _cff = cff;
            _composite = composite;
            _viaCidMap = viaCidMap;
            _type1 = named as Type1FontProgram;
            if(!composite && named != null && !named.IsCidKeyed && font != null)
            {
                _named = named;
                // Named glyphs are resolved through the font's own
                // /Encoding (its differences, else its base encoding).
                var encoding = font.Get(Cos.Encoding)?.Resolve();
                if(encoding is PdfDictionary dictionary)
                {
                    _differences = FontProgramRules.Differences(dictionary);
                    encoding = dictionary.Get(Cos.BaseEncoding)?.Resolve();
                }
                _baseEncoding = Cos.Text(encoding) switch
                {
                    "StandardEncoding" => BaseEncoding.Standard,
                    "WinAnsiEncoding" => BaseEncoding.WinAnsi,
                    "MacRomanEncoding" => BaseEncoding.MacRoman,
                    _ => null
                };
            }
            _cidKeyed = cff?.IsCidKeyed == true;
            if(_cidKeyed)
            {
                int[] cids = [.. cff!.ReadCids()];
                _glyphByCid = new Dictionary<int, int>(cids.Length);
                for(var i = 0; i < cids.Length; i++)
                {
                    // The charset maps glyph index to CID; inverting it with TryAdd keeps the
                    // lowest glyph for a repeated CID.
                    _glyphByCid.TryAdd(cids[i], i);
                }
            }
        }

        /// <summary>True when the embedded program is CFF, so only CFF candidates can match it.</summary>
        public bool NeedsCff => _cff != null || _type1 != null;

        /// <summary>Null when the program cannot be opened; the font is then out of reach.</summary>
        public static EmbeddedGlyphs? Load(PdfDictionary dictionary, PdfFontInfo info)
        {
            try
            {
                var composite = info.Subtype == "Type0";
                var cidFont = composite
                    && Conformance.Cos.Text(EmbeddedFontProgram.Descendant(dictionary)?.Get(PdfName.Subtype)) == "CIDFontType2";
                switch(info.Program)
                {
                    case PdfFontProgramFormat.TrueType or PdfFontProgramFormat.OpenType:
                    {
                        var program = EmbeddedFontProgram.Load(dictionary);
                        if(program == null)
                        {
                            return null;
                        }
                        // A simple font with CFF outlines and no cmap is resolved by glyph name
                        // through its CFF table.
                        var named = !composite && program.Font.Core.Cff != null && program.Cmap == null && program.Font.TryGetTableData("CFF ", out var data)
                            ? CffFontProgram.TryLoad(data.ToArray())
                            : null;
                        return new EmbeddedGlyphs(program, program.Font.Core.Cff, composite, cidFont, named, dictionary);
                    }
                    case PdfFontProgramFormat.Cff:
                    {
                        var stream = EmbeddedFontProgram.Descriptor(dictionary).GetStream(Cos.FontFile3);
                        var program = CffFontProgram.TryLoad(stream.ReadDecoded());
                        return program == null ? null : new EmbeddedGlyphs(null, program.Cff, composite, false, program, dictionary);
                    }
                    case PdfFontProgramFormat.Type1:
                    {
                        var stream = EmbeddedFontProgram.Descriptor(dictionary).GetStream(Cos.FontFile);
                        // Length1 gives the length of the program's cleartext part; Type1 programs
                        // in composite fonts are not opened.
                        var program = composite ? null : Type1FontProgram.TryLoad(stream.ReadDecoded(), stream.Dictionary.GetInt(Cos.Length1, 0));
                        return program == null ? null : new EmbeddedGlyphs(null, null, composite, false, program, dictionary);
                    }
                    default:
                        return null;
                }
            }
            catch(Exception exception) when (exception is not OutOfMemoryException)
            {
                return null;
            }
        }

        /// <summary>
        /// One budget shared across a whole comparison, so pathological
        /// repeated subroutine references or expanding composite glyphs
        /// cannot multiply the per-glyph allowance over a large code set.
        /// </summary>
        public static InstanceBudget FontBudget() => new(64 * 1024 * 1024, "The font's glyphs expand to too many points to compare their outlines.");

        /// <summary>
        /// With no shared budget, each glyph gets its own allowance of 1,048,576.
        /// </summary>
        public static long Fingerprint(OpenTypeFont font, CffFont? cff, int glyph, InstanceBudget? budget = null) =>
            cff == null ? Fingerprint(font, glyph, budget ?? new InstanceBudget(1024 * 1024)) : Fingerprint(cff, glyph);

        /// <summary>
        /// The embedded program's glyph for a code; -1 when only the
        /// candidate's cmap can decide which character the code draws.
        /// </summary>
        public int GlyphOf(int code, TextFont font, string? text)
        {
            if(_composite)
            {
                var cid = font.GetCid(code);
                // CIDFontType2 goes through its CID-to-glyph map, with a negative result becoming
                // 0; CID-keyed CFF goes through the charset, with 0 for an unknown CID; otherwise
                // the CID is the glyph index. A result of 0 means the code draws nothing.
                return _viaCidMap ? Math.Max(_openType?.CidGlyph(cid) ?? -1, 0) : _cidKeyed ? _glyphByCid!.GetValueOrDefault(cid) : cid;
            }
            if(_named != null)
            {
                return NamedGlyph(code);
            }
            // The offered cmap decides for CFF files, whose own index would
            // compare routines without naming the character.
            return _cff != null && _openType?.Cmap == null ? -1 : _openType!.SimpleGlyph(code, text);
        }

        public long Outline(int glyph) =>
            _type1 == null ? (_cff == null ? Fingerprint(_openType!.Font, glyph, _budget) : Fingerprint(_cff, glyph)) :
                glyph >= _type1.GlyphCount ? new OutlineHash().Value : OutlineHash.Of(_type1.Outline(glyph));

        private int NamedGlyph(int code)
        {
            // Differences override the base encoding; without a base encoding the program's
            // built-in encoding decides.
            var glyph = _differences.TryGetValue(code, out var name)
                ? _named!.GlyphForName(name)
                : _baseEncoding is { } encoding ? _named!.GlyphForText(GlyphList.Decode(encoding, code)) : _named!.BuiltInGlyph(code);
            // A name or code that resolves outside the program becomes -1, leaving the choice to
            // the candidate's cmap.
            return glyph >= 0 && glyph < _named!.GlyphCount ? glyph : -1;
        }

        /// <summary>Fingerprint of a CFF glyph's charstring outline.</summary>
        private static long Fingerprint(CffFont cff, int glyph)
        {
            if(glyph < cff.GlyphCount)
            {
                return OutlineHash.Of(new CharStringInterpreter(cff).Outline(glyph));
            }
            return new OutlineHash().Value;
        }

        private static long Fingerprint(OpenTypeFont font, int glyph, InstanceBudget budget)
        {
            var hash = new OutlineHash();
            if(glyph < font.GlyphCount)
            {
                // The composite-instance budget is caller-scoped: one codepoint can
                // map to a large composite glyph, and sampling the whole cmap
                // otherwise multiplies the per-glyph allowance by its size.
                var outline = font.GetGlyphOutline(glyph, budget);
                foreach(var verb in outline.Verbs)
                {
                    hash.Add((byte)verb);
                }
                foreach(var point in outline.Points)
                {
                    hash.Add(point.X);
                    hash.Add(point.Y);
                }
            }
            return hash.Value;
        }
    }

    /// <summary>Accumulates an FNV-1a hash over quantized values, one byte at a time.</summary>
    private struct OutlineHash
    {
        public OutlineHash()
        {
            // The 64-bit FNV-1a offset basis. An empty outline and an out-of-range glyph both hash
            // to exactly this value.
            Value = unchecked((long)14695981039346656037);
        }

        public long Value
        {
            readonly get;
            private set;
        }

        /// <summary>
        /// Hashes outline records, leaving out lines that return to the
        /// subpath start and degenerate closing lines, and emitting a
        /// moveto only once something is drawn from it.
        /// Coordinates quantized to 1/16 unit: far below any measurable
        /// width or rasterization difference, coarse enough to absorb
        /// outline-conversion rounding between equal curves.
        /// </summary>
        public static long Of(List<double> records)
        {
            var hash = new OutlineHash();
            var current = 0d;
            var previousY = 0d;
            var subpathStart = 0d;
            var subpathStartY = 0d;
            var haveCurrent = false;
            var i = 0;
            while(i < records.Count)
            {
                var code = (int)records[i];
                // Records are a verb code followed by coordinates: code 2 carries three points (7
                // values), every other code one point (3 values). A truncated last record ends the
                // hash.
                var span = code == 2 ? 7 : 3;
                if(i + span > records.Count)
                {
                    break;
                }
                var end = i + span;
                var x = records[end - 2];
                var y = records[end - 1];
                if(code == 0)
                {
                    haveCurrent = true;
                    subpathStart = x;
                    subpathStartY = y;
                    i = end;
                    continue;
                }
                // A line that ends its subpath (last record, or followed by a moveto) back at the
                // point the subpath started is dropped, so explicitly and implicitly closed
                // contours hash alike.
                var degenerate = !haveCurrent && Same(x, current) && Same(y, previousY) && (end >= records.Count || (int)records[end] == 0);
                // A line ending where the previous point was has zero length and is skipped, as is
                // the degenerate closing line above; either way the current point is still
                // advanced.
                if(code == 1 && ((Same(x, subpathStart) && Same(y, subpathStartY)) || degenerate))
                {
                    subpathStart = x;
                    subpathStartY = y;
                    i = end;
                    continue;
                }
                // A pending moveto is hashed just before the first segment drawn from it, so
                // consecutive movetos and a trailing moveto with nothing after it add nothing.
                if(haveCurrent)
                {
                    hash.Add(0);
                    hash.Add(subpathStart);
                    hash.Add(subpathStartY);
                    current = subpathStart;
                    previousY = subpathStartY;
                    haveCurrent = false;
                }
                for(var k = i; k < end; k++)
                {
                    hash.Add(records[k]);
                }
                subpathStart = x;
                subpathStartY = y;
                i = end;
            }
            return hash.Value;
        }

        /// <summary>
        /// Equal at 1/16 unit: 10.03 and 10.0 both round to 160.
        /// </summary>
        private static bool Same(double a, double b) => Math.Round(a * 16) == Math.Round(b * 16);

        public void Add(double value)
        {
            // Quantized to 1/16 unit, for example 12.53 becomes round(200.48) = 200.
            var quantized = (long)Math.Round(value * 16);
            for(var i = 0; i < 8; i++)
            {
                // The 64-bit FNV-1a prime; each of the eight bytes is mixed in low byte first, and
                // the multiply is meant to wrap.
                Value = unchecked((Value ^ (quantized & 0xFF)) * 1099511628211);
                quantized >>= 8;
            }
        }
    }
}
