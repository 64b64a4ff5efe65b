using System.Buffers.Binary;
using System.Text;
using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Subsetting;

/// <summary>
/// Extracts the charstrings of the used glyphs from a CFF table and rebuilds a standalone CFF
/// with a fresh top DICT.
/// </summary>
internal static class CffSubsetter
{
    /// <summary>The number of standard strings; custom strings start at this SID.</summary>
    private const int StandardStringCount = 391;

    /// <summary>
    /// Subsets a CID-keyed CFF.
    /// </summary>
    /// <param name="cids">
    /// PDF CID per glyph — strictly increasing — of the CID font program. <c>null</c> keeps the
    /// CID equal to the glyph id.
    /// </param>
    public static FontProgram Subset(OpenTypeFont font, IReadOnlyList<int> glyphs, IReadOnlyList<int>? cids = null)
    {
        var cff = font.Core.Cff ?? throw new InvalidOperationException("The font has no CFF outlines.");
        var coordinates = font.CoordinatesArray;
        var interpreter = new CharStringInterpreter(cff, coordinates);

        var charStrings = new byte[glyphs.Count][];
        var advances = new int[glyphs.Count];

        // Font DICT of each subset glyph, re-indexed from zero — FDSelect takes at most 256.
        var fdIndex = new Dictionary<int, int>();
        var fds = new List<int>();
        var fdSelect = new int[glyphs.Count];

        // Glyphs with empty bounds are skipped. If none remain, the sentinels stay and the box is
        // left at its default.
        int xMin = int.MaxValue, yMin = int.MaxValue, xMax = int.MinValue, yMax = int.MinValue;

        for (int i = 0; i < glyphs.Count; i++)
        {
            var result = interpreter.Run(glyphs[i]);
            charStrings[i] = result.CharString;
            advances[i] = font.GetAdvanceWidth(glyphs[i]);

            // Source FDs are renumbered in first-use order. Only the used font DICTs are written,
            // and FDSelect refers to the new numbers.
            int fd = cff.GetFontDictIndex(glyphs[i]);
            if (!fdIndex.TryGetValue(fd, out int subsetFd))
            {
                subsetFd = fds.Count;
                fdIndex[fd] = subsetFd;
                fds.Add(fd);
            }
            fdSelect[i] = subsetFd;

            // Uses the nominal of the glyph's own source font DICT, whose private DICT is the one
            // written for its subset FD.
            charStrings[i] = WithWidth(charStrings[i], advances[i], cff.Privates[fd].NominalWidthX);

            if (!result.Bounds.IsEmpty)
            {
                xMin = Math.Min(xMin, result.Bounds.XMin);
                yMin = Math.Min(yMin, result.Bounds.YMin);
                xMax = Math.Max(xMax, result.Bounds.XMax);
                yMax = Math.Max(yMax, result.Bounds.YMax);
            }
        }

        var bounds = xMin == int.MaxValue
            ? default
            : new FontBoundingBox(xMin, yMin, xMax, yMax);

        // Each used Font DICT, stripped of every entry a charstring does not read.
        var privates = new List<byte[]>();
        var fontDicts = new List<List<CffDictEntry>>();
        foreach (int fd in fds)
        {
            var entries = cff.ResolvePrivate(fd, coordinates)
                .Where(static e => e.Operator is not (19 or 22 or 23))
                .ToList();
            privates.Add(CffDict.Encode(entries));

            // The rebuilt top DICT has no FontMatrix, so each font DICT carries the glyph's whole
            // matrix. When neither source DICT has one, the 1/unitsPerEm matrix is written.
            double[] matrix = GlyphMatrix(cff, fd) ?? [1.0 / font.UnitsPerEm, 0, 0, 1.0 / font.UnitsPerEm, 0, 0];
            fontDicts.Add([new CffDictEntry(1207, matrix)]);
        }

        // This is a format 0 charset of the CIDs, or an identity range when CIDs equal glyph ids.
        // Glyph zero never gets an entry.
        byte[] charset = cids is null ? Charset(glyphs.Count) : Sids(cids);
        // CIDCount is one past the last CID, which is the largest only because cids is strictly
        // increasing. An empty cids list throws.
        var program = LayoutCid(
            font.PostScriptName,
            bounds,
            cids is null ? glyphs.Count : cids[^1] + 1,
            charset,
            FdSelect(fdSelect),
            charStrings,
            fontDicts,
            privates);

        // Advances are indexed by subset position, matching the charstrings.
        return new FontProgram(program, advances, bounds);
    }

