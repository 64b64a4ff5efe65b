using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The document tabs, and what outlives a run: the session the next start reopens, the prompt for
/// unsaved changes on exit, and the draft of edits that were never saved. A second run is a second model
/// over the same settings store.</summary>
public sealed class TabsAndSessionTests
{
    private readonly TestFiles files = new();
    private readonly InMemorySettingsStore store = new();

    private static byte[] Template(string words) => Encoding.UTF8.GetBytes(
        "<?xml version=\"1.0\"?>\n<document xmlns=\"urn:garrarix:pdf:template:1\"><master size=\"A4\" margin=\"20mm\"/><flow><text>"
        + words + "</text></flow></document>\n");

    /// <summary>The designer of one run, over this test's files and settings.</summary>
    private MainViewModel Run(Action<string>? reveal = null)
        => DesignerHost.Create(files, platform => platform with { Settings = store, RevealFile = reveal });

    /// <summary>Opens a file that lives in /docs, as the open picker hands it over.</summary>
    private async Task OpenAsync(MainViewModel model, string name)
    {
        files.Saved["/docs/" + name] = Template("This is " + name);
        files.ToOpen.Enqueue(new OpenedFile(name, files.Saved["/docs/" + name]) { Folder = "/docs", Bookmark = "/docs/" + name });
        await model.OpenCommand.ExecuteAsync(null);
    }

    private static void Type(MainViewModel model, string from, string to)
        => model.EditSource(model.SourceText.Replace(from, to, StringComparison.Ordinal));

    [AvaloniaFact]
    public async Task Switching_tabs_steps_round_and_keeps_each_tabs_unsaved_edits()
    {
        var model = Run();
        await OpenAsync(model, "a.axt");
        await OpenAsync(model, "b.axt");
        Type(model, "This is b.axt", "Edited b");

        await model.NextTabCommand.ExecuteAsync(null);

        Assert.Equal("a.axt", model.ActiveTab!.Title);
        Assert.Contains("This is a.axt", model.SourceText);
        Assert.False(model.IsModified);
        Assert.True(model.Tabs[1].IsModified);

        await model.PreviousTabCommand.ExecuteAsync(null);

        Assert.Equal("b.axt", model.ActiveTab!.Title);
        Assert.Contains("Edited b", model.SourceText);
        Assert.True(model.IsModified);
    }

    [AvaloniaFact]
    public async Task Closing_a_tab_with_unsaved_changes_asks_first()
    {
        var model = Run();
        await OpenAsync(model, "a.axt");
        await OpenAsync(model, "b.axt");
        Type(model, "This is b.axt", "Edited b");

        var closing = model.CloseTabAsync(model.ActiveTab);
        Assert.True(model.IsSavePromptOpen);
        Assert.Equal("Save the changes to b.axt?", model.SavePromptText);
        model.SavePromptCancelCommand.Execute(null);

        Assert.False(await closing);
        Assert.Equal(2, model.Tabs.Count);

        closing = model.CloseTabAsync(model.ActiveTab);
        model.SavePromptSaveCommand.Execute(null);

        Assert.True(await closing);
        Assert.Contains("Edited b", Encoding.UTF8.GetString(files.Saved["/docs/b.axt"]));
        Assert.Equal("a.axt", Assert.Single(model.Tabs).Title);
        Assert.Contains("This is a.axt", model.SourceText);
    }

    [AvaloniaFact]
    public async Task Close_others_keeps_one_tab_and_close_all_stops_where_the_user_keeps_editing()
    {
        var model = Run();
        await OpenAsync(model, "a.axt");
        await OpenAsync(model, "b.axt");
        await OpenAsync(model, "c.axt");

        await model.CloseOtherTabsCommand.ExecuteAsync(model.Tabs[1]);

        Assert.Equal("b.axt", Assert.Single(model.Tabs).Title);
        Assert.Contains("This is b.axt", model.SourceText);

        await OpenAsync(model, "c.axt");
        Type(model, "This is c.axt", "Edited c");
        var closing = model.CloseAllTabsCommand.ExecuteAsync(null);
        model.SavePromptCancelCommand.Execute(null);
        await closing;

        Assert.Equal("c.axt", Assert.Single(model.Tabs).Title);

        closing = model.CloseAllTabsCommand.ExecuteAsync(null);
        model.SavePromptDiscardCommand.Execute(null);
        await closing;

        Assert.Empty(model.Tabs);
        Assert.False(model.HasDocument);
    }

    [AvaloniaFact]
    public async Task A_tab_copies_its_path_and_shows_its_file_once_it_has_a_folder()
    {
        var revealed = new List<string>();
        var model = Run(revealed.Add);
        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);

        model.RevealTabCommand.Execute(null);

        Assert.Empty(revealed);
        Assert.Equal("Untitled.axt has no folder yet. Save it first.", model.StatusText);

        await OpenAsync(model, "letter.axt");
        await model.CopyTabPathCommand.ExecuteAsync(null);
        model.RevealTabCommand.Execute(null);

