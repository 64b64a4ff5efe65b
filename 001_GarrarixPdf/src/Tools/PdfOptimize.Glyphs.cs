/*
 * Maps a visible rectangle back into a unit square through a transform, and turns embedded font
 * glyphs into comparable outline records with a hash. It also reads composite-font vertical
 * metrics from DW2 and W2, and puts embedded Type 1, bare CFF and OpenType CFF programs behind one
 * glyph interface. OutlineGlyphs.Load picks a program from the font descriptor, and Glyph maps a
 * character code to a glyph index. Shape, Advance, CharString, Private and Matrix then read that
 * glyph, and Shape builds the GlyphShape that SameAs and Hash compare. Shape, Advance and
 * CharString share one lazily built CharStringInterpreter for the CFF programs.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Extract.Encodings;
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.Subsetting;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Tools;

public static partial class PdfOptimize
{
    internal readonly partial record struct UnitArea
    {
        /// <summary>
        /// Whole is the full unit square; None puts its minimum corner above its maximum, so it
        /// spans nothing.
        /// </summary>
        public static UnitArea Whole { get; } = new(0, 0, 1, 1);
        public static UnitArea None { get; } = new(1, 1, 0, 0);

        /// <summary>
        /// A missing or non-finite box, or a transform with no inverse, gives Whole because no
        /// limit can be worked out. A box with no width or height gives None.
        /// </summary>
        public static UnitArea Of(PdfMatrix transform, PdfRectangle? visible)
        {
            if (visible is not { } box || !double.IsFinite(box.Left) || !double.IsFinite(box.Bottom) ||
                    !double.IsFinite(box.Right) || !double.IsFinite(box.Top))
                return Whole;
            if (box.Right <= box.Left || box.Top <= box.Bottom)
                return None;
            if (!transform.TryInvert(out PdfMatrix inverse))
                return Whole;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            // All four corners are mapped because under rotation or skew the inverse image's
            // bounds need every corner. For example, with transform [100 0 0 50 10 20] and a box
            // from (10,20) to (60,45), u runs 0 to 0.5 and v runs 0 to 0.5.
            foreach ((double x, double y) in (stackalloc[]
                         { (box.Left, box.Bottom), (box.Right, box.Bottom), (box.Right, box.Top), (box.Left, box.Top) }))
            {
                (double u, double v) = inverse.Transform(x, y);
                minX = Math.Min(minX, u);
                minY = Math.Min(minY, v);
                maxX = Math.Max(maxX, u);
                maxY = Math.Max(maxY, v);
            }
            if (!double.IsFinite(minX) || !double.IsFinite(minY) || !double.IsFinite(maxX) || !double.IsFinite(maxY))
                return Whole;
            // A box wholly to one side clamps both edges to one bound, so u from 1.2 to 1.5
            // becomes 1 to 1; IsSome then decides whether None is returned.
            UnitArea area = new(Math.Clamp(minX, 0, 1), Math.Clamp(minY, 0, 1), Math.Clamp(maxX, 0, 1), Math.Clamp(maxY, 0, 1));
            return area.IsSome ? area : None;
        }
    }

    private sealed class GlyphShape
    {
        private readonly byte[] _kinds;
        private readonly double[] _values;
        private GlyphShape(byte[] kinds, double[] values) { _kinds = kinds; _values = values; }

        /// <summary>
        /// Records are flat: a kind code, then six values for kind 2 and two for any other kind.
        /// For example, [0,10,20, 2,1,2,3,4,5,6] gives kinds [0,2] and values [10,20,1..6]. A
        /// matrix is appended as kind 255 with its values, so the same outline under different
        /// matrices compares unequal.
        /// </summary>
        public static GlyphShape FromRecords(List<double> records, double[]? matrix)
        {
            List<byte> kinds = [];
            List<double> values = new(records.Count + 6);
            for (int index = 0; index < records.Count;)
            {
                int kind = (int)records[index];
                int count = kind == 2 ? 6 : 2;
                if (index + 1 + count > records.Count) throw new InvalidDataException("An outline record is cut short.");
                kinds.Add((byte)kind);
                for (int j = 1; j <= count; j++) values.Add(records[index + j]);
                index += 1 + count;
            }
            if (matrix is not null)
            {
                kinds.Add(255);
                values.AddRange(matrix);
            }
            return new GlyphShape(kinds.ToArray(), values.ToArray());
        }

        /// <summary>
        /// A glyph outline as the same records: moves, lines and curves with their points, and a close as
        /// kind 3 with no point.
        /// </summary>
        public static GlyphShape FromPath(PdfPath path)
        {
            List<byte> kinds = new(path.Verbs.Length);
            List<double> values = new(path.Points.Length * 2);
            ReadOnlySpan<PdfPoint> points = path.Points;
            int next = 0;
            foreach (PdfPathVerb verb in path.Verbs)
            {
                // A close, or any other verb, takes no point.
                int count = verb switch { PdfPathVerb.MoveTo or PdfPathVerb.LineTo => 1, PdfPathVerb.CubicTo => 3, _ => 0 };
                if (next + count > points.Length) throw new InvalidDataException("An outline record is cut short.");
                kinds.Add(verb switch { PdfPathVerb.MoveTo => 0, PdfPathVerb.LineTo => 1, PdfPathVerb.CubicTo => 2, _ => 3 });
                for (int j = 0; j < count; j++, next++)
                {
                    values.Add(points[next].X);
                    values.Add(points[next].Y);
                }
            }
            return new GlyphShape(kinds.ToArray(), values.ToArray());
        }

        /// <summary>
        /// Equality is exact and order-sensitive over both arrays.
        /// </summary>
        public bool SameAs(GlyphShape other)
        {
            return ReferenceEquals(this, other)
                || _kinds.AsSpan().SequenceEqual(other._kinds) && _values.AsSpan().SequenceEqual(other._values);
        }

        /// <summary>
        /// Uses the FNV-1a offset basis and prime over the advance, each kind and the raw bit
        /// pattern of each value.
        /// </summary>
        public long Hash(int advance)
        {
            long hash = unchecked((long)14695981039346656037);
            void Add(long value) { hash = unchecked((hash ^ value) * 1099511628211); }
            Add(advance);
            foreach (byte kind in _kinds) Add(kind);
            foreach (double value in _values) Add(BitConverter.DoubleToInt64Bits(value));
            return hash;
        }
    }

    /// <summary>
    /// Holds one W2 entry: the vertical advance and the position vector components.
    /// </summary>
    private readonly record struct VerticalMetrics(double Advance, double X, double Y)
    {
        private const int MaxCid = 65535;

        /// DW2 defaults to [880, -1000] when the descendant omits it.
        public static (Dictionary<int, VerticalMetrics> PerCid, double DefaultAdvance, double DefaultY)
            Read(PdfDictionary descendant, IEnumerable<int> cids)
        {
            double advance = 880, y = -1000;
            // DW2 replaces the defaults only when it has exactly two numeric entries.
            if (descendant.GetArray(Cos.DW2) is { Count: 2 } dw2 && Cos.Number(dw2[0]) is { } da && Cos.Number(dw2[1]) is { } db)
            { advance = da; y = db; }
            Dictionary<int, VerticalMetrics> per = [];
            if (descendant.GetArray(Cos.W2) is not { } w2) return (per, advance, y);
            // Wanted CIDs are limited to 0..65535 and kept sorted, so duplicates collapse and the
            // range form can take a view. The loop stops as soon as every wanted CID is found.
            SortedSet<int> wanted = [];
            foreach (int cid in cids)
                if (cid is >= 0 and <= MaxCid) wanted.Add(cid);
            List<int> range = [];
            for (int i = 0; i < w2.Count && wanted.Count > 0;)
            {
                if (Cos.Number(w2[i]) is not { } first) break;
                // List form: a first CID followed by an array of triples for consecutive CIDs.
                // With first 10 and six numbers, CIDs 10 and 11 are filled, and an incomplete
                // trailing triple is ignored.
                if (i + 1 < w2.Count && w2[i + 1].Resolve() is PdfArray list)
                {
                    for (int p = 0; p + 2 < list.Count; p += 3)
                    {
                        double cid = Math.Truncate(first) + p / 3;
                        if (cid < 0 || cid > MaxCid) continue;
                        if (Cos.Number(list[p]) is not { } entryWy || Cos.Number(list[p + 1]) is not { } entryVx ||
                                Cos.Number(list[p + 2]) is not { } entryVy) continue;
                        // Removing from wanted means the first entry that covers a CID wins, and
                        // later ones are skipped.
                        if (wanted.Remove((int)cid)) per[(int)cid] = new VerticalMetrics(entryWy, entryVx, entryVy);
                    }
                    i += 2;
                    continue;
                }
                // Range form: first, last, then one wy, vx, vy for every CID between them. A
                // malformed entry stops reading the rest of W2.
                if (i + 4 >= w2.Count || Cos.Number(w2[i + 1]) is not { } last || Cos.Number(w2[i + 2]) is not { } wy ||
                        Cos.Number(w2[i + 3]) is not { } vx || Cos.Number(w2[i + 4]) is not { } vy) break;
                // Bounds are truncated and clamped, so 100 to 70000 covers 100..65535, and a
                // reversed range fills nothing.
                double from = Math.Max(Math.Truncate(first), 0), to = Math.Min(Math.Truncate(last), MaxCid);
                if (from <= to)
                {
                    // The view is copied first, because removing from the set while enumerating
                    // its own view would fail.
                    range.Clear();
                    range.AddRange(wanted.GetViewBetween((int)from, (int)to));
                    foreach (int cid in range)
                    {
                        wanted.Remove(cid);
                        per[cid] = new VerticalMetrics(wy, vx, vy);
                    }
                }
                i += 5;
            }
            return (per, advance, y);
        }
    }

    private sealed class OutlineGlyphs
    {
        private readonly CffFont? _cff;
        private readonly OpenTypeFont? _openType;
        private readonly EmbeddedFontProgram? _embedded;
        private readonly Type1FontProgram? _type1;
        private readonly NamedGlyphProgram? _named;
        private readonly BaseEncoding? _baseEncoding;
        private readonly bool _composite;
        private readonly Dictionary<int, string> _differences = [];
        private CharStringInterpreter? _interpreter;

        private OutlineGlyphs(
                CffFont? cff, OpenTypeFont? openType, EmbeddedFontProgram? embedded, Type1FontProgram? type1,
                NamedGlyphProgram? named, PdfDictionary font, bool composite)
        {
            _cff = cff; _openType = openType; _embedded = embedded; _type1 = type1; _named = named; _composite = composite;
            // Composite fonts address glyphs by CID, so the encoding is not read.
            if (composite) return;
            PdfObject? encoding = font.Get(Cos.Encoding);
            if (encoding is PdfDictionary dict)
            {
                // Differences name the glyphs of individual codes; the dictionary's BaseEncoding
                // serves the remaining codes.
                _differences = FontProgramRules.Differences(dict);
                encoding = dict.Get(Cos.BaseEncoding);
            }
            // Only these three names are recognised; any other value leaves null, and the
            // program's built-in encoding is used instead.
            _baseEncoding = Cos.Text(encoding) switch
            {
                "StandardEncoding" => BaseEncoding.Standard,
                "WinAnsiEncoding" => BaseEncoding.WinAnsi,
                "MacRomanEncoding" => BaseEncoding.MacRoman,
                _ => null
            };
        }

        public string Format => _type1 is not null ? "Type1" : _openType is null ? "Type1C" : "OpenType";

        /// <summary>
        /// Type 1 gives its scale. OpenType gives unitsPerEm plus four head-table bytes from offset
        /// 4 in hex, or nothing after the bar when head is shorter than 8 bytes. Bare CFF gives its
        /// FontMatrix values joined by spaces.
        /// </summary>
        public string Units => _type1 is not null
            ? _type1.Scale.ToString("R", CultureInfo.InvariantCulture)
            : _openType is not null ? string.Create(CultureInfo.InvariantCulture, $"{_openType.UnitsPerEm}|{Convert.ToHexString(_openType.TryGetTableData("head", out var head) && head.Length >= 8 ? head.Span.Slice(4, 4).ToArray() : [])}") :
            string.Join(' ', (_cff!.FontMatrix ?? []).Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>
        /// OpenType programs also take their glyph count from the CFF table.
        /// </summary>
        public int GlyphCount => _type1?.GlyphCount ?? _cff!.GlyphCount;

        /// <summary>
        /// Returns null when there is no descriptor, the program kind does not fit the font, or
        /// reading throws one of the listed exceptions.
        /// </summary>
        public static OutlineGlyphs? Load(PdfDictionary font, bool composite)
        {
            PdfDictionary? descriptor = EmbeddedFontProgram.Descriptor(font);
            if (descriptor is null) return null;
            try
            {
                if (!composite && descriptor.GetStream(Cos.FontFile) is { } pfb)
                {
                    var type1 = Type1FontProgram.TryLoad(pfb.ReadDecoded(), pfb.Dictionary.GetInt(Cos.Length1));
                    // The Type 1 program fills both the outline slot and the glyph-name slot.
                    return type1 is not { GlyphCount: > 0 } ? null : new(null, null, null, type1, type1, font, composite);
                }
                if (descriptor.GetStream(Cos.FontFile3) is not { } stream) return null;
                switch (Cos.Text(stream.Dictionary.Get(PdfName.Subtype)))
                {
                    // Only CFF-flavoured OpenType is accepted: CFF2 and fonts with an fvar table
                    // fall through to null.
                    case "OpenType" when EmbeddedFontProgram.Load(font, null) is { Font.Core.Cff: { IsCff2: false, } cff, Font.Core.Fvar: null } program:
                        // A simple font without a cmap needs glyph names from the CFF table; if
                        // neither is available the font is rejected.
                        var named = !composite && program.Cmap is null && program.Font.TryGetTableData("CFF ", out var raw)
                            ? CffFontProgram.TryLoad(raw.ToArray()) : null;
                        return !composite && program.Cmap is null && named is null ? null
                            : new(cff, program.Font, program, null, named, font, composite);
                    case "Type1C" when composite: // a CIDFontType0C program cannot index the simple font's single CharString table
                    case "CIDFontType0C" when !composite:
                        return null;
                    case "Type1C" or "CIDFontType0C":
                        var loaded = CffFontProgram.TryLoad(stream.ReadDecoded());
                        // A simple font cannot use a CID-keyed CFF, which has no single
                        // name-indexed charset.
                        return loaded is null || !composite && loaded.IsCidKeyed ? null : new(loaded.Cff, null, null, null, loaded, font, composite);
                    default:
                        return null;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException or
                    IndexOutOfRangeException or FormatException or NotSupportedException) { return null; }
        }

        public int Glyph(int code, TextFont text)
        {
            // Lookup order: CID for composite fonts, then the embedded program's own mapping, then
            // a Differences name, then base-encoding text, then the built-in code.
            int glyph = _composite ? _cff!.GlyphForCid(text.GetCid(code))
                : _named is null ? _embedded!.SimpleGlyph(code, text.GetText(code))
                : _differences.TryGetValue(code, out string? name) ? _named.GlyphForName(name)
                : _baseEncoding is { } encoding ? _named.GlyphForText(GlyphList.Decode(encoding, code))
                : _named.BuiltInGlyph(code);
            // Glyph 0 and anything outside the program fall back to glyph 0; with 50 glyphs, index
            // 50 gives 0.
            return glyph > 0 && glyph < GlyphCount ? glyph : 0;
        }

        /// <summary>
        /// Names exist only for programs that are not CID-keyed, and an index past the name list
        /// gives null.
        /// </summary>
        public string? Name(int glyph) => _named is not { IsCidKeyed: false } || glyph >= _named.Names.Count ? null : _named.Names[glyph];

        /// <summary>
        /// CFF shapes carry their matrix, so a shared CharString under a different FontMatrix is
        /// not treated as the same glyph.
        /// </summary>
        public GlyphShape Shape(int glyph) => _type1 is not null
            ? GlyphShape.FromRecords(_type1.Outline(glyph), null)
            : GlyphShape.FromRecords(Interpreter.Outline(glyph), Matrix(glyph));

        public int Advance(int glyph)
        {
            // Type 1 widths are rounded, and a missing width counts as 0.
            if (_type1 is not null) return (int)Math.Round(_type1.Width(glyph) ?? 0);
            if (_openType is not null) return _openType.GetAdvanceWidth(glyph);
            // A CharString width is added to nominalWidthX; without one, defaultWidthX is used.
            // For example, nominal 500 and width 20 give 520.
            PrivateDict private_ = _cff!.Privates[_cff.GetFontDictIndex(glyph)];
            double? width = Interpreter.ReadWidth(glyph, out _);
            return (int)Math.Round(width is { } value ? private_.NominalWidthX + value : private_.DefaultWidthX);
        }

        /// <summary>
        /// Type 1 outlines are re-encoded as CFF CharStrings; CFF glyphs are run through the
        /// interpreter.
        /// </summary>
        public CharStringResult CharString(int glyph) => _type1 is not null
            ? CharStringWriter.Write(_type1.Outline(glyph))
            : Interpreter.Run(glyph);

        public byte[] Private(int glyph)
        {
            // Type 1 gets a Private dict holding only defaultWidthX (operator 20) set to 0.
            if (_type1 is not null)
                return CffDict.Encode([new CffDictEntry(20, new double[1])], null);
            // Drops Subrs, defaultWidthX, nominalWidthX, vsindex and blend (operators 19 to 23).
            var copied = _cff!.ResolvePrivate(_cff.GetFontDictIndex(glyph), _openType?.CoordinatesArray ?? [])
                .Where(e => e.Operator is not (>= 19 and <= 23)).ToList();
            // If every entry was dropped, the same one-entry placeholder is written, so the dict
            // is never empty.
            return CffDict.Encode(copied.Count > 0 ? copied : [new CffDictEntry(20, new double[1])], null);
        }

        /// <summary>
        /// Built on first use, passing the OpenType variation coordinates when there are any.
        /// </summary>
        private CharStringInterpreter Interpreter => _interpreter ??= new(_cff!, _openType?.CoordinatesArray);

        public double[] Matrix(int glyph)
        {
            // Type 1 programs use a fixed 1/1000 scale.
            if (_type1 is not null) return [0.001, 0, 0, 0.001, 0, 0];
            double[]? matrix = CffSubsetter.FontDictMatrix(_cff!, _cff!.GetFontDictIndex(glyph));
            if (matrix is not null) return matrix;
            // A font dictionary matrix takes precedence. Otherwise OpenType with a positive
            // unitsPerEm other than 1000 scales by its reciprocal, so 2048 gives 1/2048, and all
            // else uses 0.001.
            double scale = _openType is { UnitsPerEm: > 0 and not 1000 } font ? 1d / font.UnitsPerEm : 0.001d;
            return [scale, 0, 0, scale, 0, 0];
        }
    }
}
