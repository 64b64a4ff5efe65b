namespace Garrarix.Pdf.Graphics;

using Garrarix.Pdf.Objects;

/// <summary>A form XObject: reusable vector graphics with its own resources and its own bounds.</summary>
public sealed class PdfFormXObject : PdfXObject
{
    /// <summary>The graphic's own transformation, <c>/Matrix</c>.</summary>
    /// <value>The default is <see cref="PdfMatrix.Identity"/>.</value>
    public PdfMatrix Matrix { get; init; } = PdfMatrix.Identity;

    /// <param name="boundingBox">The area the contents are clipped to, in the form's own space.</param>
    /// <exception cref="ArgumentException">The bounding box is empty.</exception>
    public PdfFormXObject(PdfRectangle boundingBox)
    {
        // The comparisons are negated so a NaN width or height is rejected along with zero and
        // negative ones.
        if (!(boundingBox.Width > 0) || !(boundingBox.Height > 0))
        {
            throw new ArgumentException("The bounding box of a form must not be empty.", nameof(boundingBox));
        }

        BoundingBox = boundingBox;
        Canvas = new PdfCanvas(null);
    }

    /// <summary>The area the contents are clipped to, <c>/BBox</c>.</summary>
    public PdfRectangle BoundingBox { get; }

    /// <summary>The transparency group the graphic belongs to, if it does.</summary>
    /// <value><c>null</c> draws without one.</value>
    public PdfTransparencyGroup? Group { get; init; }

    /// <summary>The graphic's own content stream.</summary>
    /// <value>
    /// Fill it like a page canvas; nested references land in the graphic's own <see cref="PdfCanvas.Resources"/>.
    /// </value>
    public PdfCanvas Canvas { get; }

    internal override string NamePrefix => "Fm";

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        // The canvas is finished before its content and resources are read below.
        Canvas.EnsureComplete();

        var dictionary = new PdfDictionary
        {
            { PdfName.Type, PdfName.XObject },
            { PdfName.Subtype, GraphicsNames.Form },
            { GraphicsNames.BBox, BoundingBox.ToPdfArray() },
        };
        // Identity is the /Matrix default, so it is left out.
        if (!Matrix.IsIdentity) dictionary.Add(GraphicsNames.Matrix, Matrix.ToPdfArray());
        if (Group is not null) dictionary.Add(GraphicsNames.Group, Group.ToDictionary(writer));
        // Resources the canvas collected while drawing go into the form's own /Resources
        // dictionary, not the page's.
        dictionary.Add(PdfName.Resources, writer.WriteResources(Canvas.Resources));

        return writer.CreateStream(dictionary, Canvas.Content.Span);
    }
}
