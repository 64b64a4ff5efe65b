using System.Buffers.Binary;
using System.Globalization;
using Garrarix.Pdf.Fonts.Layout;
using static Garrarix.Pdf.Fonts.Shaping.OpenTypeShaper;

namespace Garrarix.Pdf.Fonts.Shaping;

/// <summary>
/// Compatibility substitutions for widely used but degenerate legacy fonts.
/// </summary>
static class LegacyFallback
{
    /// <summary>
    /// This is the OpenType IgnoreMarks lookup flag bit. All single lookups use it, and so do the
    /// lam-alef ligature lookups, so marks are neither substituted nor allowed to break a lam-alef
    /// pair.
    /// </summary>
    const int LookupIgnoreMarks = 0x0008;
    /// <summary>
    /// These values equal the Unicode positional canonical combining classes. PositionClass returns
    /// them and PositionMark switches on them to choose horizontal alignment and stacking
    /// direction.
    /// </summary>
    const byte AttachedBelowLeft = 200;
    const byte AttachedBelow = 202;
    const byte AttachedAbove = 214;
    const byte AttachedAboveRight = 216;
    const byte BelowLeft = 218;
    const byte Below = 220;
    const byte BelowRight = 222;
    const byte AboveLeft = 228;
    const byte Above = 230;
    const byte AboveRight = 232;
    const byte DoubleBelow = 233;
    const byte DoubleAbove = 234;
    /// <summary>
    /// Values are code points, not glyph IDs. Each base maps component code points to ligature code
    /// points, and LigatureLookup(font, …) resolves them through the font's cmap.
    /// </summary>
    static readonly (int Base, (int Component, int Ligature)[] Entries)[] LamAlef =
    [
        (0xFEDF, [
            (0xFE88, 0xFEF9), (0xFE82, 0xFEF5), (0xFE84, 0xFEF7), (0xFE8E, 0xFEFB)
        ]),
        (0xFEE0, [
            (0xFE88, 0xFEFA), (0xFE82, 0xFEF6), (0xFE84, 0xFEF8), (0xFE8E, 0xFEFC)
        ])
    ];
    /// <summary>
    /// Used with base 0x0651 in a lookup with flag 0, because here the components are themselves
    /// marks and must not be skipped.
    /// </summary>
    static readonly (int Mark, int Ligature)[] ShaddaPairs =
    [
        (0x064C, 0xFC5E), (0x064E, 0xFC60), (0x064F, 0xFC61), (0x0650, 0xFC62)
    ];
    /// <summary>
    /// Array order fixes lookup indices 0–3 in both ArabicTable and ArabicLookups. Feature selects
    /// the column within each letter's four-entry row of ArabicFallbackTables.Forms.
    /// </summary>
    static readonly (JoiningForm Form, int Feature)[] FallbackForms =
    [
        (JoiningForm.Isolated, 2), (JoiningForm.Final, 3),
        (JoiningForm.Initial, 1), (JoiningForm.Medial, 0)
    ];
    /// <summary>
    /// Returns null when the font resolves no substitution at all. HasSingleForms reports whether
    /// at least one positional single substitution resolved.
    /// </summary>
    internal static (OtlTable Table, bool HasSingleForms)? ArabicTable(OpenTypeFont font)
    {
        var lookups = new List<byte[]>();
        var hasSingleForms = false;
        var letters = ArabicFallbackTables.Letters;
        var forms = ArabicFallbackTables.Forms;
        foreach (var item in FallbackForms)
        {
            var featureIndex = item.Feature;
            var pairs = new List<(int Input, int Output)>();
            for (var i = 0; i < letters.Length; i++)
            {
                // Rows hold four forms per letter. For example, letter 5 with Feature 2 reads
                // forms[22]. A zero entry means that letter has no form for this position.
                var output = forms[i * 4 + featureIndex];
                if (output == 0) continue;
                var input = font.GetGlyphId(letters[i]);
                var replacement = font.GetGlyphId(output);
                // Glyph 0 means the font lacks the character. An identity mapping would be a
                // no-op. Values above 65535 cannot be stored in 16-bit GSUB fields.
                if (input > 0 && replacement > 0 && input != replacement && input <= ushort.MaxValue && replacement <= ushort.MaxValue)
                    pairs.Add((input, replacement));
            }
            hasSingleForms |= pairs.Count > 0;
            // An empty lookup is still added so that lookup indices stay fixed. Gsub turns it into
            // a placeholder.
            lookups.Add(SingleLookup(pairs));
        }
        lookups.Add(LigatureLookup(font, LamAlef, LookupIgnoreMarks));
        lookups.Add(LigatureLookup(font, [(0x0651, ShaddaPairs)], 0));
        // When no single forms resolved, all four single lookups are empty, so this tests whether
        // the two ligature lookups are empty too.
        if (!hasSingleForms && lookups.TrueForAll(static lookup => lookup.Length == 0))
            return null;
        return (new OtlTable(Gsub(lookups), false), hasSingleForms);
    }
    /// <summary>
    /// Detects a font whose glyph IDs follow code page byte positions by probing five letters for
    /// fixed glyph IDs. At least 256 glyphs are required so that every byte-valued ID exists.
    /// </summary>
    internal static bool IsWindows1256(OpenTypeFont font) => font.GlyphCount >= 256 &&
        font.GetGlyphId(0x0627) == 0xC7 && font.GetGlyphId(0x0644) == 0xE1 &&
        font.GetGlyphId(0x0649) == 0xEC && font.GetGlyphId(0x064A) == 0xED &&
        font.GetGlyphId(0x0652) == 0xFA;
    /// <summary>
    /// These tables hold glyph ID pairs, not code points. Windows1256Table uses them directly,
    /// relying on the layout that IsWindows1256 verified.
    /// </summary>
    static readonly (int Character, int Glyph)[] Win1256InitialMedial =
    [
        (0xc6, 0xa2), (0xc8, 0x04), (0xc9, 0x05), (0xca, 0x05), (0xcb, 0x06),
        (0xcc, 0x07), (0xcd, 0x09), (0xce, 0x0b), (0xd3, 0x0d), (0xd4, 0x0e),
        (0xd5, 0x0f), (0xd6, 0x1a), (0xdf, 0x8c), (0xe1, 0x8d), (0xe3, 0x8e),
        (0xe4, 0x8f), (0xec, 0x9a), (0xed, 0x9a)
    ];
    static readonly (int Character, int Glyph)[] Win1256Initial =
    [
        (0xda, 0x1b), (0xdb, 0x1e), (0xdd, 0x80), (0xde, 0x83), (0xe5, 0x90)
    ];
    static readonly (int Character, int Glyph)[] Win1256Medial =
    [
        (0xda, 0x1c), (0xdb, 0x1f), (0xdd, 0x81), (0xde, 0x8a), (0xe5, 0x95)
    ];
    static readonly (int Character, int Glyph)[] Win1256Final =
    [
        (0xc2, 0x02), (0xc3, 0x01), (0xc5, 0x03), (0xc6, 0xb5), (0xc7, 0x00),
        (0xc9, 0x9f), (0xcc, 0x08), (0xcd, 0x0a), (0xce, 0x0c), (0xda, 0x1d),
        (0xdb, 0x7f), (0xe5, 0x98), (0xec, 0xa0), (0xed, 0x9c)
    ];
    /// <summary>
    /// Base glyph, then component glyph to ligature glyph, in the form expected by the raw
    /// LigatureLookup overload.
    /// </summary>
    static readonly (int CodePoint, (int Character, int Glyph)[] Alternates)[] Win1256LamAlef =
    [
        (0xe1, [(0xc7, 0xa5), (0xc3, 0xb2), (0xc2, 0xb4), (0xc5, 0xfc)])
    ];
    static readonly (int CodePoint, (int Character, int Glyph)[] Alternates)[] Win1256Shadda =
    [
        (0xf8, [(0xf3, 0xac), (0xf5, 0xad), (0xf6, 0xaf)])
    ];
    /// <summary>
    /// These remap ligature glyphs produced by lookup 0. They are merged into the medial and final
    /// lookups so that a ligature is also reshaped for its joining position.
    /// </summary>
    static readonly (int Character, int Glyph)[] Win1256LamAlefFinal =
    [
        (0xa5, 0xaa), (0xb2, 0xb3), (0xb4, 0xb9), (0xfc, 0xff)
    ];
    /// <summary>
    /// Lookup order here is relied on by Windows1256Lookups: 0 lam-alef, 1 initial, 2 medial, 3
    /// final, 4 shadda.
    /// </summary>
    internal static OtlTable? Windows1256Table(OpenTypeFont font)
    {
        if (!IsWindows1256(font)) return null;
        List<byte[]> lookups =
        [
            LigatureLookup(Win1256LamAlef, LookupIgnoreMarks),
            SingleLookup([.. Win1256InitialMedial, .. Win1256Initial]),
            SingleLookup([.. Win1256InitialMedial, .. Win1256Medial, .. Win1256LamAlefFinal]),
            SingleLookup([.. Win1256Final, .. Win1256LamAlefFinal]),
            LigatureLookup(Win1256Shadda, 0)
        ];
        return new(Gsub(lookups), false);
    }
    /// <summary>
    /// Pairs each lookup index of ArabicTable with the mask of glyphs it applies to. Lookups whose
    /// mask is zero are dropped, since they could match nothing.
    /// </summary>
    internal static List<LookupRef> ArabicLookups(ShapingPlan plan, ulong rligMask)
    {
        var result = new List<LookupRef>(6);
        for (var i = 0; i < FallbackForms.Length; i++)
            result.Add(new(i, plan.JoiningMask(FallbackForms[i].Form)));
        result.Add(new(4, rligMask));
        result.Add(new(5, rligMask));
        result.RemoveAll(static r => r.Mask == 0);
        return result;
    }
    /// <summary>
    /// Indices match the lookup order written by Windows1256Table.
    /// </summary>
    internal static List<LookupRef> Windows1256Lookups(ShapingPlan plan, ulong rligMask)
    {
        var result = new List<LookupRef>(5);
        result.Add(new(0, rligMask));
        result.Add(new(1, plan.JoiningMask(JoiningForm.Initial)));
        result.Add(new(2, plan.JoiningMask(JoiningForm.Medial)));
        result.Add(new(3, plan.JoiningMask(JoiningForm.Final)));
        result.Add(new(4, rligMask));
        result.RemoveAll(static r => r.Mask == 0);
        return result;
    }
    /// <summary>
    /// Writes a SingleSubst format 2 subtable. The substitute glyph array comes first and a format
    /// 1 coverage table follows, and the i-th coverage glyph maps to the i-th substitute.
    /// </summary>
    static byte[] SingleLookup(List<(int Input, int Output)> pairs)
    {
        if (pairs.Count == 0) return [];
        // Coverage format 1 needs ascending glyph IDs with no repeats, so pairs are de-duplicated
        // by input, keeping the first, and then sorted.
        pairs = [.. pairs.DistinctBy(p => p.Input).OrderBy(p => p.Input)];
        // With 3 pairs, the coverage table starts at 6+6=12 and is 4+6=10 bytes long, so the
        // subtable is 22 bytes.
        var coverageOffset = 6 + pairs.Count * 2;
        var coverageLength = 4 + pairs.Count * 2;
        var subtable = new byte[coverageOffset + coverageLength];
        Write(subtable, 0, 2);
        Write(subtable, 2, coverageOffset);
        Write(subtable, 4, pairs.Count);
        for (var i = 0; i < pairs.Count; i++)
            Write(subtable, 6 + i * 2, pairs[i].Output);
        Coverage(subtable, coverageOffset, [.. pairs.Select(static p => p.Input)]);
        return Lookup(1, LookupIgnoreMarks, subtable);
    }
    /// <summary>
    /// Resolves code points to glyphs. A base the font lacks drops its whole set, and a component
    /// or ligature the font lacks drops only that entry.
    /// </summary>
    static byte[] LigatureLookup(OpenTypeFont font, (int Base, (int Component, int Ligature)[] Entries)[] sets, int flag)
    {
        var resolved = new List<(int Base, (int Component, int Ligature)[] Entries)>();
        foreach (var (baseCodePoint, entries) in sets)
        {
            var firstGlyph = font.GetGlyphId(baseCodePoint);
            if (firstGlyph <= 0 || firstGlyph > ushort.MaxValue) continue;
            var resolvedEntries = new List<(int Component, int Ligature)>();
            foreach (var (componentCodePoint, ligatureCodePoint) in entries)
            {
                var component = font.GetGlyphId(componentCodePoint);
                var ligature = font.GetGlyphId(ligatureCodePoint);
                if (component > 0 && ligature > 0 &&
                    component <= ushort.MaxValue && ligature <= ushort.MaxValue)
                    resolvedEntries.Add((component, ligature));
            }
            // If two bases resolve to the same glyph, the first set is kept, so that coverage has
            // no repeated glyph.
            if (resolvedEntries.Count > 0 && !resolved.Exists(existing => existing.Base == firstGlyph))
                resolved.Add((firstGlyph, [.. resolvedEntries]));
        }
        return LigatureLookup([.. resolved], flag);
    }
    /// <summary>
    /// Writes a LigatureSubst format 1 subtable: a header with set offsets, then the ligature sets,
    /// then the coverage table. Each ligature joins the base with exactly one component. An empty
    /// input yields an empty array.
    /// </summary>
    static byte[] LigatureLookup((int Base, (int Component, int Ligature)[] Entries)[] sets, int flag)
    {
        var ordered = new List<(int Base, (int Component, int Ligature)[] Entries)>(sets);
        if (ordered.Count == 0) return [];
        // Sorting by base keeps coverage ascending and keeps set offsets aligned with coverage
        // indices.
        ordered.Sort((a, b) => a.Base.CompareTo(b.Base));
        var sets2 = new List<byte>();
        // This is the end of the header and offset array, which is where the first ligature set
        // begins.
        var coverageOffset = 6 + ordered.Count * 2;
        var local = new int[ordered.Count];
        var body = new List<byte>();
        for (var i = 0; i < ordered.Count; i++)
        {
            // Set offsets are relative to the subtable start.
            local[i] = coverageOffset + body.Count;
            var entries = ordered[i].Entries;
            // Set layout: the count, then an offset per ligature, then a 6-byte Ligature record
            // per entry holding the ligature glyph, a component count of 2, and the second glyph.
            var ligatureSet = new byte[2 + entries.Length * 2 + entries.Length * 6];
            Write(ligatureSet, 0, entries.Length);
            for (var e = 0; e < entries.Length; e++)
            {
                // Ligature offsets are relative to the set. With 4 entries the first record is at
                // 2+8=10 and the next at 16.
                var pos = 2 + entries.Length * 2 + e * 6;
                Write(ligatureSet, 2 + e * 2, pos);
                Write(ligatureSet, pos, entries[e].Ligature);
                Write(ligatureSet, pos + 2, 2);
                Write(ligatureSet, pos + 4, entries[e].Component);
            }
            body.AddRange(ligatureSet);
        }
        // Example: one base with 4 entries gives a set of 34 bytes from offset 8, so coverage sits
        // at 42 and the subtable is 48 bytes.
        var coverageOffset2 = coverageOffset + body.Count;
        var subtable = new byte[coverageOffset2 + 4 + ordered.Count * 2];
        Write(subtable, 0, 1);
        Write(subtable, 2, coverageOffset2);
        Write(subtable, 4, ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
            Write(subtable, 6 + i * 2, local[i]);
        body.CopyTo(subtable, coverageOffset);
        Coverage(subtable, coverageOffset2, [.. ordered.Select(static s => s.Base)]);
        sets2.AddRange(subtable);
        return Lookup(4, flag, [.. sets2]);
    }
    /// <summary>
    /// Writes coverage format 1. Callers must pass glyphs already sorted ascending.
    /// </summary>
    static void Coverage(byte[] target, int offset, List<int> glyphs)
    {
        Write(target, offset, 1);
        Write(target, offset + 2, glyphs.Count);
        for (var i = 0; i < glyphs.Count; i++)
            Write(target, offset + 4 + i * 2, glyphs[i]);
    }
    /// <summary>
    /// Wraps a single subtable in a Lookup table: type, flag, a subtable count of 1, and the
    /// subtable at offset 8 from the lookup start.
    /// </summary>
    static byte[] Lookup(int type, int flag, byte[] subtable)
    {
        var lookup = new byte[8 + subtable.Length];
        Write(lookup, 0, type);
        Write(lookup, 2, flag);
        Write(lookup, 4, 1);
        Write(lookup, 6, 8);
        subtable.CopyTo(lookup, 8);
        return lookup;
    }
    /// <summary>
    /// Writes a GSUB 1.0 table. Its script and feature lists are empty, so lookups are reached only
    /// by index through LookupRef. The lookup list sits at offset 14.
    /// </summary>
    static byte[] Gsub(List<byte[]> lookups)
    {
        // The header covers the version, three list offsets, two zero counts at 10 and 12, and the
        // lookup count and offsets from 14. With 6 lookups the first lookup starts at 28.
        var header = 16 + lookups.Count * 2;
        var total = header;
        foreach (var lookup in lookups) total += lookup.Length == 0 ? 6 : lookup.Length;
        // All lookup offsets are 16-bit, so the whole table must stay within 65535 bytes.
        if (total > ushort.MaxValue)
            throw new InvalidOperationException("The synthesized Arabic lookups do not fit 16-bit offsets.");
        var result = new byte[total];
        Write(result, 0, 1);
        // Script list at 10 and feature list at 12 each consist only of a zero count.
        Write(result, 4, 10);
        Write(result, 6, 12);
        Write(result, 8, 14);
        Write(result, 14, lookups.Count);
        var position = header;
        for (var i = 0; i < lookups.Count; i++)
        {
            // Lookup offsets are relative to the lookup list at 14, not to the table start.
            Write(result, 16 + i * 2, position - 14);
            // An empty lookup becomes a 6-byte type 1 lookup with no subtables. It matches nothing
            // but keeps later indices in place.
            if (lookups[i].Length == 0)
            {
                Write(result, position, 1);
                position += 6;
            }
            else
            {
                lookups[i].CopyTo(result, position);
                position += lookups[i].Length;
            }
        }
        return result;
    }
    /// <summary>
    /// Writes a big-endian 16-bit value. The checked cast throws OverflowException for values below
    /// 0 or above 65535.
    /// </summary>
    static void Write(byte[] target, int offset, int value) =>
        BinaryPrimitives.WriteUInt16BigEndian(target.AsSpan(offset), checked((ushort)value));
    /// <summary>
    /// Indexed by letter minus 0x05D0 across 27 letters. A zero entry means no composed form, which
    /// makes TryComposeHebrew return false.
    /// </summary>
    static ReadOnlySpan<ushort> DageshForms => [
        0xfb30, 0xfb31, 0xfb32, 0xfb33, 0xfb34, 0xfb35, 0xfb36, 0x0000, 0xfb38,
        0xfb39, 0xfb3a, 0xfb3b, 0xfb3c, 0x0000, 0xfb3e, 0x0000, 0xfb40, 0xfb41,
        0x0000, 0xfb43, 0xfb44, 0x0000, 0xfb46, 0xfb47, 0xfb48, 0xfb49, 0xfb4a
    ];
    /// <summary>
    /// Arms are tried in order and the first match wins. Shin with both dagesh and a dot composes
    /// in either mark order: shin plus 0x05C1 gives 0xFB2A, then plus 0x05BC gives 0xFB2C; shin
    /// plus 0x05BC gives DageshForms[25]=0xFB49, then plus 0x05C1 also gives 0xFB2C.
    /// </summary>
    internal static bool TryComposeHebrew(int a, int b, out int composed) => (composed = (a, b) switch
    {
        (0x05d9, 0x05b4) => 0xfb1d,
        (0x05f2, 0x05b7) => 0xfb1f,
        (0x05d0, 0x05b7) => 0xfb2e,
        (0x05d0, 0x05b8) => 0xfb2f,
        (0x05d5, 0x05b9) => 0xfb4b,
        (_, 0x05bc) when a is >= 0x05d0 and <= 0x05ea => DageshForms[a - 0x05d0],
        (0xfb2a, 0x05bc) => 0xfb2c,
        (0xfb2b, 0x05bc) => 0xfb2d,
        (0x05d1, 0x05bf) => 0xfb4c,
        (0x05db, 0x05bf) => 0xfb4d,
        (0x05e4, 0x05bf) => 0xfb4e,
        (0x05e9, 0x05c1) => 0xfb2a,
        (0xfb49, 0x05c1) => 0xfb2c,
        (0x05e9, 0x05c2) => 0xfb2b,
        (0xfb49, 0x05c2) => 0xfb2d,
        _ => 0
    }) != 0;
    enum ThaiAction : byte { None, ShiftDown, ShiftLeft, ShiftDownLeft, RemoveDescender }
    /// <summary>
    /// Each entry lists a mark code point, then two private-use code points tried through the font
    /// in order. The first one the font maps is used.
    /// </summary>
    static readonly (int Mark, int Glyph, int Alternate)[] ShiftDownForms =
    [
        (0x0E48, 0xF70A, 0xF88B), (0x0E49, 0xF70B, 0xF88E),
        (0x0E4A, 0xF70C, 0xF891), (0x0E4B, 0xF70D, 0xF894),
        (0x0E4C, 0xF70E, 0xF897), (0x0E38, 0xF718, 0xF89B),
        (0x0E39, 0xF719, 0xF89C), (0x0E3A, 0xF71A, 0xF89D)
    ];
    static readonly (int Mark, int Glyph, int Alternate)[] ShiftDownLeftForms =
    [
        (0x0E48, 0xF705, 0xF88C), (0x0E49, 0xF706, 0xF88F),
        (0x0E4A, 0xF707, 0xF892), (0x0E4B, 0xF708, 0xF895),
        (0x0E4C, 0xF709, 0xF898)
    ];
    static readonly (int Mark, int Glyph, int Alternate)[] ShiftLeftForms =
    [
        (0x0E48, 0xF713, 0xF88A), (0x0E49, 0xF714, 0xF88D),
        (0x0E4A, 0xF715, 0xF890), (0x0E4B, 0xF716, 0xF893),
        (0x0E4C, 0xF717, 0xF896), (0x0E31, 0xF710, 0xF884),
        (0x0E34, 0xF701, 0xF885), (0x0E35, 0xF702, 0xF886),
        (0x0E36, 0xF703, 0xF887), (0x0E37, 0xF704, 0xF888),
        (0x0E47, 0xF712, 0xF889), (0x0E4D, 0xF711, 0xF899)
    ];
    static readonly (int Consonant, int Glyph, int Alternate)[] NoDescenderForms =
    [
        (0x0E0D, 0xF70F, 0xF89A), (0x0E10, 0xF700, 0xF89E)
    ];
    /// <summary>
    /// Indexed by above-state times 3 plus mark type, with 4 states and 3 mark types. Each cell
    /// gives the action for the current mark and the next state.
    /// </summary>
    static readonly (ThaiAction Action, byte Next)[] AboveStates =
    [
        (ThaiAction.None, 3), (ThaiAction.None, 0), (ThaiAction.ShiftDown, 3),
        (ThaiAction.ShiftLeft, 2), (ThaiAction.None, 1), (ThaiAction.ShiftDownLeft, 2),
        (ThaiAction.None, 3), (ThaiAction.None, 2), (ThaiAction.ShiftLeft, 3),
        (ThaiAction.None, 3), (ThaiAction.None, 3), (ThaiAction.None, 3)
    ];
    /// <summary>
    /// Indexed by below-state times 3 plus mark type, with 3 states.
    /// </summary>
    static readonly (ThaiAction Action, byte Next)[] BelowStates =
    [
        (ThaiAction.None, 0), (ThaiAction.None, 2), (ThaiAction.None, 0),
        (ThaiAction.None, 1), (ThaiAction.RemoveDescender, 2), (ThaiAction.None, 1),
        (ThaiAction.None, 2), (ThaiAction.ShiftDown, 2), (ThaiAction.None, 2)
    ];
    /// <summary>
    /// glyphs must be index-aligned with codePoints and at least as long. Only glyphs whose variant
    /// the font has are overwritten. A non-mark resets both machines and becomes the base for
    /// RemoveDescender.
    /// </summary>
    internal static void ApplyThaiForms(OpenTypeFont font, ReadOnlySpan<int> codePoints, Span<int> glyphs)
    {
        // Starting states equal those of a type 4 base, so marks with no preceding consonant are
        // treated like marks after a non-consonant.
        var aboveState = 3;
        var belowState = 2;
        var baseIndex = 0;
        for (var i = 0; i < codePoints.Length; i++)
        {
            var cp = codePoints[i];
            var mark = ThaiMarkType(cp);
            if (mark < 0)
            {
                var type = ThaiConsonantType(cp);
                aboveState = type switch { 1 => 1, 4 => 3, _ => 0 };
                belowState = type switch { 2 => 1, 3 or 4 => 2, _ => 0 };
                baseIndex = i;
                continue;
            }
            // Example: after 0x0E1B (type 1), the above state is 1 and the below state is 0. Tone
            // mark 0x0E48 (type 2) reads AboveStates[5]=(ShiftDownLeft,2) and
            // BelowStates[2]=(None,0), so the mark's glyph becomes its shift-down-left variant.
            var above = AboveStates[aboveState * 3 + mark];
            var below = BelowStates[belowState * 3 + mark];
            aboveState = above.Next;
            belowState = below.Next;
            // An above action takes precedence. A below action applies only when the above machine
            // returns None.
            var action = above.Action != ThaiAction.None ? above.Action : below.Action;
            // RemoveDescender replaces the consonant itself. For example, 0x0E0D followed by
            // 0x0E38 reaches BelowStates[4] and swaps the base glyph.
            var target = action == ThaiAction.RemoveDescender ? baseIndex : i;
            var form = ThaiForm(font, codePoints[target], action);
            if (form > 0) glyphs[target] = form;
        }
    }
    /// <summary>
    /// Type 0 covers the remaining Thai consonants. Type 4 covers every other non-mark, including
    /// non-Thai characters.
    /// </summary>
    static int ThaiConsonantType(int cp) => cp switch
    {
        0x0E1B or 0x0E1D or 0x0E1F => 1,
        0x0E0D or 0x0E10 => 2,
        0x0E0E or 0x0E0F => 3,
        >= 0x0E01 and <= 0x0E2E => 0, _ => 4
    };
    /// <summary>
    /// Type 0 is an above vowel or sign, 1 is a below vowel, 2 is a tone mark, and -1 is not a
    /// mark.
    /// </summary>
    static int ThaiMarkType(int cp) => cp switch
    {
        0x0E31 or >= 0x0E34 and <= 0x0E37 or 0x0E47 or 0x0E4D or 0x0E4E => 0,
        >= 0x0E38 and <= 0x0E3A => 1,
        >= 0x0E48 and <= 0x0E4C => 2,
        _ => -1
    };
    /// <summary>
    /// Returns 0 for None, or when the code point is not in the chosen table, or when the font maps
    /// neither variant. The caller then keeps the existing glyph.
    /// </summary>
    static int ThaiForm(OpenTypeFont font, int cp, ThaiAction action)
    {
        var table = action switch
        {
            ThaiAction.ShiftDown => ShiftDownForms,
            ThaiAction.ShiftDownLeft => ShiftDownLeftForms,
            ThaiAction.ShiftLeft => ShiftLeftForms,
            ThaiAction.RemoveDescender => NoDescenderForms,
            _ => null
        };
        if (table is null) return 0;
        foreach (var (mark, glyph, alternate) in table)
        {
            if (mark != cp) continue;
            var form = font.GetGlyphId(glyph);
            return form > 0 ? form : font.GetGlyphId(alternate);
        }
        return 0;
    }
    /// <summary>
    /// Only nonspacing marks whose modified class is below 200 are remapped. Thai and Lao marks get
    /// fixed positions, and fixed-position classes are mapped to a position class. Anything else
    /// keeps its modified class.
    /// </summary>
    internal static byte PositionClass(int cp, UnicodeCategory category)
    {
        var raw = ScriptNormalizer.CombiningClass(cp);
        var modified = ScriptNormalizer.ModifiedClass(raw);
        if (category != UnicodeCategory.NonSpacingMark || modified >= 200) return modified;
        // Masking off the low byte selects U+0E00–U+0EFF, the Thai and Lao block.
        if ((cp & ~0xFF) == 0x0E00)
        {
            // Listed marks with a zero class get a fixed position. Others with a zero class stay
            // 0, so PositionMark never places them.
            if (modified == 0) return cp switch
            {
                0x0E31 or 0x0E34 or 0x0E35 or 0x0E36 or 0x0E37 or
                0x0E47 or 0x0E4C or 0x0E4D or 0x0E4E => AboveRight,
                0x0EB1 or 0x0EB4 or 0x0EB5 or 0x0EB6 or 0x0EB7 or
                0x0EBB or 0x0ECC or 0x0ECD => Above,
                0x0EBC => Below,
                _ => 0
            };
            // Reached only when this mark's modified class is nonzero.
            if (cp == 0x0E3A) return BelowRight;
        }
        // Fixed-position combining classes map to one of the positional classes. Unlisted values
        // fall back to the modified class.
        return raw switch
        {
            >= 10 and <= 18 or 20 or 22 or 29 or 32 => Below,
            19 or 25 => AboveLeft, 23 => AttachedAbove, 24 => AboveRight,
            26 or 27 or 28 or 30 or 31 or 33 or 34 or 35 or 36 => Above,
            103 => BelowRight, 107 => AboveRight, 118 => Below,
            122 => Above, 129 => Below, 130 => Above, 132 => Below,
            _ => modified
        };
    }
    // Zero-width marks are positioned against the extents of the cluster's base glyph.
    internal static void PositionMarks(OpenTypeFont font, GlyphBuffer buffer, bool rightToLeft, bool vertical = false)
    {
        // Vertical text is treated as forward. A null direction for vertical text makes double
        // marks centre on their base.
        var forward = vertical || !rightToLeft;
        bool? horizontalRightToLeft = vertical ? null : rightToLeft;
        var info = buffer.Info;
        var start = 0;
        // A cluster is split off at each glyph that is not a Unicode mark. Starting at 1 keeps
        // glyph 0 in the first cluster even when it is itself a mark.
        for (var i = 1; i < info.Length; i++)
        {
            if (info[i].UnicodeMark) continue;
            PositionCluster(font, buffer, start, i, rightToLeft, forward, horizontalRightToLeft);
            start = i;
        }
        // Flushes the final cluster. This also covers an empty buffer, which PositionCluster
        // ignores.
        PositionCluster(font, buffer, start, info.Length, rightToLeft, forward, horizontalRightToLeft);
    }
    static void PositionCluster(OpenTypeFont font, GlyphBuffer buffer, int start, int end, bool rightToLeft, bool forward, bool? horizontalRightToLeft)
    {
        // A single glyph has no marks to place.
        if (end - start < 2) return;
        var info = buffer.Info;
        for (var i = start; i < end; i++)
        {
            if (info[i].UnicodeMark) continue;
            var markEnd = i + 1;
            while (markEnd < end && info[markEnd].UnicodeMark) markEnd++;
            PositionAroundBase(font, buffer, i, markEnd, rightToLeft, forward, horizontalRightToLeft);
            i = markEnd - 1;
        }
    }
    static void PositionAroundBase(OpenTypeFont font, GlyphBuffer buffer, int baseIndex, int end, bool rightToLeft, bool forward, bool? horizontalRightToLeft)
    {
        var info = buffer.Info;
        var pos = buffer.Pos;
        // The vertical extents come from the ink box shifted by the base's own YOffset. The
        // horizontal extent is the advance box from 0 to the advance width rather than the ink.
        var baseExtents = new Extents(font.GetGlyphBounds(info[baseIndex].Glyph));
        baseExtents.YBearing += pos[baseIndex].YOffset;
        baseExtents.XBearing = 0;
        baseExtents.Width = font.GetAdvanceWidth(info[baseIndex].Glyph);
        var ligatureId = info[baseIndex].LigatureId;
        // Only a glyph whose class is 2 with a positive component count is split into components.
        // Every other base acts as one component.
        var ligatureComponents = info[baseIndex].GlyphClass == 2 && info[baseIndex].ComponentCount > 0
            ? info[baseIndex].ComponentCount : 1;
        var offsetX = 0;
        var offsetY = 0;
        // In forward order the marks follow the base's advance, so subtracting it returns their
        // offsets to the base origin.
        if (forward)
        {
            offsetX -= pos[baseIndex].XAdvance;
            offsetY -= pos[baseIndex].YAdvance;
        }
        var component = baseExtents;
        var currentLigature = -1;
        // 0xFF matches no position class, so the first mark always starts from the component
        // extents.
        var lastClass = (byte)0xFF;
        var lastExtents = baseExtents;
        for (var i = baseIndex + 1; i < end; i++)
        {
            var mark = info[i].PositionClass;
            // A glyph with class 0 keeps its advance and is not moved. Its advance only shifts the
            // offsets of later marks.
            if (mark == 0)
            {
                if (forward)
                {
                    offsetX -= pos[i].XAdvance;
                    offsetY -= pos[i].YAdvance;
                }
                else
                {
                    offsetX += pos[i].XAdvance;
                    offsetY += pos[i].YAdvance;
                }
                continue;
            }
            if (ligatureComponents > 1)
            {
                // A mark from a different ligature, or with a component number out of range,
                // attaches to the last component.
                var componentIndex = info[i].LigatureComponent - 1;
                if (ligatureId == 0 || ligatureId != info[i].LigatureId ||
                    componentIndex >= ligatureComponents || componentIndex < 0)
                    componentIndex = ligatureComponents - 1;
                if (currentLigature != componentIndex)
                {
                    currentLigature = componentIndex;
                    lastClass = 0xFF;
                    component = baseExtents;
                    // Example: a 900-unit ligature with 3 components and left-to-right order gives
                    // component 1 an XBearing of 300 and a Width of 300. Right-to-left reverses
                    // the slots, so component 0 starts at 600.
                    component.XBearing += ((rightToLeft ? ligatureComponents - 1 - componentIndex : componentIndex) * component.Width) / ligatureComponents;
                    component.Width /= ligatureComponents;
                }
            }
            // Consecutive marks of the same class share lastExtents, which PositionMark grows, so
            // they stack outward. A new class restarts from the component.
            if (lastClass != mark)
            {
                lastClass = mark;
                lastExtents = component;
            }
            PositionMark(font, info[i].Glyph, ref pos[i], ref lastExtents, mark, horizontalRightToLeft);
            // Marks take no advance, so the pen stays after the base.
            pos[i].XAdvance = 0;
            pos[i].YAdvance = 0;
            // PositionMark resets the offsets, so the accumulated shift is added afterwards.
            pos[i].XOffset += offsetX;
            pos[i].YOffset += offsetY;
        }
    }
    static void PositionMark(OpenTypeFont font, int glyph, ref GlyphPos pos, ref Extents baseExtents, byte markClass, bool? rightToLeft)
    {
        var extents = new Extents(font.GetGlyphBounds(glyph));
        // Gap between a non-attached mark and its base. For example, 1000 units per em gives 62
        // through integer division.
        var padding = font.UnitsPerEm / 16;
        // Any earlier offset on the mark is discarded. Placement depends only on the base extents.
        pos.XOffset = 0;
        pos.YOffset = 0;
        switch (markClass)
        {
            case DoubleBelow or DoubleAbove:
                // Left-to-right centres the mark on the base's right edge, right-to-left on its
                // left edge, and a null direction on the base's centre.
                if (rightToLeft == false) pos.XOffset += baseExtents.XBearing + baseExtents.Width - extents.Width / 2 - extents.XBearing;
                else if (rightToLeft == true) pos.XOffset += baseExtents.XBearing - extents.Width / 2 - extents.XBearing;
                else pos.XOffset += baseExtents.XBearing + (baseExtents.Width - extents.Width) / 2 - extents.XBearing;
                break;
            case AttachedBelowLeft or BelowLeft or AboveLeft:
                pos.XOffset += baseExtents.XBearing - extents.XBearing; break;
            case AttachedAboveRight or BelowRight or AboveRight:
                pos.XOffset += baseExtents.XBearing + baseExtents.Width - extents.Width - extents.XBearing; break;
            default:
                pos.XOffset += baseExtents.XBearing + (baseExtents.Width - extents.Width) / 2 - extents.XBearing; break;
        }
        switch (markClass)
        {
            // Height is negative, so YBearing+Height is the bottom edge. Non-attached marks lower
            // that edge by the padding, and the mark's top is then moved to it.
            case AttachedBelowLeft or AttachedBelow or BelowLeft or Below or BelowRight or DoubleBelow:
                if (markClass != AttachedBelowLeft && markClass != AttachedBelow) baseExtents.Height -= padding;
                pos.YOffset = baseExtents.YBearing + baseExtents.Height - extents.YBearing;
                // Comparison binds before ==. With positive padding, a positive offset means the
                // mark already sits lower, so it stays where it is and the bottom moves to its
                // top. Example: bottom -62 and mark top -100 give 38, so the mark is unmoved and
                // the bottom becomes -100.
                if (padding > 0 == pos.YOffset > 0) { baseExtents.Height -= pos.YOffset; pos.YOffset = 0; }
                // Extends the bottom by the mark's height so that the next same-class mark stacks
                // below it.
                baseExtents.Height += extents.Height;
                break;
            case AttachedAbove or AttachedAboveRight or AboveLeft or Above or AboveRight or DoubleAbove:
                // Raises the top edge by the padding while keeping the bottom in place.
                if (markClass != AttachedAbove && markClass != AttachedAboveRight) { baseExtents.YBearing += padding; baseExtents.Height -= padding; }
                // Aligns the mark's bottom, YMin, with the current top of the base.
                pos.YOffset = baseExtents.YBearing - (extents.YBearing + extents.Height);
                // With positive padding, a mark already at or above the top is moved only halfway
                // down. Example: top 700 and mark bottom 760 give -60, which becomes -30, and the
                // top becomes 730.
                if (padding > 0 != pos.YOffset > 0)
                {
                    var correction = -pos.YOffset / 2;
                    baseExtents.YBearing += correction;
                    baseExtents.Height -= correction;
                    pos.YOffset += correction;
                }
                // Moves the top up to the mark's top so that the next same-class mark stacks above
                // it.
                baseExtents.YBearing -= extents.Height;
                baseExtents.Height += extents.Height;
                break;
        }
    }
    /// <summary>
    /// YBearing is the top edge and Height is YMin−YMax, so Height is negative for inked glyphs and
    /// the bottom edge is YBearing+Height.
    /// </summary>
    struct Extents(FontBoundingBox box)
    {
        public int XBearing = box.XMin;
        public int YBearing = box.YMax;
        public int Width = box.XMax - box.XMin;
        public int Height = box.YMin - box.YMax;
    }
}