    /// <summary>
    /// Subsets a name-keyed CFF for a PDF <b>Type 1C</b> font, with a built-in encoding.
    /// </summary>
    /// <param name="glyphs">Glyph index per subset position — .notdef at zero.</param>
    /// <param name="names">Glyph name of each subset position after .notdef, in order.</param>
    /// <param name="codes">
    /// Character code per subset position, for every position except .notdef — whose code zero
    /// is implicit. Each code is unique and at most <b>255</b>.
    /// </param>
    /// <remarks>
    /// The encoding maps each code to the index of its charstring, which a viewer resolves
    /// through the charset — so a glyph found in neither the Standard nor the ExpertEncoding is
    /// reachable. Text drawn with such a font must set <c>Encoding</c> of its own to describe
    /// the same codes for an extractor.
    /// </remarks>
    public static FontProgram SubsetNameKeyed(
        OpenTypeFont font, IReadOnlyList<int> glyphs, IReadOnlyList<string> names, IReadOnlyList<byte> codes)
    {
        var cff = font.Core.Cff ?? throw new InvalidOperationException("The font has no CFF outlines.");
        var coordinates = font.CoordinatesArray;
        var interpreter = new CharStringInterpreter(cff, coordinates);

        // The private DICT of the first glyph after .notdef serves every charstring.
        int fdIndex = cff.GetFontDictIndex(glyphs.Count > 1 ? glyphs[1] : glyphs[0]);
        // Every width is encoded against this one nominal, because only this private DICT is
        // written. An empty glyph list throws above.
        double nominalWidthX = cff.Privates[fdIndex].NominalWidthX;

        var charStrings = new byte[glyphs.Count][];
        var advances = new int[glyphs.Count];
        int xMin = int.MaxValue, yMin = int.MaxValue, xMax = int.MinValue, yMax = int.MinValue;

        for (int i = 0; i < glyphs.Count; i++)
        {
            var result = interpreter.Run(glyphs[i]);
            advances[i] = font.GetAdvanceWidth(glyphs[i]);
            charStrings[i] = WithWidth(result.CharString, advances[i], nominalWidthX);
            if (!result.Bounds.IsEmpty)
            {
                xMin = Math.Min(xMin, result.Bounds.XMin);
                yMin = Math.Min(yMin, result.Bounds.YMin);
                xMax = Math.Max(xMax, result.Bounds.XMax);
                yMax = Math.Max(yMax, result.Bounds.YMax);
            }
        }

        var bounds = xMin == int.MaxValue
            ? default
            : new FontBoundingBox(xMin, yMin, xMax, yMax);

        // Only the operators the charstrings read.
        byte[] privateDict = CffDict.Encode(cff.ResolvePrivate(fdIndex, coordinates)
            .Where(static e => e.Operator is not (19 or 22 or 23)));

        // A top DICT holds one font matrix, even in a CID-keyed font — see GlyphMatrix.
        double[]? matrix = GlyphMatrix(cff, fdIndex);
        // With no matrix the 1/1000 em default applies, so other em sizes need an explicit one;
        // 2048 units gives 1/2048.
        if (matrix is null && font.UnitsPerEm != 1000)
        {
            matrix = [1.0 / font.UnitsPerEm, 0, 0, 1.0 / font.UnitsPerEm, 0, 0];
        }

        var program = LayoutNameKeyed(font.PostScriptName, bounds, matrix, names, codes, charStrings, privateDict);
        return new FontProgram(program, advances, bounds);
    }

