using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Extract.TextLayout;

/// <summary>
/// Reading order overlay from a tagged document's logical structure. Unlike
/// <see cref="ReadingOrder"/> these functions never reorder a line's glyphs — they slice the line into
/// <see cref="LinePiece"/>s at structure-block boundaries and order those, keeping the geometric order
/// INSIDE each block.
/// </summary>
internal static class StructureOrder
{
    /// <summary>The structure element that decides a glyph: its closest block-level ancestor.</summary>
    public static PdfStructureElement? BlockOf(TextGlyph? glyph)
    {
        var element = glyph?.StructureElement;
        // When there is no block-level ancestor, the glyph's own element is used.
        return element == null ? null : element.Closest(BlockTypes) ?? element;
    }

    /// <summary>The glyph behind the character at <paramref name="c"/>, or <c>null</c>.</summary>
    public static TextGlyph? GlyphAt(TextLine line, int c)
    {
        // CharacterGlyphs may be shorter than Text. Characters beyond it have no glyph.
        var index = c < line.CharacterGlyphs.Length ? line.CharacterGlyphs[c] : -1;
        return index < 0 || index >= line.Glyphs.Count ? null : line.Glyphs[index];
    }

    /// <summary>
    /// The pieces in reading order, or <c>null</c> when no line uses structure (the overlay doesn't apply).
    /// Slice at block boundaries (and, within a block, at consecutive runs of glyphs with
    /// increasing structure order), then order by <c>(blockRank, emission order)</c>. Stable sort keeps the
    /// geometric order inside a block; rank <see cref="int.MaxValue"/> (glyphs outside any tagged block,
    /// e.g. artifacts) inherits the rank of the preceding piece.
    /// </summary>
    public static List<LinePiece>? Pieces(IReadOnlyList<TextLine> lines)
    {
        if (!lines.Any(l => l.Glyphs.Any(g => g.StructureElement != null)))
            return null;

        List<(LinePiece Piece, int Rank, int Order, int Group)> segments = [];
        var lastRank = -1;
        var group = 0;
        List<(int S, int K)> parts = [];
        foreach (var line in lines)
        {
            var start = 0;
            var open = false;
            PdfStructureElement? current = null;
            for (var c = 0; c < line.Text.Length; c++)
            {
                var glyph = GlyphAt(line, c);
                // Characters without a glyph, such as inserted spaces, never cause a cut. They
                // stay with the block that is currently open.
                if (glyph == null)
                    continue;
                var block = BlockOf(glyph);
                if (!open)
                {
                    open = true;
                    current = block;
                    continue;
                }
                if (!ReferenceEquals(block, current))
                {
                    Cut(line, start, c);
                    start = c;
                    current = block;
                }
            }
            // Cut always runs once more for the tail. A line with no glyphs at all becomes one
            // whole-line piece with an inherited rank.
            Cut(line, start, line.Text.Length);
        }

        var ordered = segments.OrderBy(s => s.Rank).ThenBy(s => s.Order).ToList();
        var result = new List<LinePiece>(ordered.Count);
        // lastEnd + 1 is then -1, which no emission index can equal.
        var lastEnd = -2;
        var lastGroup = -1;
        foreach (var (piece, _, order, pieceGroup) in ordered)
        {
            // Same line, directly following in emission order: a block split into noncontiguous line
            // pieces by an interleaved block is re-merged back into one piece.
            if (result.Count > 0 && ReferenceEquals(result[^1].Line, piece.Line) && order == lastEnd + 1)
            {
                result[^1] = Extend(result[^1], piece.End);
            }
            // Same group: re-stitch the piece to its continuation as an additional range.
            else if (result.Count > 0 && pieceGroup == lastGroup)
            {
                var last = result[^1];
                // Start and End become the overall span covering both ranges, and the new range is
                // appended after the earlier ones.
                result[^1] = last with
                {
                    Start = Math.Min(last.Start, piece.Start),
                    End = Math.Max(last.End, piece.End),
                    Parts = [.. last.Ranges, (piece.Start, piece.End)]
                };
            }
            else
            {
                result.Add(piece);
            }
            lastEnd = order;
            lastGroup = pieceGroup;
        }
        return result;

        // Cuts a line at the structure order changes in [start,end).
        void Cut(TextLine line, int start, int end)
        {
            parts.Clear();
            // The rank is the lowest order in the stretch. For example, orders 5, 7, 9 give rank
            // 5.
            var rank = int.MaxValue;
            var monotone = true;
            for (var c = start; c < end; c++)
            {
                var glyph = GlyphAt(line, c);
                if (glyph == null || glyph.StructureOrder < 0)
                    continue;
                var order = glyph.StructureOrder;
                if (parts.Count == 0)
                    parts.Add((start, order));
                else if (order != parts[^1].K)
                {
                    // A single decrease, e.g. orders 7 then 3, clears monotone. The stretch is
                    // then emitted per part: rank 7 for the first, rank 3 for the second, with the
                    // 3 piece sorting ahead.
                    monotone &= order > parts[^1].K;
                    parts.Add((c, order));
                }
                rank = Math.Min(rank, order);
            }
            if (monotone)
            {
                // A run of only-increasing orders is a column, not a block — the whole
                // monotone stretch is ONE piece of rank = its earliest order, so the geometric order
                // survives the stream-rank sort.
                Emit(line, start, end, rank, group++);
                return;
            }
            for (var i = 0; i < parts.Count; i++)
                Emit(line, parts[i].S, i + 1 < parts.Count ? parts[i + 1].S : end, parts[i].K, group);
            group++;
        }

        // Trims and emits [start,end); drops blanks, inherits rank on none.
        void Emit(TextLine line, int start, int end, int rank, int pieceGroup)
        {
            var text = line.Text;
            // A whole line is never trimmed and is kept even when blank, so a line is never lost
            // entirely.
            var whole = start == 0 && end == text.Length;
            if (!whole)
            {
                // Trim to the piece's own glyphs (a piece boundary mid-break-run would otherwise re-emit the
                // block boundary space in the neighbouring piece).
                while (start < end && char.IsWhiteSpace(text[start]))
                    start++;
                while (end > start && char.IsWhiteSpace(text[end - 1]))
                    end--;
            }
            // Blank non-whole pieces are dropped without using an emission index. Their neighbours
            // on the same line can therefore become consecutive in Order and merge again.
            if (start >= end && !whole)
                return;
            var piece = new LinePiece(line, start, end);
            // Pieces with no structure order (rank int.MaxValue) take the rank of the piece
            // emitted just before them. lastRank starts at -1, so untagged pieces ahead of any
            // tagged one sort before every tagged piece.
            var key = rank == int.MaxValue ? lastRank : rank; // inherit the preceding piece's rank
            lastRank = key;
            segments.Add((piece, key, segments.Count, pieceGroup));
        }
    }

