using System.Collections.Generic;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A frame bound to its page, with its computed geometry.
/// </summary>
internal sealed record PlacedFrame(
    FrameSpec Spec,
    int PageIndex,
    PageContext Page,
    Rect Bounds,
    IReadOnlyList<Rect> Exclusions)
{
    /// <summary>
    /// Set only through an initializer; zero when omitted, and included in record equality.
    /// </summary>
    public double Gap { get; init; }
}
