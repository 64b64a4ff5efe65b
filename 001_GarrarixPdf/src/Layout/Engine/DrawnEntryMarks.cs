namespace Garrarix.Pdf.Layout.Engine;

// Marks the layout leaves on a page: an entry of the structure at its
// position, or a field. They draw nothing.
internal sealed class EntryMark(StructureEntry entry, double x, double y) : Drawn
{
    public StructureEntry Entry { get; } = entry;
    public double X { get; } = x;
    public double Y { get; } = y;

    /// <summary>
    /// Marks say so, so that the layout can tell them from content that takes space.
    /// </summary>
    internal override bool IsMark => true;

    /// <summary>
    /// Draws nothing: the mark only carries its entry and position for the layout to read.
    /// </summary>
    public override void Draw(RenderContext context)
    {
    }
}

internal sealed class FieldMark(FieldSpec field) : Drawn
{
    public FieldSpec Field { get; } = field;

    internal override bool IsMark => true;

    public override void Draw(RenderContext context)
    {
    }
}
