using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Threading;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Renders one page of every building block of the toolbox, for its chip thumbnails.
///
/// Renders one at a time, and never on the user interface thread, so that opening the
/// toolbox neither blocks nor renders them once for every window of the process.
/// The previews belong to the running <see cref="Application"/> instance; a process
/// without one, as a test host, shares a single set.
/// </summary>
public sealed class ToolboxPreviews
{
    /// <summary>
    /// The thumbnails of a toolbox that no <see cref="Application"/> owns, as in tests.
    /// </summary>
    private static ToolboxPreviews Unowned { get; } = new(new TemplatePreview());

    /// <summary>
    /// The thumbnails of each application.
    /// </summary>
    private static ConditionalWeakTable<Application, ToolboxPreviews> PerApp { get; } = new();
    private readonly ITemplatePreview preview;
    private readonly Dictionary<string, Task<PageScene?>> pages = new(StringComparer.Ordinal);
    private readonly Lock sync = new();
    private Task last = Task.CompletedTask;

    /// <summary>
    /// Creates a thumbnail renderer.
    /// </summary>
    public ToolboxPreviews(ITemplatePreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        this.preview = preview;
    }

    /// <summary>
    /// The thumbnails of the running application, each after the one before.
    /// </summary>
    public static ToolboxPreviews Shared
    {
        get
        {
            var application = Application.Current;
            return application is null
                ? Unowned
                : PerApp.GetValue(application, static _ => new ToolboxPreviews(new TemplatePreview()));
        }
    }

    /// <summary>
    /// Renders an entry once and remembers it; an entry of the toolbox is rendered only
    /// when it is needed, and a new one waits for the entries ahead.
    /// </summary>
    public Task<PageScene?> GetAsync(ToolboxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        lock (sync)
        {
            if (!pages.TryGetValue(item.Id, out var task))
            {
                task = RenderAfterAsync(last, SourceOf(item));
                pages[item.Id] = task;
                last = task;
            }
            return task;
        }
    }

    /// <summary>
    /// The document that renders an entry of the toolbox, on its own page.
    /// </summary>
    public static string SourceOf(ToolboxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var fragment = string.Join("\n", item.Markup);
        var region = item.Block?.Target switch
        {
            BlockTarget.Header => "header",
            BlockTarget.Footer => "footer",
            _ => null
        };
        var document = new StringBuilder()
            .Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n")
            .Append("<document xmlns=\"urn:garrarix:pdf:template:1\" lang=\"en\" title=\"Preview\">\n")
            .Append("  <styles><base size=\"11\" line-height=\"1.3\"/></styles>\n");
        if (region is not null)
        {
            // A header or a footer is placed in the page master, above an empty flow.
            document.Append("  <master size=\"A6 landscape\" margin=\"8mm\"><")
                .Append(region).Append(">\n")
                .Append(fragment).Append('\n')
                .Append("</").Append(region).Append("></master>\n")
                .Append("  <flow><text></text></flow>\n");
        }
        else if (item.Block?.Target == BlockTarget.Master)
        {
            // A page background, a watermark or a layout area goes into the page master,
            // above an empty flow.
            document.Append("  <master size=\"A6 landscape\" margin=\"8mm\">\n")
                .Append(fragment).Append('\n')
                .Append("</master>\n")
                .Append("  <flow><text></text></flow>\n");
        }
        else
        {
            document.Append("  <master size=\"A6 landscape\" margin=\"8mm\"/>\n")
                .Append("  <flow>\n").Append(fragment).Append('\n')
                .Append("  </flow>\n");
        }
        return document.Append("</document>\n").ToString();
    }

    /// <summary>
    /// The union of the bounds of the drawing of a scene, empty areas excluded, if it draws
    /// anything at all.
    /// </summary>
    public static Rect? ContentBounds(PageScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        Rect? box = null;
        void Add(Rect rect)
        {
            if (rect.Width < 0 || rect.Height < 0
                || double.IsNaN(rect.X) || double.IsNaN(rect.Y))
            {
                return;
            }
            box = box is { } previous ? previous.Union(rect) : rect;
        }

        foreach (var item in scene.Items)
        {
            switch (item)
            {
                case FillItem fill:
                    var area = fill.Path.Bounds();
                    Add(area.TransformToAABB(fill.Transform));
                    break;
                case StrokeItem stroke:
                    var line = stroke.Path.Bounds();
                    line = line.TransformToAABB(stroke.Transform);
                    Add(line.Inflate(stroke.Pen.Width / 2));
                    break;
                case ImageItem image:
                    var picture = new Rect(0, 0, 1, 1);
                    Add(picture.TransformToAABB(image.Transform));
                    break;
            }
        }
        foreach (var glyph in scene.Glyphs)
        {
            Add(glyph.Bounds);
        }
        if (box is not { } content)
        {
            return null;
        }
        // A window at least as large as a chip, kept on the page.
        var width = Math.Max(content.Width + 12, 72);
        var height = Math.Max(content.Height + 12, 28);
        var left = Math.Clamp(content.Center.X - (width / 2), 0, Math.Max(0, scene.Width - width));
        var top = Math.Clamp(content.Center.Y - (height / 2), 0, Math.Max(0, scene.Height - height));
        return new Rect(left, top, Math.Min(width, scene.Width), Math.Min(height, scene.Height));
    }

    /// <summary>
    /// Waits for the rendering before it, then renders its own, off the user interface thread.
    /// </summary>
    private async Task<PageScene?> RenderAfterAsync(Task before, string source)
    {
        try
        {
            await before.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
        if (OperatingSystem.IsBrowser())
        {
            // In the browser a pass over the event queue stands between two renderings.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        }
        else
        {
            await Task.Yield();
        }
        try
        {
            var request = new PreviewRequest(Encoding.UTF8.GetBytes(source), "Preview.axt");
            var result = await preview.RenderAsync(request, CancellationToken.None).ConfigureAwait(false);
            return result.Problems.Any(p => p.Severity == PreviewSeverity.Error)
                   || result.Pages.Count == 0
                ? null
                : result.Pages[0];
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceWarning("Cannot render the preview of a toolbox entry: {0}", ex.Message);
            return null;
        }
    }
}
