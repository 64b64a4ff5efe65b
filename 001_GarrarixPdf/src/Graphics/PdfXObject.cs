namespace Garrarix.Pdf.Graphics;

using Garrarix.Pdf.Objects;

/// <summary>
/// A piece of graphics drawn with the <c>Do</c> operator: a <see cref="PdfFormXObject"/> of
/// reusable graphics, or a <see cref="PdfImageXObject"/>.
/// </summary>
public abstract class PdfXObject : PdfResource
{
    /// <summary>
    /// Only subclasses inside this assembly can be built on this constructor.
    /// </summary>
    private protected PdfXObject() : base(PdfResourceKind.XObject)
    {
    }
}
