namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Marks the place in the drawn output where the appendix begins, after which headings are numbered as appendices.
/// </summary>
internal sealed class AppendixMark : Drawn
{
    /// <summary>
    /// Like the other marks, it carries a place but no ink.
    /// </summary>
    internal override bool IsMark => true;

    /// <summary>Nothing of its own: the appendix is numbered before the layout.</summary>
    public override void Draw(RenderContext context)
    {
    }
}
