namespace Garrarix.Pdf.Layout;

/// <summary>
/// A block the layout places as a whole: it says how much room it takes of the room offered, and draws itself
/// into the box it was given.
/// </summary>
public interface IElement
{
    /// <summary>The room the element takes of <paramref name="available"/>, or that it does not fit.</summary>
    SpacePlan Measure(Size available);

    /// <summary>Draws the element into a box of <paramref name="size"/>, the canvas origin at the box's bottom left.</summary>
    void Draw(IDrawContext context, Size size);
}
