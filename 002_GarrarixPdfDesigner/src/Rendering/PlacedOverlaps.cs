using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using Avalonia;

namespace Garrarix.Pdf.Designer.Rendering;

/// <summary>
/// Warns where a placed element and the flow end up on top of each other.
/// </summary>
/// <remarks>
/// <para>
/// Only <c>&lt;address-window&gt;</c> and <c>&lt;place&gt;</c> elements that sit
/// in a letter zone are checked, against the blocks beside them in the source.
/// </para>
/// <para>
/// An overlap counts only where a glyph is actually printed inside it. One
/// diagnostic per placed element, on the first page where it overlaps, however
/// many flow elements it crosses there.
/// </para>
/// </remarks>
public static class PlacedOverlaps
{
    /// <summary>Diagnostic code.</summary>
    public const string Code = "DSG0541";

    /// <summary>
    /// The clearance the flow keeps below the zone, in points (4 mm).
    /// </summary>
    public const double Gap = 11.338582677165356;

    /// <summary>
    /// The warnings of a preview over user source. <paramref name="pages"/>
    /// are its scenes, positioned by <paramref name="map"/>; a source that does
    /// not parse gets none.
    /// </summary>
    public static IReadOnlyList<PreviewDiagnostic> Find(
        string source, IPreviewSourceMap map, IReadOnlyList<PageScene> pages)
    {
        // Null arguments throw here rather than later inside the parse or the page loop.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(pages);

        AxtElement? root;
        try
        {
            // A leading byte order mark is stripped so that it does not reach the parser as text.
            root = AxtDocument.Parse(source.TrimStart('\uFEFF')).Root;
        }
        catch (FormatException)
        {
            // A source that does not parse gets no overlap warnings at all.
            return [];
        }

        var found = new List<PreviewDiagnostic>();
        if (root is null)
        {
            return found;
        }

        // Only unprefixed elements count, so a prefixed element with the same local name is never
        // checked.
        foreach (AxtElement placed in root.Descendants().Where(static e =>
                     string.IsNullOrEmpty(e.Prefix)
                     && e.LocalName is "address-window" or "place"))
        {
            // Only elements in a letter zone are checked.
            LetterZoneBox? window = LetterZones.ZoneOf(placed);
            if (window is null)
            {
                continue;
            }

            // The flow is the element's siblings.
            if (placed.Parent is not AxtElement home)
            {
                continue;
            }

            // Each box of the placed element on a page of the preview; the
            // first page with an overlap gives the diagnostic.
            var sides = new List<(AxtElement Block, double Over)>();
            // A placed element may have boxes on several pages. Boxes on pages the preview has no
            // scene for are skipped below.
            foreach (PageBox where in map.Locate(TemplateEditor.PositionOf(placed)))
            {
                if (where.PageNumber < 1 || where.PageNumber > pages.Count)
                {
                    continue;
                }

                var actual = new Rect(where.X, where.Y, where.Width, where.Height);
                IReadOnlyList<SceneGlyph> glyphs = pages[where.PageNumber - 1].Glyphs;
                foreach (AxtElement block in home.Elements())
                {
                    // The element itself and the other placed, floating or address-window siblings
                    // are not flow, so they are never counted as overlapped.
                    if (ReferenceEquals(block, placed)
                        || block.LocalName is "place" or "float" or "address-window"
                        || sides.Exists(s => ReferenceEquals(s.Block, block)))
                    {
                        continue;
                    }

                    foreach (Rect blockBox in BoxesOn(block, map, where.PageNumber))
                    {
                        // A zero-width or zero-height intersection does not count. A glyph counts
                        // only when its centre lies inside the overlap, so a glyph that merely
                        // grazes the edge is ignored.
                        Rect overlap = blockBox.Intersect(actual);
                        if (overlap.Width > 0 && overlap.Height > 0
                            // Only where something is printed in the overlap.
                            && glyphs.Any(g => overlap.Contains(g.Bounds.Center)))
                        {
                            // Over keeps the top of the flow box; the highest top later decides
                            // how far the flow must move.
                            sides.Add((block, blockBox.Top));
                            // One overlapping box is enough to list a block once on this page.
                            break;
                        }
                    }
                }

                if (sides.Count == 0)
                {
                    continue; // next box
                }

                // Names are made distinct because two blocks can share a tag. The count below is
                // of blocks, not of names.
                string names = string.Join(", ",
                    sides.Select(static s => "<" + s.Block.Name + ">").Distinct());
                string related = sides.Count == 1
                    ? "1 element"
                    : sides.Count.ToString(CultureInfo.InvariantCulture) + " elements";

                SourcePosition at = TemplateEditor.PositionOf(placed);
                // RelatedOffset is the zone bottom plus the gap, less the highest overlapping top.
                // Example: a zone at Y 100 with height 200 ends at 300, plus 11.34 gives 311.34. A
                // block top at 250 needs 61.34 points. A block already below that needs 0, because
                // the result is clamped.
                found.Add(new PreviewDiagnostic(
                    PreviewSeverity.Warning,
                    Code,
                    $"<{placed.Name}> lies over {related} of the flow ({names}) in the {LetterZones.Describe(window)}. "
                    + "Both print on top of each other: remove the old block, or move the flow below the window.",
                    at.Line, at.Column)
                {
                    Related = sides.Select(static s => TemplateEditor.PositionOf(s.Block)).ToList(),
                    RelatedOffset = Math.Max(0, window.Y + window.Height + Gap
                        - sides.Min(static s => s.Over)),
                });
                // Later pages are not checked once a page has produced the warning.
                break; // one diagnostic per block
            }
        }

        return found;
    }

    // The block's own boxes on the page; for a block with none, the boxes of
    // its descendants there.
    private static List<Rect> BoxesOn(AxtElement block, IPreviewSourceMap map, int page)
    {
        // Boxes under 1 point in either direction are left out, so a box clipped to nothing cannot
        // count as an overlap.
        var own = map.Locate(TemplateEditor.PositionOf(block))
            .Where(b => b.PageNumber == page && b.Width >= 1 && b.Height >= 1)
            .Select(b => new Rect(b.X, b.Y, b.Width, b.Height))
            .ToList();
        if (own.Count > 0)
        {
            return own;
        }

        // This falls back to descendants' boxes for a block that maps to no usable box of its own.
        return block.Descendants()
            .SelectMany(d => map.Locate(TemplateEditor.PositionOf(d)))
            .Where(b => b.PageNumber == page && b.Width >= 1 && b.Height >= 1)
            .Select(b => new Rect(b.X, b.Y, b.Width, b.Height))
            .ToList();
    }
}
