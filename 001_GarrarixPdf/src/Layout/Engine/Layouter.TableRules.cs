/*
 * Collects a table's rules and outer frame per page segment, and lays out a body row that has to
 * break across pages. ColumnRule, CellBorders and Frame gather lines into a segment's Rules and
 * Frames instead of drawing them at once. AddRules moves them into the segment's region a single
 * time and releases the page that segment held; Finish does this for every segment, and FreeHolds
 * releases pages for segments that never got that far. Split lays each cell of one row into
 * per-page slices and repeats that layout while the footnote room kept on each slice changes. It
 * then paints each slice's share of the row and finally records footnote reservations and
 * deferrals on each slice's page.
 */
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    private sealed partial class TableRun
    {
        /// <summary>Draws the column rule in the middle of the gutter before a cell, and only where no bordered cell already puts its own edge there.</summary>
        private void ColumnRule(Segment segment, PartKind kind, Block? block, PlacedCell placed, Rect cell)
        {
            // Nothing is drawn when column lines are off for this part, in the first column (there
            // is no gutter to its left), or when the cell carries its own border.
            if (!Has(kind, TableLines.Columns) || placed.Column == 0 || placed.Cell.Border != null)
            {
                return;
            }
            // A bordered neighbour ends exactly at this column when Column + Span equals
            // placed.Column (column 1 spanning 2 ends at 3), and it counts only if its row range
            // overlaps this cell's rows. Split passes a null block, so this check is skipped
            // there.
            if (block != null && block.Part.HasBorders)
            {
                foreach (MeasuredCell other in block.Cells)
                {
                    PlacedCell ol = other.Placed;
                    if (ol.Cell.Border != null && ol.Column + ol.Span == placed.Column
                        && ol.Row <= placed.Row + placed.RowSpan - 1 && ol.Row + ol.RowSpan - 1 >= placed.Row)
                    {
                        return;
                    }
                }
            }
            // The rule sits half a gap outside the cell: with X = 100 and GapX = 6 it runs at 97.
            // Mirrored tables put the previous column on the right, so the rule goes to the right
            // of the cell instead.
            double middle = _mirrored ? cell.Right + _spec.GapX / 2 : cell.X - _spec.GapX / 2;
            Rule(segment, middle, cell.Y, middle, cell.Bottom);
        }

        /// <summary>
        /// Queues the edges of one bordered cell. top and bottom gate the horizontal edges so a row
        /// split over pages gets its top only on the first slice and its bottom only on the last;
        /// aboveRows and belowRows widen the box into half the row gap.
        /// </summary>
        private void CellBorders(Segment segment, PlacedCell placed, Rect bounds, Cols cols,
            bool top, bool bottom, bool aboveRows, bool belowRows)
        {
            Borders borders = placed.Cell.Border ?? Borders.None;
            if (borders == Borders.None)
            {
                return;
            }
            bool firstCol = placed.Column == 0;
            // A cell whose span reaches the last width is on the table's edge, so its border is
            // not pushed into a gutter that does not exist there.
            bool lastCol = placed.Column + placed.Span >= cols.Widths.Length;
            // In a mirrored table the first column is drawn on the right, so the edge flags and
            // the Left and Right border bits swap together and keep meaning physical sides.
            if (_mirrored)
            {
                (firstCol, lastCol) = (lastCol, firstCol);
                borders = (borders & ~(Borders.Left | Borders.Right))
                          | (borders.HasFlag(Borders.Left) ? Borders.Right : 0)
                          | (borders.HasFlag(Borders.Right) ? Borders.Left : 0);
            }
            // Inner edges reach the middle of the gutter so neighbouring cells' borders meet: X =
            // 100, GapX = 6 and not the first column gives 97. Outer edges stay on the cell.
            double SW = bounds.X - (firstCol ? 0 : _spec.GapX / 2);
            double EW = bounds.Right + (lastCol ? 0 : _spec.GapX / 2);
            double NO = bounds.Y - (aboveRows ? _spec.GapY / 2 : 0);
            double SO = bounds.Bottom + (belowRows ? _spec.GapY / 2 : 0);
            if (top && borders.HasFlag(Borders.Top))
            {
                Rule(segment, SW, NO, EW, NO);
            }
            if (bottom && borders.HasFlag(Borders.Bottom))
            {
                Rule(segment, SW, SO, EW, SO);
            }
            if (borders.HasFlag(Borders.Left))
            {
                Rule(segment, SW, NO, SW, SO);
            }
            if (borders.HasFlag(Borders.Right))
            {
                Rule(segment, EW, NO, EW, SO);
            }
        }

        /// <summary>
        /// Extends the open frame when the new rows share its left and right within Epsilon.
        /// Otherwise it starts a new run whose top is the open run's bottom, so stacked frames
        /// touch without a gap.
        /// </summary>
        private void Frame(Segment segment, PartKind kind, double x, double right, double top, double bottom)
        {
            // Clearing the open frame here makes the next part that does want an outer line start
            // its own run rather than extend an older one.
            if (!Has(kind, TableLines.Outer))
            {
                segment.OpenFrame = null;
                return;
            }
            FrameRun? open = segment.OpenFrame;
            if (open != null && Math.Abs(open.X - x) <= Epsilon && Math.Abs(open.Right - right) <= Epsilon)
            {
                open.Bottom = Math.Max(open.Bottom, bottom);
                return;
            }
            FrameRun run = new(x, right, open?.Bottom ?? top, bottom);
            segment.Frames.Add(run);
            segment.OpenFrame = run;
        }

        /// <summary>Adds a two-point rule to a segment's collected rules when <see cref="TableSpec.LineWidth"/> leaves any.</summary>
        private void Rule(Segment segment, double x1, double y1, double x2, double y2)
        {
            // A zero or negative line width means no rules at all, so nothing is queued.
            if (_spec.LineWidth > 0)
            {
                segment.Rules.Add(new RulePaint(x1, y1, x2, y2, _spec.LineColor, _spec.LineWidth));
            }
        }

        /// <summary>Puts every segment's rules and outer frame in place.</summary>
        private void Finish()
        {
            // AddRules marks each segment once, so segments already finished at an earlier break
            // are skipped here.
            foreach (Segment last in _segments)
            {
                AddRules(last);
            }
        }

        /// <summary>Releases any page still held for a table that never reached a next break — every break that did has already released through <see cref="AddRules"/>.</summary>
        private void FreeHolds()
        {
            foreach (Segment segment in _segments)
            {
                LaidOutPage? held = segment.Held;
                if (held != null)
                {
                    segment.Held = null;
                    // There may be no current releaser; in that case the page is only dropped from
                    // the segment.
                    PageRelease.Current?.Free(held);
                }
            }
        }

        /// <summary>Moves a segment's collected rules and outer frame under its own page, once, and releases the page it held.</summary>
        private void AddRules(Segment segment)
        {
            // The Added flag keeps a second call from copying the rules and frames into the region
            // twice.
            if (segment.Added)
            {
                return;
            }
            segment.Added = true;
            segment.Region.Items.AddRange(segment.Rules);

            if (_spec.LineWidth > 0)
            {
                foreach (FrameRun run in segment.Frames)
                {
                    // Runs with no height are skipped, so an outer frame that opened but never
                    // grew draws nothing.
                    if (run.Bottom > run.Top)
                    {
                        segment.Region.Items.Add(new BoxPaint(
                            new Rect(run.X, run.Top, run.Right - run.X, run.Bottom - run.Top),
                            new BoxStyle(default, null, _spec.LineColor, _spec.LineWidth, 0)));
                    }
                }
            }
            LaidOutPage? held = segment.Held;
            if (held != null)
            {
                segment.Held = null;
                PageRelease.Current?.Free(held);
            }
        }

        /// <summary>Draws the lead blocks, then lays the body row at <paramref name="row"/> across as many pages as its cells need, each cell's content cut into one slice per page.</summary>
        private void Split(TablePart part, int row, double x, double width, List<Block> lead)
        {
            // Lead blocks stack down from the owner's current y with one row gap after each; the
            // split row starts below the last of them.
            double top = _owner._y;
            foreach (Block block in lead)
            {
                DrawBlock(block, _owner._region, x, top);
                top += block.Height + _spec.GapY;
            }
            _broughtPending = false;

            Cols cols = Resolve(width);
            (double reserve, double notesX, Block? notes) = FitCarriedAtBottom(x, cols);
            // The list holds one page to begin with; the slice hosts can add pages to it as cells
            // overflow. Its index is the slice number used through the rest of this method.
            List<SlicePage> pages = new() { new SlicePage(_owner._region, top, x, cols, reserve, notesX, notes) };
            List<(PlacedCell Placed, Insets Pad, Garrarix.Pdf.Graphics.PdfColor? Fill, List<Region> Slices, double Needed, TextStyle Style, int Slot, double Fallback)> cells = new();
            _sliceNotes.Clear();
            int count;
            Dictionary<int, (Measured Measured, Insets Pad)> moved;
            // Each pass lays every cell of the row out again. A new pass happens only when
            // ReReserve finds that the footnote room kept on some slice changed, and at most
            // SliceNoteTrials further passes are made.
            for (int pass = 0; ; pass++)
            {
                cells.Clear();
                // CellStart[row] to CellStart[row + 1] is the run of this row's cells within
                // part.Cells.
                for (int index = part.CellStart[row]; index < part.CellStart[row + 1]; index++)
                {
                    PlacedCell placed = part.Cells[index];
                    (TextStyle style, Insets pad, Garrarix.Pdf.Graphics.PdfColor? fill, double fallback) = CellStyle(PartKind.Body, placed);
                    SliceHost host = new(this, pages, placed, pad);
                    string[] path = CellPath(PartKind.Body, placed);
                    using (TagScope.Restore restore = EnterCell(part, index))
                    using (TableRunning.Scope running = TableRunning.Enter(_running, part.RowOffset + row + 1))
                    {
                        Layouter inner = new(host, host.Slice(0), path, style);
                        try
                        {
                            inner.Run(placed.Cell.Content);
                        }
                        catch (LayoutOverflowException ex) when (HeadAbove(lead.Count > 0, host.Slices.Count - 1)
                            || pages[host.Slices.Count - 1].Reserve > 0)
                        {
                            int i = host.Slices.Count - 1;
                            SlicePage last = pages[i];
                            // Keeps the text of the inner message before " Element:" to name the
                            // line that did not fit.
                            string line = ex.Message.Split(" Element:")[0];
                            // The room the row had on that page, clamped at zero: page bottom
                            // minus slice top minus the carried-row reserve.
                            double page = Math.Max(0, last.Region.Bottom - last.Top - last.Reserve);
                            // The message blames the carried rows only when the content would have
                            // fit had they not been reserved; otherwise it blames the head.
                            bool showFooter = last.Reserve > 0 && FitsWithoutReserve(pages, i, placed, pad, style);
                            if (!showFooter && !HeadAbove(lead.Count > 0, i))
                            {
                                throw;
                            }
                            throw new LayoutOverflowException(showFooter
                                ? $"Table row {part.RowOffset + row + 1} breaks across pages, but the carried-forward rows below it take {last.Reserve:0.##} pt and leave {page:0.##} pt of the page for it, too little for its next line ({line}). Make the carried-forward rows shorter, or use a master with more room."
                                : $"Table row {part.RowOffset + row + 1} breaks across pages, but the head rows above it leave {page:0.##} pt of the page for it, too little for its next line ({line}). Shorten the head, use RepeatHead(false), or use a master with more room.",
                                string.Join(" › ", path));
                        }
                        // inner.Y is the height the cell's content reached on its final slice,
                        // used later as that slice's need.
                        cells.Add((placed, pad, fill, host.Slices, inner.Y, style, index, fallback));
                    }
                }
                // The row spans as many pages as its longest cell; a row with no cells still takes
                // one.
                count = cells.Count == 0 ? 1 : cells.Max(c => c.Slices.Count);
                moved = new();
                if (count > 1)
                {
                    (Region last, _, _, Cols lastCols, _, _, _) = pages[count - 1];
                    foreach ((PlacedCell Placed, Insets Pad, Garrarix.Pdf.Graphics.PdfColor? Fill, List<Region> Slices, double Needed, TextStyle Style, int Slot, double Fallback) cell in cells)
                    {
                        // Only single-slice cells that have content and are not top-aligned are
                        // moved. They are measured again at the last page's column width with
                        // unlimited height so they can be aligned against the row's end on the
                        // last page.
                        if (cell.Placed.Cell.Vertical == VerticalAlign.Top || cell.Slices.Count != 1 || cell.Placed.Cell.Content.Count == 0)
                        {
                            continue;
                        }
                        using TagScope.Restore restore = EnterCell(part, cell.Slot);
                        using TableRunning.Scope running = TableRunning.Enter(_running, part.RowOffset + row + 1);
                        double cellWidth = Math.Max(0, CellWidth(cell.Placed, lastCols) - cell.Pad.Horizontal);
                        moved[cell.Slot] = (Layouter.Measure(
                            cell.Placed.Cell.Content, cellWidth, double.PositiveInfinity, last.Page, CellPath(PartKind.Body, cell.Placed), style: cell.Style), cell.Pad);
                    }
                }
                if (!_owner.LooksForNotes || pass >= SliceNoteTrials || !ReReserve())
                {
                    break;
                }
            }
            // rowMin adds up the height given to the slices already placed, so the last slice only
            // makes up what the row minimum still lacks.
            double rowMin = 0;
            for (int i = 0; i < count; i++)
            {
                (Region pageRegion, double pageY, double pageX, Cols pageCols, double pageReserve, double pageNotesX, Block? pageNotes) = pages[i];
                bool last = i == count - 1;
                // Slices before the last take the full page room below the slice top, less the
                // carried reserve and the footnote room kept for that slice. The last takes the
                // tallest content that ends there, counting moved cells by their new measure.
                double avail = last
                    ? cells.Where(c => !moved.ContainsKey(c.Slot) && (c.Fallback == 0 || c.Slices.Count == count))
                        .Select(c => c.Needed + c.Pad.Vertical)
                        .Concat(moved.Values.Select(m => m.Measured.Height + m.Pad.Vertical))
                        .DefaultIfEmpty(0)
                        .Max()
                    : pageRegion.Bottom - pageY - pageReserve - SliceNoteRoom(i);
                if (last)
                {
                    // With a 300 pt row minimum and 250 pt already used on the first page, the
                    // last slice needs 50 pt more. That need is capped at the room left on the
                    // page.
                    double need = RowMinHeight(part, row) - rowMin;
                    foreach ((PlacedCell Placed, Insets Pad, Garrarix.Pdf.Graphics.PdfColor? Fill, List<Region> Slices, double Needed, TextStyle Style, int Slot, double Fallback) cell in cells)
                    {
                        // A row on a single page uses CellNeeds for each cell; across pages a
                        // cell's fallback height minus what earlier slices took.
                        need = Math.Max(need, count == 1 ? CellNeeds(cell.Needed, cell.Style, cell.Pad, cell.Fallback) : cell.Fallback - rowMin);
                    }
                    avail = Math.Max(avail, Math.Min(need, pageRegion.Bottom - pageY - pageReserve - SliceNoteRoom(i)));
                }
                rowMin += avail;
                Segment segment = SegmentFor(pageRegion, pageY);
                // The synthetic block has one row of the slice's height and no measured cells. It
                // only lets BoundaryAbove treat this slice like any other row.
                Block rowBlock = new(PartKind.Body, part, row, row, new[] { 0d }, new[] { avail }, avail, new List<MeasuredCell>(), pageCols);
                BoundaryAbove(segment, rowBlock, pageX, pageY);
                // rowStart and cellStart record item counts before drawing, so MarkRow and
                // MarkCell can find what this row and this cell added.
                int rowStart = pageRegion.Items.Count;
                if (RowFill(PartKind.Body, part, row) is { } fill)
                {
                    pageRegion.Items.Add(new BoxPaint(new Rect(pageX, pageY, pageCols.Width, avail), new BoxStyle(default, fill)));
                }
                foreach ((PlacedCell Placed, Insets Pad, Garrarix.Pdf.Graphics.PdfColor? Fill, List<Region> Slices, double Needed, TextStyle Style, int Slot, double Fallback) cell in cells)
                {
                    double cellWidth = CellWidth(cell.Placed, pageCols);
                    Rect cellRect = new(pageX + CellX(pageCols, pageCols.Xs[cell.Placed.Column], cellWidth), pageY, cellWidth, avail);
                    int cellStart = pageRegion.Items.Count;
                    if (cell.Fill is { } cellFill)
                    {
                        pageRegion.Items.Add(new BoxPaint(cellRect, new BoxStyle(default, cellFill)));
                    }
                    if (moved.TryGetValue(cell.Slot, out (Measured Measured, Insets Pad) movedCell))
                    {
                        Measured measured = movedCell.Measured;
                        // A moved cell is drawn on the last slice only, shifted by its vertical
                        // alignment into the space its height leaves.
                        if (last)
                        {
                            double lower = Shift(cell.Placed.Cell.Vertical, avail - cell.Pad.Vertical - measured.Height);
                            pageRegion.Items.Add(new Group(measured.Items, cellRect.X + cell.Pad.Left, pageY + cell.Pad.Top + lower));
                            pageRegion.Absolute.AddRange(measured.Absolute);
                            pageRegion.Overlays.AddRange(measured.Overlays);
                        }
                    }
                    else if (i < cell.Slices.Count)
                    {
                        Region slice = cell.Slices[i];
                        // Only a cell's final slice, and only when that falls on the row's last
                        // page, is shifted for vertical alignment; earlier slices fill from the
                        // top.
                        double lower = last && i == cell.Slices.Count - 1
                            ? Shift(cell.Placed.Cell.Vertical, avail - cell.Pad.Vertical - cell.Needed)
                            : 0;
                        pageRegion.Items.Add(new Group(slice.Items, cellRect.X + cell.Pad.Left, pageY + cell.Pad.Top + lower));
                        pageRegion.Absolute.AddRange(slice.Absolute);
                        pageRegion.Overlays.AddRange(slice.Overlays);
                    }
                    ColumnRule(segment, PartKind.Body, null, cell.Placed, cellRect);
                    // The top edge is drawn on the first slice only and the bottom edge on the
                    // last only. Half the row gap is added above only when the segment already has
                    // rows.
                    CellBorders(segment, cell.Placed, cellRect, pageCols, i == 0, last, i == 0 && segment.Rows > 0, false);
                    MarkCell(pageRegion, cell.Placed, cellRect, cell.Pad, cellStart);
                }
                MarkRow(pageRegion, part, row, new Rect(pageX, pageY, pageCols.Width, avail), [(rowStart, pageRegion.Items.Count)]);
                Frame(segment, PartKind.Body, pageX, pageX + pageCols.Width, pageY, pageY + avail);
                if (Named)
                {
                    pageRegion.Items.Add(new BoundsMark(new Rect(pageX, pageY, pageCols.Width, avail)));
                }
                // The segment records this slice as its latest body row, so later rows and breaks
                // see where the table reached on that page.
                segment.LastExplicit = null;
                segment.Bottom = pageY + avail;
                segment.Rows++;
                segment.LastKind = PartKind.Body;
                // Only the last slice moves the owner's y and the table's row count forward; the
                // next row continues on that page with its columns.
                if (last)
                {
                    _owner._y = pageY + avail;
                    _placedRows = part.RowOffset + row + 1;
                    _cols = pageCols;
                    _head = null;
                    _pageColumns = (pageRegion, pageX, pageCols.Width);
                }
                else if (pageNotes != null)
                {
                    // On a page the row fills and leaves, the carried notes block is drawn inside
                    // the reserve kept at the page bottom, one row gap below its top.
                    DrawBlock(pageNotes, pageRegion, pageNotesX, pageRegion.Bottom - pageReserve + _spec.GapY);
                }
            }
            {
                List<FieldSpec>? deferredByPage = null;
                // Pages are visited in order so notes deferred on one slice are carried forward
                // into every later slice's deferred list.
                for (int i = 0; i < count && _owner.LooksForNotes; i++)
                {
                    (Region pageRegion, _, _, _, _, _, _) = pages[i];
                    LaidOutPage page = pageRegion.Page!.Page;
                    if (deferredByPage != null)
                    {
                        List<FieldSpec> carried = new();
                        carried.AddRange(page.NotesDeferred ?? new List<FieldSpec>());
                        // Notes the page already defers keep their place first; carried notes are
                        // appended only if that list does not already hold the same object.
                        carried.AddRange(deferredByPage.Where(n => (page.NotesDeferred == null || !page.NotesDeferred.Contains(n, ReferenceEqualityComparer.Instance))));
                        page.NotesDeferred = carried;
                    }
                    // handOver is the footnote height the previous page passes on to this one.
                    double handOver = i > 0
                        ? Footnotes.ContinueOn(pages[i - 1].Region.Page!.Page, page, pageRegion.Page!, page.BodyArea.Height)
                        : 0;
                    List<FieldSpec> explicitHere = ExplicitNotesOnSlice(i);
                    // When the slice's notes cannot take room here, they are marked reserved on
                    // this page but deferred, and join the list carried to the following slices.
                    if (explicitHere.Count > 0 && ReservesExplicityFor(i, deferredByPage != null))
                    {
                        foreach (FieldSpec note in explicitHere)
                        {
                            page.ReservedNotes.Add(note);
                        }
                        List<FieldSpec> withExplicit = page.NotesDeferred ?? new List<FieldSpec>();
                        page.NotesDeferred = new List<FieldSpec>((withExplicit.Concat(explicitHere)));
                        deferredByPage = new List<FieldSpec>((deferredByPage ?? new List<FieldSpec>()).Concat(explicitHere));
                    }
                    else if (explicitHere.Count > 0)
                    {
                        (double reservedHere, double coveredHere, NoteSplit? splitHere, _) = NoteBoxHeight(i, explicitHere, null, handOver);
                        // Only the part of the note box the cells did not keep free adds to the
                        // hand-over; a fully covered box adds nothing.
                        handOver += reservedHere - coveredHere;
                        foreach (FieldSpec note in explicitHere)
                        {
                            page.ReservedNotes.Add(note);
                        }
                        if (splitHere != null)
                        {
                            page.NoteContinues = splitHere;
                        }
                    }
                    if (handOver > 0)
                    {
                        // The page body ends above the larger of the room the cells kept and the
                        // room the notes now need.
                        pageRegion.Bottom -= Math.Max(SliceNoteRoom(i), handOver);
                    }
                }
            }
            // The row counts toward the owner's used width, and the owner is then told a row was
            // placed.
            _owner.UsedWidth = Math.Max(_owner.UsedWidth, ContentWidth(width));
            _owner.Placed();

            // Measures the room the notes of each slice take and keeps it free in the cells of that
            // slice; true when a room changed, so the cells are laid out again.
            bool ReReserve()
            {
                bool changed = false;
                for (int k = 0; k < count; k++)
                {
                    PageContext context = pages[k].Region.Page;
                    double room = Footnotes.Room(ExplicitNotesOnSlice(k), context);
                    // Notes that would take more than half the body reserve nothing here; they
                    // wait for the pages after the table, like Footnotes.Foresee.
                    if (room > context.Page.BodyArea.Height / 2)
                    {
                        room = 0;
                    }
                    while (_sliceNotes.Count <= k)
                    {
                        _sliceNotes.Add(0);
                    }
                    if (Math.Abs(_sliceNotes[k] - room) > Epsilon)
                    {
                        _sliceNotes[k] = room;
                        changed = true;
                    }
                }
                return changed;
            }

            // The notes the cells refer to in slice k that its page has not reserved yet, each once.
            List<FieldSpec> ExplicitNotesOnSlice(int k)
            {
                List<FieldSpec> notes = new();
                HashSet<FieldSpec> seen = new(ReferenceEqualityComparer.Instance);
                foreach ((PlacedCell Placed, Insets Pad, Garrarix.Pdf.Graphics.PdfColor? Fill, List<Region> Slices, double Needed, TextStyle Style, int Slot, double Fallback) cell in cells)
                {
                    // A moved cell is drawn on the last slice only.
                    IReadOnlyList<Drawn>? items = moved.TryGetValue(cell.Slot, out (Measured Measured, Insets Pad) movedCell)
                        ? (k == count - 1 ? movedCell.Measured.Items : null)
                        : k < cell.Slices.Count ? cell.Slices[k].Items : null;
                    foreach (Drawn drawn in items ?? [])
                    {
                        Footnotes.Collect(drawn, notes, seen);
                    }
                }
                // Notes the page has already reserved are dropped, so a later pass or page does
                // not reserve them a second time.
                notes.RemoveAll(pages[k].Region.Page.Page.ReservedNotes.Contains);
                return notes;
            }

            // Whether slice k's notes wait for a later page instead of taking room on its own: behind
            // notes already deferred, or where the cells kept no room for them.
            bool ReservesExplicityFor(int k, bool deferred) =>
                deferred || pages[k].Region.Page.Page.NotesDeferred is { Count: > 0 } || SliceNoteRoom(k) <= 0;

            // The room slice k's notes take on its page, below what the page already hands over; the part of
            // it the cells kept free; the split of the last note when the notes do not fit in half the body;
            // and the width they were measured at (the body width unless given).
            (double Reserved, double Covered, NoteSplit? Split, double Width) NoteBoxHeight(
                int k, List<FieldSpec> notes, double? at, double handOver)
            {
                // Returns the full height and how much of it the cells already covered; when the
                // last note is split, it returns the half-body cap instead.
                PageContext context = pages[k].Region.Page;
                double noteWidth = at ?? context.Page.BodyArea.Width;
                // The first note box on a page with nothing handed over takes the separator gap;
                // later boxes take the smaller spacing between notes.
                double gap = context.Page.ReservedNotes.Count == 0 && handOver <= 0 ? Footnotes.Separator : Footnotes.Between;
                double height = Footnotes.Height(notes, context, noteWidth) + gap;
                // The cap is half the body less what the previous page hands over: a 600 pt body
                // with 100 pt handed over allows 200 pt.
                double most = Math.Max(0, context.Page.BodyArea.Height / 2 - handOver);
                // A split is tried only when no note on this page already continues from a split.
                if (height > most + Epsilon && context.Page.NoteContinues == null)
                {
                    // Only the last note may split; the notes before it take their full height.
                    double preceding = notes.Count > 1
                        ? Footnotes.Height(notes.GetRange(0, notes.Count - 1), context, noteWidth) + Footnotes.Between
                        : 0;
                    double piece = most - gap - preceding;
                    if (Footnotes.Splits(notes[^1], context, noteWidth, piece))
                    {
                        return (most, Math.Min(most, SliceNoteRoom(k)), new NoteSplit(notes[^1], noteWidth, [piece]), noteWidth);
                    }
                }
                return (height, Math.Min(height, SliceNoteRoom(k)), null, noteWidth);
            }
        }

        /// <summary>
        /// Slices past the end of the list have no kept room yet, which reads as zero.
        /// </summary>
        private double SliceNoteRoom(int k)
        {
            if (k >= _sliceNotes.Count)
            {
                return 0;
            }
            return _sliceNotes[k];
        }

        private bool FitsWithoutReserve(List<SlicePage> pages, int k, PlacedCell placed, Insets pad, TextStyle style)
        {
            // Lays the cell out again on a probe host. Reaching the end of the content or a
            // SliceFitsException means it fits; an overflow means it does not.
            ProbeHost host = new(this, pages, k, placed, pad);
            try
            {
                new Layouter(host, host.Slice(0), CellPath(PartKind.Body, placed), style).Run(placed.Cell.Content);
                return true;
            }
            catch (SliceFitsException)
            {
                return true;
            }
            catch (LayoutOverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// On the first slice a head is above the row only if lead blocks were drawn. Later slices
        /// have one when the table has head rows that repeat, and a negative index never has one.
        /// </summary>
        private bool HeadAbove(bool headOnFirstPage, int k)
        {
            if (k != 0)
            {
                return k > 0 && _table.Head.RowCount > 0 && _spec.RepeatHead;
            }
            return headOnFirstPage;
        }
    }
}
