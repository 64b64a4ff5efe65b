using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Document overlays: items laid on top of the finished pages of a run.
/// </summary>
internal static class DocumentOverlay
{
    /// <summary>
    /// The path overlays are addressed by.
    /// </summary>
    private static readonly string[] Path = ["Overlay"];

    public static void Lay(DocumentSpec spec, LayoutRun run)
    {
        // Without overlays, no page is touched and no artifact scope is entered.
        if (run.Overlay.Count == 0)
        {
            return;
        }

        for (var i = 0; i < run.Pages.Count; i++)
        {
            LayPage(spec, run, i);
        }
    }

    /// <summary>
    /// One page's overlays.
    /// </summary>
    public static void LayPage(DocumentSpec spec, LayoutRun run, int index)
    {
        // Repeated because LayPage is public and can be called for a single page without going
        // through Lay.
        if (run.Overlay.Count == 0)
        {
            return;
        }

        var structure = run.Structure;
        var trace = LayoutTrace.Current;

        // Overlays are laid as artifacts.
        using var artifact = TagScope.EnterArtifact();
        // Opened first so that every item drawn in the loop below is created inside the artifact
        // scope.
        var page = run.Pages[index];

        // On an imported page the overlay's structure travels as an artifact.
        var readable = page.Imported is not null && structure is not null
            ? StructNode.Artifact : structure;

        // An imported page without a content area of its own is measured
        // against the whole sheet; every other page against its content area.
        var band = page.Imported is not null && page.ContentArea.Width <= 0
            ? new Rect(0, 0, page.Size.Width, page.Size.Height) : page.ContentArea;
        // The page's index goes into the context, since overlay items can depend on the page they
        // land on.
        var context = new PageContext(page, page.Info, band, spec.Text, run.Fields, index);

        foreach (var item in run.Overlay)
        {
            (var drawn, _) = LayerLayout.Lay(item, context, Path, layer: true, readable);

            if (drawn is not null)
            {
                page.Over.Add(drawn);
                // Tracing is optional; with no current trace the item is still added to the page.
                trace?.Tag(drawn, "Overlay › " + item.Describe());
            }
        }
    }

    /// <summary>
    /// Rejects overlay items that ask the flow to keep clear of them: an
    /// overlay is laid on finished pages, so nothing can make room for it.
    /// </summary>
    public static void Check(IReadOnlyList<LayerItem> items, string parameterName)
    {
        foreach (var item in items)
        {
            if (item is PlaceLayerItem { Avoid: true })
            {
                throw new ArgumentException($"The overlay item {item.Describe()} has avoid: true, " +
                    "but an overlay is laid on top of finished pages, so the flow cannot keep clear " +
                    "of it. Remove avoid, or place the item in the document itself (a master's " +
                    "Foreground or OnThisPage).", parameterName);
            }
        }
    }
}