    /// <summary>
    /// Rebuilds merged glyphs into one CID-keyed CFF.
    /// </summary>
    /// <param name="glyphs">The glyphs, in CID order, each naming its font dictionary.</param>
    /// <param name="cids">The CID of each glyph, increasing.</param>
    /// <param name="fontDicts">
    /// The font dictionaries, each with the private dictionary a glyph references.
    /// </param>
    public static byte[] MergeCidKeyed(
        string fontName,
        IReadOnlyList<MergedGlyph> glyphs,
        IReadOnlyList<int> cids,
        IReadOnlyList<(byte[] PrivateDict, double[]? Matrix)> fontDicts)
    {
        var charStrings = new byte[glyphs.Count][];
        var fdIndexes = new int[glyphs.Count];
        for (int i = 0; i < glyphs.Count; i++)
        {
            // Encoded against zero, so each supplied private dictionary must leave nominalWidthX
            // at its default of zero.
            charStrings[i] = WithWidth(glyphs[i].CharString, glyphs[i].Advance, 0);
            fdIndexes[i] = glyphs[i].FontDict;
        }

        // Every font dictionary must have a non-null matrix, since each one becomes that FD's
        // FontMatrix.
        return LayoutCid(
            fontName,
            Bounds(glyphs),
            cids[^1] + 1,
            Sids(cids),
            FdSelect(fdIndexes),
            charStrings,
            [.. fontDicts.Select(static f => new List<CffDictEntry> { new(1207, f.Matrix!) })],
            [.. fontDicts.Select(static f => f.PrivateDict)]);
    }

    /// <summary>
    /// Rebuilds merged glyphs into one name-keyed CFF with a built-in encoding.
    /// </summary>
    /// <param name="glyphs">Every glyph — .notdef at zero.</param>
    /// <param name="names">The glyph name of each glyph after .notdef.</param>
    /// <param name="codes">The font code of each glyph except .notdef — its code being zero.</param>
    /// <param name="privateDict">The one private dictionary.</param>
    /// <param name="matrix">The font matrix — <c>null</c> when it is the default.</param>
    public static byte[] MergeNameKeyed(
        string fontName,
        IReadOnlyList<MergedGlyph> glyphs,
        IReadOnlyList<string> names,
        IReadOnlyList<byte> codes,
        byte[] privateDict,
        double[]? matrix)
    {
        if (codes.Count > 255)
        {
            // A CFF encoding of format 0 numbers its codes in one byte.
            throw new InvalidOperationException("A CFF encoding of format 0 holds 255 codes.");
        }

        var charStrings = glyphs.Select(g => WithWidth(g.CharString, g.Advance, 0)).ToArray();
        return LayoutNameKeyed(fontName, Bounds(glyphs), matrix, names, codes, charStrings, privateDict);
    }

    /// <summary>The font matrix of the glyphs a font dictionary holds.</summary>
    internal static double[]? FontDictMatrix(CffFont cff, int fd) => GlyphMatrix(cff, fd);

