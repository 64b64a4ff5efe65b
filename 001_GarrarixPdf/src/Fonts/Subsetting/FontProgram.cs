using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Fonts.TrueType;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garrarix.Pdf.Fonts.Subsetting;

/// <summary>One font program ready to be embedded: the data, and the numbers the PDF reads about it in the
/// font's own units.</summary>
/// <param name="Data">The serialized font file.</param>
/// <param name="Advances">The advance of each glyph in font design units.</param>
/// <param name="Bounds">The union of the glyph bounding boxes in font design units.</param>
internal sealed record FontProgram(byte[] Data, int[] Advances, FontBoundingBox Bounds);

/// <summary>Writes a font that draws a chosen set of glyphs.</summary>
internal static class TrueTypeSubsetter
{
    /// <summary>Writes a font that draws a chosen set of glyphs from a single TrueType font.</summary>
    /// <param name="font">The font.</param>
    /// <param name="glyphs">The glyphs to keep, in the order the font will use them.</param>
    /// <param name="keepHinting">Whether to keep the hinting instructions: the tables <c>fpgm</c>, <c>cvt </c> and
    /// <c>prep</c>, and the instructions of each glyph.</param>
    /// <param name="extraTables">Tables to add, keyed by tag, used in place of any table the subset writes under the
    /// same tag. Each table is written as it is, without being read.</param>
    /// <returns>The font program: the <c>FontFile2</c> bytes and what the PDF reads as <c>Widths</c> and
    /// <c>FontBBox</c>.</returns>
    public static FontProgram Subset(OpenTypeFont font, IReadOnlyList<int> glyphs, bool keepHinting,
        IReadOnlyDictionary<string, byte[]>? extraTables = null)
    {
    	// The glyphs, all from the one font.
        (OpenTypeFont, int)[] pairs = new (OpenTypeFont, int)[glyphs.Count];
        for (int i = 0; i < pairs.Length; i++)
        {
                pairs[i] = (font, glyphs[i]);
        }
  	    // An empty list is not refused here: Write then emits no glyphs, a two-byte glyf and
  	    // default bounds.
  	    return Write(font, pairs, keepHinting, extraTables);
    }

    /// <summary>Writes a font that draws a chosen set of glyphs that may come from more than one font.</summary>
    public static FontProgram Merge(IReadOnlyList<(OpenTypeFont Font, int GlyphId)> glyphs,
        bool keepHinting, IReadOnlyDictionary<string, byte[]>? extraTables = null)
    {
        // The first glyph's font supplies head, hhea, post, the hinting programs and the base of
        // maxp, so a merge needs at least one glyph.
        if (glyphs.Count <= 0)
        {
            throw new ArgumentException("No glyph to write.", nameof(glyphs));
        }

        return Write(glyphs[0].Font, glyphs, keepHinting, extraTables);
    }

