using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Fonts.Subsetting;
using Garrarix.Pdf.Objects;
using Cos = Garrarix.Pdf.Conformance.Cos;

namespace Garrarix.Pdf.Tools;

public static partial class PdfOptimize
{
   /// <summary>A group of subset fonts whose glyphs are merged into one font program.</summary>
   private sealed partial class SubsetCluster
   {
      /// <summary>
      /// Merges every font's programs into a merged program: a name-keyed <c>Type1C</c> program
      /// for simple fonts, or a <c>CIDFontType0C</c> program for a composite one. The merged
      /// glyphs keep every glyph of every subset under the codes the cluster assigned.
      /// </summary>
      private (SortedDictionary<int, int> GlyphOf, (PdfName, PdfDictionary) Font, byte[] Program) MergeOutlines(SubsetFont first, PdfDictionary descriptor)
      {
         // Keyed by the written code, so the merged glyphs come out in ascending code order
         // whichever font they came from.
         SortedDictionary<int, (SubsetFont Font, int Glyph)> charStrings = [];
         foreach (SubsetFont font in Fonts)
            foreach ((int code, int write) in _codes[font])
            {
               CodeEntry entry = font.Entries[code];
               if (entry.Glyph == 0)
                  continue; // .notdef is the merged program's own first glyph
               // When two fonts write the same code, the glyph of the font listed first in Fonts
               // keeps it and later ones are dropped.
               charStrings.TryAdd(write, (font, entry.Glyph));
            }
         // A CID-keyed program carries a Font DICT per group of glyphs that share hint parameters
         // (CFF 17), so the program that combined several groups carries every one of them.
         List<(byte[] Private, double[] Matrix)> fontDicts = [];
         int FontDict(SubsetFont font, int glyph)
         {
            byte[] priv = font.Glyphs.Private(glyph);
            double[] matrix = font.Glyphs.Matrix(glyph);
            // A Font DICT is shared only when both the Private bytes and the font matrix match
            // exactly.
            int dict = fontDicts.FindIndex(f => f.Private.AsSpan().SequenceEqual(priv) && f.Matrix.AsSpan().SequenceEqual(matrix));
            if (dict < 0)
            {
               // Count above 255 means 256 dicts already exist, and the next index would not fit
               // in a byte.
               if (fontDicts.Count > 255)
                  throw new InvalidOperationException("A CID-keyed CFF program has at most 256 Font DICTs.");
               fontDicts.Add((priv, matrix));
               dict = fontDicts.Count - 1;
            }
            return dict;
         }
         MergedGlyph Glyph(SubsetFont font, int glyph)
         {
            CharStringResult cs = font.Glyphs.CharString(glyph);
            // Only a composite program gets Font DICT indices; simple fonts always pass 0, so
            // fontDicts stays empty for them.
            return new MergedGlyph(cs.CharString, font.Glyphs.Advance(glyph), first.Composite ? FontDict(font, glyph) : 0, cs.Bounds);
         }
         // Index 0 is the first font's .notdef, so the first real glyph gets index 1.
         List<MergedGlyph> glyphs = [Glyph(first, 0)];
         SortedDictionary<int, int> glyphOf = [];
         string name = Cos.Text(first.Font.Get(Cos.BaseFont))!;
         if (first.Composite)
         {
            // CID 0 is the font program's .notdef; a glyph at CID 0 would collide with it.
            if (charStrings.ContainsKey(0))
               throw new InvalidOperationException("CID 0 of a CID-keyed CFF program is .notdef.");
            List<int> cids = [0];
            foreach ((int code, (SubsetFont font, int glyph)) in charStrings)
            {
               // The code's glyph index is its position in glyphs before the add, for example 1
               // for the lowest code.
               glyphOf[code] = glyphs.Count;
               glyphs.Add(Glyph(font, glyph));
               // cids runs parallel to glyphs, so glyph i carries CID cids[i], which is its
               // written code.
               cids.Add(code);
            }
            byte[] program = CffSubsetter.MergeCidKeyed(name, glyphs, cids, fontDicts);
            // Codes whose glyph was .notdef were skipped above and map here to glyph 0.
            foreach (int code in _byCode.Keys)
               glyphOf.TryAdd(code, 0); // a code without an outline draws .notdef
            return (glyphOf, (Cos.FontFile3, new PdfDictionary { { PdfName.Subtype, Cos.CIDFontType0C } }), program);
         }
         else
         {
            // The lowest code's matrix and Private dict serve the whole name-keyed program, or the
            // first font's .notdef ones when no glyph has an outline.
            double[] matrix = charStrings.Count > 0
               ? charStrings.First().Value.Font.Glyphs.Matrix(charStrings.First().Value.Glyph)
               : first.Glyphs.Matrix(0);
            byte[] priv = charStrings.Count > 0
               ? charStrings.First().Value.Font.Glyphs.Private(charStrings.First().Value.Glyph)
               : first.Glyphs.Private(0);
            List<string> names = [];
            HashSet<string> taken = new(StringComparer.Ordinal) { ".notdef" };
            List<byte> codes = [];
            foreach ((int code, (SubsetFont font, int glyph)) in charStrings)
            {
               if (!font.Glyphs.Matrix(glyph).AsSpan().SequenceEqual(matrix))
                  throw new InvalidOperationException("A name-keyed CFF program has one font matrix.");
               string n = font.Glyphs.Name(glyph);
               string glyphName = GlyphName(n, _byCode[code].Text, code);
               string unique = glyphName;
               // Clashing names get a numbered suffix, such as "a", "a.m1", "a.m2". Seeding with
               // .notdef keeps any glyph from taking that name.
               for (int suffix = 1; !taken.Add(unique); suffix++)
                  unique = string.Create(CultureInfo.InvariantCulture, $"{glyphName}.m{suffix}");
               glyphOf[code] = glyphs.Count;
               glyphs.Add(Glyph(font, glyph));
               names.Add(unique);
               // Simple-font codes stay within 0 to 255, because FreeCode limits them to 0xFF.
               codes.Add((byte)code);
            }
            byte[] program = CffSubsetter.MergeNameKeyed(name, glyphs, names, codes, priv, matrix);
            // CharSet is written only when some source font had one, and it lists the merged names
            // in code order without .notdef.
            if (Fonts.Any(f => f.Descriptor.ContainsKey(Cos.CharSet)))
               descriptor[Cos.CharSet] = new PdfString(string.Concat(names.Select(n => "/" + n)));
            return (glyphOf, (Cos.FontFile3, new PdfDictionary { { PdfName.Subtype, PdfName.Of("Type1C") } }), program);
         }
      }

