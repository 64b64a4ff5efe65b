using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates.Css;

internal static partial class CssProperties
{
    internal sealed partial class BorderState
    {
        public PdfColor? Color { get; set; }
        public bool None { get; set; }
        public BorderStyle? Style { get; set; }
        /// <summary>
        /// A null entry means that side's style was never declared.
        /// </summary>
        public BorderStyle?[] SideStyles { get; set; }
    }

    // One side of the border as most recently declared. Any part that was
    // never declared is left unset.
    private readonly record struct SideState(
        bool Touched,
        double? Width,
        PdfColor? Color,
        bool None,
        BorderStyle? Style);

    /// <summary>
    /// One background layer; values not taken as colour, brush or picture stay in Rest.
    /// </summary>
    private sealed record BackgroundLayer(
        Graphics.PdfColor? Color, PdfBrush? Brush,
        BackgroundPictureProps? Picture, List<CssComponent> Rest);
}
