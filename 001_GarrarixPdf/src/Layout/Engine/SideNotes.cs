using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Where a side note's text stands in the flow. It draws nothing itself.</summary>
internal sealed class SideNoteMark : Drawn
{
    public SideNoteMark(FieldSpec field, double y)
    {
        Field = field;
        Y = y;
    }

    public FieldSpec Field { get; }

    public double Y { get; }

    internal override bool IsMark => true;

    public override void Draw(RenderContext context)
    {
    }
}

/// <summary>
/// A note written in a document's outside margin. It takes no room where the body is laid out, so everything after
/// it keeps the line it would have had without the note, and then it is set in whatever room the page's margin has.
/// Nothing is dropped at a page break or sent to a later page: a page whose margin is too small for the notes to be
/// shown gets a layout error that names the first of them.
/// </summary>
internal static class SideNotes
{
    /// <summary>The gap between a note and the content area.</summary>
    public static readonly double Gap = Units.Mm(3);

    /// <summary>The space kept between one note and the next.</summary>
    public const double Between = 3;

    /// <summary>The smallest width a note is set at. Anything narrower is one word a line, which is no note at all.</summary>
    public const double MinimumWidth = 24;

    /// <summary>Puts the page's notes in the room its margin has, and says so if there is not room for them all.</summary>
    public static void Place(DocumentSpec spec, LayoutRun run)
    {
        for (int p = 0; p < run.Pages.Count; p++)
        {
            LaidOutPage page = run.Pages[p];
            if (page.Imported != null)
                continue;
            var marks = new List<(FieldSpec Field, double Y)>();
            // Marks are taken from both the body and the absolute layer, starting with no offset
            // and a scale of 1.
            Collect(page.Body, 0, 0, 1, marks, page.Info.Number);
            Collect(page.Absolute, 0, 0, 1, marks, page.Info.Number);
            if (marks.Count == 0)
                continue;
            MasterSpec master = page.Master != null
                ? spec.Masters.GetValueOrDefault(page.Master) ?? spec.DefaultMaster
                : spec.DefaultMaster;
            // Only even pages of a facing master put their notes on the left; every other page
            // puts them on the right.
            bool left = master.Facing && page.Info.IsEven;
            Rect area = page.ContentArea;
            double margin = left ? area.X : page.Size.Width - area.Right;
            // For example, a 60 pt margin leaves 60 − 2 × Gap for the note. Below MinimumWidth
            // (24) the layout stops rather than squeezing the note.
            double width = margin - 2 * Gap;
            if (width < MinimumWidth)
            {
                throw new LayoutOverflowException(
                    $"The {(left ? "left" : "right")} margin of page {page.Info.Number} is {margin:0.##} pt wide; side " +
                    $"notes need {MinimumWidth + 2 * Gap:0.##} pt or more ({Gap:0.##} pt on each side of the note). " +
                    $"Make the outside margin wider.",
                    $"SideNote(\"{Node.Excerpt(marks[0].Field.Text ?? string.Empty)}\") › page {page.Info.Number}");
            }
            // On the left, the note ends Gap short of the content area. On the right, it starts
            // Gap past it.
            double edge = left ? area.X - Gap - width : area.Right + Gap;
            var laid = new PageContext(page, page.Info, page.ContentArea, spec.Text, run.Fields, p);
            // Notes are measured with no height limit, so a note is never cut. Its full height
            // decides where it can go.
            List<(double Y, Measured Note)> notes = marks.OrderBy(m => m.Y)
                .Select(m => (m.Y, Layouter.Measure(
                    [Note(m.Field, left)], width, double.PositiveInfinity, laid, ["SideNote"], atTop: true)))
                .ToList();
            // Each note as near its mark as the notes before it allow, then pushed up from the foot of the area.
            var tops = new double[notes.Count];
            // The first pass goes down the page. Negative infinity lets the first note sit at its
            // own mark. For example, marks at 100 and 105 with a first note 20 pt tall give the
            // second note a top of max(105, 100 + 20 + 3) = 123.
            double floor = double.NegativeInfinity;
            for (int i = 0; i < notes.Count; i++)
            {
                tops[i] = Math.Max(notes[i].Y, floor + Between);
                floor = tops[i] + notes[i].Note.Height;
            }
            double bottom = area.Bottom;
            // The second pass goes up from the foot. It pulls a note that runs past area.Bottom
            // back up, along with each note above it, keeping Between apart. A top above area.Y
            // means they cannot all fit.
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                tops[i] = Math.Min(tops[i], bottom - notes[i].Note.Height);
                if (tops[i] < area.Y - 1e-6)
                {
                    throw new LayoutOverflowException(
                        $"The side notes on page {page.Info.Number} are taller together than the content area " +
                        $"({area.Height:0.##} pt), so they would overlap. Make them shorter or fewer, or the outside " +
                        $"margin wider.",
                        $"SideNote(\"{Node.Excerpt(marks[0].Field.Text ?? string.Empty)}\") › page {page.Info.Number}");
                }
                bottom = tops[i] - Between;
            }
            for (int i = 0; i < notes.Count; i++)
                page.Body.Add(new Group(notes[i].Note.Items, edge, tops[i]));
        }
    }

    /// <summary>The note set as a paragraph of its own, so it wraps and is measured like any other flow.</summary>
    private static TextNode Note(FieldSpec field, bool left) => new(
        [new(field.Text ?? string.Empty, null, null, null, null)],
        new StyleRequest("side-note", null, left ? new StyleProps { Align = Align.Right } : StyleProps.None),
        "SideNote");

    /// <summary>
    /// The marks the page has put down, with each one's height on the page it would stand on. A group is followed
    /// through only while it is not turned: a turned group has no margin beside its own lines, so a mark behind one
    /// is a layout error that names it.
    /// </summary>
    private static void Collect(
        IEnumerable<Drawn> items, double dx, double dy, double scale, List<(FieldSpec Field, double Y)> marks, int page)
    {
        foreach (Drawn item in items)
        {
            if (item is SideNoteMark mark)
            {
                // The mark's height on the page is its own Y scaled and shifted by every group it
                // is nested in.
                marks.Add((mark.Field, dy + scale * mark.Y));
                continue;
            }
            if (item is not Group { Rotation: 0 } group)
            {
                // FindMark looks through the whole turned group, including groups nested inside it
                // whatever their turn.
                if (item is Group { Rotation: not 0 } turned && FindMark(turned.Items) is { } hidden)
                {
                    throw new LayoutOverflowException(
                        $"A side note on page {page} stands in turned content, which has no margin beside its " +
                        $"lines. Move the note out of Rotate(...) or the turned placed content.",
                        $"SideNote(\"{Node.Excerpt(hidden.Field.Text ?? string.Empty)}\") › page {page}");
                }
                continue;
            }
            Collect(group.Items, dx + scale * group.Dx, dy + scale * group.Dy, scale * group.Scale, marks, page);
        }
    }

    /// <summary>The first note in a turned piece, if there is one.</summary>
    private static SideNoteMark? FindMark(IEnumerable<Drawn> items)
    {
        foreach (Drawn item in items)
        {
            if (item is SideNoteMark mark)
                return mark;
            if (item is Group group && FindMark(group.Items) is { } found)
                return found;
        }
        return null;
    }
}