    /// <summary>Builds the font.</summary>
    private static FontProgram Write(OpenTypeFont font, IReadOnlyList<(OpenTypeFont Font, int GlyphId)> glyphs,
        bool keepHinting, IReadOnlyDictionary<string, byte[]>? extraTables)
    {
        // The tables of the font given, which the subset starts from.
        OpenTypeFont.FontCore core = font.Core;
        if (core.Glyf == null)
        {
            throw new InvalidOperationException("The font has no TrueType outlines.");
        }

        // The fonts the glyphs may come from, the given one first.
        List<OpenTypeFont> fonts = [font];
        foreach ((OpenTypeFont Font, int GlyphId) pair in glyphs)
        {
            if (pair.Font.Core.Glyf == null)
            {
                throw new InvalidOperationException("The font has no TrueType outlines.");
            }

            // Fonts are kept in order of first use; beyond the first, only their maxp tables are
            // read.
            if (!fonts.Contains(pair.Font))
            {
                fonts.Add(pair.Font);
            }
        }

        // Whether the glyphs come from more than one font, and whether head's bounds are written anew: for an instance
        // or a merge.
        bool merged = fonts.Count > 1;
        // A plain subset keeps the source head's bounds; an instance or a merge can hold outlines
        // those bounds do not cover, so they are written anew.
        bool relaid = font.IsInstance || merged;

        // Whether to keep the hinting: the instructions of the outlines, and the fpgm, prep and cvt tables.
        bool hinting = keepHinting;

        // The output order, the given glyphs first, then first met the components they reference; each is stored once
        // and, in a composite, referenced as many times as it is used.
        List<(OpenTypeFont Font, int GlyphId)> order = new(glyphs);
        // A glyph listed twice keeps its first position: both copies are written, but composites
        // point at the first.
        Dictionary<(OpenTypeFont Font, int GlyphId), int> ids = new();
        for (int position = 0; position < order.Count; position++)
        {
            ids.TryAdd(order[position], position);
        }

        // The outlines of the glyphs, each from its own font.
        List<GlyphGeometry> sources = new(order.Count);
        // The list grows inside this loop as components are found, so components of components are
        // visited too; the bound is read again on each pass.
        for (int position = 0; position < order.Count; position++)
        {
            OpenTypeFont owner = order[position].Font;
            GlyphGeometry view = owner.GetTrueTypeGlyph(order[position].GlyphId, hinting);
            if (TrueTypeOutlines.IsComposite(view.Data))
            {
                foreach (GlyphComponent component in TrueTypeOutlines.ReadComponents(view.Data, out _))
                {
                    // The key includes the owning font, so the same glyph number in two fonts
                    // gives two output glyphs.
                    if (ids.TryAdd((owner, component.GlyphId), order.Count))
                    {
                        order.Add((owner, component.GlyphId));
                    }
                }
            }

            sources.Add(view);
            // Output glyph numbers and maxp's glyph count are 16-bit, so 65 535 is the most a
            // subset can hold.
            if (order.Count > ushort.MaxValue)
            {
                throw new InvalidOperationException("The subset needs more than 65 535 glyphs.");
            }
        }

        // Each output glyph's bytes, advance, left side bearing and bounds, the number of the output glyph standing in its
        // place in a composite, and the union of the glyph bounding boxes.
        byte[][] datas = new byte[order.Count][];
        int[] advances = new int[order.Count];
        int[] leftSideBearings = new int[order.Count];
        int xMin = int.MaxValue, yMin = int.MaxValue, xMax = int.MinValue, yMax = int.MinValue;
        for (int i = 0; i < order.Count; i++)
        {
            GlyphGeometry source = sources[i];
            byte[] data = source.Data;
            if (TrueTypeOutlines.IsComposite(data))
            {
                List<GlyphComponent> components = TrueTypeOutlines.ReadComponents(data, out int flagsOffset);
                for (int c = 0; c < components.Count; c++)
                {
                    // Every component was added to ids by the loop above, so this lookup cannot
                    // miss; each component number becomes the output position.
                    components[c] = components[c] with { GlyphId = ids[(order[i].Font, components[c].GlyphId)] };
                }

                data = TrueTypeOutlines.RewriteComposite(data, components, source.Bounds, hinting, flagsOffset);
            }
            else
            {
                // Composites pass the hinting flag to RewriteComposite instead.
                if (!hinting)
                {
                    data = TrueTypeOutlines.StripInstructions(data);
                }

                // an odd-length glyph is padded to an even length with one byte the outline will not notice
                if (data.Length % 2 == 1)
                {
                    Array.Resize(ref data, data.Length + 1);
                }
            }

            datas[i] = data;
            advances[i] = source.Advance;
            leftSideBearings[i] = source.LeftSideBearing;
            // Glyphs with no bytes add nothing to the union; their bounds are not counted.
            if (data.Length != 0)
            {
                xMin = Math.Min(xMin, source.Bounds.XMin);
                yMin = Math.Min(yMin, source.Bounds.YMin);
                xMax = Math.Max(xMax, source.Bounds.XMax);
                yMax = Math.Max(yMax, source.Bounds.YMax);
            }
        }

        // The union of the glyph bounding boxes, as written into head and FontBBox.
        FontBoundingBox unionBounds = xMin == int.MaxValue ? default : new FontBoundingBox(xMin, yMin, xMax, yMax);

        // glyph by glyph: the bytes, and the offsets that say where they start and stop
        SortedDictionary<uint, byte[]> tables = new();
        MemoryStream glyph = new();
        // Long offsets: one per glyph plus one ending the last, so glyph i spans loca[i] to
        // loca[i+1]. Lengths 10, 0 and 24 give 0, 10, 10 and 34; an equal pair marks an empty
        // glyph.
        byte[] loca = new byte[4 * (order.Count + 1)];
        for (int i = 0; i < order.Count; i++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(4 * i), (uint)glyph.Length);
            glyph.Write(datas[i]);
        }

        BinaryPrimitives.WriteUInt32BigEndian(loca.AsSpan(4 * order.Count), (uint)glyph.Length);
        // When every glyph is empty, glyf still gets two zero bytes so it is never of length zero;
        // every loca offset stays 0.
        tables[Tag("glyf")] = glyph.Length == 0 ? [0x00, 0x00] : glyph.ToArray();
        tables[Tag("loca")] = loca;

