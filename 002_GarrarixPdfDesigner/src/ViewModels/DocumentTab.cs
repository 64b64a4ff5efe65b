using System;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One open template: its title, where it is saved, whether it has unsaved changes and how its view is laid out.
/// </summary>
public sealed partial class DocumentTab : ObservableObject
{
    /// <summary>
    /// Shared by every tab and only changed through Interlocked, so Ids are never reused while the
    /// process runs.
    /// </summary>
    private static int lastId;

    public DocumentTab(string title)
    {
        ArgumentNullException.ThrowIfNull(title);
        // Interlocked keeps two tabs created on different threads from ever getting the same Id.
        // The first tab gets 1.
        Id = Interlocked.Increment(ref lastId);
        Title = title;
    }

    /// <summary>A number unique to this tab for the lifetime of the process.</summary>
    public int Id { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial string Title { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tip))]
    public partial string Path { get; set; } = string.Empty;

    /// <summary>
    /// The disk folder the template was opened from, or null when it came from a bookmark.
    /// See <see cref="FileKey"/>.
    /// </summary>
    public string? Folder { get; set; }

    /// <summary>
    /// The bookmark the template was opened from, or null when it came from a disk folder.
    /// </summary>
    public string? Bookmark { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    [NotifyPropertyChangedFor(nameof(Tip))]
    public partial bool IsModified { get; set; }

    /// <summary>
    /// True for the tab whose document view is on screen.
    /// </summary>
    [ObservableProperty]
    public partial bool IsActive { get; set; }

    [ObservableProperty]
    public partial DocumentViewMode ViewMode { get; set; }

    /// <summary>Shows the panes side by side, rather than one above the other.</summary>
    [ObservableProperty]
    public partial bool IsSplitVertical { get; set; }

    /// <summary>
    /// An organising label shown after the title, like a tag, so templates with the same title can be told apart.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    [NotifyPropertyChangedFor(nameof(HasHint))]
    public partial string Hint { get; set; } = string.Empty;

    /// <summary>
    /// A hint of only whitespace still counts as present.
    /// </summary>
    public bool HasHint => Hint.Length > 0;

    /// <summary>
    /// The tooltip text: where the tab is saved to, with a note when there are unsaved changes.
    /// </summary>
    public string Tip => IsModified ? Path + " (changes not saved)" : Path;

    /// <summary>
    /// What a screen reader should say for the tab as one thing: the title, then the hint after it, then the changed
    /// note.
    /// </summary>
    public string AccessibleName => (HasHint ? Title + " (" + Hint + ")" : Title) + (IsModified ? ", changes not saved" : string.Empty);

    /// <summary>
    /// The identity of the template on disk: the bookmark when it came from one, otherwise the folder and its
    /// name. Null when the template has neither.
    /// </summary>
    public string? FileKey => KeyOf(Bookmark, Folder, Title);

    /// <summary>
    /// One place for the identity, so the same file is never keyed two different ways. Trailing separators are
    /// trimmed from the folder, so a folder given with and without one yields the same key.
    /// </summary>
    public static string? KeyOf(string? bookmark, string? folder, string name)
    {
        // Empty strings count as absent, just as null does.
        if (string.IsNullOrEmpty(bookmark) && string.IsNullOrEmpty(folder))
        {
            return null;
        }
        // A bookmark wins when both are set. The "b:" and "f:" prefixes stop a bookmark key from
        // ever equalling a folder key. Folder "C:\t\" with name "a" gives "f:C:\t/a".
        return !string.IsNullOrEmpty(bookmark)
            ? "b:" + bookmark
            : "f:" + folder!.TrimEnd('/', '\\') + "/" + name;
    }
}
