namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Marks an area that flowing text avoids; draws nothing.</summary>
internal sealed class AvoidAreaMark(Rect area, FlowWrap wrap)
    : Drawn
{
    public Rect Area { get; } = area;
    public FlowWrap Wrap { get; } = wrap;
    /// <summary>
    /// Flagged as a mark, unlike drawn content; Draw outputs nothing.
    /// </summary>
    internal override bool IsMark => true;

    public override void Draw(RenderContext context)
    {
    }
}

/// <summary>Marks an area kept for footnotes; draws nothing.</summary>
internal sealed class NoteAreaMark(Rect area) : Drawn
{
    public Rect Area { get; } = area;
    /// <summary>
    /// Same flag as AvoidAreaMark.
    /// </summary>
    internal override bool IsMark => true;

    public override void Draw(RenderContext context)
    {
    }
}