    /// <summary>
    /// Lays out a CFF of one top DICT, its charstrings, its charset and its FDSelect.
    /// </summary>
    /// <param name="charset">The encoded charset — via <see cref="Sids"/> or <see cref="Charset"/>.</param>
    /// <param name="fdSelect">The encoded FDSelect.</param>
    /// <param name="charStrings">Indexed by glyph id.</param>
    /// <param name="privates">Indexed by font dict index.</param>
    private static byte[] LayoutCid(
        string fontName,
        FontBoundingBox bounds,
        int cidCount,
        byte[] charset,
        byte[] fdSelect,
        byte[][] charStrings,
        List<List<CffDictEntry>> fontDicts,
        List<byte[]> privates)
    {
        byte[] name = Encoding.ASCII.GetBytes(fontName);
        // These become the first custom strings, SIDs 391 and 392, which the ROS entry names.
        // Reordering them breaks the ROS.
        byte[][] strings = [Encoding.ASCII.GetBytes("Adobe"), Encoding.ASCII.GetBytes("Identity")];

        // The operators whose operands are offsets or sizes.
        var fixedOps = new HashSet<int>([15, 17, 1236, 1237, 18]);

        byte[] TopDict(int charsetOffset, int fdSelectOffset, int charStringsOffset, int fdArrayOffset)
        {
            return CffDict.Encode(
            [
                new CffDictEntry(1230, [391, 392, 0]),
                new CffDictEntry(5, [bounds.XMin, bounds.YMin, bounds.XMax, bounds.YMax]),
                new CffDictEntry(1234, [cidCount]),
                new CffDictEntry(15, [charsetOffset]),
                new CffDictEntry(1237, [fdSelectOffset]),
                new CffDictEntry(17, [charStringsOffset]),
                new CffDictEntry(1236, [fdArrayOffset]),
            ], fixedOps);
        }

        // Private dictionaries lie after the FD array, each after the summed sizes of the
        // ones before it.
        List<byte[]> FdArray(int privateStart)
        {
            var fdArray = new List<byte[]>();
            int start = privateStart;
            for (int i = 0; i < fontDicts.Count; i++)
            {
                var entries = new List<CffDictEntry>(fontDicts[i])
                {
                    new(18, [privates[i].Length, start]),
                };
                fdArray.Add(CffDict.Encode(entries, fixedOps));
                start += privates[i].Length;
            }
            return fdArray;
        }

        // Sizes first, offsets from them:
        //   header · Name · TopDict[0] · Strings · Global Subr · charset · FDSelect · CharStrings · FDArray · Private…
        int nameSize = CffIndex.WrittenSize([name]);
        // The top DICT is measured here with zero offsets and written later with real ones. The
        // two sizes agree only because fixedOps gives offset and size operands a constant-width
        // encoding.
        int topDictSize = CffIndex.WrittenSize([TopDict(0, 0, 0, 0)]);
        int stringsSize = CffIndex.WrittenSize(strings);

        // Four header bytes and the three INDEXes come first. Two more bytes hold the empty global
        // subr INDEX, which is only its zero count. Everything after starts here.
        int heap = 4 + nameSize + topDictSize + stringsSize + 2;
        int charsetOffset = heap;
        int fdSelectOffset = charsetOffset + charset.Length;
        int charStringsOffset = fdSelectOffset + fdSelect.Length;
        int fdArrayOffset = charStringsOffset + CffIndex.WrittenSize(charStrings);
        // Measured with a private start of zero. This matches the size of the real FD array only
        // because the Private operands are in fixedOps.
        int privateOffset = fdArrayOffset + CffIndex.WrittenSize(FdArray(0));

        using var stream = new MemoryStream(privateOffset + privates.Sum(static p => p.Length));
        stream.Write([1, 0, 4, 4]); // version 1.0, four-byte offsets
        CffIndex.Write(stream, [name]);
        CffIndex.Write(stream, [TopDict(charsetOffset, fdSelectOffset, charStringsOffset, fdArrayOffset)]);
        CffIndex.Write(stream, strings);
        // The global subr INDEX is written empty and Subrs is dropped from each private DICT, so
        // the charstrings must call no subroutines.
        CffIndex.Write(stream, []);

        stream.Write(charset);
        stream.Write(fdSelect);
        CffIndex.Write(stream, charStrings);
        CffIndex.Write(stream, FdArray(privateOffset));
        foreach (var privateDict in privates)
        {
            stream.Write(privateDict);
        }

        // Catches any difference between the measured sizes and the bytes actually written.
        if (stream.Length != privateOffset + privates.Sum(static p => p.Length))
        {
            throw new InvalidOperationException("The CFF subset layout is inconsistent.");
        }
        return stream.ToArray();
    }

