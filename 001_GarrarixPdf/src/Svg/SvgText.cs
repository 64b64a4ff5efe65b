namespace Garrarix.Pdf.Svg;

/// <summary>A <c>text</c> element: its runs of characters, each with its own position and style.</summary>
internal sealed class SvgText : SvgNode
{
    /// <summary>The runs, in document order.</summary>
    public List<SvgTextRun> Runs { get; } = [];
}
