namespace Garrarix.Pdf.Layout;

/// <summary>
/// An element that can give way to a page too small for it: taller than an empty page, it is measured
/// again at the least size it still works at.
/// </summary>
public interface IShrinkableElement : IElement
{
    /// <summary>Measures the element squeezed into <paramref name="available"/>; throws a layout overflow where it cannot go that small.</summary>
    SpacePlan MeasureShrunk(Size available);
}