    /// <summary>Lays out a name-keyed CFF with a built-in encoding of format 0.</summary>
    private static byte[] LayoutNameKeyed(
        string fontName,
        FontBoundingBox bounds,
        double[]? matrix,
        IReadOnlyList<string> names,
        IReadOnlyList<byte> codes,
        byte[][] charStrings,
        byte[] privateDict)
    {
        byte[] name = Encoding.ASCII.GetBytes(fontName);
        byte[][] strings = names.Select(Encoding.ASCII.GetBytes).ToArray();

        // Glyph id zero needs no entry in the charset.
        var sids = new int[charStrings.Length];
        // Glyph i's name is custom string i − 1, so gid 1 gets SID 391. The names list must hold
        // exactly one entry per glyph after .notdef, in gid order.
        for (int i = 1; i < sids.Length; i++)
        {
            sids[i] = StandardStringCount + i - 1;
        }
        byte[] charset = Sids(sids);
        // Format 0 holds a format byte, a code count, then one code per glyph from gid 1. Codes
        // past 255 are cut off, leaving those glyphs without a code.
        byte[] encoding = [0, (byte)Math.Min(codes.Count, 255), .. codes.Take(255)];

        var fixedOps = new HashSet<int>([15, 16, 17, 18]);
        byte[] TopDict(int encodingOffset, int charsetOffset, int charStringsOffset, int privateOffset)
        {
            var entries = new List<CffDictEntry>
            {
                new(5, [bounds.XMin, bounds.YMin, bounds.XMax, bounds.YMax]),
            };
            if (matrix is not null)
            {
                entries.Add(new CffDictEntry(1207, matrix));
            }
            entries.AddRange(
            [
                new CffDictEntry(16, [encodingOffset]),
                new CffDictEntry(15, [charsetOffset]),
                new CffDictEntry(17, [charStringsOffset]),
                new CffDictEntry(18, [privateDict.Length, privateOffset]),
            ]);
            return CffDict.Encode(entries, fixedOps);
        }

        int heap = 4 + CffIndex.WrittenSize([name]) + CffIndex.WrittenSize([TopDict(0, 0, 0, 0)])
            + CffIndex.WrittenSize(strings) + 2;
        int encodingOffset = heap;
        int charsetOffset = encodingOffset + encoding.Length;
        int charStringsOffset = charsetOffset + charset.Length;
        int privateOffset = charStringsOffset + CffIndex.WrittenSize(charStrings);

        using var stream = new MemoryStream(privateOffset + privateDict.Length);
        stream.Write([1, 0, 4, 4]);
        CffIndex.Write(stream, [name]);
        CffIndex.Write(stream, [TopDict(encodingOffset, charsetOffset, charStringsOffset, privateOffset)]);
        CffIndex.Write(stream, strings);
        CffIndex.Write(stream, []);
        stream.Write(encoding);
        stream.Write(charset);
        CffIndex.Write(stream, charStrings);
        stream.Write(privateDict);
        if (stream.Length != privateOffset + privateDict.Length)
        {
            throw new InvalidOperationException("The CFF subset layout is inconsistent.");
        }
        return stream.ToArray();
    }

    private static FontBoundingBox Bounds(IReadOnlyList<MergedGlyph> glyphs)
    {
        int xMin = int.MaxValue, yMin = int.MaxValue, xMax = int.MinValue, yMax = int.MinValue;
        foreach (var glyph in glyphs)
        {
            if (!glyph.Bounds.IsEmpty)
            {
                xMin = Math.Min(xMin, glyph.Bounds.XMin);
                yMin = Math.Min(yMin, glyph.Bounds.YMin);
                xMax = Math.Max(xMax, glyph.Bounds.XMax);
                yMax = Math.Max(yMax, glyph.Bounds.YMax);
            }
        }
        return xMin == int.MaxValue ? default : new FontBoundingBox(xMin, yMin, xMax, yMax);
    }