      /// <summary>
      /// A <c>Differences</c> name for a merged glyph. A name outside PDF's regular character set
      /// or longer than 63 characters is unusable, so it becomes <c>uniXXXX</c> or <c>gNNNNN</c>.
      /// </summary>
      private static string GlyphName(string? name, string? text, int code)
      {
         // A usable name is 1 to 63 printable ASCII characters with no delimiter. Otherwise a
         // single BMP character such as "A" gives "uni0041", and anything else gives "g" plus the
         // code.
         if (name is { Length: > 0 and <= 63 } && name.All(
            static c => c is > ' ' and < '\u007F' and not ('/' or '(' or ')' or '[' or ']' or '{' or '}' or '<' or '>' or '%'))) // PDF32000_2008 7.3.5
            return name;
         return text is { Length: 1 } && !char.IsSurrogate(text[0])
            ? string.Create(CultureInfo.InvariantCulture, $"uni{(int)text[0]:X4}")
            : string.Create(CultureInfo.InvariantCulture, $"g{code}");
      }

      /// <summary>
      /// Writes a composite font's merged <c>W</c>/<c>W2</c> arrays, <c>CIDSet</c> and
      /// <c>CIDToGIDMap</c> into a copy of its descendant and installs it in the <c>Type0</c> font.
      /// </summary>
      private void WriteComposite(SubsetFont first, PdfDictionary descriptor, SortedDictionary<int, int> glyphOf, Func<PdfDictionary, byte[], PdfReference> store, PdfIndirectObjects objects)
      {
         // Max throws on an empty map, so glyphOf must hold at least one code.
         int maximum = glyphOf.Keys.Max();
         // /CIDSet lists the glyphs a subset's descendant's font program contains.
         if (Fonts.Any(f => f.Descriptor.ContainsKey(Cos.CIDSet)))
         {
            // One bit per CID from 0 to maximum. For example, maximum 15 needs 2 bytes and maximum
            // 16 needs 3.
            byte[] bits = new byte[(maximum + 8) / 8];
            // The CID 0 bit (.notdef) is always set. Bits run from the high bit first.
            bits[0] = 0x80;
            foreach ((int code, int all) in glyphOf)
               if (all != 0)
                  bits[code / 8] |= (byte)(0x80 >> code % 8);
            descriptor[Cos.CIDSet] = store(new PdfDictionary(), bits);
         }
         PdfArray ws = [];
         PdfArray w2s = [];
         PdfArray? widths = null, verticals = null;
         int previous = int.MinValue;
         // Consecutive codes share one run. Codes 3, 4 and 7 give "3 [w3 w4] 7 [w7]".
         foreach ((int code, CodeEntry entry) in _byCode.OrderBy(e => e.Key))
         {
            if (widths is null || code != previous + 1)
            {
               ws.Add(PdfInteger.Of(code));
               ws.Add(widths = []);
               w2s.Add(PdfInteger.Of(code));
               w2s.Add(verticals = []);
            }
            widths.Add(Number(entry.Width / 1000.0)!);
            // W2 takes three numbers per code, in the same runs as W.
            verticals!.Add(Number(entry.Vertical.Advance)!);
            verticals.Add(Number(entry.Vertical.X)!);
            verticals.Add(Number(entry.Vertical.Y)!);
            previous = code;
         }
         PdfDictionary cid = new();
         // Entries are copied into a new dictionary, so the source descendant keeps its own keys.
         foreach ((PdfName key, PdfObject value) in EmbeddedFontProgram.Descendant(first.Font))
            cid[key] = value;
         if (first.Program is not null)
         {
            // Two bytes per CID from 0 to maximum. CIDs not in glyphOf stay 0 and draw .notdef.
            byte[] map = new byte[2 * (maximum + 1)];
            foreach ((int cid2, int glyph) in glyphOf)
               BinaryPrimitives.WriteUInt16BigEndian(map.AsSpan(2 * cid2), (ushort)glyph);
            cid[Cos.CIDToGIDMap] = store(new PdfDictionary(), map);
         }
         else
            cid.Remove(Cos.CIDToGIDMap);
         cid[Cos.W] = ws;
         if (first.Vertical)
            cid[Cos.W2] = w2s;
         cid[Cos.FontDescriptor] = objects.Add(descriptor);
         first.Font[Cos.DescendantFonts] = new PdfArray([objects.Add(cid)]);
         // Written codes are the CIDs themselves, so an Identity encoding fits.
         first.Font[Cos.Encoding] = PdfName.Of(first.Vertical ? "Identity-V" : "Identity-H");
      }

