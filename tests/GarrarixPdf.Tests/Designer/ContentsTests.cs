using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garrarix.Pdf;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using static GarrarixPdf.Tests.Designer.EditingSteps;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The table of contents, the lists of figures and tables, the chapters and the bookmarks, through the
/// main view model's own commands and read back from the exported PDF.</summary>
public sealed class ContentsTests
{
    private static async Task<byte[]> ExportAsync(MainViewModel vm, TestFiles files)
    {
        files.Saved.Clear();
        await vm.ExportPdfCommand.ExecuteAsync(null);
        return files.Saved["report.pdf"];
    }

    [AvaloniaFact]
    public async Task A_table_of_contents_lists_the_headings_with_their_pages()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files, "report");
        vm.SelectElements([Nodes(vm.Outline).First(n => n.Name == "h1").Position]);

        vm.OpenTableOfContentsDialogCommand.Execute(null);
        await vm.ConfirmContentsDialogCommand.ExecuteAsync(null);

        Assert.Equal("Insert table of contents, 1 page", vm.StatusText);
        Assert.Contains("<h1>Report</h1>\n    <toc/>", vm.SourceText);
        using var pdf = PdfFile.Open(await ExportAsync(vm, files));
        var text = PdfExtractor.ExtractText(pdf).ReplaceLineEndings("\n");
        Assert.Contains("Report\nContents\nReport . . ", text);
        foreach (var heading in new[] { "Report", "Figures", "Notes" })
        {
            Assert.Matches(new Regex("^" + heading + "( \\.)+ 1$", RegexOptions.Multiline), text);
        }
    }

    [AvaloniaFact]
    public async Task The_dialog_opened_on_a_table_of_contents_changes_it_in_place()
    {
        var vm = await NewAsync(new TestFiles(), "report");
        vm.OpenTableOfContentsDialogCommand.Execute(null);
        await vm.ConfirmContentsDialogCommand.ExecuteAsync(null);
        vm.SelectElements([Nodes(vm.Outline).Single(n => n.Name == "toc").Position]);

        vm.OpenTableOfContentsDialogCommand.Execute(null);
        Assert.True(vm.ContentsDialog.IsEditing);
        vm.ContentsDialog.DepthIndex = 0;
        await vm.ConfirmContentsDialogCommand.ExecuteAsync(null);

        Assert.Equal("Change the table of contents, 1 page", vm.StatusText);
        Assert.Contains("<toc depth=\"1\"/>", vm.SourceText);
        Assert.Single(Nodes(vm.Outline), n => n.Name == "toc");
    }

    [AvaloniaFact]
    public async Task The_contents_dialog_writes_its_levels_and_title_and_opens_on_them_again()
    {
        var vm = await NewAsync(new TestFiles(), "report");
        var view = EditingSteps.Show(vm).View;
        var dialog = view.FindControl<Panel>("ContentsDialogLayer")!.GetVisualDescendants();
        var depth = view.FindControl<ComboBox>("TocDepthPicker")!;
        var title = dialog.OfType<TextBox>().Single();

        vm.OpenTableOfContentsDialogCommand.Execute(null);
        depth.SelectedIndex = 1;
        title.Text = "Inhalt";
        Click(dialog.OfType<Button>().Single(b => b.Content is "Insert"));
        await vm.LastEdit;
        vm.SelectElements([Nodes(vm.Outline).Single(n => n.Name == "toc").Position]);
        vm.OpenTableOfContentsDialogCommand.Execute(null);

        Assert.Contains("<toc depth=\"2\" title=\"Inhalt\"/>", vm.SourceText);
        Assert.Equal("Levels 1 to 2", depth.SelectionBoxItem);
        Assert.Equal("Inhalt", title.Text);
    }

    [AvaloniaFact]
    public async Task The_chapters_follow_the_headings_and_lead_to_them()
    {
        var vm = await NewAsync(new TestFiles(), "report");

        Assert.Equal(["Report"], vm.Chapters.Select(c => c.Title));
        Assert.Equal(["Figures", "Notes"], vm.Chapters[0].Children.Select(c => c.Title));
        var notes = vm.Chapters[0].Children[1];
        Assert.Equal(1, notes.PageNumber);

        vm.GoToChapter(notes);

        Assert.Equal(notes.Position, vm.SelectedOutlineNode?.Position);
        Assert.Same(notes, vm.SelectedChapter);
    }

    [AvaloniaFact]
    public async Task The_bookmark_depth_decides_which_headings_the_pdf_bookmarks()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files, "report");
        using (var all = PdfDocument.Open(await ExportAsync(vm, files)))
        {
            Assert.Equal(["Report", "Figures", "Notes"], all.Outline.All().Select(i => i.Title));
        }

        vm.BookmarkDepthIndex = 0;
        await vm.LastEdit;

        Assert.Equal("Set the bookmarks, 1 page", vm.StatusText);
        Assert.Contains("bookmarks=\"1\"", vm.SourceText);
        using var top = PdfDocument.Open(await ExportAsync(vm, files));
        Assert.Equal(["Report"], top.Outline.All().Select(i => i.Title));
    }

    [AvaloniaFact]
    public void The_Document_menu_shows_the_key_of_Bookmarks_and_chapters()
    {
        var menu = EditingSteps.Show(DesignerHost.Create(new TestFiles())).View.FindControl<Menu>("MainMenu")!;

        var document = menu.Items.OfType<MenuItem>().Single(i => i.Header is "_Document");
        var chapters = document.Items.OfType<MenuItem>().Single(i => i.Header is "_Bookmarks and chapters");

        Assert.Equal("Ctrl+Shift+4", chapters.InputGesture!.ToString("p", null));
    }
}
