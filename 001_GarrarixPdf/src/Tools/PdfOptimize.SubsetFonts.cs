using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Subsetting;
using Garrarix.Pdf.Fonts.TrueType;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

/// <summary>Makes a PDF smaller; among other things, merges embedded fonts that draw the
/// same glyphs into one subset.</summary>
public static partial class PdfOptimize
{
    /// <summary>What a code draws: its glyph, that glyph's outline fingerprint and advance,
    /// the width the font's tables give, its vertical metrics, its text and its path.</summary>
    private readonly partial record struct CodeEntry(int Glyph, long Outline, int Advance, long Width, VerticalMetrics Vertical, string? Text, GlyphShape? Path)
    {
        /// <summary>
        /// Shows leaves out the glyph number and path, so fonts that number the same outline
        /// differently still match. SameAs adds the path check because fingerprints can collide.
        /// </summary>
        public (long, int, long, VerticalMetrics, string?) Shows => (Outline, Advance, Width, Vertical, Text);

        public bool SameAs(CodeEntry other)
            => Shows == other.Shows
               && (ReferenceEquals(Path, other.Path) || Path != null && other.Path != null && Path.SameAs(other.Path));
    }

    private sealed class SubsetFont
    {
        private SubsetFont(PdfDictionary font, int number, bool composite, bool vertical, string key, EmbeddedFontProgram program,
            OutlineGlyphs glyphs, TextFont text, IEnumerable<int> codes)
        {
            Font = font;
            Number = number;
            Composite = composite;
            Vertical = vertical;
            Key = key;
            Program = program;
            Glyphs = glyphs;
            Text = text;
            // Codes is filled from Scanned but is a set of its own, so changes to one do not reach
            // the other. Duplicate codes collapse to one.
            var scanned = new HashSet<int>();
            foreach (var code in codes) scanned.Add(code);
            Scanned = scanned;
            var seen = new HashSet<int>();
            foreach (var code in Scanned) seen.Add(code);
            Codes = seen;
        }

        /// <summary>
        /// Reads a font that may be merged: a TrueType, Type 1 or Type 0 font whose base name carries a
        /// subset tag, with an embedded program read either as named or CID-keyed outlines (Type 1, CFF)
        /// or as TrueType glyphs. Null for any other. Fonts merge only within one key: subtype, base name,
        /// program kind and, for a Type 0 font, its encoding's name.
        /// </summary>
        public static SubsetFont? TryRead(PdfDictionary font, int number, IEnumerable<int> codes)
        {
            PdfName? subtype = font.GetName(PdfName.Subtype);
            if (!(Cos.TrueType.Equals(subtype) || Cos.Type0.Equals(subtype) || Cos.Type1.Equals(subtype)))
                return null;
            // A subset tag is six capital letters and a '+', as HasSubsetPairs reads it.
            string? name = Cos.Text(font.Get(Cos.BaseFont));
            if (name is null || name.Length <= 7 || name[6] != '+' || name.AsSpan(0, 6).ContainsAnyExceptInRange('A', 'Z'))
                return null;
            bool composite = Cos.Type0.Equals(subtype);
            // An embedded CMap is not compared, so only a named encoding can be shared.
            string? encoding = composite ? Cos.Text(font.Get(Cos.Encoding)) : string.Empty;
            if (encoding is null)
                return null;
            try
            {
                OutlineGlyphs? glyphs = OutlineGlyphs.Load(font, composite);
                // TrueType glyphs are merged by TrueTypeSubsetter, which takes glyf outlines only.
                EmbeddedFontProgram? program = glyphs is null ? EmbeddedFontProgram.Load(font) : null;
                if (glyphs is null && (program is null || program.Font.Core.Cff is not null))
                    return null;
                TextFont text = TextFont.Load(font, []);
                string key = $"{subtype}|{name[7..]}|{(glyphs is null ? "glyf" : "outlines")}|{encoding}";
                return new SubsetFont(font, number, composite, text.IsVertical, key, program!, glyphs!, text, codes);
            }
            catch (Exception e) when (e is InvalidDataException or InvalidOperationException or ArgumentException
                or IndexOutOfRangeException or NotSupportedException or FormatException)
            { return null; }
        }