      private void Add(SubsetFont font, Dictionary<int, int> codes)
      {
         Fonts.Add(font);
         _codes[font] = codes;
         foreach ((int code, int write) in codes)
         {
            CodeEntry entry = font.Entries[code];
            // The first font to claim a written code keeps its entry. Later fonts sharing the code
            // do not replace it.
            _byCode.TryAdd(write, entry);
            _byEntry.TryAdd(entry.Shows, write);
         }
         foreach ((string text, HashSet<long> outlines) in font.TextOutlines)
         {
            if (!_texts.TryGetValue(text, out HashSet<long>? union))
               _texts[text] = union = [];
            union.UnionWith(outlines);
         }
      }

      /// <summary>
      /// Codes reserved in the current pass are checked before codes already in the cluster.
      /// </summary>
      private CodeEntry? Occupant(int code, Dictionary<int, CodeEntry> taken) =>
         taken.TryGetValue(code, out CodeEntry occupant) || _byCode.TryGetValue(code, out occupant)
            ? occupant
            : null;

      /// <summary>
      /// In a simple font, code 32 may map only to 32, and nothing else may map to 32.
      /// </summary>
      private static bool Allowed(SubsetFont font, int code, int target) =>
         font.Composite || (code == 32) == (target == 32);

      private int? FreeCode(SubsetFont font, int code, Dictionary<int, CodeEntry> taken, ref int cursor)
      {
         if (!font.Composite && code == 32)
            return null; // a space glyph may not take any other code in a simple font
         int limit = font.Composite ? 0xFFFF : 0xFF;
         // cursor only moves forward across calls, so free codes are handed out in ascending order
         // and never handed out twice.
         while (cursor <= limit)
         {
            // Code 32 is never handed out, so a simple font's space code stays reserved.
            if (cursor != 32)
            {
               if (Occupant(cursor, taken) is null)
                  return cursor++;
            }
            cursor++;
         }
         return null;
      }
   }

   /// <summary>Walks the content streams and Type 3 fonts of a document for the codes they show.</summary>
   private sealed partial class FontContentWalk
   {
      private const int Unknown = -1;

      private const int Other = 0;

