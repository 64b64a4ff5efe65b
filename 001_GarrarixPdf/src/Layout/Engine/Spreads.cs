using System;
using System.Collections.Generic;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// An import that comes out as more pages than it went in as: a source page wider than those of the document it is
/// copied into is kept whole across two of them. The two share the one picture of the source page, each showing the
/// half it keeps through its clip.
/// </summary>
internal sealed record SpreadCut(
    LaidOutPage Wide, double Dx, Rect Clip, bool IsRight);

/// <summary>
/// Ties the two pages of a spread together. What the wide page carries is shared out once between the two halves,
/// and each page draws its half of it shifted and clipped to what it shows.
/// </summary>
internal static class Spreads
{
    public static void Split(LayoutRun run)
    {
        // Reference equality ties both halves of a spread to the one Share of their wide page, so
        // Fill runs once for each wide page.
        var shares = new Dictionary<LaidOutPage, Share>(ReferenceEqualityComparer.Instance);
        foreach (LaidOutPage page in run.Pages)
        {
            if (page.Spread is not { } cut)
                continue;
            if (!shares.TryGetValue(cut.Wide, out Share share))
            {
                (double end, double start) = Spine(page);
                share = new(start, end);
                share.Fill(cut.Wide);
                shares.Add(cut.Wide, share);
            }
            (List<Drawn> own, List<Drawn> body, List<Drawn> absolute) =
                cut.IsRight ? (share.RightOwn, share.RightBody, share.RightAbsolute)
                : (share.LeftOwn, share.LeftBody, share.LeftAbsolute);
            // The under and over layers are not shared out. Each half draws all of them, shifted
            // and clipped to what it shows.
            page.Under.Add(new Group(cut.Wide.Under, cut.Dx, 0) { Clip = cut.Clip });
            page.Body.Add(new Group(own, cut.Dx, 0) { Clip = cut.Clip });
            // Marks where the page's own items end and the flow's items begin.
            page.OwnBody = page.Body.Count;
            page.Body.Add(new Group(body, cut.Dx, 0) { Clip = cut.Clip });
            page.Absolute.Add(new Group(absolute, cut.Dx, 0) { Clip = cut.Clip });
            page.Over.Add(new Group(cut.Wide.Over, cut.Dx, 0) { Clip = cut.Clip });
            // Cleared so the page is not cut again.
            page.Spread = null;
        }
    }

    /// <summary>Where a spread page's spine lies: the left half's right edge, then where the right half starts.</summary>
    public static (double LeftEnd, double RightStart) Spine(LaidOutPage page)
    {
        SpreadCut cut = page.Spread ?? throw new InvalidOperationException("The page is not cut from a spread.");
        double width = page.Size.Width;
        // For example, with a page 400 wide cut from one 700 wide, the left half ends at 400 and
        // the right half starts at 700 − 400 = 300. Anything between 300 and 400 is shown on both
        // pages.
        return (width, cut.IsRight ? -cut.Dx : cut.Wide.Size.Width - width);
    }

    /// <summary>
    /// Shares a widened piece's items out between what its left page keeps and what its right one keeps, following the
    /// piece's own order. An item across the spine is drawn on both, and the copy on the half it lies less in is
    /// marked as an artifact.
    /// </summary>
    public static (List<Drawn> Left, List<Drawn> Right) ShareOut(LaidOutPage page, IReadOnlyList<Drawn> items)
    {
        (double end, double start) = Spine(page);
        var share = new Share(start, end);
        var (left, right) = (new List<Drawn>(), new List<Drawn>());
        Half last = Half.Left;
        share.Walk(items, 0, left, right, ref last);
        return (left, right);
    }

    /// <summary>Moves a pattern fill along by dx, so its gradient stays where it was when the piece is shifted.</summary>
    public static PdfColor? Shift(PdfColor? color, double dx)
    {
        if (color is not { Pattern: { } pattern } || dx == 0)
            return color;
        return color.Value.WithPattern(pattern.Shifted(dx, 0));
    }

    private sealed class Share(double rightStart, double leftEnd)
    {
        public List<Drawn> LeftOwn { get; } = [];
        public List<Drawn> RightOwn { get; } = [];
        public List<Drawn> LeftBody { get; } = [];
        public List<Drawn> RightBody { get; } = [];
        public List<Drawn> LeftAbsolute { get; } = [];
        public List<Drawn> RightAbsolute { get; } = [];

        public void Fill(LaidOutPage wide)
        {
            // The page's own items and the flow's run on in one order; the absolute layer starts afresh.
            Half last = Half.Left;
            // Clamped so both slices stay inside the body however OwnBody was left.
            int own = Math.Clamp(wide.OwnBody, 0, wide.Body.Count);
            Walk(wide.Body.Slice(0, own), 0, LeftOwn, RightOwn, ref last);
            Walk(wide.Body.Slice(own, wide.Body.Count - own), 0, LeftBody, RightBody, ref last);
            last = Half.Left;
            Walk(wide.Absolute, 0, LeftAbsolute, RightAbsolute, ref last);
        }

