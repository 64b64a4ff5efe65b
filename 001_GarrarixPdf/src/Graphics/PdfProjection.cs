namespace Garrarix.Pdf.Graphics;

/// <summary>How much of the model is drawn.</summary>
public enum PdfProjection
{
    /// <summary>Everything.</summary>
    Full,

    /// <summary>The model by itself, without its own geometry.</summary>
    ModelOnly
}
