namespace Garrarix.Pdf.Layout.Engine;

internal sealed partial class StyleBuilder
{
    /// <summary>Sets the horizontal and vertical radius of one corner, counted clockwise from the top-left, keeping the
    /// other three as they were set.</summary>
    public IStyle CornerRadius(int corner, double horizontal, double vertical)
        => Radius(WithCorner(CurrentRadii(this), corner, horizontal, vertical));
}
