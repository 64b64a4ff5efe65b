using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The source view: the template's text in an editor. What is typed goes to the model, which
/// renders the preview again; a text the model loads (another document, an edit on the canvas)
/// replaces the editor's text. The element the model selects is shown selected here, and the caret
/// moved here selects the element around it.
/// </summary>
public sealed class SourceView : UserControl
{
    private readonly TextEditor editor;
    private MainViewModel? model;
    private bool loading;
    private bool navigating;
    private SourceNavigationEventArgs? hiddenNavigation;

    public SourceView()
    {
        editor = new TextEditor
        {
            FontFamily = new FontFamily("monospace"),
            ShowLineNumbers = true,
            WordWrap = false,
        };
        editor.TextChanged += (_, _) =>
        {
            if (!loading)
            {
                model?.EditSource(editor.Text);
            }
        };
        editor.TextArea.Caret.PositionChanged += (_, _) =>
        {
            if (!loading && !navigating)
            {
                model?.SelectFromSource(editor.CaretOffset);
            }
        };
        Content = editor;
        // A selection made while the editor is hidden is shown once it is laid out again.
        LayoutUpdated += (_, _) =>
        {
            if (hiddenNavigation is { } request && IsEffectivelyVisible)
            {
                hiddenNavigation = null;
                OnNavigationRequested(this, request);
            }
        };
        DataContextChanged += (_, _) => Follow(DataContext as MainViewModel);
    }

    /// <summary>Opens the editor's search box; the editor and its text area build it with their
    /// templates, which a source panel that is still opening has not applied yet.</summary>
    public void OpenSearch()
    {
        editor.ApplyTemplate();
        editor.TextArea.ApplyTemplate();
        editor.SearchPanel.Open();
        // The box takes the keyboard after the next layout pass that shows it.
        editor.SearchPanel.LayoutUpdated += FocusSearch;
        editor.SearchPanel.InvalidateArrange();
    }

    /// <summary>Puts the keyboard in the search box once the box is shown.</summary>
    private void FocusSearch(object? sender, EventArgs e)
    {
        if (!editor.SearchPanel.IsEffectivelyVisible) return;
        editor.SearchPanel.LayoutUpdated -= FocusSearch;
        editor.SearchPanel.Reactivate();
    }

    private void Follow(MainViewModel? next)
    {
        if (model is not null)
        {
            model.PropertyChanged -= OnModelChanged;
            model.SourceNavigationRequested -= OnNavigationRequested;
        }

        model = next;
        if (model is not null)
        {
            model.PropertyChanged += OnModelChanged;
            model.SourceNavigationRequested += OnNavigationRequested;
        }

        Load();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SourceText))
        {
            Load();
        }
    }

    /// <summary>Selects the range the model asks for and scrolls it into view; while the editor is hidden (the
    /// data editor or the design view shows), not until it shows, since a hidden editor's lines are not laid out
    /// and its selection layer throws when it renders.</summary>
    private void OnNavigationRequested(object? sender, SourceNavigationEventArgs e)
    {
        if (!IsEffectivelyVisible)
        {
            hiddenNavigation = e;
            return;
        }

        var document = editor.Document;
        if (e.Position.Line < 1 || e.Position.Line > document.LineCount)
        {
            return;
        }

        var line = document.GetLineByNumber(e.Position.Line);
        var offset = line.Offset + Math.Clamp(e.Position.Column - 1, 0, line.Length);
        navigating = true;
        try
        {
            editor.Select(offset, Math.Min(e.Length, document.TextLength - offset));
            editor.ScrollTo(e.Position.Line, e.Position.Column);
        }
        finally
        {
            navigating = false;
        }
    }

    /// <summary>Shows the model's text, unless the editor holds it already (it was typed here).</summary>
    private void Load()
    {
        var text = model?.SourceText ?? string.Empty;
        if (string.Equals(editor.Text, text, StringComparison.Ordinal))
        {
            return;
        }

        loading = true;
        try
        {
            editor.Text = text;
        }
        finally
        {
            loading = false;
        }
    }
}