        public PdfDictionary Font { get; }
        public PdfDictionary Descriptor => EmbeddedFontProgram.Descriptor(Font);
        public int Number { get; }
        public bool Composite { get; }
        public bool Vertical { get; }
        public string Key { get; }
        public EmbeddedFontProgram? Program { get; }
        public OutlineGlyphs? Glyphs { get; }
        public TextFont Text { get; }
        public HashSet<int> Scanned { get; }
        public HashSet<int> Codes { get; }
        public HashSet<int> Seen { get; } = new();

        public Dictionary<int, CodeEntry> Entries { get; } = new();
        public Dictionary<int, GlyphShape?> Outlines { get; } = new(); // one copy of each glyph, for matching outlines
        public Dictionary<string, HashSet<long>> TextOutlines { get; } = new(StringComparer.Ordinal); // the outlines drawn as each string (one or two characters long)

        private (Dictionary<int, VerticalMetrics> Metrics, double FallbackWidth, double Default) _vertical;
        public bool Broken { get; set; }

        /// <summary>Reads every code used into the glyph it draws, that glyph's outline and
        /// advance, the width the font's tables give and the text it stands for. The outlines
        /// are read through one allowance so glyphs that expand without limit stop the
        /// subsetting rather than the process. False when the program or a metric cannot be read.</summary>
        public bool ReadEntries()
        {
            // One allowance covers every glyph read in this call, so it bounds the total for the
            // font, not each glyph.
            var budget = new TrueTypeOutlines.InstanceBudget(64 * 1024 * 1024, "The font's glyphs expand to too many points to compare their outlines.");
            // Vertical metrics for every used CID are read before the loop so that VerticalOf can
            // look each code up.
            try
            {
                if (Vertical)
                    _vertical = VerticalMetrics.Read(EmbeddedFontProgram.Descendant(Font), Codes.Select(Text.GetCid));
                foreach (var code in Codes)
                {
                    string? text = Text.GetText(code);
                    int glyph;
                    if (Glyphs != null)
                        glyph = Glyphs.Glyph(code, Text);
                    else
                    {
                        glyph = Composite ? Program!.CidGlyph(Text.GetCid(code)) : Program!.SimpleGlyph(code, text);
                        if (glyph < 0 || glyph >= Program.Font.GlyphCount) glyph = 0; // a code that points past the font's glyphs draws nothing
                    }

                    long outline = 0;
                    int advance = 0;
                    GlyphShape? path = null;
                    // Glyph 0 keeps a zero outline, a zero advance and a null path, and it adds no
                    // text outline. Codes that draw nothing therefore differ only by width,
                    // vertical metrics and text.
                    if (glyph != 0)
                    {
                        // Each glyph is read once and its shape reused. Codes that draw one glyph
                        // share the same instance, and SameAs matches them by reference.
                        if (!Outlines.TryGetValue(glyph, out path))
                            Outlines[glyph] = path = Glyphs?.Shape(glyph) ?? GlyphShape.FromPath(Program!.Font.GetGlyphOutline(glyph, budget));
                        advance = Glyphs?.Advance(glyph) ?? Program!.Font.GetAdvanceWidth(glyph);
                        outline = path!.Hash(advance);
                        if (text != null && text.Length is > 0 and <= 2)
                        {
                            // Two codes are merged only when every string they may stand for draws the same outline.
                            if (!TextOutlines.TryGetValue(text, out var drawn)) TextOutlines[text] = drawn = new HashSet<long>();
                            drawn.Add(outline);
                        }
                    }

                    double width = Text.GetWidth(code) * 1000;
                    // Width holds thousandths of a glyph unit, so small differences still tell
                    // entries apart. A GetWidth of 0.5123456 gives a width of 512.3456, which is
                    // stored as 512346; Write divides by 1000 to get 512.346 back.
                    Entries[code] = new CodeEntry(glyph, outline, advance, (long)Math.Round(width * 1000), VerticalOf(code, width), text, path);
                }
                return true;
            }
            catch (Exception e) when (e is InvalidDataException or InvalidOperationException or ArgumentException or IndexOutOfRangeException)
            { return false; }
        }

