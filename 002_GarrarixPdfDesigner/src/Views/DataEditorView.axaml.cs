using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>The sample data as JSON, editable, with the fields of the template beside it and its problem shown below.</summary>
public sealed partial class DataEditorView : UserControl
{
    private readonly DispatcherTimer _typingTimer;
    private MainViewModel? Model;
    private bool _settingText;

    public DataEditorView()
    {
        InitializeComponent();
        _typingTimer = new DispatcherTimer(TypingPause, DispatcherPriority.Background, (_, _) => Apply());
        Editor.SyntaxHighlighting = JsonHighlighting(ActualThemeVariant);
        ActualThemeVariantChanged += (_, _) =>
        {
            // Clearing the definition first makes the editor take the colours of the new theme.
            Editor.SyntaxHighlighting = null;
            Editor.SyntaxHighlighting = JsonHighlighting(ActualThemeVariant);
            Editor.TextArea.TextView.Redraw();
        };
        Editor.TextChanged += (_, _) =>
        {
            // Text put in by ShowText is not an edit, so it must not start the timer and send the
            // model's own text back to it.
            if (_settingText) return;
            // Restarting the timer on every change means Apply runs only once typing has paused
            // for TypingPause.
            _typingTimer.Stop();
            _typingTimer.Start();
        };
        Editor.LostFocus += (_, _) => Apply();
        DataContextChanged += (_, _) => Attach(DataContext as MainViewModel);
        FieldTreeView.AddHandler(InputElement.TappedEvent, OnFieldTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        FieldTreeView.AddHandler(InputElement.KeyDownEvent, OnFieldKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>How long typing has to pause before the typed text is read as JSON.</summary>
    internal static readonly TimeSpan TypingPause = TimeSpan.FromMilliseconds(400);

    /// <summary>The field behind a field panel row, or null.</summary>
    public static FieldTreeNode? FieldOf(object? source)
    {
        if (source is not Avalonia.Visual visual) return null;
        // The nearest tree item, and the field it shows when that field can be inserted.
        var item = visual.FindAncestorOfType<TreeViewItem>(true);
        if (item?.DataContext is not FieldTreeNode { CanInsert: true } node) return null;
        // A toggle button (the expander of a branch) opens the branch rather than inserting the field.
        if (visual.FindAncestorOfType<Avalonia.Controls.Primitives.ToggleButton>(true) is not null) return null;
        return node;
    }

    private void OnFieldTapped(object? sender, TappedEventArgs e)
    {
        var node = FieldOf(e.Source);
        if (node is null || Model is not { } m) return;
        e.Handled = true;
        m.InsertFieldNodeCommand.ExecuteAsync(node);
    }

    private void OnFieldKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a plain Enter inserts; Enter with a modifier goes on to the tree.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        if (FieldTreeView.SelectedItem is not FieldTreeNode { CanInsert: true } node) return;
        if (Model is not { } m) return;
        e.Handled = true;
        m.InsertFieldNodeCommand.ExecuteAsync(node);
    }

    /// <summary>The text now in the editor.</summary>
    public string Text => Editor.Text;

    /// <summary>Reads the typed text as the sample data now, when it differs from it.</summary>
    internal void Apply()
    {
        // Stopping here keeps a pending tick from applying the same text again after a focus loss.
        _typingTimer.Stop();
        if (Model is null) return;
        var text = Editor.Text;
        // Equal text is not sent, so text just shown from the model never counts as an edit.
        if (text == Model.SampleDataText) return;
        Model.SetSampleDataTextAsync(text);
    }

    /// <summary>Puts text in the editor, as if typed.</summary>
    internal void Type(string text) => Editor.Text = text;

    private void Attach(MainViewModel? next)
    {
        // Leaving the old model first keeps its later changes from overwriting the editor.
        if (Model is not null) Model.PropertyChanged -= OnModelChanged;
        Model = next;
        if (Model is null) return;
        Model.PropertyChanged += OnModelChanged;
        ShowText(Model.SampleDataText);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.SampleDataText) && Model is not null) ShowText(Model.SampleDataText);
    }

    private void ShowText(string text)
    {
        // Skipping equal text leaves the caret and the text untouched.
        if (Editor.Text == text) return;
        var caret = Editor.CaretOffset;
        _settingText = true;
        try
        {
            Editor.Text = text;
            // The caret keeps its offset where the new text allows it, e.g. offset 50 in a
            // 30-character text becomes 30.
            Editor.CaretOffset = Math.Min(caret, text.Length);
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave later typing ignored.
            _settingText = false;
        }
    }

    /// <summary>
    /// The built-in JSON definition, its named colours set for the given theme variant.
    /// </summary>
    private static IHighlightingDefinition? JsonHighlighting(Avalonia.Styling.ThemeVariant variant)
    {
        var json = HighlightingManager.Instance.GetDefinition("Json");
        // Without a registered JSON definition the editor shows plain text.
        if (json is null) return null;
        var dark = variant == Avalonia.Styling.ThemeVariant.Dark;
        foreach (var color in json.NamedHighlightingColors)
        {
            var hex = color.Name switch
            {
                "FieldName" => dark ? "#8BBDF5" : "#1F5FAD",
                "String" => dark ? "#9FDBAE" : "#1D6B34",
                "Number" => dark ? "#F2B68A" : "#8A3B12",
                "Bool" or "Null" => dark ? "#D2B4F5" : "#6B3FA0",
                "Punctuation" => dark ? "#C9D1DC" : "#3A4250",
                _ => null,
            };
            // Colours with other names keep the definition's own brush.
            if (hex is not null) color.Foreground = new SimpleHighlightingBrush(Avalonia.Media.Color.Parse(hex));
        }
        return json;
    }
}