        public void Walk(IReadOnlyList<Drawn> items, double ox, List<Drawn> left, List<Drawn> right, ref Half last)
        {
            // Marks without bounds at the start go with the half of the first item that has
            // bounds, not with whatever half the last walk ended on.
            if (FirstSide(items, ox) is { } first)
                last = Follow(first);
            foreach (Drawn item in items)
            {
                // A plain group carries only an offset, so it can be split. Any other group is
                // placed whole by its bounds. Only Dx is added to ox, since the cut runs across
                // the width.
                if (item is Group group && IsPlain(group))
                {
                    // A plain group is split in two, each half keeping the group's offset and tag.
                    var lefts = new List<Drawn>();
                    var rights = new List<Drawn>();
                    Walk(group.Items, ox + group.Dx, lefts, rights, ref last);
                    // A half with nothing in it gets no group.
                    if (lefts.Count > 0)
                        left.Add(new Group(lefts, group.Dx, group.Dy) { Tag = group.Tag });
                    if (rights.Count > 0)
                        right.Add(new Group(rights, group.Dx, group.Dy) { Tag = group.Tag });
                    continue;
                }
                Half side = Classify(item, ox, last);
                last = side;
                switch (side)
                {
                    case Half.Left:
                        left.Add(item);
                        break;
                    case Half.Right:
                        right.Add(item);
                        break;
                    case Half.BothLeft:
                        left.Add(item);
                        // Marks draw nothing, so they are copied as they are rather than wrapped
                        // as an artifact.
                        right.Add(item.IsMark ? item : Artifact(item));
                        break;
                    default:
                        left.Add(item.IsMark ? item : Artifact(item));
                        right.Add(item);
                        break;
                }
            }
        }

        private Half? FirstSide(IReadOnlyList<Drawn> items, double ox)
        {
            foreach (Drawn item in items)
            {
                if (item is Group group && IsPlain(group))
                {
                    if (FirstSide(group.Items, ox + group.Dx) is { } nested)
                        return nested;
                    continue;
                }
                if (Bounds(item) is { } b)
                    return Locate(b, ox);
            }
            return null;
        }

        private static Rect? Bounds(Drawn item) => item switch
        {
            AnchorMark anchor => anchor.Border,
            ContainerPaint paint => paint.Bounds,
            LinkMark link => link.Area,
            HeadingMark heading => new(heading.X, heading.Y, 0, 0),
            EntryMark entry => new(entry.X, entry.Y, 0, 0),
            _ => DrawnBounds.TryBounds(item, out Rect bounds) ? bounds : null,
        };

        private Half Classify(Drawn item, double ox, Half last)
        {
            if (Bounds(item) is { } b)
                return Locate(b, ox);
            // Marks without bounds go with the half the last item went to; anything else without bounds is drawn on
            // both.
            if (!item.IsMark && !DrawnBounds.IsMark(item) && item is not FieldMark and not SideNoteMark)
                return Half.BothLeft;
            return Follow(last);
        }

        private Half Locate(Rect b, double ox)
        {
            double left = ox + b.X;
            // Wholly before the right half's start, the item is on the left page only. Starting at
            // or past the left half's end, it is on the right page only. Otherwise its centre
            // picks which copy is kept. For example, with the spine from 300 to 400, an item from
            // 320 to 360 has its centre at 340 ≤ 350, so it is BothLeft.
            if (left + b.Width <= rightStart + 1e-6)
                return Half.Left;
            if (left >= leftEnd - 1e-6)
                return Half.Right;
            return left + b.Width / 2 <= (rightStart + leftEnd) / 2 + 1e-6 ? Half.BothLeft : Half.BothRight;
        }

        /// <summary>
        /// An item drawn on both pages counts as the half whose copy was kept.
        /// </summary>
        private static Half Follow(Half last) => last is Half.Right or Half.BothRight ? Half.Right : Half.Left;

        private static Group Artifact(Drawn item)
        {
            using (TagScope.EnterArtifact())
                return new([item], 0, 0);
        }

        private static bool IsPlain(Group group) =>
            group.Scale == 1 && group.Rotation == 0 && group.Clip == null && group.Visibility == default &&
            group.Artifact == default && group.Layer == null && !group.IsOpaque && group.Transform is null &&
            group.Scene is null && group.Tag is not { IsArtifact: true };
    }

    private enum Half
    {
        Left,
        Right,
        BothLeft,
        BothRight,
    }
}