        Assert.Equal("Copied the path " + Path.Combine("/docs", "letter.axt"), model.StatusText);
        Assert.Equal([Path.Combine("/docs", "letter.axt")], revealed);
    }

    [AvaloniaFact]
    public async Task The_desktop_start_can_reveal_a_file_and_the_tab_menu_offers_it()
    {
        // The desktop's opener is handed in, not run: the menu only looks whether there is one.
        var model = Run(Program.Desktop(DesignerStartup.None).RevealFile);
        var window = new MainWindow { DataContext = model };
        window.Show();
        await OpenAsync(model, "letter.axt");
        Dispatcher.UIThread.RunJobs();

        window.GetVisualDescendants().OfType<DocumentTabHeader>().Single().Focus();
        window.KeyPressQwerty(PhysicalKey.F10, RawInputModifiers.Shift);

        var reveal = window.GetVisualDescendants().OfType<MainView>().Single().TabMenu!.Items.OfType<MenuItem>()
            .Single(i => i.Header is "_Reveal in the file manager");
        Assert.True(reveal.IsEnabled);
    }

    [AvaloniaFact]
    public async Task The_next_run_reopens_the_tabs_of_the_last_with_unsaved_work_and_the_active_tab()
    {
        var first = Run();
        await OpenAsync(first, "letter.axt");
        await first.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);
        Type(first, "Start here.", "Never saved");
        await first.ActivateTabAsync(first.Tabs[0]);
        first.SaveSession();

        var next = Run();
        await next.RestoreSessionAsync();

        // The test's file service names a file reopened by its bookmark after the bookmark.
        Assert.Equal(["/docs/letter.axt", "Untitled.axt"], next.Tabs.Select(t => t.Title));
        Assert.Same(next.Tabs[0], next.ActiveTab);
        Assert.Equal("Opened 2 templates of the last session", next.StatusText);
        await next.NextTabCommand.ExecuteAsync(null);
        Assert.Contains("Never saved", next.SourceText);
        Assert.True(next.IsModified);
    }

    [AvaloniaFact]
    public async Task A_template_named_at_start_that_the_session_reopened_is_not_opened_twice()
    {
        var first = Run();
        await first.StartAsync(new DesignerStartup("letter", null));
        Assert.Equal("letter.axt", Assert.Single(first.Tabs).Title);

        var next = Run();
        await next.RestoreSessionAsync();
        await next.StartAsync(new DesignerStartup("letter", null));

        Assert.Single(next.Tabs);
    }

    [AvaloniaFact]
    public async Task A_file_named_on_the_command_line_opens_once_even_beside_its_tab_reopened_by_bookmark_and_a_missing_one_is_reported()
    {
        var folder = Directory.CreateTempSubdirectory("garrarix-start-");
        try
        {
            var path = Path.Combine(folder.FullName, "letter.axt");
            File.WriteAllBytes(path, Template("From the command line"));
            var model = Run();

            await model.StartAsync(DesignerStartup.FromArguments([path]));
            await model.StartAsync(DesignerStartup.FromArguments([path]));

            Assert.Equal("letter.axt", Assert.Single(model.Tabs).Title);
            Assert.Contains("From the command line", model.SourceText);

            var missing = Path.Combine(folder.FullName, "gone.axt");
            await model.StartAsync(DesignerStartup.FromArguments([missing]));

            Assert.StartsWith("Cannot open " + missing + ": ", model.StatusText);
            Assert.Single(model.Tabs);

            // As the desktop's file service reads a file of the last session back by its bookmark: with its folder.
            var next = Run();
            files.ToOpen.Enqueue(new OpenedFile("letter.axt", File.ReadAllBytes(path)) { Folder = folder.FullName, Bookmark = "bookmark:letter" });
            await next.OpenCommand.ExecuteAsync(null);
            await next.StartAsync(DesignerStartup.FromArguments([path]));

            Assert.Single(next.Tabs);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task On_exit_each_unsaved_tab_is_asked_about_and_a_discarded_one_is_not_reopened_nor_its_draft_offered()
    {
        var first = Run();
        await OpenAsync(first, "letter.axt");
        await first.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);
        Type(first, "Start here.", "Thrown away");
        Assert.True(first.HasUnsavedTabs);
        for (int i = 0; i < 300 && store.GetValue(DraftStore.DraftKey) is null; i++)
        {
            await Task.Delay(10);
        }

        var exit = first.ConfirmExitAsync();
        Assert.Equal("Save the changes to Untitled.axt?", first.SavePromptText);
        first.SavePromptCancelCommand.Execute(null);
        Assert.False(await exit);

        exit = first.ConfirmExitAsync();
        first.SavePromptDiscardCommand.Execute(null);
        Assert.True(await exit);

        var next = Run();
        await next.RestoreSessionAsync();
        Assert.Equal("/docs/letter.axt", Assert.Single(next.Tabs).Title);
        Assert.False(next.HasDraft);
    }

    [AvaloniaFact]
    public async Task Edits_never_saved_are_offered_as_a_draft_in_each_next_run_until_discarded()
    {
        var first = Run();
        await first.NewTemplateCommand.ExecuteAsync(MainViewModel.Starters.First(s => s.Id == "invoice"));
        Type(first, "</flow>", "<text>Kept as a draft</text></flow>");
        for (int i = 0; i < 300 && store.GetValue(DraftStore.DraftKey) is null; i++)
        {
            await Task.Delay(10);
        }

        var next = Run();
        Assert.True(next.HasDraft);
        Assert.Equal("invoice.axt", next.DraftTitle);

        await next.RestoreDraftCommand.ExecuteAsync(null);

        Assert.Contains("Kept as a draft", next.SourceText);
        Assert.True(next.IsModified);
        Assert.NotEmpty(next.SampleDataText);
        Assert.False(next.HasDraft);

        var third = Run();
        Assert.True(third.HasDraft);
        third.DiscardDraftCommand.Execute(null);
        Assert.False(Run().HasDraft);
    }
}
