using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Markdown;

/// <summary>
/// An image a Markdown paragraph shows, decoded once per document: the frame, and its image XObject, made on first use
/// and shared by every appearance of the same reference.
/// </summary>
internal sealed class MarkdownImage(ImageFrame frame)
{
    private PdfImageXObject? _xobject;

    /// <summary>The decoded frame.</summary>
    public ImageFrame Frame { get; } = frame;

    /// <summary>Gives the image XObject, converting the frame the first time.</summary>
    public Func<PdfImageXObject> XObject => () => _xobject ??= PdfImages.ToXObject(Frame);
}
