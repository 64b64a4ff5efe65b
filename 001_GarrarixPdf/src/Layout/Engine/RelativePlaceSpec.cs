using System.Collections.Generic;
using System;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Placement relative to a target's drawn geometry.</summary>
internal sealed class RelativePlaceSpec : RelativeSpec
{
    /// <summary>
    /// Every value is stored as given; nothing here is checked.
    /// </summary>
    public RelativePlaceSpec(ElementRef target, AnchorPoint anchor, Length offsetX, Length offsetY,
        AnchorPoint origin, IReadOnlyList<Node> content, Length? width, AnchorBox box,
        TargetFragment fragment, bool clampToPage, ZOrder zOrder)
    {
        Target = target; Anchor = anchor; OffsetX = offsetX; OffsetY = offsetY;
        Origin = origin; Content = content; Width = width; Box = box;
        Fragment = fragment; ClampToPage = clampToPage; ZOrder = zOrder;
        // This starts empty for each relation; callers fill it.
        Refs = new List<ElementRef>();
    }

    public ElementRef Target { get; }
    public AnchorPoint Anchor { get; }
    public Length OffsetX { get; }
    public Length OffsetY { get; }
    public AnchorPoint Origin { get; }
    public IReadOnlyList<Node> Content { get; }
    public Length? Width { get; }

    /// <summary>
    /// <see cref="Width"/> in points for the given reference and em, never below a
    /// tiny positive value; null when no width is given.
    /// </summary>
    public double? WidthIn(double reference, double em)
    {
        if (Width is not { } given) return null;
        // The floor keeps the width positive; a zero or negative length gives 1e-6 pt.
        return Math.Max(1e-6, given.ToPoints(reference, em));
    }

    public AnchorBox Box { get; }
    public TargetFragment Fragment { get; }
    public bool ClampToPage { get; }
    public ZOrder ZOrder { get; }

    /// <summary>
    /// This can be set only when the relation is created.
    /// </summary>
    public bool Avoid { get; init; }

    /// <summary>The element references this relation records.</summary>
    public List<ElementRef> Refs { get; }

    public override string Describe() => $"Place(relativeTo: {Target})";
}
