using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Lays a content tree onto pages, writing drawing commands.
/// </summary>
internal sealed partial class Layouter
{
    /// <summary>
    /// The key of a natural width: the content, compared by reference, and the style it is set in.
    /// </summary>
    internal readonly struct NaturalKey : IEquatable<NaturalKey>
    {
        readonly IReadOnlyList<Node> _content;
        readonly TextStyle _style;

        public NaturalKey(IReadOnlyList<Node> content, TextStyle style)
        {
            _content = content;
            _style = style;
        }

        /// <summary>
        /// The content is compared by reference, so an equal but separate list of nodes makes a
        /// different key and is measured again.
        /// </summary>
        public bool Equals(NaturalKey other) =>
            ReferenceEquals(_content, other._content) && _style.Equals(other._style);

        public override bool Equals(object? obj) =>
            obj is NaturalKey k && Equals(k);

        /// <summary>
        /// Only the content's identity goes into the hash, so equal keys always hash alike. Keys
        /// that differ only in style share a hash but still compare unequal.
        /// </summary>
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(_content);
    }

    internal readonly record struct NaturalWidth(double At, double Used);

    /// <summary>
    /// The structure tags a table's cells were built with. Every attempt at laying out a table walks
    /// the same cells, so the tags are looked up here rather than made again for each attempt.
    /// </summary>
    sealed class CellTags
    {
        readonly TablePart? _keptPart;
        readonly StructNode[]? _keptTags;
        readonly TablePart? _bodyPart;
        readonly StructNode[]? _bodyTags;
        readonly TablePart? _footPart;
        readonly StructNode[]? _footTags;

        public CellTags(TablePart? head, StructNode[]? headCells,
                        TablePart? body, StructNode[]? bodyCells,
                        TablePart? foot, StructNode[]? footCells)
        {
            _keptPart = head;
            _keptTags = headCells;
            _bodyPart = body;
            _bodyTags = bodyCells;
            _footPart = foot;
            _footTags = footCells;
        }

        /// <summary>The structure element for one cell, or null when the cell isn't tagged.</summary>
        public StructNode? For(TablePart part, int index)
        {
            // The body is checked first, so if one part was passed as both body and head or foot,
            // the body tags are the ones returned.
            StructNode[]? tags = part == _bodyPart
                ? _bodyTags
                : part == _keptPart ? _keptTags
                : part == _footPart ? _footTags
                : null;
            // Casting to uint turns a negative index into a large value, so one check rejects
            // indexes below zero and past the end. Either case gives null, the same as an untagged
            // cell.
            return tags == null || (uint)index >= (uint)tags.Length ? null : tags[index];
        }
    }

    /// <summary>
    /// As a record it compares by part and row value, so two keys made separately for the same row
    /// are equal.
    /// </summary>
    sealed record RowKey(TablePart Part, int Row);

    /// <summary>
    /// Where a column's layout stood at one point, so that it can be returned to.
    /// </summary>
    sealed record ColumnCheckpoint(
        int Node, int Segment, int Column, double Y, bool AtTop, double FloatBottom, double Bottom,
        Rect[]? Exclusions, bool HadContent);

    /// <summary>
    /// The key of one attempt at balancing a run of columns: the columns, the first node, the width
    /// and room they have, and the grid they are set on.
    /// </summary>
    internal readonly partial struct BalanceKey : IEquatable<BalanceKey>
    {
        /// <summary>
        /// The columns and first node are hashed by identity, so keys only hash alike when they
        /// hold the very same instances, not copies.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            RuntimeHelpers.GetHashCode(_columns), RuntimeHelpers.GetHashCode(_first),
            _width, _room, _gridStep, _gridPhase);
    }

    /// <summary>
    /// A host a lookahead runs its column in. It takes each next column from the ones it was given,
    /// and when those run out it stops with a <see cref="TrialOverflowException"/>.
    /// </summary>
    sealed class TrialHost : ColumnHostBase
    {
        readonly List<ColumnSegment> _segments;
        int _index;

        public TrialHost(List<ColumnSegment> segments, int column = 0)
        {
            _segments = segments;
            CurrentColumn = column;
        }

        public override bool ReservesNotes => false;

        public bool KeepsAtTop { get; init; }

        /// <summary>
        /// Until NextSegment is called, the current segment is the first one given.
        /// </summary>
        protected override ColumnSegment Current => _segments[_index];

        protected override ColumnSegment NextSegment()
        {
            // The index moves before the bounds check, so after this throws it stays past the last
            // segment.
            if (++_index >= _segments.Count)
                throw new TrialOverflowException();
            return _segments[_index];
        }
    }

    sealed class TrialOverflowException : Exception
    {
        public TrialOverflowException() : base("The trial layout ran out of columns.")
        {
        }
    }

    /// <summary>
    /// A table's width, its column widths and their left edges.
    /// </summary>
    sealed record Cols(double Width, double[] Widths, double[] Xs);

    /// <summary>One fitted cell: where it goes and the text it carries, between its padding.</summary>
    sealed record MeasuredCell(
        PlacedCell Placed, double X, double Width, Insets Pad,
        PdfColor? Fill, TextStyle Style, Measured Content, double Needed);

    sealed class Block
    {
        public Block(PartKind kind, TablePart part, int first, int last, double[] rowTop,
                     double[] rowHeight, double height, List<MeasuredCell> cells, Cols cols)
        {
            Kind = kind; Part = part; First = first; Last = last;
            RowTop = rowTop; RowHeight = rowHeight; Height = height; Cells = cells; Cols = cols;
        }

        public PartKind Kind { get; }
        public TablePart Part { get; }
        public int First { get; }
        public int Last { get; }
        public double[] RowTop { get; }
        public double[] RowHeight { get; }
        public double Height { get; }
        public List<MeasuredCell> Cells { get; }
        public Cols Cols { get; }
    }

    /// <summary>
    /// One frame around a run of the table: where it stands, how wide, and how far it has got down.
    /// </summary>
    sealed class FrameRun
    {
        public FrameRun(double x, double right, double top, double bottom)
        {
            X = x; Right = right; Top = top; Bottom = bottom;
        }

        public double X { get; }
        public double Right { get; }
        public double Top { get; }

        /// <summary>
        /// Only Bottom can change, so a frame's position and width stay fixed while it is extended
        /// down.
        /// </summary>
        public double Bottom { get; set; }
    }

    sealed class Segment
    {
        public Segment(Region region, double top)
        {
            // Bottom starts at Top, so a column with nothing set in it yet has zero height.
            Region = region; Top = top; Bottom = top;
            Rules = new List<Drawn>(); Frames = new List<FrameRun>();
        }

        public Region Region { get; }
        public double Top { get; }

        public double Bottom { get; set; }

        public int Rows { get; set; }

        /// <summary>What kind of part the rows last set in the column came from.</summary>
        public PartKind LastKind { get; set; }

        public bool[]? LastExplicit { get; set; }

        /// <summary>The rules kept for this column, stroked later rather than as they are set.</summary>
        public List<Drawn> Rules { get; }

        public List<FrameRun> Frames { get; }

        public FrameRun? OpenFrame { get; set; }

        /// <summary>A finished page held back before it is handed over.</summary>
        public LaidOutPage? Held { get; set; }

        /// <summary>Whether the page has been handed over already.</summary>
        public bool Added { get; set; }
    }

    /// <summary>
    /// A part to run in one column: where its region starts, where writing starts within it, how far
    /// the rules and cells go over, and what is carried in from above.
    /// </summary>
    sealed partial record SlicePage;
}
