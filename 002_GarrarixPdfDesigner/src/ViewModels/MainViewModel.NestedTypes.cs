using System.Buffers;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>A template as it is handled: its bytes and what to call it. One
    /// record rather than a class that copies itself by hand.</summary>
    private sealed partial record TemplateDocument;

    /// <summary>A data set together with where it came from and when that
    /// was last changed.</summary>
    private sealed record DataFile(DataSet Set, string Bookmark, DateTimeOffset? Modified);

    /// <summary>A clipboard held in memory: it gives back what was last
    /// written to it.</summary>
    private sealed class MemoryClipboard : IClipboardService
    {
        /// <summary>
        /// Starts as null, so reading before any write gives null. The text lives only in this
        /// instance and is never shared with the system clipboard.
        /// </summary>
        private string? text;
        /// <summary>
        /// Hands back an already finished task, so an awaiting caller never waits.
        /// </summary>
        public Task<string?> GetTextAsync() => Task.FromResult(text)!;
        /// <summary>
        /// Each write replaces the last one and keeps no history. Writing an empty string stores
        /// the empty string, not null.
        /// </summary>
        public Task SetTextAsync(string value)
        {
            text = value;
            // The write has already happened by now, so a caller that awaits this can read the new
            // text right away.
            return Task.CompletedTask;
        }
    }

    /// <summary>A planned page move: the edit that makes it, whether it takes
    /// a loop, and whether it changes the first page.</summary>
    private sealed record PageMovePlan(Func<EditResult> Edit, Func<bool> TakesLoop,
        bool ChangesFirstPage);

    /// <summary>The outcome of checking a page move: the plan, or why there
    /// is none.</summary>
    private sealed record PageMoveCheck(PageMovePlan? Plan, string? Why);

    /// <summary>Where a quick insertion goes: the edit, its position in the
    /// source and the text as it was.</summary>
    private sealed record QuickInsertTarget(InlineTextEdit Edit, SourcePosition Position, Editing.RichText Original);

    /// <summary>Everything that makes a tab what it was: the template, the data
    /// and the file they came from, the editor over them, together with the
    /// assets and guides that belong to it.</summary>
    private sealed partial record TabState(
        TemplateDocument? Document, DataFile? Data, OpenedFile? File,
        TemplateEditor Editor, byte[]? SavedSource, string? EditProblem,
        string? EditorDocumentName,
        Dictionary<string, byte[]> Assets, string? AssetsFolder,
        string? GuidesFile, IReadOnlyList<Guide> Guides,
        SourcePosition? Selected, int RecordIndex, bool IsModified,
        ZoomMode ZoomMode, double ZoomPercent, Avalonia.Vector Scroll);
}