        // head: the checksum adjustment zeroed (it is written after the file is laid out), the long offsets (loca Format 1)
        // and, for an instance or a merge, the union of the glyph bounds.
        byte[] head = Copy(core, "head", 54);
        // Offset 8 is checkSumAdjustment; SfntWriter sums the whole file with it zero and then
        // fills it in.
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(8), 0);
        // Offset 50, indexToLocFormat, must be 1 to match the four-byte loca entries above.
        BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(50), 1);
        // If no glyph has an outline, the source's bounds stay.
        if (relaid && !unionBounds.IsEmpty)
        {
            // Offsets 36 to 42 hold xMin, yMin, xMax and yMax.
            BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(36), (short)unionBounds.XMin);
            BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(38), (short)unionBounds.YMin);
            BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(40), (short)unionBounds.XMax);
            BinaryPrimitives.WriteInt16BigEndian(head.AsSpan(42), (short)unionBounds.YMax);
        }

        tables[Tag("head")] = head;

        // hhea: the widest advance and the glyph count
        byte[] hhea = Copy(core, "hhea", 36);
        // Offset 10 is advanceWidthMax, the largest advance clamped to 16 bits.
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(10),
            (ushort)Math.Clamp(advances.Length == 0 ? 0 : advances.Max(), 0, ushort.MaxValue));
        // numberOfHMetrics at offset 34 equals the glyph count because hmtx below gives every
        // glyph a full advance and bearing pair.
        BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), (ushort)order.Count);
        tables[Tag("hhea")] = hhea;

        // hmtx: one line per output glyph, its own advance and left side bearing.
        byte[] hmtx = new byte[4 * order.Count];
        for (int i = 0; i < order.Count; i++)
        {
            // Advances are clamped to the unsigned 16-bit range, bearings to the signed one.
            BinaryPrimitives.WriteUInt16BigEndian(hmtx.AsSpan(4 * i), (ushort)Math.Clamp(advances[i], 0, ushort.MaxValue));
            BinaryPrimitives.WriteInt16BigEndian(hmtx.AsSpan(4 * i + 2),
                (short)Math.Clamp(leftSideBearings[i], short.MinValue, short.MaxValue));
        }

        tables[Tag("hmtx")] = hmtx;

        // maxp: the glyph count; merged, the bounds and the counts are the larger of the fonts'.
        byte[] maxp = core.Table("maxp")!.Value.Span is { Length: >= 32 } maxpSpan
            ? maxpSpan[..32].ToArray() : core.Table("maxp")!.Value.ToArray();
        // maxp keeps at most its first 32 bytes, a shorter table whole. Merged, every field from
        // offset 6 on, past the version and glyph count, becomes the largest of the fonts' values,
        // compared only over the bytes both tables have.
        if (merged)
        {
            foreach (OpenTypeFont other in fonts)
            {
                ReadOnlySpan<byte> otherMaxp = other.Core.Table("maxp")!.Value.Span;
                for (int field = 6; field + 2 <= Math.Min(maxp.Length, otherMaxp.Length); field += 2)
                {
                    ushort value = Math.Max(BinaryPrimitives.ReadUInt16BigEndian(maxp.AsSpan(field)),
                        BinaryPrimitives.ReadUInt16BigEndian(otherMaxp[field..]));
                    BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(field), value);
                }
            }
        }

        // Offset 4 is numGlyphs, the output count.
        BinaryPrimitives.WriteUInt16BigEndian(maxp.AsSpan(4), (ushort)order.Count);
        tables[Tag("maxp")] = maxp;

        // post: the source's header as version 3.0, with no glyph names
        byte[] post = new byte[32];
        // A missing or short post leaves the header zero.
        if (core.Table("post") is { Length: >= 32 } postTable)
        {
            postTable.Span[..32].CopyTo(post);
        }

        // Version 3.0 carries no glyph names, so only the 32-byte header is needed; its other
        // fields, such as the italic angle, stay from the source.
        BinaryPrimitives.WriteUInt32BigEndian(post, 0x0003_0000);
        tables[Tag("post")] = post;

        // hinting: the font program and the control value program, carried as written
        if (hinting)
        {
            // The programs come from the font given to Write, even in a merge.
            foreach (string taggedTable in (ReadOnlySpan<string>)["fpgm", "prep"])
            {
                if (core.Table(taggedTable) is { } program)
                {
                    tables[Tag(taggedTable)] = program.ToArray();
                }
            }

            // The control values the instructions are tuned against, where the font has any.
            byte[]? cvtTable = font.GetInstancedCvt();
            if (cvtTable != null)
            {
                tables[Tag("cvt ")] = cvtTable;
            }
        }

        // The caller's own tables, taken over as they are, in place of any written above under the same tag.
        if (extraTables != null)
        {
            foreach ((string taggedTable, byte[] data) in extraTables)
            {
                // Written last, so a caller's table replaces any written above, head included.
                tables[Tag(taggedTable)] = data;
            }
        }

        // The advances are in output order, appended components included.
        return new FontProgram(SfntWriter.Write(0x0001_0000, tables), advances, unionBounds);
    }

    /// <summary>Copies a source table and checks the length, or throws.</summary>
    private static byte[] Copy(OpenTypeFont.FontCore core, string tag, int length)
    {
        ReadOnlyMemory<byte> table = core.Table(tag) ?? throw new InvalidDataException($"The font has no '{tag}' table.");
        byte[] result = new byte[length];
        // A longer source table is cut to the length, a shorter one padded with zeros.
        table.Span[..Math.Min(length, table.Length)].CopyTo(result);
        return result;
    }

    /// <summary>The tag as a number.</summary>
    private static uint Tag(string tag) => BigEndian.TagFromString(tag);
}
