/*
 * Lays a node pinned to a fixed spot rather than placed in the flow. The reference box is the
 * whole page, the page body, or the page's placement box; PlaceIn measures and positions the
 * children there, and the result goes into the region's absolute drawings, optionally with an
 * avoid-area mark for wrapping. The placed drawings are then searched for footnotes, which may
 * reserve note room at the bottom of the region.
 */
namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class Layouter
{
    private void LayPlace(PlaceNode node)
    {
        var page = _region.Page.Info;
        var pageSize = page.Size;
        var box = node.Placement.OnPage
            ? new Rect(0, 0, pageSize.Width, pageSize.Height)
            : node.Placement.InBody
            ? _region.Page.Page.BodyArea
            : _region.Page.PlacementBox;

        Group group;
        Measured measured;
        Rect bounds;
        using (TagScope.EnterAfterStories(node.AfterFrames))
            group = PlaceIn(node.Placement, node.Children, box, _region.Page, _path, out measured, out bounds, _style);

        var refs = node.Refs;
        if (refs is { Count: > 0 })
        {
            // The reference mark covers the whole measured content from its own origin.
            var all = new Rect(0, 0, bounds.Width, measured.Height);
            measured.Items.Add(DrawnBounds.Mark(refs, measured.Items, 0, ContentKind.Ink, all, null, all, node));
        }

        // Only the absolutely painted copy is transformed; the footnote scan below uses the
        // untransformed group.
        var painted = node.PaintsAsGroup ? Transformed([group], node, bounds) : group;

        // Content placed behind is wrapped in an extra group carrying the Behind flag.
        _region.Absolute.Add(node.Behind
            ? new Group([painted], 0, 0) { Behind = true }
            : painted);
        if (node.Wrap is { } wrap)
            _region.Absolute.Add(new AvoidAreaMark(bounds, wrap));

        Commit(measured);
        var overlay = new List<Drawn>(1 + measured.Absolute.Count + measured.Overlays.Count)
        {
            group,
        };
        overlay.AddRange(measured.Absolute);
        overlay.AddRange(measured.Overlays);
        PlacedNotes(overlay, bounds);
    }

    private void PlacedNotes(List<Drawn> placed, Rect bounds)
    {
        var notes = new List<FieldSpec>();
        // Notes are compared by reference, so a note reached twice is collected once.
        var seen = new HashSet<FieldSpec>(ReferenceEqualityComparer.Instance);
        foreach (var item in placed)
            Footnotes.Collect(item, notes, seen);
        if (notes.Count == 0)
            return;
        // The note-area mark is added even when no note room is reserved.
        _region.Absolute.Add(new NoteAreaMark(bounds));
        if (!LooksForNotes || _host is ColumnHostBase || !double.IsFinite(_region.Bottom))
            return;
        // Notes already reserved on this page are not reserved again.
        notes.RemoveAll(_region.Page.Page.ReservedNotes.Contains);
        if (notes.Count == 0)
            return;
        var reserve = Footnotes.Room(notes, _region.Page);
        // Room is taken only if the content so far still fits above it and it needs at most half
        // the region: in a region from 0 to 800, a reserve of 120 is taken while content ends at
        // or above 680.
        if (ContentBottom <= _region.Bottom - reserve + Epsilon && reserve <= (_region.Bottom - _region.Top) / 2)
            TakeNotes(notes, new(reserve, null, null));
    }
}
