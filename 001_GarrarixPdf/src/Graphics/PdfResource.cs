/*
 * Gives each resource a kind that picks both the short prefix of its resource name and the
 * resource dictionary category it is filed under. The two switches map the same six kinds, and any
 * other kind falls to "MC" and Properties.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// A model object that is written to the resource dictionary once and then referenced from any number of pages.
/// </summary>
public abstract class PdfResource : PdfGraphicsObject
{
    protected PdfResource(PdfResourceKind kind)
    {
        Kind = kind;
    }

    public PdfResourceKind Kind { get; }

    /// <summary>
    /// Virtual, so a subclass can supply its own prefix in place of the one its kind gives.
    /// </summary>
    internal virtual string NamePrefix =>
        Kind switch
        {
            PdfResourceKind.ExtGState => "GS",
            PdfResourceKind.ColorSpace => "CS",
            PdfResourceKind.Pattern => "P",
            PdfResourceKind.Shading => "Sh",
            PdfResourceKind.XObject => "X",
            PdfResourceKind.Font => "F",
            _ => "MC",
        };

    /// <summary>
    /// Static and keyed by kind alone, so a category can be found without an instance; it mirrors
    /// NamePrefix arm for arm.
    /// </summary>
    internal static PdfName CategoryName(PdfResourceKind kind) =>
        kind switch
        {
            PdfResourceKind.ExtGState => GraphicsNames.ExtGState,
            PdfResourceKind.ColorSpace => GraphicsNames.ColorSpace,
            PdfResourceKind.Pattern => GraphicsNames.Pattern,
            PdfResourceKind.Shading => GraphicsNames.Shading,
            PdfResourceKind.XObject => PdfName.XObject,
            PdfResourceKind.Font => PdfName.Font,
            _ => GraphicsNames.Properties,
        };
}
