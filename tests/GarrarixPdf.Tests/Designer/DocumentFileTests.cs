using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The file jobs of the designer, through the main view model as the app builds it: a new template
/// from a blank, a starter or a sample, opening a template file, a recent file or a dropped file, and saving.
/// The open picker takes .axt and .xml alike; both go the same way once read.</summary>
public sealed class DocumentFileTests
{
    private static byte[] Template(string words) => Encoding.UTF8.GetBytes(
        "<?xml version=\"1.0\"?>\n<document xmlns=\"urn:garrarix:pdf:template:1\"><master size=\"A4\" margin=\"20mm\"/><flow><text>"
        + words + "</text></flow></document>\n");

    /// <summary>Waits for the pages: a layout the command started may still be running when it returns.</summary>
    private static async Task LaidOutAsync(MainViewModel model)
    {
        for (int i = 0; i < 500 && (model.IsBusy || model.Canvas.Pages.Count == 0); i++)
        {
            await Task.Delay(10);
        }
        Assert.NotEmpty(model.Canvas.Pages);
    }

    private static async Task<MainViewModel> OpenedAsync(TestFiles files, string name, string words, string folder = "/docs")
    {
        var model = DesignerHost.Create(files);
        files.ToOpen.Enqueue(new OpenedFile(name, Template(words)) { Folder = folder, Bookmark = folder + "/" + name });
        await model.OpenCommand.ExecuteAsync(null);
        return model;
    }

    [AvaloniaFact]
    public async Task A_new_blank_template_opens_in_its_own_tab_with_its_pages_laid_out()
    {
        var model = DesignerHost.Create(new TestFiles());

        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);

