using System.Runtime.CompilerServices;
using global::Garrarix.Pdf.Document;
using global::Garrarix.Pdf.Fonts;
using global::Garrarix.Pdf.Forms;
using global::Garrarix.Pdf.Graphics;
using global::Garrarix.Pdf.Imaging;
using global::Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine
{
    internal sealed partial class Layouter
    {
        // A table laid across pages: every page slice starts below what floats in the way, repeats the head and
        // the rows brought forward, and the cells flow through one region per slice.
        private sealed partial class TableRun
        {
            /// <summary>Turns pages until slice <paramref name="k"/> exists, drawing each new slice's lead.</summary>
            private void EnsurePage(List<SlicePage> pages, int k)
            {
                while (pages.Count <= k)
                {
                    _owner.FilledToBottom();
                    _owner.Step();
                    _owner.NextRegion(null, null);
                    // Rows placed before this turn mark where the new page's rows begin.
                    _pageStartRows = _placedRows;
                    var (top, left, width) = SliceStart(_owner._y);
                    Block? head = null;
                    Block? brought = null;
                    if (!double.IsNaN(top))
                    {
                        (head, brought, var below) = SliceLead(width, top);
                        // A slice pushed down past exclusions that leaves no room under its lead starts at the top instead.
                        if (top > _owner._y && below + Epsilon >= _owner._region.Bottom - FitCarriedAtBottom(left, Resolve(width)).Item1)
                        {
                            top = double.NaN;
                        }
                    }
                    if (double.IsNaN(top))
                    {
                        top = _owner._y;
                        // The fallback ignores exclusions. The left edge is clamped short of the
                        // right inset, and the width never goes below zero.
                        left = Math.Min(_owner._region.Left + _owner._indent, _owner._region.Right - _owner._rightInset);
                        width = Math.Max(0, _owner._region.Width - _owner._indent - _owner._rightInset);
                        (head, brought, _) = SliceLead(width, top);
                    }
                    // Read only after the last SliceLead call, which calls Columns with this
                    // slice's width.
                    var cols = _cols;
                    var y = top;
                    ReadOnlySpan<Block?> lead = [head, brought];
                    foreach (var block in lead)
                    {
                        if (block is not null)
                        {
                            DrawBlock(block, _owner._region, left, y);
                            // The same height plus gap per block that SliceLead adds, so y here
                            // equals the Below that it returned.
                            y += block.Height + _spec.GapY;
                        }
                    }
                    // The cursor goes back to the slice top. Where the rows begin, below the lead,
                    // is kept in the slice page, not in the cursor.
                    _owner._y = top;
                    var (reserve, carriedHeight, carried) = FitCarriedAtBottom(left, cols);
                    // One page per loop turn, so slice k sits at index k.
                    pages.Add(new SlicePage(_owner._region, y, left, cols, reserve, carriedHeight, carried));
                }
            }

            /// <summary>The first height at or below <paramref name="y"/> where the table's narrowest width fits beside the exclusions, with its left edge and width; NaN when none does.</summary>
            private (double Top, double Left, double Width) SliceStart(double y)
            {
                var least = MinimumWidth();
                var bottom = _owner._region.Bottom;
                while (true)
                {
                    var (left, width) = _owner.FreeInterval(y, bottom);
                    if (width + Epsilon >= least)
                    {
                        return (y, left, width);
                    }
                    var below = _owner.BelowExclusions(y, bottom);
                    // Stops when the exclusions no longer push y down or reach the bottom, so the
                    // loop cannot spin. With a least width of 200, a free width of 150 at y 100
                    // and exclusions ending at 180, the search tries again at 180.
                    if (below <= y + Epsilon || below >= bottom - Epsilon)
                    {
                        // NaN marks no fitting height, but the last interval is still returned.
                        return (double.NaN, left, width);
                    }
                    y = below;
                }
            }

            /// <summary>The repeated head and the brought-forward rows a slice opens with, and where the rows below them begin.</summary>
            private (Block? Head, Block? Brought, double Below) SliceLead(double width, double top)
            {
                Columns(width);
                var head = _table.Head.RowCount > 0 && _spec.RepeatHead ? Head() : null;
                // Brought rows repeat only once a row has been placed, so a slice opening the
                // table carries none.
                var brought = _table.Brought.RowCount > 0 && _placedRows > 0
                    ? Measure(PartKind.Brought, _table.Brought, 0, _table.Brought.RowCount - 1)
                    : null;
                // Below is the top plus each block's height and gap. With a top of 100, a head of
                // 20, brought rows of 30 and a gap of 4, it is 158.
                var below = top;
                ReadOnlySpan<Block?> lead = [head, brought];
                foreach (var block in lead)
                {
                    if (block is not null)
                    {
                        below += block.Height + _spec.GapY;
                    }
                }
                return (head, brought, below);
            }

            /// <summary>A table part prepared for measuring its natural widths, with the cells kept and the cells substituted.</summary>
            private sealed class NaturalPart(TablePart part, int[] staticCells, int[] dynamicCells, bool[] shared, double[] widest)
            {
                /// <summary>The part, with the cells this substitution measures: the frozen cells for <see cref="NaturalMode.Fields"/>, every cell for <see cref="NaturalMode.Shared"/>.</summary>
                public TablePart Part { get; } = part;
                /// <summary>The part cells that stay frozen through the substitution.</summary>
                public int[] Static { get; } = staticCells;
                /// <summary>The part cells the substitution fills.</summary>
                public int[] Dynamic { get; } = dynamicCells;
                /// <summary>Which substituted cells are children shares rather than field slots.</summary>
                public bool[] Shared { get; } = shared;
                /// <summary>The widest content each substituted cell may offer.</summary>
                public double[] Widest { get; } = widest;
                /// <summary>The width the part was measured at, or not yet.</summary>
                public double At { get; set; } = double.NaN;
                /// <summary>The least widths of the substituted cells, once measured.</summary>
                public double[]? Least { get; set; }
            }

            /// <summary>Raised by a probe when a cell needs more slices than it was offered.</summary>
            private sealed class SliceFitsException() : Exception("The cell got past the page.");

            /// <summary>The regions a cell's content flows through, one per page slice of the table, turning pages as needed.</summary>
            private sealed class SliceHost(TableRun run, List<SlicePage> pages, PlacedCell placed, Insets pad) : IRegionHost
            {
                /// <summary>Every slice opened for the cell, one per slice of its run.</summary>
                public List<Region> Slices { get; } = [];
                public bool CanBreak => true;
                public bool ReservesNotes => false;
                /// <inheritdoc/>
                public Region Next(string master) => Slice(Slices.Count);
                /// <inheritdoc/>
                public Region Restart(string master) => throw new InvalidOperationException($"A page break inside a table cell cannot switch to master '{master}'; break the page before or after the table instead.");
                /// <inheritdoc/>
                public Region Slice(int k)
                {
                    // Asking for a slice turns pages until that slice exists.
                    run.EnsurePage(pages, k);
                    var slice = pages[k];
                    // The room below the slice's top, short of the padding, the reserve at the bottom and the slice's notes.
                    var region = new Region
                    {
                        Left = 0, Width = Math.Max(0, CellWidth(placed, slice.Cols) - pad.Horizontal),
                        Top = 0, Bottom = Math.Max(0, slice.Region.Bottom - slice.Top - pad.Vertical - slice.Reserve - run.SliceNoteRoom(k)),
                        Page = slice.Region.Page, Items = [], Absolute = [], Overlays = [],
                    };
                    // Next asks for the slice at Slices.Count, so each call returns the next slice
                    // in order.
                    Slices.Add(region);
                    return region;
                }
            }

            /// <summary>Measures a cell against the slices already open, giving up past slice <c>k</c>, where no bottom reserve applies.</summary>
            private sealed class ProbeHost(TableRun run, List<SlicePage> pages, int k, PlacedCell placed, Insets pad) : IRegionHost
            {
                /// <summary>
                /// The index the next call to Next asks for, one past the last slice handed out.
                /// </summary>
                private int _count;
                public bool CanBreak => true;
                public bool ReservesNotes => false;
                /// <inheritdoc/>
                public Region Next(string master) => Slice(_count);
                /// <inheritdoc/>
                public Region Restart(string master) => throw new SliceFitsException();
                /// <inheritdoc/>
                public Region Slice(int index)
                {
                    // Needing a slice past k, or a restart, ends the probe with SliceFitsException
                    // instead of turning a page.
                    if (index > k) { throw new SliceFitsException(); }
                    // The probe never turns pages, so every slice up to k must already be in the
                    // list.
                    var slice = pages[index];
                    _count = index + 1;
                    return new Region
                    {
                        Left = 0, Width = Math.Max(0, CellWidth(placed, slice.Cols) - pad.Horizontal),
                        Top = 0, Bottom = Math.Max(0, slice.Region.Bottom - slice.Top - pad.Vertical -
                            (index == k ? 0 : slice.Reserve) - run.SliceNoteRoom(index)),
                        Page = slice.Region.Page, Items = [], Absolute = [], Overlays = [],
                    };
                }
            }

            /// <summary>How a part's natural widths are taken.</summary>
            private enum NaturalMode { Plain, Shared, Fields }

            /// <summary>The leading blocks a carried cell adds above its own slice, empty for a cell carrying nothing.</summary>
            private static readonly List<Block> NoLead = [];
        }

        // A child laid down inside a transform, with the lines and ink it added and the column edges it keeps.
        private sealed class TransformFragment(Node node)
        {
            /// <summary>The child the fragment lays down.</summary>
            public Node Node { get; } = node;
            /// <summary>The first line the fragment added, or zero for one that added none.</summary>
            public int Start { get; set; }
            /// <summary>The topmost ink the fragment added.</summary>
            public double Top { get; set; }
            /// <summary>The lowest ink the fragment added.</summary>
            public double Bottom { get; set; }
            /// <summary>Whether the fragment added any ink.</summary>
            public bool HasContent { get; set; }
            /// <summary>The left edge the fragment's column keeps.</summary>
            public required double Left { get; init; }
            /// <summary>The right edge the fragment's column keeps.</summary>
            public required double Right { get; init; }
        }

        private enum PartKind { Head, Body, Foot, Carried, Brought }
    }

    // A note cut across pages: its width on the first page, the room it had on each page and the widths it continues at.
    internal sealed record NoteSplit(FieldSpec Note, double Width, IReadOnlyList<double> Rooms)
    {
        /// <summary>The widths of the pages the note continues on.</summary>
        public IReadOnlyList<double> NextWidths { get; init; } = Array.Empty<double>();

        /// <summary>A plan kept while the last room and width it was made for stay the same.</summary>
        public NotePlan? Plan { get; init; }

        /// <summary>The width a note occupies on each of the pages the band spans, the last repeated.</summary>
        public IReadOnlyList<double> Widths(double last)
        {
            var first = Width;
            var next = NextWidths;
            // The first width, then each continuation width, then the last, so the array is always
            // two longer than NextWidths. A Width of 300, NextWidths of [280] and a last of 260
            // give [300, 280, 260].
            var output = new double[2 + next.Count];
            var i = 0;
            output[i++] = first;
            foreach (var w in next)
            {
                output[i++] = w;
            }
            output[i] = last;
            return output;
        }

        /// <summary>The split continued across another page of the band.</summary>
        public NoteSplit Then(double room, double width)
        {
            // Each continuation appends one room and one width, and leaves the note and first
            // width unchanged.
            var next = this with
            {
                Rooms = RepeatList.Append(Rooms, room),
                NextWidths = RepeatList.Append(NextWidths, width),
                Plan = Plan is { } plan && plan.Room == room && plan.Width == width ? plan : null,
            };
            return next;
        }
    }
}