      private readonly PdfDocument _document;

      private readonly Dictionary<int, SubsetFont> _fonts;

      private readonly Dictionary<int, (string Reason, PdfDictionary Location)> _claims = [];

      /// <summary>Each Type 3 font dictionary already walked, by identity.</summary>
      private readonly HashSet<PdfDictionary> _type3 = new(ReferenceEqualityComparer.Instance);

      /// <summary>Every page dictionary already walked, by identity.</summary>
      private readonly HashSet<PdfDictionary> _pages = new(ReferenceEqualityComparer.Instance);

      public HashSet<int> Uncovered { get; } = [];

      public FontContentWalk(PdfDocument document, Dictionary<int, SubsetFont> fonts)
      {
         _document = document;
         _fonts = fonts;
      }

      public bool Unsafe { get; private set; }

      /// <summary>
      /// Walks every page, annotation, content stream and Type 3 font with the given remaps and
      /// returns the sum the walk reports; content that cannot be edited sets <see cref="Unsafe"/>.
      /// </summary>
      public long Run(Dictionary<int, Dictionary<int, int>>? remaps)
      {
         PdfFile file = _document.File;
         PdfIndirectObjects objects = file.Objects;
         long freed = 0;
         // Cleared so a later run, such as rewriting after counting, walks every page and font
         // again.
         _claims.Clear();
         _type3.Clear();
         _pages.Clear();
         foreach (PdfPage page in _document.Pages) // each page's content with its own resources
         {
            _pages.Add(page.Dictionary);
            PdfDictionary? resources = PageResources(page.Dictionary);
            freed += WalkType3Fonts(resources, remaps, 0);
            List<int>? numbers = ContentNumbers(page.Dictionary);
            if (numbers is null)
               Unsafe = true;
            else if (numbers.Count > 0 && Claim(numbers, resources))
            {
               // One state spans all of a page's streams, because a Contents array is drawn as a
               // single concatenated stream.
               WalkState state = new(0);
               foreach (int number in numbers)
               {
                  PdfStream? content = Peek(file, number) as PdfStream;
                  if (content is null || Read(content) is not { } bytes)
                  {
                     Unsafe = true;
                     // The page's remaining streams are skipped once one cannot be read.
                     break;
                  }
                  if (Walk(bytes, resources, state, remaps) is { } replaced)
                     freed += Replace(number, content, replaced);
               }
            }
            freed += WalkAnnotations(page.Dictionary, remaps);
         }
         // Copied to a list, so changes to the objects during the walk do not disturb the
         // enumeration.
         foreach (int number in objects.Numbers.Order().ToList()) // every other content stream and Type 3 font
         {
            switch (Peek(file, number))
            {
               case PdfStream { } stream when IsContent(stream.Dictionary):
                  freed += WalkStream(number, stream, stream.Dictionary.GetDictionary(PdfName.Resources), remaps);
                  break;
               case PdfDictionary font when IsType3(font):
                  freed += WalkType3(font, remaps, 0);
                  break;
            }
         }
         // Uncovered codes are gathered only on the counting run, when no remaps are given.
         if (remaps is null)
            FindUncovered();
         return freed;
      }

      /// <summary>Whether a resolved font dictionary is a Type 3 font.</summary>
      private static bool IsType3(PdfDictionary font) => Cos.Type3.Equals(font.GetName(PdfName.Subtype));

      /// <summary>
      /// A page's content object numbers in draw order, or <see langword="null"/> when its
      /// <c>Contents</c> are not what <see cref="Replace"/> could have edited, streams or an array of
      /// plain indirect references (PDF32000_2008 7.3.8).
      /// </summary>
      private List<int>? ContentNumbers(PdfDictionary page)
      {
         // Missing or null Contents mean an empty page, which is not unsafe.
         if (page[Cos.Contents] is not { } contents || contents is PdfNull)
            return [];
         // A reference to an array is resolved one level. Any other target returns null.
         if (contents is PdfReference { Id.Number: var id })
            if (Peek(_document.File, id) is PdfStream)
               return [id];
            else if (Peek(_document.File, id) is PdfArray array)
               contents = array;
            else
               return null;
         if (contents is not PdfArray units)
            return null;
         List<int> numbers = new(units.Count);
         foreach (PdfObject unit in units)
            if (unit is not PdfReference { Id.Number: var number })
               return null; // a direct stream is what Replace cannot edit in place
            else
               numbers.Add(number);
         return numbers;
      }
   }
}
