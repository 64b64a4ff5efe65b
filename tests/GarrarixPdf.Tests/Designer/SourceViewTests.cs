using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using AvaloniaEdit;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;
using static GarrarixPdf.Tests.Designer.PreviewAndExportTests;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The source view and the split view: the template's text beside the pages, both ways.</summary>
public sealed class SourceViewTests
{
    /// <summary>The source view over <paramref name="model"/>, shown in a window, and its editor.</summary>
    private static (Window, TextEditor) ShowSource(MainViewModel model)
    {
        var view = new SourceView { DataContext = model };
        var window = new Window { Content = view };
        window.Show();
        return (window, Assert.IsType<TextEditor>(view.Content));
    }

    [AvaloniaFact]
    public async Task Toggling_the_source_shows_it_beside_the_pages_and_the_source_mode_hides_the_pages()
    {
        var model = await LetterAsync(new TestFiles());
        Assert.Equal(DocumentViewMode.Design, model.ViewMode);

        model.ToggleSourceCommand.Execute(null);
        Assert.Equal(DocumentViewMode.Split, model.ViewMode);
        Assert.True(model.ShowsPages && model.ShowsSourcePane);

        model.SetViewModeCommand.Execute(DocumentViewMode.Source);
        Assert.False(model.ShowsPages);
        Assert.True(model.ShowSource);

        model.ToggleSplitOrientationCommand.Execute(null);
        Assert.Equal(DocumentViewMode.Split, model.ViewMode);
        Assert.True(model.IsSplitVertical);

        model.ToggleSourceCommand.Execute(null);
        Assert.Equal(DocumentViewMode.Design, model.ViewMode);
    }

    [AvaloniaFact]
    public async Task Typing_in_the_source_view_lays_the_pages_out_again()
    {
        var model = await LetterAsync(new TestFiles());
        var (window, editor) = ShowSource(model);
        Assert.Equal(model.SourceText, editor.Text);

        editor.TextArea.Focus();
        editor.Select(editor.Text.IndexOf("Write your letter here.", StringComparison.Ordinal), "Write your letter here.".Length);
        window.KeyTextInput("Thank you for the parcel.");

        await Until(() => PageText(model).Contains("Thank you for the parcel.", StringComparison.Ordinal));
        Assert.Equal(editor.Text, model.SourceText);
        Assert.True(model.IsModified);
    }

    [AvaloniaFact]
    public async Task The_selection_shows_in_the_source_and_the_caret_in_the_source_selects()
    {
        var model = await LetterAsync(new TestFiles());
        var (_, editor) = ShowSource(model);
        var flow = Flow(model);
        var greeting = flow.Children[6];

        model.SelectedOutlineNode = greeting;
        model.ShowSelectionInSourceCommand.Execute(null);

        Assert.True(model.ShowSource);
        Assert.Equal("text", editor.SelectedText);
        Assert.Equal(greeting.Position.Line, editor.TextArea.Caret.Line);

        editor.CaretOffset = editor.Text.IndexOf("Kind regards", StringComparison.Ordinal);
        Assert.Same(flow.Children[8], model.SelectedOutlineNode);
    }

    [AvaloniaFact]
    public async Task Selecting_on_the_page_while_the_data_editor_shows_leaves_the_window_painting()
    {
        var model = await EditingSteps.NewAsync(starter: "invoice");
        model.ReduceMotion = true;
        var editor = Assert.IsType<TextEditor>(EditingSteps.Show(model).View.FindControl<SourceView>("Source")!.Content);
        model.SetViewModeCommand.Execute(DocumentViewMode.Split);
        model.Select("document");
        Render();
        model.EditSampleDataCommand.Execute(null);
        Render();

        var total = model.Select("text", 2);
        Render();
        model.ShowDataEditor = false;
        Render();

        Assert.Equal("text", editor.SelectedText);
        Assert.Equal(total.Position.Line, editor.TextArea.Caret.Line);
    }

    /// <summary>Renders a frame of the shown windows, as the render timer does.</summary>
    private static void Render()
    {
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
    }

    private static OutlineNode Flow(MainViewModel model)
    {
        static IEnumerable<OutlineNode> All(IEnumerable<OutlineNode> nodes) => nodes.SelectMany(n => All(n.Children).Prepend(n));
        return All(model.Outline).Single(n => n.Name == "flow");
    }
}
