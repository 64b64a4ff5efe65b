namespace Garrarix.Pdf.Graphics;

/// <summary>How much of the model is drawn.</summary>
public enum PdfProjection
{
    /// <summary>Everything.</summary>
    Full,

    /// <summary>The model by itself, without its own geometry.</summary>
    ModelOnly,

    /// <summary>An affine mapping is set with <c>cm</c>; anything else has its positions projected one by one.</summary>
    GraphicsState,

    /// <summary>The content is drawn into a form, which is painted in pieces through the projection.</summary>
    Mesh,
}