        var tab = Assert.Single(model.Tabs);
        Assert.Same(tab, model.ActiveTab);
        Assert.Contains("<text>Start here.</text>", model.SourceText);
        await LaidOutAsync(model);
        Assert.False(model.IsModified);
        Assert.StartsWith("New template: Blank A4", model.StatusText);
    }

    [AvaloniaFact]
    public async Task A_sample_brings_its_data_and_is_saved_under_a_name_the_user_chooses()
    {
        var files = new TestFiles();
        var model = DesignerHost.Create(files);

        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Samples.First(s => s.Id == "data-sheet"));

        await LaidOutAsync(model);
        Assert.NotEmpty(model.SampleDataText);
        Assert.Equal("data-sheet.axt (sample, not saved)", model.ActiveTab!.Path);

        await model.SaveCommand.ExecuteAsync(null);

        var saved = Assert.Single(files.Saved);
        Assert.Equal("data-sheet.axt", saved.Key);
        Assert.Equal(model.SourceText, Encoding.UTF8.GetString(saved.Value));
    }

    [AvaloniaFact]
    public async Task An_opened_template_shows_its_source_and_pages_and_joins_the_recent_files()
    {
        var model = await OpenedAsync(new TestFiles(), "letter.axt", "Dear reader");

        Assert.Contains("Dear reader", model.SourceText);
        await LaidOutAsync(model);
        Assert.StartsWith("Opened letter.axt", model.StatusText);
        Assert.Equal("letter.axt", Assert.Single(model.RecentFiles).Name);
    }

    [AvaloniaFact]
    public async Task Opening_a_file_that_is_open_shows_its_tab_instead_of_a_second_copy()
    {
        var files = new TestFiles();
        var model = await OpenedAsync(files, "letter.axt", "Dear reader");

        files.ToOpen.Enqueue(new OpenedFile("letter.axt", Template("Dear reader")) { Folder = "/docs", Bookmark = "/docs/letter.axt" });
        await model.OpenCommand.ExecuteAsync(null);

        Assert.Single(model.Tabs);
        Assert.Equal("letter.axt is open already: showing its tab", model.StatusText);
    }

    [AvaloniaFact]
    public async Task A_recent_file_opens_again_and_one_that_is_gone_leaves_the_list()
    {
        var files = new TestFiles();
        var model = await OpenedAsync(files, "letter.axt", "Dear reader");
        files.Saved["/docs/letter.axt"] = Template("Dear reader, again");
        await model.CloseTemplateCommand.ExecuteAsync(null);
        Assert.Empty(model.Tabs);

        await model.OpenRecentCommand.ExecuteAsync(model.RecentFiles[0]);

        Assert.Contains("Dear reader, again", model.SourceText);

        files.Saved.Clear();
        await model.CloseTemplateCommand.ExecuteAsync(null);
        await model.OpenRecentCommand.ExecuteAsync(model.RecentFiles[0]);

        Assert.Empty(model.RecentFiles);
        Assert.Empty(model.Tabs);
    }

    [AvaloniaFact]
    public async Task A_dropped_template_opens_and_other_drops_are_explained()
    {
        var model = DesignerHost.Create(new TestFiles());

        await model.DropFilesAsync([new OpenedFile("data.json", Encoding.UTF8.GetBytes("{}"))], null, false);
        Assert.Equal("Open or create a template first, then drop its sample data.", model.StatusText);

        await model.DropFilesAsync([new OpenedFile("empty.axt", [])], null, false);
        Assert.Equal("Cannot open empty.axt: the file cannot be read.", model.StatusText);
        Assert.Empty(model.Tabs);

        await model.DropFilesAsync([new OpenedFile("notes.txt", Encoding.UTF8.GetBytes("notes")), new OpenedFile("dropped.axt", Template("Dropped in"))], null, false);
        Assert.Equal("dropped.axt", Assert.Single(model.Tabs).Title);
        Assert.Contains("Dropped in", model.SourceText);
    }

    [AvaloniaFact]
    public async Task Save_writes_back_to_the_file_and_save_as_to_a_new_name()
    {
        var files = new TestFiles();
        var model = await OpenedAsync(files, "letter.axt", "Dear reader");
        model.EditSource(model.SourceText.Replace("Dear reader", "Dear customer", StringComparison.Ordinal));
        Assert.True(model.IsModified);

        await model.SaveCommand.ExecuteAsync(null);

        Assert.Contains("Dear customer", Encoding.UTF8.GetString(files.Saved["/docs/letter.axt"]));
        Assert.False(model.IsModified);
        Assert.StartsWith("Saved letter.axt", model.StatusText);

        await model.SaveAsCommand.ExecuteAsync(null);

        Assert.Contains("Dear customer", Encoding.UTF8.GetString(files.Saved["letter.axt"]));
        Assert.Equal(2, files.Saved.Count);
    }

    [AvaloniaFact]
    public async Task A_new_template_saved_once_takes_the_name_it_was_saved_under()
    {
        var files = new TestFiles();
        var model = DesignerHost.Create(files);
        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);

        await model.SaveCommand.ExecuteAsync(null);
        await model.SaveCommand.ExecuteAsync(null);

        Assert.Single(files.Saved);
        Assert.Equal("Untitled.axt", model.ActiveTab!.Title);
        Assert.Equal("Untitled.axt", model.ActiveTab.Path);
    }

    [AvaloniaFact]
    public async Task The_file_keys_open_save_save_as_export_and_close_the_template()
    {
        var files = new TestFiles();
        var model = await OpenedAsync(files, "letter.axt", "Dear reader");
        var (window, view) = EditingSteps.Show(model);
        view.FindControl<Slider>("ZoomSlider")!.Focus();
        async Task Press(PhysicalKey key, RawInputModifiers modifiers, Func<bool> done)
        {
            window.KeyPressQwerty(key, modifiers);
            await PreviewAndExportTests.Until(done);
        }

        files.ToOpen.Enqueue(new OpenedFile("memo.axt", Template("A memo")) { Folder = "/docs", Bookmark = "/docs/memo.axt" });
        await Press(PhysicalKey.O, RawInputModifiers.Control, () => model.Tabs.Count == 2);
        await Press(PhysicalKey.S, RawInputModifiers.Control, () => files.Saved.ContainsKey("/docs/memo.axt"));
        await Press(PhysicalKey.S, RawInputModifiers.Control | RawInputModifiers.Shift, () => files.Saved.ContainsKey("memo.axt"));
        await Press(PhysicalKey.E, RawInputModifiers.Control | RawInputModifiers.Shift, () => files.Saved.Keys.Any(k => k.EndsWith(".pdf")));
        await Press(PhysicalKey.W, RawInputModifiers.Control, () => model.Tabs.Count == 1);
    }

    [AvaloniaFact]
    public async Task A_click_on_New_opens_the_blanks_and_starters_and_the_one_chosen_opens_in_a_tab()
    {
        var model = DesignerHost.Create(new TestFiles());
        var view = EditingSteps.Show(model).View;
        var menu = view.FindControl<ContextMenu>("NewMenu")!;

        EditingSteps.Click(view.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "New"));

        Assert.True(menu.IsOpen);
        var starter = MainViewModel.Starters[0];
        menu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == starter.Title).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await PreviewAndExportTests.Until(() => model.Tabs.Count == 1);
        Assert.StartsWith("New template: " + starter.Title, model.StatusText);
    }
}
