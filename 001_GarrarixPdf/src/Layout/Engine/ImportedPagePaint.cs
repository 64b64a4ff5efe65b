using System.Text;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Draws an imported page by invoking its Form from the content stream.</summary>
/// <param name="source">The source.</param>
/// <param name="page">The zero based page number.</param>
internal sealed class ImportedPagePaint(ImportSource source, int page) : Drawn
{
    /// <summary>Gets the source.</summary>
    public ImportSource Source => source;

    /// <summary>Gets the zero based page.</summary>
    public int Page => page;

    /// <summary>Gets the imported page's structure subtree to adopt when the placement didn't rewrite it, or null.</summary>
    public StructNode? Readable { get; init; }

    /// <summary>Gets the alternate text for the adopted figure, or null.</summary>
    public string? Alt { get; init; }

    /// <inheritdoc />
    public override void Draw(RenderContext context)
    {
        // Raw writes the bytes unchanged, so the name the renderer returns must already be a valid
        // PDF name.
        var form = context.Renderer.ImportedForm(context, source, page);
        context.Canvas.Raw(Encoding.ASCII.GetBytes($"/{form} Do"));
    }

    /// <summary>Draws the imported page under the adopted structure element.</summary>
    /// <param name="context">The current context.</param>
    /// <param name="part">The element that reads in the page's place.</param>
    public void DrawStructured(RenderContext context, StructNode part)
    {
        // Unlike Draw, this asks for the form together with the structure element, so the form is
        // tied to the element that reads in the page's place.
        var form = context.Renderer.StructuredForm(context, source, page, part);
        context.Canvas.Raw(Encoding.ASCII.GetBytes($"/{form} Do"));
    }
}
