using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The source view: the template's text in an editor. What is typed goes to the model, which
/// renders the preview again; a text the model loads (another document, an edit on the canvas)
/// replaces the editor's text.
/// </summary>
public sealed class SourceView : UserControl
{
    private readonly TextEditor editor;
    private MainViewModel? model;
    private bool loading;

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
        Content = editor;
        DataContextChanged += (_, _) => Follow(DataContext as MainViewModel);
    }

    /// <summary>Opens the editor's search box.</summary>
    public void OpenSearch()
    {
        editor.Focus();
        editor.SearchPanel.Open();
    }

    private void Follow(MainViewModel? next)
    {
        if (model is not null)
        {
            model.PropertyChanged -= OnModelChanged;
        }

        model = next;
        if (model is not null)
        {
            model.PropertyChanged += OnModelChanged;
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
