using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Garrarix.Pdf.Designer.Rendering;
using Avalonia;
using Avalonia.Threading;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>
/// Renders a first page of every built-in template, for the catalog of the create dialog.
///
/// Renders one at a time, and never on the user interface thread, so that entering
/// the catalog neither blocks nor renders them once for every window of the process.
/// The thumbnails belong to the running <see cref="Application"/> instance; a process
/// without one, as a test host, shares a single set.
/// </summary>
public sealed class TemplateThumbnails
{
    /// <summary>
    /// The thumbnails of a catalog that no <see cref="Application"/> owns, as in tests.
    /// </summary>
    private static TemplateThumbnails Unowned { get; } = new(new TemplatePreview());

    /// <summary>
    /// The thumbnails of each application.
    /// </summary>
    private static ConditionalWeakTable<Application, TemplateThumbnails> PerApp { get; } = new();
    private readonly ITemplatePreview preview;
    private readonly Dictionary<string, Task<PageScene?>> pages = new(StringComparer.Ordinal);
    private readonly Lock sync = new();
    private Task last = Task.CompletedTask;

    /// <summary>
    /// Creates a thumbnail renderer.
    /// </summary>
    public TemplateThumbnails(ITemplatePreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        this.preview = preview;
    }

    /// <summary>
    /// The thumbnails of the running application, each after the one before.
    /// </summary>
    public static TemplateThumbnails Shared
    {
        get
        {
            var application = Application.Current;
            return application is null
                ? Unowned
                : PerApp.GetValue(application, static _ => new TemplateThumbnails(new TemplatePreview()));
        }
    }

    /// <summary>
    /// Renders the first page of a choice once and remembers it; the rendering of one choice
    /// waits for the one before it.
    /// </summary>
    public Task<PageScene?> GetAsync(TemplateChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        lock (sync)
        {
            if (!pages.TryGetValue(choice.Id, out var task))
            {
                task = RenderAfterAsync(last, choice);
                pages[choice.Id] = task;
                last = task;
            }
            return task;
        }
    }

    /// <summary>
    /// Yields the first page, if its rendering has already finished.
    /// </summary>
    public bool TryGet(TemplateChoice choice, out PageScene? page)
    {
        ArgumentNullException.ThrowIfNull(choice);
        lock (sync)
        {
            if (pages.TryGetValue(choice.Id, out var task) && task.IsCompletedSuccessfully)
            {
                page = task.Result;
                return true;
            }
        }
        page = null;
        return false;
    }

    /// <summary>
    /// Waits for the rendering before it, then renders its own, off the user interface thread.
    /// </summary>
    private async Task<PageScene?> RenderAfterAsync(Task previous, TemplateChoice choice)
    {
        await previous.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        try
        {
            await Task.Yield();
            var template = TemplateLibrary.Create(choice);
            JsonElement? data = null;
            if (template.Data is { } json)
            {
                var set = DataSet.Parse(json.Name, json.Content);
                data = DataSet.Bind(set.Records[0], TemplatePreview.Decode(template.Source),
                    template.Companions);
            }
            var request = new PreviewRequest(template.Source, template.FileName)
            {
                Data = data,
                Companions = template.Companions
            };
            var result = await preview.RenderAsync(request, CancellationToken.None).ConfigureAwait(false);
            return result.Pages.Count > 0 ? result.Pages[0] : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceWarning("Cannot render the thumbnail of {0}: {1}", choice.Id, ex.Message);
            return null;
        }
    }
}