        /// <summary>
        /// A missing table reads as empty, so fonts that all lack it count as matching.
        /// </summary>
        public byte[] Table(string tag)
            => Program!.Font.TryGetTableData(tag, out var data) ? data.ToArray() : [];

        /// <summary>
        /// A CID with no vertical metrics falls back to the default and to half its width from the
        /// font's tables.
        /// </summary>
        private VerticalMetrics VerticalOf(int code, double width)
            => Vertical
                ? _vertical.Metrics.TryGetValue(Text.GetCid(code), out var metrics)
                    ? metrics
                    : new VerticalMetrics(_vertical.Default, width / 2, _vertical.FallbackWidth)
                : default;
    }

    /// <summary>Fonts that draw the same glyph for every code both of them use, so one of them
    /// could be read under another's codes; only such fonts are merged.</summary>
    private sealed partial class SubsetCluster
    {
        private readonly Dictionary<int, CodeEntry> _byCode = new();
        private readonly Dictionary<(long, int, long, VerticalMetrics, string?), int> _byEntry = new();
        private readonly Dictionary<SubsetFont, Dictionary<int, int>> _codes = new();
        private readonly Dictionary<string, HashSet<long>> _texts = new(StringComparer.Ordinal);
        /// <summary>
        /// The search for free codes starts at 1, and the cursor advances only when a font joins.
        /// </summary>
        private int _cursor = 1;

        public SubsetCluster(SubsetFont first)
        {
            // The first font keeps every code it uses.
            Add(first, first.Entries.Keys.ToDictionary(c => c, c => c));
        }

        public List<SubsetFont> Fonts { get; } = [];

        /// <summary>Joins the font when each code it uses can be held here: under its own code
        /// when that already shows the same, under a code an identical entry is held under, or
        /// under a free code. False when no code is free, or when a code would have to move
        /// and moving is not allowed.</summary>
        public bool TryAdd(SubsetFont font, bool canRemap)
        {
            foreach (var (text, drawn) in font.TextOutlines)
            {
                // A string both fonts may stand for must draw an outline in common.
                if (_texts.TryGetValue(text, out var elsewhere) && !elsewhere.Overlaps(drawn)) return false;
            }

            var map = new Dictionary<int, int>();
            var entries = new Dictionary<int, CodeEntry>();
            var next = _cursor;
            var matched = new Dictionary<(long, int, long, VerticalMetrics, string?), int>(); // a code this font already placed an entry under
            bool changes = false;
            foreach (var code in font.Entries.Keys.Order())
            {
                var entry = font.Entries[code];
                if (Occupant(code, entries) is { } held)
                {
                    if (held.SameAs(entry)) { map[code] = code; continue; } // it already shows what this code shows
                }
                // This font's own placements are looked up first, so its later codes reuse the
                // code it already chose for an identical entry.
                if (matched.TryGetValue(entry.Shows, out var match) || _byEntry.TryGetValue(entry.Shows, out match))
                { // the code an identical entry may be held under
                    if (Occupant(match, entries) is { } shows && shows.SameAs(entry) && Allowed(font, code, match))
                    {
                        map[code] = match;
                        // Reusing an identical entry under the same code is not a move; only a
                        // different code counts against canRemap.
                        changes |= match != code;
                        continue;
                    }
                }

                int coded;
                if (Occupant(code, entries) is not null)
                {
                    var free = FreeCode(font, code, entries, ref next);
                    if (free is not { } moved) return false;
                    coded = moved;
                    changes = true;
                }
                else coded = code;
                entries[coded] = entry;
                matched[entry.Shows] = coded;
                map[code] = coded;
            }
            // Every check runs before any state changes, so a rejected font leaves the cluster,
            // its codes and the cursor as they were.
            if (changes && !canRemap) return false;
            Add(font, map);
            _cursor = next;
            return true;
        }

