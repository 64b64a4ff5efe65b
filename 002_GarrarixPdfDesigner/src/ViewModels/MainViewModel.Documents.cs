using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The open document's small helpers: closing it when its last tab goes, the folder hint of a
/// tab, the edit problem, the toolbox's fields and the selection from the editor.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Why the template cannot be edited, or null when it can.</summary>
    public string? EditProblem => editProblem;

    /// <summary>Raised for the view to put the keyboard focus on the pages.</summary>
    public event EventHandler? CanvasFocusRequested;

    private void FocusCanvas() => CanvasFocusRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Lets the document go once its last tab is closed: the pages, the source, the data
    /// and the undo history empty, and the start page shows again.</summary>
    private void CloseDocumentNow()
    {
        ClearActiveDocument();
        document = null;
        data = null;
        editor = null;
        savedSource = null;
        editProblem = null;
        editorDocumentName = string.Empty;
        ForgetSchema();
        CurrentFile = null;
        IsModified = false;
        Problems.Clear();
        Canvas.Load([]);
        ShowSourceText(null);
        ShowRecords(-1);
        OnEditStateChanged();
        OnPropertyChanged(nameof(HasDocument));
        OnPropertyChanged(nameof(DocumentTitle));
    }

    /// <summary>The name of a tab's folder, the hint that tells two tabs of one title apart; empty for none.</summary>
    private static string Normalized(string? folder) =>
        string.IsNullOrWhiteSpace(folder)
            ? string.Empty
            : Path.GetFileName(Path.TrimEndingDirectorySeparator(folder.Trim().Replace('\\', '/')).TrimEnd('/'));

    /// <summary>The first node of that name in the outline, depth first; null for none.</summary>
    private static OutlineNode? OutlineNodeNamed(IEnumerable<OutlineNode> nodes, string name)
    {
        foreach (OutlineNode node in nodes)
        {
            if (node.Name == name)
            {
                return node;
            }

            if (OutlineNodeNamed(node.Children, name) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>Hands the toolbox the fields the data offers, and lets it weigh again which
    /// items can go in now.</summary>
    private void RefreshToolbox()
    {
        Toolbox.SetFields(DataFields().Where(field => !field.IsList)
            .Select(field => new FieldChoice(field.Path, field.Sample.Length > 0 ? "Sample: " + field.Sample : string.Empty)));
        Toolbox.UpdateAvailability();
    }

    /// <summary>The edit under a label that says what it did, as the status and undo step show it.</summary>
    private static EditResult? WithStatus(EditResult? result, string status) => Relabel(result, status);

    /// <summary>Selects the element at a position in the outline; with <paramref name="followPreview"/>
    /// the pages scroll to it.</summary>
    private void SelectEditorPosition(SourcePosition position, bool followPreview)
    {
        bool before = selectingFromCanvas;
        selectingFromCanvas = !followPreview;
        try
        {
            Select(position);
        }
        finally
        {
            selectingFromCanvas = before;
        }
    }

    /// <summary>
    /// Opens the dialog of a table of contents or a list of figures, tables, equations or
    /// listings: on the selected one of that kind to change it, else to insert a new one.
    /// </summary>
    private void OpenContentsDialog(ContentsKind kind)
    {
        contentsTarget = null;
        if (SelectedOutlineNode is { } selected && editor?.ElementAt(selected.Position) is { } element
            && ContentsOptions.From(element) is { } existing && existing.Kind == kind)
        {
            contentsTarget = selected.Position;
            ContentsDialog.Open(existing, editing: true);
            return;
        }

        ContentsDialog.Open(new ContentsOptions(kind), editing: false);
    }
}
