using System.Collections.Immutable;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Content;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    private sealed partial class TableRun
    {
        private Cols Resolve(double width)
        {
            // Segments of one table on one page share a width, and then share the layout.
            if (width == _cols.Width) return _cols;
            var count = _table.Columns;
            var natural = new double[count];
            double[]? minimum = null;
            if (_table.HasAuto)
            {
                NaturalWidths(width, natural);
                // Only needed when the naturals do not fit, where it is what each auto track can shrink to; a table
                // that fits pays nothing for it.
                if (Tracks.AutoOverflows(_table.Tracks, width, _spec.GapX, natural))
                {
                    minimum = new double[count];
                    MinimumWidths(minimum);
                }
            }
            var widths = new double[count];
            var unmet = Tracks.Resolve(_table.Tracks, width, _spec.GapX, natural, minimum, widths);
            if (unmet > 0)
                throw new LayoutOverflowException(
                    $"The fixed columns of this table need {unmet:0.##} pt, but the column it runs in is {width:0.##} pt wide. "
                    + "Use fr or % tracks, narrower columns, or a master with more room.",
                    _owner.Path);
            // Gaps fall only between columns. Three columns with a 6 pt gap add 12, and an empty
            // table adds none.
            var total = _spec.GapX * Math.Max(0, count - 1);
            foreach (var resolved in widths) total += resolved;
            // What is left over when the table is justified rather than only stretched. A table made of fractional tracks
            // has nothing left over, which is why this branch does nothing for it.
            double left, between;
            if (_spec.Justify != GridDistribution.Start && !_table.HasFraction)
                (left, between) = Tracks.Distribute(_spec.Justify, width - total, count);
            else
                left = between = 0;
            var xs = new double[count];
            var x = left;
            // Example: widths 100 and 50, a 4 pt gap, left 10 and between 2 give xs of 10 and 116.
            for (var i = 0; i < count; i++) { xs[i] = x; x += widths[i] + _spec.GapX + between; }
            return new Cols(width, widths, xs);
        }

        /// <summary>What each column needs for its own content: every auto track's widest cell, read from a cache for the
        /// static cells and measured afresh for the others. The head, the body, the foot and the running rows are one
        /// pool of cells.</summary>
        private void NaturalWidths(double width, double[] natural)
        {
            foreach (var (kind, part) in Parts())
            {
                var cache = NaturalCache(kind, part);
                // The cache is remeasured only when there is none yet or the width has grown past
                // the width it was measured at. A narrower width reuses it, clamped to that width
                // when it is merged.
                if (double.IsNaN(cache.At) || width > cache.At + Epsilon)
                {
                    Array.Clear(cache.Widest);
                    foreach (var index in cache.Static)
                    {
                        var column = part.Cells[index].Column;
                        cache.Widest[column] = Math.Max(cache.Widest[column], MeasureNatural(kind, part, index, width, NaturalMode.Plain));
                    }
                    cache.At = width;
                }
                // Natural widths are a maximum over every part, so the caller's array must start
                // at zero.
                for (var i = 0; i < natural.Length; i++) natural[i] = Math.Max(natural[i], Math.Min(cache.Widest[i], width));
                for (var d = 0; d < cache.Dynamic.Length; d++)
                {
                    var index = cache.Dynamic[d];
                    var column = part.Cells[index].Column;
                    natural[column] = Math.Max(natural[column], MeasureNatural(kind, part, index, width,
                        cache.Shared[d] ? NaturalMode.Shared : NaturalMode.Fields));
                }
            }
        }

        /// <summary>How little each auto column can shrink to: its longest token, so it may break within a word but never
        /// within one. Cached, like the natural widths.</summary>
        private void MinimumWidths(double[] minimum)
        {
            foreach (var (kind, part) in Parts())
            {
                var cache = NaturalCache(kind, part);
                // The minimum does not depend on the table width, so it is computed once per part.
                // Only static cells count toward it.
                if (cache.Least is null)
                {
                    var least = new double[minimum.Length];
                    foreach (var index in cache.Static)
                    {
                        var column = part.Cells[index].Column;
                        least[column] = Math.Max(least[column], MeasureMinimum(kind, part, index));
                    }
                    cache.Least = least;
                }
                for (var i = 0; i < minimum.Length; i++) minimum[i] = Math.Max(minimum[i], cache.Least[i]);
            }
        }

        private double MeasureNatural(PartKind kind, TablePart part, int i, double width, NaturalMode mode)
        {
            var shared = mode == NaturalMode.Shared;
            var placed = part.Cells[i];
            var (style, pad, _, _) = CellStyle(kind, placed);
            var content = Math.Max(0, width - pad.Horizontal);
            var page = _owner._region.Page;
            // What this cell at this width would measure to, if a table with the same content had already measured it. Only
            // taken up to the width it was measured at: the needed width is not monotonic in the available one, and a wider
            // width than the one measured against may wrap where the smaller did not, so a larger measure has no guarantee
            // of being this cell's at all.
            var key = new NaturalKey(placed.Cell.Content, style);
            if (shared && page.NaturalWidths.TryGetValue(key, out var hit) && content <= hit.At + Epsilon)
                return Math.Min(hit.Used, content) + pad.Horizontal;
            if (mode == NaturalMode.Fields && _fieldAutoDepth >= MaxFieldAutoNesting)
                throw new LayoutOverflowException($"Tables and grids with auto tracks nest more than {MaxFieldAutoNesting} levels deep around content with fields, such as page numbers, references or running values. Each of these levels doubles the layout work. Use fr tracks or fixed widths for the inner levels, or move the fields out of the nested cells.", _owner.Path);
            using var tags = EnterCell(part, i);
            // Running rows are artifacts wherever they are laid out, including here.
            using var artifact = kind is PartKind.Carried or PartKind.Brought ? TagScope.EnterArtifact() : default;
            using var running = TableRunning.Enter(_running, _table.BodyRows);
            Measured cell;
            if (mode != NaturalMode.Fields)
            {
                cell = Layouter.Measure(placed.Cell.Content, content, double.PositiveInfinity, page, CellPath(kind, placed), null, style, 0, true);
                // The entry records the content width it was measured at, which bounds later reuse
                // above.
                if (shared) page.NaturalWidths[key] = new NaturalWidth(content, cell.UsedWidth);
            }
            else
            {
                // The depth is restored in finally, so an overflow thrown from a nested measure
                // does not leave the count raised.
                _fieldAutoDepth++;
                try { cell = Layouter.Measure(placed.Cell.Content, content, double.PositiveInfinity, page, CellPath(kind, placed), null, style, 0, true); }
                finally { _fieldAutoDepth--; }
            }
            return cell.UsedWidth + pad.Horizontal;
        }

        private double MeasureMinimum(PartKind kind, TablePart part, int i)
        {
            var placed = part.Cells[i];
            var (style, pad, _, _) = CellStyle(kind, placed);
            // Running rows and artifact children are as marked here as they are at a real measure.
            using var tags = EnterCell(part, i);
            using var artifact = kind is PartKind.Carried or PartKind.Brought ? TagScope.EnterArtifact() : default;
            using var running = TableRunning.Enter(_running, _table.BodyRows);
            using var token = Typesetter.KeepWords();
            // The cell is measured at zero width with words kept whole, so its used width is its
            // longest unbreakable run. An overflow counts as an infinite minimum instead of
            // propagating.
            try { return Layouter.Measure(placed.Cell.Content, 0, double.PositiveInfinity, _owner._region.Page, CellPath(kind, placed), null, style, 0, true).UsedWidth + pad.Horizontal; }
            catch (LayoutOverflowException) { return double.PositiveInfinity; }
        }

        /// <summary>The natural-width pool: the head, the body, the foot, and the carried and brought rows.</summary>
        private IEnumerable<(PartKind Kind, TablePart Part)> Parts()
        {
            yield return (PartKind.Head, _table.Head);
            yield return (PartKind.Body, _table.Body);
            yield return (PartKind.Foot, _table.Foot);
            yield return (PartKind.Carried, _table.Carried);
            yield return (PartKind.Brought, _table.Brought);
        }

        private NaturalPart NaturalCache(PartKind kind, TablePart part)
        {
            ref var entry = ref _natural[(int)kind];
            // The cache is rebuilt only when a different part object is given for this kind.
            if (entry is null || !ReferenceEquals(entry.Part, part))
            {
                var statics = new List<int>();
                var dynamics = new List<int>();
                var shared = new List<bool>();
                for (var i = 0; i < part.Cells.Length; i++)
                {
                    var placed = part.Cells[i];
                    // A single track that hugs its content.
                    if (placed.Span != 1 || _table.Tracks[placed.Column].Kind != TrackKind.Auto) continue;
                    if (IsStatic(placed.Cell.Content)) statics.Add(i);
                    else { dynamics.Add(i); shared.Add(IsStatic(placed.Cell.Content, tables: true)); }
                }
                entry = new NaturalPart(part, [.. statics], [.. dynamics], [.. shared], new double[_table.Columns]);
            }
            return entry;
        }

        /// <summary>A node that measures the same wherever it is laid out, so a width recorded for one cell holds for any
        /// other of the same width and style. A text with a field is not; a nested table counts only with
        /// <paramref name="tables"/>, and then by its own contents.</summary>
        private static bool IsStatic(IReadOnlyList<Node> nodes, bool tables = false)
        {
            // Node kinds not listed here count as non-static. An empty list is static.
            foreach (var node in nodes) if (!(node switch
            {
                TextNode text => !text.Spans.Any(s => s.Field is not null),
                BoxNode box => IsStatic(box.Children, tables),
                ContainerNode container => IsStatic(container.Children, tables),
                IndentNode indent => IsStatic(indent.Children, tables),
                TableNode table => tables && IsStaticTable(table.Spec),
                SpaceNode => true,
                _ => false,
            })) return false;
            return true;
        }

        /// <summary>Whether a table is static by the same test: it has no running values, and every cell of its grid and of
        /// its rows is static.</summary>
        private static bool IsStaticTable(TableSpec table)
        {
            bool AllRows(List<RowSpec> rows)
            {
                foreach (var row in rows)
                {
                    foreach (var cell in row.Cells)
                        if (!IsStatic(cell.Content, tables: true)) return false;
                }
                return true;
            }
            bool AllStatic(IReadOnlyList<CellSpec> cells)
            {
                for (var i = 0; i < cells.Count; i++)
                    if (!IsStatic(cells[i].Content, tables: true)) return false;
                return true;
            }
            // A table with running values depends on where it is laid out, so it is never static.
            if (table.Running.Count > 0) return false;
            if (table.GridCells is { } gridCells && !AllStatic(gridCells)) return false;
            return AllRows(table.Head) && AllRows(table.Body) && AllRows(table.Foot) && AllRows(table.Carried) && AllRows(table.Brought);
        }

        private (TextStyle Style, Insets Pad, PdfColor? Fill, double MinHeight) CellStyle(PartKind kind, PlacedCell placed)
        {
            // Body cells take the built-in td style and the other parts take th. Grids take no
            // built-in style.
            var builtIn = _spec.IsGrid ? null : kind == PartKind.Body ? "td" : "th";
            var request = placed.Cell.Style with { BuiltIn = builtIn };
            var props = _owner._region.Page.Text.Styles.Resolve(request, _owner.Path);
            // The column's alignment fills in for a cell that does not say its own, so every cell in it takes it without
            // each one naming it.
            var columnAligned = _table.ColumnAlign[placed.Column];
            // The column's alignment is applied first, so an alignment the cell sets itself
            // replaces it.
            var style = _owner._style.Apply(columnAligned is null ? props : new StyleProps { Align = columnAligned }.Then(props));
            // Relative padding resolves against the width the table runs in, not against the
            // cell's own column.
            var cellWidth = Math.Max(0, _owner._region.Width - _owner._indent - _owner._rightInset);
            props = props.Resolve(style.Size, cellWidth);
            var pad = props.PaddingSides(cellWidth, style.Size, new Insets(_spec.PaddingY, _spec.PaddingX, _spec.PaddingY, _spec.PaddingX));
            var minHeight = MinHeights.Points(placed.Cell.MinHeight ?? props.MinHeight, style.Size);
            return (style, pad, placed.Cell.Fill ?? props.Fill, minHeight);
        }

        /// <summary>What a cell's box must be at least, once its text is known. An empty cell still holds a line's height
        /// where the table asks for it, and otherwise takes what a minimum set says and no more.</summary>
        private double CellNeeds(double content, TextStyle style, Insets pad, double minHeight)
        {
            // Example: an empty 10 pt cell with a line height of 1.2 needs 12 pt plus its vertical
            // padding.
            if (content <= Epsilon && _spec.EmptyCellLine) content = style.Size * style.LineHeight;
            return Math.Max(content + pad.Vertical, minHeight);
        }

        private double RowMinHeight(TablePart part, int row) => MinHeights.Points(part.Rows[row]?.MinHeight, _owner._style.Size);

        /// <summary>The width of a cell in columns, its gaps included. One number rather than one computed at each place a
        /// cell is drawn, because a cell that measures to one width and is painted to another does not only mis-place its
        /// content: a backdrop that is too wide or too narrow stops meeting the neighbour's at its edge.</summary>
        internal static double CellWidth(PlacedCell placed, Cols cols)
        {
            var last = placed.Column + placed.Span - 1;
            // Example: xs 0 and 104 with widths of 100 give a two-column cell 204 pt wide, the 4
            // pt gap included.
            return cols.Xs[last] + cols.Widths[last] - cols.Xs[placed.Column];
        }

        /// <summary>
        /// These are the body rows that running values see. A body cell sees rows up to and
        /// including its own, a foot sees all body rows, carried rows see the rows placed so far,
        /// and the others see the rows placed before this page.
        /// </summary>
        private int RunningRows(PartKind kind, PlacedCell placed) => kind switch
        {
            PartKind.Body => _table.Body.RowOffset + placed.Row + 1,
            PartKind.Foot => _table.BodyRows,
            PartKind.Carried => _placedRows,
            _ => _pageStartRows,
        };

        private Block Measure(PartKind kind, TablePart part, int first, int last)
        {
            var cols = _cols;
            var count = last - first + 1;
            var heights = new double[count];
            // CellStart holds one entry past the last row, so the cells of rows first through last
            // are one contiguous range.
            var cells = new List<MeasuredCell>(part.CellStart[last + 1] - part.CellStart[first]);
            for (var c = part.CellStart[first]; c < part.CellStart[last + 1]; c++)
            {
                var placed = part.Cells[c];
                var (style, pad, fill, minHeight) = CellStyle(kind, placed);
                var width = CellWidth(placed, cols);
                using var tags = EnterCell(part, c);
                using var artifact = kind is PartKind.Carried or PartKind.Brought ? TagScope.EnterArtifact() : default;
                using var running = TableRunning.Enter(_running, RunningRows(kind, placed));
                // A cell with no content is not measured. CellNeeds then gives it an empty-line
                // height or its minimum.
                var content = placed.Cell.Content.Count == 0 ? null
                    : Layouter.Measure(placed.Cell.Content, Math.Max(0, width - pad.Horizontal), double.PositiveInfinity, _owner._region.Page,
                        CellPath(kind, placed), null, style, 0, true);
                var needed = CellNeeds(content?.Height ?? 0, style, pad, minHeight);
                cells.Add(new MeasuredCell(placed, CellX(cols, cols.Xs[placed.Column], width), width, pad, fill, style, content, needed));
                // Only single-row cells set row heights directly. Spanning cells are settled after
                // row minimums are applied.
                if (placed.RowSpan == 1) heights[placed.Row - first] = Math.Max(heights[placed.Row - first], needed);
            }
            for (var i = 0; i < count; i++)
                heights[i] = Math.Max(heights[i], RowMinHeight(part, first + i));
            // A cell that spans rows adds whatever it needs beyond what its rows already are to the last of them.
            foreach (var measured in cells)
            {
                var placed = measured.Placed;
                if (placed.RowSpan == 1) continue;
                var from = placed.Row - first;
                // A span is clipped to this block's last row. Any rows of the span beyond the
                // block add nothing to the block.
                var to = Math.Min(last, placed.Row + placed.RowSpan - 1) - first;
                var available = _spec.GapY * (to - from);
                for (var r = from; r <= to; r++) available += heights[r];
                var needed = measured.Needed;
                // Example: two spanned rows of 20 and 20 with a 4 pt gap give 44. A cell needing
                // 60 grows the last row to 36. Spans are taken in order, so growth from an earlier
                // span counts toward a later one.
                if (needed > available) heights[to] += needed - available;
            }
            var tops = new double[count];
            var total = 0d;
            // Gaps fall only between rows. Heights 20 and 30 with a 4 pt gap give tops 0 and 24
            // and a total of 54.
            for (var i = 0; i < count; i++) { tops[i] = total; total += heights[i] + (i < count - 1 ? _spec.GapY : 0); }
            return new(kind, part, first, last, tops, heights, total, cells, cols);
        }

        private PdfColor? RowFill(PartKind kind, TablePart part, int row)
        {
            if (part.Rows[row] is { Fill: { } fill }) return fill;
            // RowOffset makes the stripes follow the row's index in the whole body, so they stay
            // in step across blocks and pages.
            return kind == PartKind.Body && _spec.Zebra is { } zebra && (part.RowOffset + row) % 2 == 1 ? zebra : null;
        }

        /// <summary>The segment of the current region a block paints into, started where it first lands there.</summary>
        private Segment SegmentFor(Region region, double top)
        {
            // The search runs from the newest segment, so a block landing on a region already used
            // paints into that region's segment.
            for (var i = _segments.Count - 1; i >= 0; i--)
                if (ReferenceEquals(_segments[i].Region, region)) return _segments[i];
            var segment = new Segment(region, top);
            // While pages are being released, the page this segment paints on is held.
            if (PageRelease.Current is { } window)
            {
                segment.Held = region.Page.Page;
                window.Hold(segment.Held);
            }
            _segments.Add(segment);
            return segment;
        }

        private void DrawBlock(Block block, Region region, double x, double y)
        {
            var width = block.Cols.Width;
            var segment = SegmentFor(region, y);
            BoundaryAbove(segment, block, x, y);
            // A header drawn a second time is a repeat, and the running rows are artifacts too.
            var artifact = block.Kind == PartKind.Head && _headDrawn || block.Kind is PartKind.Carried or PartKind.Brought;
            // This is set after the test above, so the first head drawn is still tagged as
            // content.
            _headDrawn |= block.Kind == PartKind.Head;
            // The item ranges each row of this block filled, so a row can take ownership of them. null until a row first
            // carries an owner.
            List<(int Start, int End)>[]? blockRows = null;
            for (var r = block.First; r <= block.Last; r++)
            {
                if (RowFill(block.Kind, block.Part, r) is { } fill)
                {
                    region.Items.Add(new BoxPaint(new(x, y + block.RowTop[r - block.First], width, block.RowHeight[r - block.First]),
                        new(default, fill, null, 0, 0)));
                    // The fill is the single item just added, so the range is [Count - 1, Count).
                    RowItems(ref blockRows, block, r, region.Items.Count - 1, region.Items.Count);
                }
            }
            foreach (var measured in block.Cells)
            {
                var placed = measured.Placed;
                var top = block.RowTop[placed.Row - block.First];
                // Despite its name, this holds the height from the cell's first row top to the
                // bottom of its last row within this block.
                var bottom = block.RowTop[Math.Min(block.Last, placed.Row + placed.RowSpan - 1) - block.First]
                             + block.RowHeight[Math.Min(block.Last, placed.Row + placed.RowSpan - 1) - block.First]
                             - block.RowTop[placed.Row - block.First];
                var bounds = new Rect(x + measured.X, y + top, measured.Width, bottom);
                var start = region.Items.Count;
                if (measured.Fill is { } fill) region.Items.Add(new BoxPaint(bounds, new(default, fill, null, 0, 0)));
                if (measured.Content is { } content)
                {
                    // Free space is negative when the content is taller than the box. Shift then
                    // clamps it to zero, leaving the content at the top.
                    var free = bottom - measured.Pad.Vertical - content.Height;
                    var shift = Shift(measured.Placed.Cell.Vertical, free);
                    var carry = new Group(content.Items, bounds.X + measured.Pad.Left, y + top + measured.Pad.Top + shift);
                    if (artifact) carry.Tag = TagScope.Decoration;
                    region.Items.Add(carry);
                    region.Absolute.AddRange(content.Absolute);
                    region.Overlays.AddRange(content.Overlays);
                }
                ColumnRule(segment, block.Kind, block, measured.Placed, bounds);
                CellBorders(segment, measured.Placed, bounds, block.Cols, true, true,
                    segment.Rows > 0 || placed.Row > block.First, placed.Row + placed.RowSpan - 1 < block.Last);
                MarkCell(region, measured.Placed, bounds, measured.Pad, start);
                // A cell that stays within one row in this block gives its items to that row. A
                // cell that spans rows stamps the owners of every row it covers.
                if (Math.Min(block.Last, placed.Row + placed.RowSpan - 1) == placed.Row)
                    RowItems(ref blockRows, block, measured.Placed.Row, start, region.Items.Count);
                else
                    MarkSpannedRows(region, block, placed.Row, Math.Min(block.Last, placed.Row + placed.RowSpan - 1), start);
            }
            // Every row carries its own owner, over the full row extent.
            for (var r = block.First; r <= block.Last; r++)
                MarkRow(region, block.Part, r, new(x, y + block.RowTop[r - block.First], width, block.RowHeight[r - block.First]),
                    blockRows?[r - block.First]);
            if (Has(block.Kind, TableLines.Rows))
                for (var r = block.First + 1; r <= block.Last; r++)
                    RowRule(segment, block, r, x, y + block.RowTop[r - block.First] - _spec.GapY / 2);
            Frame(segment, block.Kind, x, x + width, y, y + block.Height);
            if (Named) region.Items.Add(new BoundsMark(new(x, y, width, block.Height)));
            // This segment state must be written after drawing, because BoundaryAbove for the next
            // block on this segment reads it.
            segment.LastExplicit = ExplicitBelow(block);
            segment.Bottom = y + block.Height;
            segment.Rows += block.Last - block.First + 1;
            segment.LastKind = block.Kind;
        }

        /// <summary>Records against a cell the owner of the items it just placed, so a link or a form field over the cell
        /// can draw its region from what actually paints.</summary>
        private static void MarkCell(Region region, PlacedCell placed, Rect bounds, Insets pad, int start)
        {
            if (placed.Cell.Refs is not { Count: > 0 } refs) return;
            // The content rectangle clamps to zero when padding is larger than the cell.
            var content = new Rect(bounds.X + pad.Left, bounds.Y + pad.Top, Math.Max(0, bounds.Width - pad.Horizontal),
                Math.Max(0, bounds.Height - pad.Vertical));
            var owned = refs.ToArray();
            // Owners are stamped before the mark is added, so the mark itself is not stamped. The
            // range from start includes the cell's fill.
            DrawnOwner.Stamp(region.Items, start, owned);
            region.Items.Add(new AnchorMark(owned, bounds, content));
        }

        /// <summary>Records against a row the owner of the items it placed, and a mark over the full row extent.</summary>
        private static void MarkRow(Region region, TablePart part, int row, Rect bounds, List<(int Start, int End)>? items)
        {
            if (part.Rows[row]?.Refs is not { Count: > 0 } refs) return;
            var owned = refs.ToArray();
            if (items is not null)
            {
                DrawnOwner? last = null;
                foreach (var (start, end) in items) last = DrawnOwner.Stamp(region.Items, start, end, owned, last);
            }
            region.Items.Add(new AnchorMark(owned, bounds, bounds));
        }

        /// <summary>Records the owners of every row a spanning cell covers against the items that cell placed, each owner
        /// once.</summary>
        private static void MarkSpannedRows(Region region, Block block, int first, int last, int start)
        {
            List<ElementRef>? owners = null;
            for (var r = first; r <= last; r++)
            {
                if (block.Part.Rows[r]?.Refs is not { Count: > 0 } refs) continue;
                owners ??= [];
                foreach (var reference in refs)
                    if (!owners.Contains(reference)) owners.Add(reference);
            }
            if (owners is not null) DrawnOwner.Stamp(region.Items, start, owners.ToArray());
        }

        /// <summary>Adds an item range a row filled to the block's bookkeeping for <see cref="MarkRow"/>, for rows that
        /// carry an owner.</summary>
        private static void RowItems(ref List<(int Start, int End)>[]? rows, Block block, int row, int start, int end)
        {
            if (block.Part.Rows[row]?.Refs is not { Count: > 0 }) return;
            // The array is allocated only when a row with owners first fills items, and then sized
            // to the block's rows.
            rows ??= new List<(int Start, int End)>[block.Last - block.First + 1];
            (rows[row - block.First] ??= []).Add((start, end));
        }

        /// <summary>
        /// Example: 10 pt of free space puts middle-aligned content 5 pt down.
        /// </summary>
        private static double Shift(VerticalAlign vertical, double free) => Math.Max(0, vertical switch
        {
            VerticalAlign.Middle => free / 2,
            VerticalAlign.Bottom => free,
            _ => 0,
        });

        /// <summary>Which rules a block draws: the table's, or its part's own where it declares some.</summary>
        private TableLines LinesOf(PartKind kind) =>
            (kind is PartKind.Head or PartKind.Brought ? _spec.HeadLines ?? _spec.Lines
                : kind == PartKind.Body ? _spec.BodyLines ?? _spec.Lines
                : _spec.FootLines ?? _spec.Lines);

        private bool Has(PartKind kind, TableLines lines) => (LinesOf(kind) & lines) != 0;

        /// <summary>The rule at the seam between two blocks that stand on the same segment. Within one part it is a row
        /// rule; between parts it is drawn when either asks for a head rule, or when both ask for row rules.</summary>
        private void BoundaryAbove(Segment segment, Block block, double x, double y)
        {
            // The first block on a segment gets no seam rule at its top.
            if (segment.Rows == 0) return;
            var next = block.Kind;
            var above = segment.LastKind;
            var firstRule = SamePart(next, above) ? Has(next, TableLines.Rows)
                : Has(next, TableLines.Head) || Has(above, TableLines.Head) || (Has(next, TableLines.Rows) && Has(above, TableLines.Rows));
            if (!firstRule) return;
            var skip = new bool[_table.Columns];
            // Columns closed by a bordered cell at the previous block's bottom, or by a bordered
            // cell in this block's first row, draw their own edge. The shared rule skips them.
            if (segment.LastExplicit is { } last) for (var c = 0; c < skip.Length && c < last.Length; c++) skip[c] = last[c];
            foreach (var measured in block.Cells)
                if (measured.Placed.Row == block.First && measured.Placed.Cell.Border is not null)
                    skip.AsSpan(measured.Placed.Column, measured.Placed.Span).Fill(true);
            // The seam rule sits in the middle of the row gap, as row rules do.
            RuleAcross(segment, skip, block.Cols, x, y - _spec.GapY / 2);
        }

        private static bool SamePart(PartKind a, PartKind b) => a == b;

        /// <summary>The columns whose rule will be drawn explicitly at the bottom edge of a block, by a border that reaches
        /// it, so the trailing gap before a following part does not draw over them.</summary>
        private bool[]? ExplicitBelow(Block block)
        {
            // The result is null when no bordered cell reaches the block's bottom.
            bool[]? skip = null;
            foreach (var measured in block.Cells)
            {
                var placed = measured.Placed;
                if (placed.Cell.Border is not { } border) continue;
                var bottom = Math.Min(block.Last, placed.Row + placed.RowSpan - 1);
                if (bottom != block.Last) continue;
                skip ??= new bool[_table.Columns];
                skip.AsSpan(placed.Column, placed.Span).Fill(true);
            }
            return skip;
        }

        private void RowRule(Segment segment, Block block, int row, double x, double y)
        {
            var skip = new bool[_table.Columns];
            foreach (var measured in block.Cells)
            {
                var placed = measured.Placed;
                var bottom = placed.Row + placed.RowSpan - 1;
                // A cell that reaches across this boundary gets no line through it, and a bordered cell in either adjacent
                // row carries that rule itself.
                if ((placed.Row >= row || bottom < row) && !(placed.Cell.Border is not null && (bottom == row - 1 || placed.Row == row))) continue;
                skip.AsSpan(placed.Column, placed.Span).Fill(true);
            }
            RuleAcross(segment, skip, block.Cols, x, y);
        }

        /// <summary>The horizontal runs of a boundary, each stopping half a gap short of a column the line is not drawn
        /// under, so uncoloured columns stay spaced exactly as they are where no rule is drawn at all.</summary>
        private void RuleAcross(Segment segment, bool[] skip, Cols cols, double x, double y)
        {
            for (var start = 0; start < skip.Length;)
            {
                if (skip[start]) { start++; continue; }
                var first = start;
                while (start < skip.Length && !skip[start]) start++;
                // Runs end flush at the table's outer edges. Inside, they reach half a gap into
                // the neighbouring gap, so with a 4 pt gap a run ends 2 pt past its last column.
                var left = cols.Xs[first] - (first == 0 ? 0 : _spec.GapX / 2);
                var right = cols.Xs[start - 1] + cols.Widths[start - 1] + (start == skip.Length ? 0 : _spec.GapX / 2);
                if (_mirrored)
                {
                    // In mirrored layout a run is reflected within the table's width.
                    var (a, b) = (cols.Width - right, cols.Width - left);
                    left = a;
                    right = b;
                }
                Rule(segment, x + left, y, x + right, y);
            }
        }

    }
}