        /// <summary>The codes a font was given in place of its own, for writing one that already
        /// holds them; null when it kept every one it was matched to.</summary>
        public Dictionary<int, int>? Remapped(SubsetFont font)
            => _codes[font].Any(c => c.Key != c.Value) ? _codes[font] : null;

        /// <summary>Writes the merged program under the first font's own dictionary and a copy
        /// of its descriptor; returns the stream bytes this added to the file.</summary>
        public long Write(PdfFile file)
        {
            var objects = file.Objects;
            long added = 0;
            PdfReference Write(PdfDictionary dictionary, byte[] data)
            {
                var reference = objects.Add(FlateStream(dictionary, data));
                added += data.LongLength;
                return reference;
            }

            var first = Fonts[0];
            var descriptor = new PdfDictionary();
            // Entries are copied into a new dictionary, so removing the font files below leaves
            // the first font's own descriptor untouched.
            foreach (var (key, value) in first.Descriptor)
                descriptor[key] = value;
            SortedDictionary<int, int> map;
            (PdfName Name, PdfDictionary Stream) stream;
            byte[] program;
            if (first.Program == null)
                (map, stream, program) = MergeOutlines(first, descriptor);
            else
                (map, stream, program) = MergeTrueType(first);
            added = 0;
            // All three keys are cleared so that the merged program is the only one the descriptor
            // points to.
            descriptor.Remove(Cos.FontFile);
            descriptor.Remove(Cos.FontFile2);
            descriptor.Remove(Cos.FontFile3);
            descriptor[stream.Name] = Write(stream.Stream, program);
            // The merged bounding box encloses every font's own.
            var boxes = Fonts.Select(f => f.Descriptor.GetArray(Cos.FontBBox)).ToList();
            double Corner(int index, Func<double, double, double> pick)
                => boxes.Select(b => Cos.Number(b!.Get(index))!.Value).Aggregate(pick);
            // Boxes of [-50 -200 900 800] and [-100 -150 1000 750] merge to [-100 -200 1000 800].
            // When any box is missing or does not hold four numbers, the copied first box stays.
            if (boxes.All(b => b is { Count: 4 } && Enumerable.Range(0, 4).All(i => Cos.Number(b.Get(i)) != null)))
                descriptor[Cos.FontBBox] = new PdfArray(new PdfObject[] {
                    Number(Corner(0, Math.Min)),
                    Number(Corner(1, Math.Min)),
                    Number(Corner(2, Math.Max)),
                    Number(Corner(3, Math.Max)) });
            var mapping = new List<(int Code, string Text)>();
            foreach (var (code, entry) in _byCode)
                if (entry.Text is { Length: > 0 } meaning) mapping.Add((code, meaning));
            // The first font's own dictionary is rewritten in place, so every reference to it now
            // reaches the merged font.
            PdfDictionary widths = first.Font;
            // Codes are written as two bytes for composite fonts and one byte for simple ones, and
            // codes with no text get no mapping.
            widths[Cos.ToUnicode] = Write(new PdfDictionary(), ToUnicodeCMap.Write(mapping, first.Composite ? 2 : 1));
            if (first.Composite)
                WriteComposite(first, descriptor, map, Write, objects);
            else
            {
                int flags = descriptor.GetInt(Cos.Flags, 0);
                // In the PDF font flags, 4 is Symbolic and 32 is Nonsymbolic.
                descriptor[Cos.Flags] = PdfInteger.Of((flags | 4) & ~32); // the merged font is symbolic, not nonsymbolic
                // This needs at least one held code, because Min and Max throw on an empty set.
                int first_code = _byCode.Keys.Min();
                int last = _byCode.Keys.Max();
                var declared = new PdfArray();
                // Widths covers every code from the lowest held to the highest. Codes 3 and 5 give
                // FirstChar 3, LastChar 5 and Widths [w3 0 w5].
                for (int code = first_code; code <= last; code++)
                    declared.Add(Number(_byCode.TryGetValue(code, out var entry) ? entry.Width / 1000d : 0));
                if (first.Glyphs != null) widths[PdfName.Subtype] = Cos.Type1;
                widths.Remove(Cos.Encoding);
                widths[Cos.FirstChar] = PdfInteger.Of(first_code);
                widths[Cos.LastChar] = PdfInteger.Of(last);
                widths[Cos.Widths] = declared;
                widths[Cos.FontDescriptor] = objects.Add(descriptor);
            }
            return added;
        }