    /// <summary>Convenience for non-retrieval callers: the lines re-sliced per <see cref="Pieces"/>.</summary>
    public static IReadOnlyList<TextLine> Lines(IReadOnlyList<TextLine> lines)
    {
        var pieces = Pieces(lines);
        // Untagged input is returned as the same list instance.
        if (pieces == null)
            return lines;
        var result = new List<TextLine>(pieces.Count);
        foreach (var piece in pieces)
            result.Add(piece.IsWholeLine ? piece.Line : Slice(piece));
        return result;
    }

    /// <summary>
    /// Extends a merged piece's end to cover a re-joined continuation at <paramref name="end"/>: the parts'
    /// last range is widened to the new end.
    /// </summary>
    private static LinePiece Extend(LinePiece piece, int end)
    {
        if (piece.Parts == null)
            return piece with { End = end };
        var last = piece.Parts[^1];
        var parts = piece.Parts.ToArray();
        // Only the last range is widened. Earlier ranges of a stitched piece keep their bounds.
        parts[^1] = (last.Start, end);
        return piece with { End = Math.Max(piece.End, end), Parts = parts };
    }

    /// <summary>The materialized sub-<see cref="TextLine"/> for a multi-range piece.</summary>
    private static TextLine Slice(LinePiece piece)
    {
        var line = piece.Line;
        var glyphs = new List<TextGlyph>();
        var glyphIndex = new Dictionary<int, int>();
        var characterGlyphs = new int[piece.Length];
        var text = new StringBuilder(piece.Length);
        var used = new HashSet<TextGlyph>(ReferenceEqualityComparer.Instance);
        List<(string Text, TextGlyph[] Glyphs)> runs = [];

        for (var r = 0; r < piece.Ranges.Count; r++)
        {
            var (s, k) = piece.Ranges[r];
            if (r > 0)
            {
                // The space replaying a skipped block between two emitted ranges (invisible, like the
                // space ExtractionContext put between runs).
                characterGlyphs[text.Length] = -1;
                text.Append(' ');
                // The inserted space is also appended to the previous run, so the run texts still
                // concatenate to the sliced text.
                runs[^1] = (runs[^1].Text + " ", runs[^1].Glyphs);
            }
            // Run glyph filtering considers only glyphs used in the current range.
            used.Clear();
            for (var c = s; c < k; c++)
            {
                var index = c < line.CharacterGlyphs.Length ? line.CharacterGlyphs[c] : -1;
                if (index is not >= 0 || index >= line.Glyphs.Count)
                    characterGlyphs[text.Length] = -1;
                else
                {
                    // Source glyph indices are deduplicated across ranges, so a glyph that several
                    // characters share is copied only once.
                    if (!glyphIndex.TryGetValue(index, out var mapped))
                    {
                        mapped = glyphs.Count;
                        glyphIndex[index] = mapped;
                        glyphs.Add(line.Glyphs[index]);
                    }
                    used.Add(line.Glyphs[index]);
                    characterGlyphs[text.Length] = mapped;
                }
                text.Append(line.Text[c]);
            }
            // Same per-run overlap rule as ExtractionContext.TextOf: the glyphs of the source runs whose
            // characters fall in the range — a run whose glyphs were all filtered out keeps its full
            // glyph list.
            var offset = 0;
            foreach (var run in line.Runs)
            {
                // Example: a run at offset 10 with length 5 and a range [12,20) give from 12 and
                // to 15, so the run contributes its characters 2 to 5.
                var from = Math.Max(s, offset);
                var to = Math.Min(k, offset + run.Text.Length);
                if (from < to)
                {
                    var kept = run.Glyphs.Where(used.Contains).ToArray();
                    runs.Add((run.Text[(from - offset)..(to - offset)], kept.Length > 0 ? kept : run.Glyphs.ToArray()));
                }
                offset += run.Text.Length;
            }
        }

        var sliced = text.ToString();
        return new TextLine(sliced, glyphs, [.. runs.Select(r => new TextRun(r.Text, r.Glyphs))], characterGlyphs);
    }

    /// <summary>
    /// The structural block types a glyph's reading-order piece should be sliced at: the tagged-PDF block
    /// and list types whose contents form a reading unit, together with the captions, notes and figure/
    /// formula/code containers whose contents travel with them. Inline-level tags (Span, Link, Reference,
    /// …) deliberately stay below, in <see cref="BlockOf"/>'s fallback: a glyph decides by its closest
    /// block-level ancestor.
    /// </summary>
    private static readonly string[] BlockTypes =
        ["P", "H", "H1", "H2", "H3", "H4", "H5", "H6", "LI", "TD", "TH", "Caption", "BlockQuote",
            "Note", "FENote", "Title", "TOCI", "Figure", "Formula", "Code"];
}
