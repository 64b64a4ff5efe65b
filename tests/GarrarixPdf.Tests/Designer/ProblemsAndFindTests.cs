/*
 * Covers the problems list with its quick fixes, and find in the source. Problems are made by
 * editing the letter starter with an ordinal string replace, then polling until the list fills,
 * since checking happens after the edit rather than at once. The problem tests drive model
 * commands and check the outline selection, source navigation events and status. The find tests
 * show a real window so the AvaloniaEdit TextEditor and its search panel exist. One of them swaps
 * the motion clock so a panel animation runs only after queued work.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;
using static GarrarixPdf.Tests.Designer.PreviewAndExportTests;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The problems list with its quick fixes, and find in the source.</summary>
public sealed class ProblemsAndFindTests
{
    /// <summary>
    /// The text to replace must be present; if it is missing no problem appears and Until fails.
    /// </summary>
    private static async Task<MainViewModel> WithProblemAsync(string from, string to)
    {
        var model = await LetterAsync(new TestFiles());
        model.EditSource(model.SourceText.Replace(from, to, StringComparison.Ordinal));
        await Until(() => model.ProblemItems.Count > 0);
        return model;
    }

    [AvaloniaFact]
    public async Task A_problem_is_listed_on_its_element_and_its_quick_fix_mends_the_source()
    {
        // "rigth" is a misspelt align value, so the problem belongs to the text element that
        // carries it.
        var model = await WithProblemAsync("align=\"right\"", "align=\"rigth\"");
        var shown = new List<SourceNavigationEventArgs>();
        // Records navigation requests, which a view would answer by scrolling the source.
        model.SourceNavigationRequested += (_, e) => shown.Add(e);

        // Showing the list also opens the outline and selects the element of the problem.
        model.ShowProblemsListCommand.Execute(null);

        var item = Assert.Single(model.ProblemItems);
        Assert.True(model.ShowOutline);
        Assert.Equal("text", model.SelectedOutlineNode?.Name);
        Assert.Equal(16, model.SelectedOutlineNode!.Position.Line);
        Assert.Contains(shown, e => e.Position.Line == 16);
        Assert.EndsWith("Quick fix: Change align to 'right'.", model.StatusText);

        // FirstFix is the fix the status offered. Applying it rewrites the attribute, and the list
        // empties once the source is checked again.
        await model.ApplyQuickFixCommand.ExecuteAsync(item.FirstFix);

        Assert.Contains("align=\"right\"", model.SourceText);
        await Until(() => model.ProblemItems.Count == 0);
        Assert.Contains("Dear Ms Doe,", PageText(model));
    }

    [AvaloniaFact]
    public async Task Show_the_problems_brings_the_source_back_in_place_of_the_data_editor()
    {
        var model = await WithProblemAsync("align=\"right\"", "align=\"rigth\"");
        // The sample data editor takes the source's place; showing the problems must swap the
        // source back in.
        model.EditSampleDataCommand.Execute(null);

        model.ShowProblemsListCommand.Execute(null);

        Assert.False(model.ShowDataEditor);
        Assert.True(model.ShowSource);
    }

    [AvaloniaFact]
    public async Task A_template_that_is_not_well_formed_clears_the_pages_and_points_at_the_line()
    {
        // The missing closing tag yields one error at the line reported for it, and no pages at
        // all.
        var model = await WithProblemAsync("</flow>", "");

        var item = Assert.Single(model.ProblemItems);
        Assert.True(item.IsError);
        Assert.Equal(23, item.Problem.Line);
        Assert.Empty(model.Canvas.Pages);
        Assert.Contains("The template has errors", model.StatusText);
    }

    [AvaloniaFact]
    public async Task Next_and_previous_problem_step_round_the_list()
    {
        // An unknown element name gives one problem; the second edit below adds the misspelt value
        // for two problems on different elements.
        var model = await WithProblemAsync("<text>Jane Doe</text>", "<txt>Jane Doe</txt>");
        model.EditSource(model.SourceText.Replace("align=\"right\"", "align=\"rigth\"", StringComparison.Ordinal));
        await Until(() => model.ProblemItems.Count == 2);
        // Lines are kept in list order so each step can be checked by index.
        var lines = model.ProblemItems.Select(i => i.Problem.Line).ToList();

        // Previous lands on the last problem, Next from there wraps round to the first, and
        // Previous wraps back to the last.
        model.PreviousProblemCommand.Execute(null);
        Assert.Equal(lines[1], model.SelectedOutlineNode?.Position.Line);
        model.NextProblemCommand.Execute(null);
        Assert.Equal(lines[0], model.SelectedOutlineNode?.Position.Line);
        model.PreviousProblemCommand.Execute(null);
        Assert.Equal(lines[1], model.SelectedOutlineNode?.Position.Line);
    }

    [AvaloniaFact]
    public async Task Find_opens_the_source_with_its_search_box()
    {
        var model = DesignerHost.Create(new TestFiles());
        var window = new MainWindow { DataContext = model };
        window.Show();
        // A null parameter makes the default new template.
        await model.NewTemplateCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        model.FindCommand.Execute(null);
        // Layout and queued jobs are flushed so the source view exists and its search panel can
        // open.
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();

        Assert.True(model.ShowSource);
        var editor = Assert.IsType<TextEditor>(window.GetVisualDescendants().OfType<SourceView>().Single().Content);
        Assert.True(editor.SearchPanel.IsOpened);
    }

    /// <summary>Frames a second apart, each after the work already queued, so a panel slides open after
    /// the find that opened it has run, as on a screen.</summary>
    private sealed class LateFrames : IMotionClock
    {
        /// <summary>
        /// Each frame jumps one second past the one before.
        /// </summary>
        private TimeSpan now;

        public bool RequestFrame(Visual host, Action<TimeSpan> onFrame)
        {
            // Posted at Background priority, so the frame runs only after work already queued at
            // higher priority.
            Dispatcher.UIThread.Post(() => onFrame(now += TimeSpan.FromSeconds(1)), DispatcherPriority.Background);
            return true;
        }
    }

    [AvaloniaFact]
    public async Task The_first_find_from_the_design_view_shows_the_search_box_and_the_typed_words_go_into_it()
    {
        var model = await LetterAsync(new TestFiles());
        var (window, view) = EditingSteps.Show(model);
        var editor = Assert.IsType<TextEditor>(view.GetVisualDescendants().OfType<SourceView>().Single().Content);
        // Motion.Clock is static, so finally puts it back to null to keep other tests from using
        // these frames.
        Motion.Clock = new LateFrames();
        try
        {
            model.FindCommand.Execute(null);
            // Runs the find and its posted frames before typing, so the search box has the focus
            // when the text arrives.
            Dispatcher.UIThread.RunJobs();
            window.KeyTextInput("Doe");
        }
        finally
        {
            Motion.Clock = null;
        }

        // The search panel must be attached inside the editor's text area.
        Assert.Same(editor.TextArea, editor.SearchPanel.GetVisualParent());
        Assert.Equal("Doe", editor.SearchPanel.SearchPattern);
        // The typed words went into the search pattern and not into the source, which keeps its
        // original line.
        Assert.Contains("<text>Jane Doe</text>", model.SourceText);
    }
}
