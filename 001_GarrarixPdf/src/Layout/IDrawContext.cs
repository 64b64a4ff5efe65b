using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>Where a laid-out element draws itself: the canvas of its page, and the page.</summary>
public interface IDrawContext
{
    /// <summary>The canvas to draw on, its origin at the element's bottom left.</summary>
    PdfCanvas Canvas { get; }

    /// <summary>The page being drawn.</summary>
    PageInfo Page { get; }
}
