using System.Globalization;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The whole designer window.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Renders the template with the current data and rebuilds every panel that shows the rendered
    /// pages. With <paramref name="keepPagesOnErrors"/> a render without pages leaves the last pages
    /// on screen.
    /// </summary>
    /// <returns>A suffix for the status line describing the outcome.</returns>
    private async Task<string> RenderAsync(CancellationToken cancellationToken, bool keepPagesOnErrors = false)
    {
        var document = this.document;
        if (document is null)
            return string.Empty;

        // Each call takes a new number, so a render that finishes after a later one began can tell
        // that it is stale and leaves the panels alone.
        var version = ++renderVersion;
        IsBusy = true;
        PreviewResult result;
        try
        {
            await LoadAssetsAsync(cancellationToken).ConfigureAwait(true);
            await LoadTemplateFontsAsync(cancellationToken).ConfigureAwait(true);
            result = await preview.RenderAsync(DesignRequest(document), cancellationToken)
                                  .ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation leaves the pages, problems and source map as they were.
            return string.Empty;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed render that has been overtaken must not clear the pages a newer render may
            // already have shown.
            if (version != renderVersion)
                return string.Empty;

            // An error shows in the problems list instead of taking the window down.
            Canvas.Load([]);
            sourceMap = null;
            sourceMapIsCurrent = false;
            RefreshChapters();
            RefreshPageStrip();
            ShowProblems([new PreviewDiagnostic(PreviewSeverity.Error, string.Empty, ex.Message, 0, 0)]);
            return ". The pages cannot be shown: " + ex.Message;
        }
        finally
        {
            // Only the newest render clears the busy flag, so an older one ending early cannot
            // hide the indicator while a newer one still runs.
            if (version == renderVersion)
                IsBusy = false;
        }

        if (version != renderVersion)
        {
            // A later render is already under way.
            return string.Empty;
        }

        // The template will not compile, but the last pages that did still show.
        var keepPages = keepPagesOnErrors && result.Pages.Count == 0 && Canvas.HasPages;
        if (!keepPages)
        {
            sourceMap = result.SourceMap;
            Canvas.Load(result.Pages);
        }
        // Kept pages still use the source map of the last render that produced pages, so that map
        // no longer matches the current text.
        sourceMapIsCurrent = !keepPages;
        RefreshChapters();
        RefreshPageStrip();
        // Problems win whenever there are any; an empty problems list with no diagnostics clears
        // the list. Otherwise each diagnostic text becomes a warning without a position.
        ShowProblems(result.Problems.Count > 0 || result.Diagnostics.Count == 0
                         ? result.Problems
                         : result.Diagnostics.Select(d => new PreviewDiagnostic(
                                                         PreviewSeverity.Warning, string.Empty, d,
                                                         0, 0)).ToList());
        // Only a render that was asked to reveal the selection moves the caret or focus.
        var reveal = revealSelectionAfterRender;
        // The flag is cleared before it is used, so one request to reveal the selection covers
        // only this render.
        revealSelectionAfterRender = false;
        if (SelectedOutlineNode is { } selected)
        {
            ShowSelectionHighlights(reveal);
            Properties.ShowProblems(editor?.ElementAt(selected.Position), Problems);
        }

        if (result.Pages.Count == 0)
        {
            var errors = ". The template has errors: "
                         + (result.Diagnostics.Count > 0 ? result.Diagnostics[0] : "no pages");
            return keepPages ? errors + ". The pages show the last version without errors" : errors;
        }

        var pages = result.Pages.Count == 1
                        ? "1 page"
                        : string.Create(CultureInfo.InvariantCulture, $"{result.Pages.Count} pages");
        return result.Diagnostics.Count != 0
                   ? string.Create(CultureInfo.InvariantCulture,
                                   $", {pages}, {result.Diagnostics.Count} {(result.Diagnostics.Count == 1 ? "warning" : "warnings")}: {result.Diagnostics[0]}")
                   : ", " + pages;
    }

    #region Sample data

    /// <summary>
    /// Applies sample data typed into the data field. Empty text clears the data; text that is
    /// not valid data only sets the problem message.
    /// </summary>
    public async Task SetSampleDataTextAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The text is stored before it is checked, so text that is not valid data stays in the
        // field while only the problem message changes.
        if (document is null || text == SampleDataText)
            return;

        SampleDataText = text;
        if (string.IsNullOrWhiteSpace(text))
        {
            SampleDataProblem = string.Empty;
            data = null;
            // The flag is set only while ShowRecords runs, and the finally clears it even if that
            // call throws.
            applyingDataText = true;
            try
            {
                ShowRecords(-1);
            }
            finally
            {
                applyingDataText = false;
            }
            WriteEmbeddedData();
            StatusText = "The sample data is empty: the pages show the placeholders" +
                         await RenderAsync(CancellationToken.None, keepPagesOnErrors: true);
            return;
        }

        var problem = DataJson.Problem(text);
        if (problem is not null)
        {
            SampleDataProblem = problem;
            return;
        }

        SampleDataProblem = string.Empty;
        DataSet set;
        try
        {
            set = DataSet.Parse(DataFileName(), System.Text.Encoding.UTF8.GetBytes(text));
        }
        catch (FormatException exception)
        {
            SampleDataProblem = exception.Message;
            return;
        }

        WriteEmbeddedData();
        var loaded = data;
        // With no data loaded, or data loaded from a .csv name, a new DataFile is built. Other
        // loaded data keeps its other values and only gets the new set.
        data = loaded is null || loaded.Set.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                   ? new DataFile(set, null, null) : loaded with { Set = set };
        applyingDataText = true;
        try
        {
            // A selected index of 5 with 3 records becomes 2; with no records the index is -1.
            ShowRecords(set.Records.Count > 0
                            ? Math.Clamp(SelectedRecordIndex, 0, set.Records.Count - 1)
                            : -1);
        }
        finally
        {
            applyingDataText = false;
        }
        StatusText = "Updated the sample data" +
                     await RenderAsync(CancellationToken.None, keepPagesOnErrors: true);
    }

    /// <summary>
    /// Reopens the templates of the last session, restores each tab's view mode and split and
    /// activates the tab that was active.
    /// </summary>
    internal async Task RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        var tabs = settings.OpenTabs;
        // A session is restored only into an empty window.
        if (tabs.Count == 0 || HasDocument)
            return;

        restoringSession = true;
        DocumentTab? active = null;
        var opened = 0;
        try
        {
            foreach (var tab in tabs)
            {
                if (await RestoreTabAsync(tab, cancellationToken).ConfigureAwait(true))
                {
                    opened++;
                    var created = ActiveTab;
                    if (created is not null)
                    {
                        // Enum.TryParse also accepts a numeric string such as "7", so IsDefined
                        // rejects numbers with no named mode; these and unknown names fall back to
                        // Design.
                        created.ViewMode = Enum.TryParse(tab.ViewMode, out DocumentViewMode mode)
                                               && Enum.IsDefined(mode)
                                                   ? mode
                                                   : DocumentViewMode.Design;
                        created.IsSplitVertical = tab.SplitVertical;
                        OnViewModeChanged();
                        // If several saved tabs are marked active, the last one opened wins.
                        if (tab.IsActive)
                            active = created;
                    }
                }
            }

            if (active is not null)
                await ActivateTabAsync(active).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            restoringSession = false;
        }

        if (opened > 0)
            StatusText = opened == 1
                             ? "Opened 1 template of the last session"
                             : string.Concat("Opened ", opened, " templates of the last session");

        // This also runs after cancellation, with only the tabs opened so far.
        SaveSession();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}

/// <summary>
/// Asks the source editor to show a position and the length of the range there.
/// </summary>
public sealed class SourceNavigationEventArgs : EventArgs
{
    public SourceNavigationEventArgs(SourcePosition position, int length)
    {
        Position = position;
        Length = length;
    }

    public SourcePosition Position { get; }

    public int Length { get; }
}

/// <summary>
/// One recent file as shown on the start screen.
/// </summary>
public sealed class RecentFileItem
{
    public RecentFileItem(RecentFile entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    public RecentFile Entry { get; }

    public string Name => Entry.Name;

    public string Folder => Entry.Folder ?? "Folder not known";

    /// <summary>
    /// The time is shown in local time, formatted with the current culture.
    /// </summary>
    public string OpenedText => Entry.OpenedAt is { } opened
                                    ? opened.ToLocalTime().ToString("d MMM yyyy, HH:mm",
                                                                    System.Globalization.CultureInfo.CurrentCulture)
                                    : string.Empty;
}
