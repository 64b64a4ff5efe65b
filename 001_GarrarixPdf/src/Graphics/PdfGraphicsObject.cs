using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>A graphics object that is turned into a PDF object within a builder.</summary>
public abstract class PdfGraphicsObject
{
    /// <summary>
    /// The writer is passed in so an object can write its children, as stitching functions do.
    /// </summary>
    protected internal abstract PdfObject CreateObject(PdfResourceWriter writer);
}