        private (SortedDictionary<int, int> Map, (PdfName Name, PdfDictionary Stream), byte[] Program) MergeTrueType(SubsetFont first)
        {
            var source = new List<(OpenTypeFont Font, int GlyphId)> { (first.Program!.Font, 0) }; // notdef first
            // Each fingerprint keeps a list of distinct shapes, so a glyph is reused only when
            // SameAs confirms the outline.
            var copies = new Dictionary<long, List<(int New, GlyphShape Shape)>>(); // two outlines may round to one fingerprint
            var map = new SortedDictionary<int, int>(); // each merged code to its glyph in the merged program
            foreach (var font in Fonts)
                foreach (var (code, value) in _codes[font])
                {
                    var entry = font.Entries[code];
                    // The first font to claim a merged code, and within it the first code, decides
                    // that code's glyph. Later claims were matched to show the same thing.
                    if (map.ContainsKey(value)) continue; // another code or font already placed this value
                    if (entry.Glyph == 0) { map[value] = 0; continue; }
                    var path = font.Outlines[entry.Glyph]!;
                    if (!copies.TryGetValue(entry.Outline, out var variants)) copies[entry.Outline] = variants = [];
                    int at = variants.FindIndex(v => v.Shape.SameAs(path));
                    if (at < 0)
                    {
                        // A glyph's position in source becomes its number in the merged program;
                        // index 0 is the notdef added first.
                        variants.Add((source.Count, path));
                        source.Add((font.Program!.Font, entry.Glyph));
                        at = variants.Count - 1;
                    }
                    map[value] = variants[at].New;
                }
            // This is true only when every font's fpgm, prep and cvt tables are byte-identical to
            // the first font's.
            bool controlsMatch = Fonts.All(f =>
                f.Table("fpgm").AsSpan().SequenceEqual(first.Table("fpgm")) &&
                f.Table("prep").AsSpan().SequenceEqual(first.Table("prep")) &&
                f.Table("cvt ").AsSpan().SequenceEqual(first.Table("cvt ")));
            // A simple font's codes reach their glyphs through a symbolic cmap written for them.
            Dictionary<string, byte[]>? tables = null;
            if (!first.Composite)
            {
                // Simple-font codes must lie in 0–255 to index this array, and any code with no
                // entry maps to glyph 0.
                int[] codes = new int[256];
                foreach (var (code, glyph) in map) codes[code] = glyph;
                tables = new Dictionary<string, byte[]> { ["cmap"] = PdfFonts.SymbolCmap(codes) };
            }
            var merged = Garrarix.Pdf.Fonts.Subsetting.TrueTypeSubsetter.Merge(source, controlsMatch, tables);
            // Length1 is the length of the uncompressed program, as a FontFile2 stream requires.
            return (map, (Cos.FontFile2, new PdfDictionary { [Cos.Length1] = PdfInteger.Of(merged.Data.Length) }), merged.Data);
        }
    }
}
