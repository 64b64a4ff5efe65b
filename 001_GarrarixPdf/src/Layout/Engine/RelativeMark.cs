using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Carries a relation through the drawn output so it can be resolved after layout.
/// </summary>
internal sealed class RelativeMark : Drawn
{
    public RelativeMark(RelativeSpec spec)
    {
        Spec = spec;
    }

    public RelativeSpec Spec { get; }
    /// <summary>
    /// Like the other marks, it carries geometry or a relation but no ink.
    /// </summary>
    internal override bool IsMark => true;

    /// <summary>Nothing of its own — its relation resolves after layout.</summary>
    public override void Draw(RenderContext context)
    {
    }
}
