namespace Garrarix.Pdf.Layout.Engine;

/// <summary>Takes the pages of a layout run one at a time, as soon as each is released.</summary>
internal interface IPageSink
{
    /// <summary>Starts the run.</summary>
    void Begin(LayoutRun run);
    /// <summary>Takes the page at <paramref name="index"/>.</summary>
    void Write(LaidOutPage page, int index);
}
