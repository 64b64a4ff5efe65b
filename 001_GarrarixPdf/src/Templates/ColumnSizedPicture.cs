using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A picture whose width is a share of its column's, asked again for each column it lands in.
/// </summary>
/// <remarks>
/// A picture placed with <c>width="50%"</c> has to be measured where it is actually drawn, so it is built anew from the
/// width it is given each time it is measured or drawn.
/// </remarks>
internal sealed class ColumnSizedPicture : IElement
{
    private readonly Func<double, IElement> _make;

    public ColumnSizedPicture(Func<double, IElement> make) => _make = make;

    /// <summary>
    /// Measure and Draw each build their own element from the width they are given. _make must
    /// therefore give the same picture for the same width, or what is drawn differs from what was
    /// measured.
    /// </summary>
    public SpacePlan Measure(Size available) => _make(available.Width).Measure(available);

    public void Draw(IDrawContext context, Size size) => _make(size.Width).Draw(context, size);

    public override string ToString() => "Image";
}