    /// <summary>
    /// Wraps the rebuilt CFF in a complete OpenType file: the subset cmap, fresh hhea, hmtx,
    /// maxp and post tables, and the source's head, OS/2 and name tables.
    /// </summary>
    public static byte[] WrapOpenType(OpenTypeFont font, FontProgram cff, byte[] cmap)
    {
        byte[] Table(string tag)
        {
            if (!font.TryGetTableData(tag, out var data))
            {
                throw new InvalidDataException($"The font has no '{tag}' table.");
            }
            return data.ToArray();
        }

        int count = cff.Advances.Length;

        // numberOfHMetrics: one metric per glyph.
        var hhea = Table("hhea");
        // Offset 34 is numberOfHMetrics, and hmtx below holds a full metric for every glyph.
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), (ushort)count);

        // Each glyph takes four bytes: the advance, then a left side bearing left at zero.
        var hmtx = new byte[4 * count];
        for (int i = 0; i < count; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(4 * i), (ushort)cff.Advances[i]);
        }

        // A version 0.5 maxp is six bytes: the version and numGlyphs only.
        var maxp = new byte[6];
        BinaryPrimitives.WriteUInt32BigEndian(maxp, 0x00005000); // version 0.5 for CFF
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(4), (ushort)count);

        // Version 3.0: no glyph names.
        var post = new byte[32];
        // The source header keeps its italic angle, underline and pitch fields, while a missing or
        // short post leaves them zero. Version 3.0 then drops any glyph name data.
        if (font.TryGetTableData("post", out var originalPost) && originalPost.Length >= 32)
        {
            originalPost.Span[..32].CopyTo(post);
        }
        BinaryPrimitives.WriteUInt32BigEndian(post, 0x00030000);

        // Keyed by the big-endian tag, so the entries stay in ascending tag order.
        var tables = new SortedDictionary<uint, byte[]>
        {
            [BigEndian.TagFromString("CFF ")] = cff.Data,
            [BigEndian.TagFromString("cmap")] = cmap,
            [BigEndian.TagFromString("head")] = Table("head"),
            [BigEndian.TagFromString("hhea")] = hhea,
            [BigEndian.TagFromString("hmtx")] = hmtx,
            [BigEndian.TagFromString("maxp")] = maxp,
            [BigEndian.TagFromString("post")] = post,
        };

        // OS/2 and name are copied only when present. head is required, and Table throws without
        // it.
        foreach (string tag in new[] { "OS/2", "name" })
        {
            if (font.TryGetTableData(tag, out var data))
            {
                tables[BigEndian.TagFromString(tag)] = data.ToArray();
            }
        }
        return SfntWriter.Write(0x4F54544Fu, tables); // 'OTTO'
    }

    /// <summary>
    /// Prefixes a charstring with the operand that sets its advance width.
    /// </summary>
    private static byte[] WithWidth(byte[] charString, int advance, double nominal)
    {
        // Widths are stored as the difference from nominalWidthX. The nominal must therefore
        // belong to the private DICT the glyph is written with.
        int diff = (int)Math.Round(advance - nominal);
        if (diff is < short.MinValue or > short.MaxValue)
        {
            throw new InvalidDataException(
                $"The advance {advance} is too far from the nominal width {nominal} for a CFF charstring.");
        }

        // One byte covers -107..107, two bytes reach ±1131, and anything else is 28 followed by an
        // int16. For example 500 becomes 248, 136, since (248 − 247) × 256 + 136 + 108 = 500, and
        // −200 becomes 251, 92.
        byte[] width = diff is >= -107 and <= 107
            ? [(byte)(diff + 139)]
            : diff is >= -1131 and <= -108
                ? [(byte)(((-diff - 108) >> 8) + 251), (byte)(-diff - 108)]
                : diff is >= -1131 and <= 1131
                    ? [(byte)(((diff - 108) >> 8) + 247), (byte)(diff - 108)]
                    : [28, (byte)(diff >> 8), (byte)diff];

        // The width must be the first operand of the charstring, so the charstring passed in must
        // carry no width of its own.
        return [.. width, .. charString];
    }

    /// <summary>
    /// The font matrix of the glyphs a font dictionary holds: in a CID-keyed CFF the font
    /// DICT's matrix combined with the top DICT's, or whichever of the two is present.
    /// </summary>
    private static double[]? GlyphMatrix(CffFont cff, int fd)
    {
        // A CFF 2 font's font DICTs are not consulted for a matrix.
        double[]? fdMatrix = cff.IsCidKeyed && !cff.IsCff2
            ? CffDict.Find(cff.FontDicts[fd], 1207)?.Operands is { Length: 6 } m ? m : null
            : null;

        double[]? topMatrix = cff.FontMatrix;
        // The font DICT matrix is applied first, then the top DICT's.
        return fdMatrix is not null && topMatrix is not null
            ? Multiply(fdMatrix, topMatrix)
            : fdMatrix ?? topMatrix;
    }

    private static byte[] Sids(IReadOnlyList<int> sids)
    {
        // A zero first byte marks format 0, followed by two bytes per entry after index zero, so
        // three entries take 5 bytes. An empty list gives a negative length and throws.
        var charset = new byte[1 + (2 * (sids.Count - 1))];
        for (int i = 1; i < sids.Count; i++)
        {
            charset[(2 * i) - 1] = (byte)(sids[i] >> 8);
            charset[2 * i] = (byte)sids[i];
        }
        return charset;
    }

    /// <summary>A format 2 charset: glyph ids one to <paramref name="count"/> in SID order.</summary>
    private static byte[] Charset(int count)
    {
        if (count <= 1)
        {
            return [0];
        }
        // A format 2 range starts at SID 1 and covers nLeft further glyphs. A count of 5 covers
        // gids 1 to 4 with nLeft 3.
        int ranges = count - 2;
        return [2, 0, 1, (byte)(ranges >> 8), (byte)ranges];
    }

    /// <summary>Run-length encodes the FDSelect (CFF §19).</summary>
    private static byte[] FdSelect(int[] fds)
    {
        var runs = new List<(int First, int Fd)>();
        for (int i = 0; i < fds.Length; i++)
        {
            int fd = fds[i];
            // Each range stores its FD in one byte.
            if (fd is < 0 or > 255)
            {
                throw new InvalidOperationException("An FDSelect holds at most 256 Font DICTs.");
            }
            if (i == 0 || fds[i] != fds[i - 1])
            {
                runs.Add((i, fds[i]));
            }
        }

        // Format 3 is a format byte, a range count and three bytes per range (first gid, FD), then
        // the glyph count as sentinel. FDs 0, 0, 1, 0 make three runs, 14 bytes, with sentinel 4.
        var select = new byte[5 + (3 * runs.Count)];
        select[0] = 3; // format 3, with an explicit sentinel
        select[1] = (byte)(runs.Count >> 8);
        select[2] = (byte)runs.Count;
        for (int i = 0; i < runs.Count; i++)
        {
            select[3 + (3 * i)] = (byte)(runs[i].First >> 8);
            select[4 + (3 * i)] = (byte)runs[i].First;
            select[5 + (3 * i)] = (byte)runs[i].Fd;
        }
        select[^2] = (byte)(fds.Length >> 8);
        select[^1] = (byte)fds.Length;
        return select;
    }

    /// <summary>
    /// A point is transformed by a, then by b. Scales 2 and 3 give 6, and a translation of 10 in a
    /// becomes 30 plus b's own.
    /// </summary>
    internal static double[] Multiply(double[] a, double[] b) =>
    [
        (a[0] * b[0]) + (a[1] * b[2]),
        (a[0] * b[1]) + (a[1] * b[3]),
        (a[2] * b[0]) + (a[3] * b[2]),
        (a[2] * b[1]) + (a[3] * b[3]),
        (a[4] * b[0]) + (a[5] * b[2]) + b[4],
        (a[4] * b[1]) + (a[5] * b[3]) + b[5],
    ];
}
