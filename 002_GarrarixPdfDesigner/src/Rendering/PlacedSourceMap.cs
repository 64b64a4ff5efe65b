using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// Gives the boxes that sit on a page <em>outside</em> the letter flow —
/// <c>&lt;place&gt;</c> and <c>&lt;address-window&gt;</c> —
/// to the markup that put them on that page.
/// </summary>
/// <remarks>
/// <para>
/// Boxes of a placed element are taken from its letter zone or from the
/// layout, and hit points inside them answer with the element, unless the
/// inner map finds an element inside it there.
/// </para>
/// <para>
/// Everything else is served by the wrapped map as before.
/// </para>
/// </remarks>
public sealed class PlacedSourceMap : IPreviewSourceMap
{
    /// <summary>
    /// Boxes smaller than this in both directions are left out of a content
    /// box. Points.
    /// </summary>
    private const double Thin = 1;

    private readonly IPreviewSourceMap inner;
    private readonly string source;
    /// <summary>
    /// The source is parsed only on the first Locate or HitTest. Lazy's default mode runs Build
    /// once, even with concurrent callers.
    /// </summary>
    private readonly Lazy<PlacedIndex> index;

    /// <summary>Wraps the map of the previews it serves.</summary>
    public PlacedSourceMap(IPreviewSourceMap inner, string source)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(source);
        this.inner = inner;
        this.source = source;
        this.index = new Lazy<PlacedIndex>(Build);
    }

    /// <summary>
    /// Whether the source places boxes outside the flow at all: no match means
    /// the previews are left on their own map.
    /// </summary>
    public static bool MayHavePlaced(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // This is a plain text test. A hit such as "<placeholder" may hold no placed element; only
        // a miss proves there is none.
        return source.Contains("address-window", StringComparison.Ordinal)
            || source.Contains("<place", StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public IReadOnlyList<PageBox> Locate(SourcePosition position)
    {
        // Positions of placed elements answer with the boxes built here. Every other position goes
        // to the inner map unchanged.
        return index.Value.Boxes.TryGetValue(position, out PlacedEntry? entry)
            ? entry.Boxes
            : inner.Locate(position);
    }

    /// <inheritdoc />
    public SourcePosition? HitTest(int pageNumber, double x, double y)
    {
        // The inner answer is taken first because every branch below compares against it.
        SourcePosition? hit = inner.HitTest(pageNumber, x, y);
        List<PlacedEntry> placed = index.Value.Placed;

        // The last placed element in the source that claims the point wins.
        for (int i = placed.Count - 1; i >= 0; i--)
        {
            // Walking backwards gives the later element in source order priority when boxes
            // overlap.
            PlacedEntry entry = placed[i];
            // Edges are inclusive, so a point on a shared border goes to the later element.
            bool onBox = entry.Boxes.Any(b => b.PageNumber == pageNumber
                                              && x >= b.X && x <= b.X + b.Width
                                              && y >= b.Y && y <= b.Y + b.Height);
            if (!onBox)
            {
                continue;
            }

            // A hit on an element inside the placed one stays with it.
            if (hit is { } inside && entry.Inside.Contains(inside))
            {
                return inside;
            }

            // A hit on the placed element itself goes to the smallest element
            // inside it at the point, if any.
            if (hit == entry.Position
                && InnermostInside(entry, pageNumber, x, y) is { } innermost)
            {
                return innermost;
            }

            // An element drawn behind leaves the point to whatever else the
            // inner map found there, unless that is one of its ancestors.
            if (entry.Behind && hit is { } behind && !entry.Around.Contains(behind))
            {
                return behind;
            }

            return entry.Position;
        }

        return hit;
    }

    // The element inside the placed one whose box at the point is the
    // smallest.
    private SourcePosition? InnermostInside(PlacedEntry entry, int pageNumber, double x, double y)
    {
        // Ties in area keep the first descendant found, because the comparison is strict.
        SourcePosition? innermost = null;
        double area = double.MaxValue;
        foreach (SourcePosition descendant in entry.Inside)
        {
            IReadOnlyList<PageBox> boxes = inner.Locate(descendant);
            foreach (PageBox box in boxes)
            {
                double boxArea = box.Width * box.Height;
                if (box.PageNumber == pageNumber
                    && x >= box.X && x <= box.X + box.Width
                    && y >= box.Y && y <= box.Y + box.Height
                    && boxArea < area)
                {
                    innermost = descendant;
                    area = boxArea;
                }
            }
        }

        return innermost;
    }

    private PlacedIndex Build()
    {
        var result = new PlacedIndex();
        AxtElement? root;
        try
        {
            root = AxtDocument.Parse(source.TrimStart('\uFEFF')).Root;
        }
        catch (FormatException)
        {
            return result;
        }

        if (root is null)
        {
            return result;
        }

        // Every <address-window>/<place> in the document, in source order.
        foreach (AxtElement element in root.Descendants().Where(static e =>
                     string.IsNullOrEmpty(e.Prefix) && e.LocalName is "address-window" or "place"))
        {
            SourcePosition at = TemplateEditor.PositionOf(element);
            IReadOnlyList<PageBox> direct = inner.Locate(at);

            LetterZoneBox? window = LetterZones.ZoneOf(element);
            // Outside a zone, an element whose boxes are all at least 1 point needs no substitute
            // box. An empty or partly thin layout falls through to the content boxes below.
            if (window is null && direct.Count > 0 && direct.All(static b => b.Width >= 1 && b.Height >= 1))
            {
                // Outside a zone and with real boxes of its own: only <place>
                // claims them; the rest keep the inner map's answer.
                if (element.LocalName == "place")
                {
                    result.Add(Entry(element, at, direct));
                }

                continue;
            }

            // In a zone: the zone's box on each page the element was laid out
            // on, or on the first page. Otherwise: the bounding box of its
            // content on each page.
            var boxes = new List<PageBox>();
            if (window is not null)
            {
                var pages = direct.Select(static b => b.PageNumber).Distinct().ToList();
                // A zone element that was laid out on no page still gets the zone's box on page 1.
                boxes.AddRange((pages.Count > 0 ? pages : [1]).Select(window.On));
            }
            else
            {
                boxes.AddRange(ContentBoxes(element));
            }

            // An element with no boxes gets no entry, so the inner map keeps answering for it.
            if (boxes.Count > 0)
            {
                result.Add(Entry(element, at, boxes));
            }
        }

        return result;
    }

    // The bounding box of the element's descendants, one per page.
    private List<PageBox> ContentBoxes(AxtElement element)
    {
        // The sorted dictionary gives pages in ascending order. Each value holds corner
        // coordinates, not a size.
        var per = new SortedDictionary<int, (double X0, double Y0, double X1, double Y1)>();
        foreach (AxtElement descendant in element.Descendants())
        {
            foreach (PageBox box in inner.Locate(TemplateEditor.PositionOf(descendant)))
            {
                // A box clipped to nothing says nothing about where the
                // content went.
                if (box.Width < Thin && box.Height < Thin)
                {
                    continue;
                }

                // Example: boxes (10,20,30×5) and (5,40,10×10) give corners (5,20) and (40,50), so
                // the box is 35×30.
                per[box.PageNumber] = per.TryGetValue(box.PageNumber, out (double X0, double Y0, double X1, double Y1) best)
                    ? (Math.Min(best.X0, box.X), Math.Min(best.Y0, box.Y), Math.Max(best.X1, box.X + box.Width), Math.Max(best.Y1, box.Y + box.Height))
                    : (box.X, box.Y, box.X + box.Width, box.Y + box.Height);
            }
        }

        return per.Select(p => new PageBox(p.Key, p.Value.X0, p.Value.Y0, p.Value.X1 - p.Value.X0, p.Value.Y1 - p.Value.Y0)).ToList();
    }

    private static PlacedEntry Entry(AxtElement element, SourcePosition position, IReadOnlyList<PageBox> boxes)
    {
        // Inside: every descendant of the element, not the element itself.
        // Around: every element above it.
        var around = new HashSet<SourcePosition>();
        // The walk stops at the first parent that is not an element, so the document node is never
        // in Around.
        for (AxtElement? ancestor = element.Parent as AxtElement; ancestor is not null; ancestor = ancestor.Parent as AxtElement)
        {
            around.Add(TemplateEditor.PositionOf(ancestor));
        }

        var inside = element.Descendants().Select(TemplateEditor.PositionOf).ToHashSet();
        // Only the exact, case-sensitive value "behind" makes the element yield points to other
        // hits.
        bool behind = element.GetAttribute("z-order") == "behind";
        return new PlacedEntry(position, boxes, inside, around, behind);
    }

    // The placed entries in source order, and each one by its source position.
    private sealed class PlacedIndex
    {
        public List<PlacedEntry> Placed { get; } = [];

        public Dictionary<SourcePosition, PlacedEntry> Boxes { get; } = [];

        public void Add(PlacedEntry entry)
        {
            Placed.Add(entry);
            // A second entry at the same position replaces the first in the lookup, while Placed
            // keeps both for hit testing.
            Boxes[entry.Position] = entry;
        }
    }

    private sealed record PlacedEntry(
        SourcePosition Position, IReadOnlyList<PageBox> Boxes,
        HashSet<SourcePosition> Inside, HashSet<SourcePosition> Around, bool Behind);
}
