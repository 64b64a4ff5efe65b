using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Job 13: cut, paste, duplicate, delete, move up and down, wrap and unwrap, on the selection.</summary>
public sealed class ClipboardAndMoveTests
{
    [AvaloniaFact]
    public async Task Move_up_duplicate_and_delete_rearrange_the_flow()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        await model.InsertHeadingCommand.ExecuteAsync(1);

        await model.MoveSelectionUpCommand.ExecuteAsync(null);
        Assert.Matches(@"<flow>\s*<h1>Heading</h1>\s*<text>Start here\.</text>", model.Flow());
        Assert.Equal("Move h1, 1 page", model.StatusText);

        await model.DuplicateSelectionCommand.ExecuteAsync(null);
        Assert.Matches(@"<flow>\s*<h1>Heading</h1>\s*<h1>Heading</h1>\s*<text>Start here\.</text>", model.Flow());

        await model.DeleteSelectionCommand.ExecuteAsync(null);
        Assert.Matches(@"<flow>\s*<h1>Heading</h1>\s*<text>Start here\.</text>\s*</flow>", model.Flow());
    }

    [AvaloniaFact]
    public async Task Wrapping_puts_the_element_in_a_container_and_unwrapping_takes_it_out_again()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        var box = ElementCatalog.Wrappers.First(w => w.Name == "box");

        await model.WrapSelectionCommand.ExecuteAsync(box);
        Assert.Matches(@"<flow>\s*<box>\s*<text>Start here\.</text>\s*</box>", model.Flow());
        Assert.Equal("box", model.SelectedOutlineNode?.Name);

        await model.UnwrapSelectionCommand.ExecuteAsync(null);
        Assert.Matches(@"<flow>\s*<text>Start here\.</text>\s*</flow>", model.Flow());
    }

    [AvaloniaFact]
    public async Task Cut_removes_the_element_and_paste_says_when_the_clipboard_holds_nothing()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        await model.InsertHeadingCommand.ExecuteAsync(1);

        await model.CutSelectionCommand.ExecuteAsync(null);
        Assert.DoesNotContain("<h1>", model.SourceText);

        // The headless host has no window, so its clipboard keeps nothing.
        await model.PasteCommand.ExecuteAsync(null);
        Assert.Equal("The clipboard holds nothing to paste: no AXT element, picture or file.", model.StatusText);
        Assert.DoesNotContain("<h1>", model.SourceText);
    }

    [AvaloniaFact]
    public async Task The_root_stays_the_ends_of_a_flow_do_not_move_out_and_a_contents_list_is_not_duplicated()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("document");
        Assert.False(model.DeleteSelectionCommand.CanExecute(null));
        Assert.False(model.DuplicateSelectionCommand.CanExecute(null));

        model.Select("text");
        Assert.False(model.MoveSelectionUpCommand.CanExecute(null));
        Assert.False(model.MoveSelectionDownCommand.CanExecute(null));

        await model.InsertItemCommand.ExecuteAsync(model.Toolbox.AllItems.First(i => i.Id == "toc"));
        Assert.Equal("toc", model.SelectedOutlineNode?.Name);
        Assert.False(model.DuplicateSelectionCommand.CanExecute(null));
        Assert.True(model.MoveSelectionUpCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task A_copied_paragraph_is_pasted_after_the_selection_and_a_cut_one_moves()
    {
        var window = DesignerHost.CreateWindow(new TestFiles());
        window.Show();
        var model = (MainViewModel)window.DataContext!;
        await model.NewTemplateCommand.ExecuteAsync(null);
        await model.InstalledFontsLoaded;
        model.Select("text");
        await model.InsertHeadingCommand.ExecuteAsync(1);

        model.Select("text");
        await model.CopyElementCommand.ExecuteAsync(null);
        model.Select("h1");
        await model.PasteCommand.ExecuteAsync(null);
        Assert.Matches(@"<flow>\s*<text>Start here\.</text>\s*<h1>Heading</h1>\s*<text>Start here\.</text>\s*</flow>", model.Flow());

        model.Select("h1");
        await model.CutSelectionCommand.ExecuteAsync(null);
        model.Select("text", 1);
        await model.PasteCommand.ExecuteAsync(null);
        Assert.Matches(@"<flow>\s*<text>Start here\.</text>\s*<text>Start here\.</text>\s*<h1>Heading</h1>\s*</flow>", model.Flow());
    }

    [AvaloniaFact]
    public async Task A_paragraph_copied_with_its_style_and_picture_on_another_tab_is_pasted_after_the_selected_paragraph()
    {
        var files = new TestFiles();
        var window = DesignerHost.CreateWindow(files);
        window.Show();
        var model = (MainViewModel)window.DataContext!;
        model.Assets = new Garrarix.Pdf.Designer.Services.FileAssetStore();
        await model.InstalledFontsLoaded;
        var (from, to) = (Directory.CreateTempSubdirectory("designer-paste").FullName, Directory.CreateTempSubdirectory("designer-paste").FullName);
        var red = Convert.FromBase64String(PictureTests.Red);
        var blue = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAD0lEQVR4nGNgYPgPRmAKABf2A/1+6zfzAAAAAElFTkSuQmCC");
        Directory.CreateDirectory(Path.Combine(from, "assets"));
        Directory.CreateDirectory(Path.Combine(to, "assets"));
        File.WriteAllBytes(Path.Combine(from, "assets", "logo.png"), red);
        // Here logo.png and logo-other.png are both other pictures.
        File.WriteAllBytes(Path.Combine(to, "assets", "logo.png"), blue);
        File.WriteAllBytes(Path.Combine(to, "assets", "logo-other.png"), blue);
        try
        {
            files.ToOpen.Enqueue(new Garrarix.Pdf.Designer.Services.OpenedFile("a.axt", System.Text.Encoding.UTF8.GetBytes("""
                <?xml version="1.0" encoding="utf-8"?>
                <document xmlns="urn:garrarix:pdf:template:1" lang="en">
                  <styles><class name="note" size="9"/></styles>
                  <master size="A4" margin="20mm"/>
                  <flow>
                    <text class="note">A note <image src="assets/logo.png"/></text>
                  </flow>
                </document>
                """)) { Folder = from });
            await model.OpenCommand.ExecuteAsync(null);
            model.Select("text");
            await model.CopyElementCommand.ExecuteAsync(null);

            files.ToOpen.Enqueue(new Garrarix.Pdf.Designer.Services.OpenedFile("b.axt", System.Text.Encoding.UTF8.GetBytes("""
                <document xmlns="urn:garrarix:pdf:template:1"><styles><class name="body" size="10"/></styles><master size="A4" margin="20mm"/><flow>
                <text>Start here.</text><image src="assets/logo.png"/><image src="assets/logo-other.png"/></flow></document>
                """)) { Folder = to });
            await model.OpenCommand.ExecuteAsync(null);
            model.Select("text");
            await model.PasteCommand.ExecuteAsync(null);

            Assert.Matches(@"<flow>\s*<text>Start here\.</text>\s*<text class=""note"">A note <image src=""assets/logo-other-2\.png""/></text>", model.Flow());
            Assert.Contains("<class name=\"note\" size=\"9\"/>", model.SourceText);
            Assert.Equal(red, files.Saved[to + "/assets/logo-other-2.png"]);
            Assert.Empty(model.Problems);
        }
        finally
        {
            Directory.Delete(from, true);
            Directory.Delete(to, true);
        }
    }

    [AvaloniaFact]
    public async Task The_pages_keep_the_keyboard_after_the_page_setup_closes_after_a_move_made_in_the_outline_and_after_a_page_added_at_the_end()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        await model.InsertHeadingCommand.ExecuteAsync(1);
        await model.InsertHeadingCommand.ExecuteAsync(2);
        var (window, view) = EditingSteps.Show(model);
        model.OpenPageSetupDialogCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        model.CancelPageSetupDialogCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        Assert.True(model.Palette.IsOpen);
        model.Palette.Close();

        model.Select("text");
        Dispatcher.UIThread.RunJobs();
        view.FindControl<TreeView>("OutlineTree")!.GetVisualDescendants().OfType<TreeViewItem>()
            .Single(row => row.DataContext == model.SelectedOutlineNode).Focus();
        window.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.Alt);
        await model.LastEdit;
        window.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.Alt);
        await model.LastEdit;
        Assert.Matches(@"<flow>\s*<h1>Heading</h1>\s*<h2>Heading</h2>\s*<text>Start here\.</text>\s*</flow>", model.Flow());

        var row = view.FindControl<TreeView>("OutlineTree")!.GetVisualDescendants().OfType<TreeViewItem>().First();
        row.Focus();
        Assert.True(row.IsFocused);
        await model.AddPageAtEndCommand.ExecuteAsync(null);
        Assert.True(view.FindControl<DocumentCanvas>("Canvas")!.IsFocused);
    }

    [AvaloniaFact]
    public async Task Escape_in_the_writing_box_leaves_the_keyboard_on_the_pages_so_Alt_Down_moves_the_paragraph()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        await model.InsertHeadingCommand.ExecuteAsync(1);
        var (window, view) = EditingSteps.Show(model);
        model.Select("text");
        view.FindControl<DocumentCanvas>("Canvas")!.Focus();

        window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("Hello");
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        await model.LastEdit;
        window.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.Alt);
        await model.LastEdit;

        Assert.Matches(@"<flow>\s*<h1>Heading</h1>\s*<text>Hello</text>\s*</flow>", model.Flow());
    }
}
