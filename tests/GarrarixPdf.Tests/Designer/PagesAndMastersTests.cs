using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;
using Garrarix.Pdf.Extract;
using static GarrarixPdf.Tests.Designer.EditingSteps;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Pages, sections, page setup, page breaks, and master pages with their headers and footers, through
/// the main view model's own commands.</summary>
public sealed class PagesAndMastersTests
{
    [AvaloniaFact]
    public async Task Adding_a_page_at_the_end_adds_a_page_of_the_same_setup()
    {
        var vm = await NewAsync(new TestFiles());
        Assert.Equal(1, vm.Canvas.PageCount);

        await vm.AddPageAtEndCommand.ExecuteAsync(null);

        Assert.Equal("Add a page, 2 pages", vm.StatusText);
        Assert.Equal(2, vm.PageItems.Count);
        Assert.Contains("</flow>\n  <page size=\"A4\" margin=\"20mm\">\n    <text></text>\n  </page>\n</document>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task Adding_a_page_next_to_the_current_one_puts_it_after_that_page_ready_to_type_in()
    {
        var vm = await NewAsync(new TestFiles());
        await vm.AddPageAtEndCommand.ExecuteAsync(null);
        vm.SelectPageCommand.Execute(vm.PageItems[^1]);

        await vm.AddPageCommand.ExecuteAsync(null);

        Assert.Equal("Page inserted - type the text for it", vm.StatusText);
        Assert.Equal(3, vm.Canvas.PageCount);
        var pages = Nodes(vm.Outline).Where(n => n.Name == "page").ToList();
        Assert.Equal(2, pages.Count);
        Assert.Same(pages[1].Children.Single(), vm.SelectedOutlineNode);
    }

    [AvaloniaFact]
    public async Task A_page_break_after_a_block_moves_what_follows_to_a_new_page()
    {
        var vm = await NewAsync(new TestFiles(), "report");
        vm.SelectElements([Nodes(vm.Outline).First(n => n.Name == "table").Position]);

        await vm.InsertPageBreakCommand.ExecuteAsync(null);

        Assert.Equal("Insert a page break, 2 pages", vm.StatusText);
        Assert.Contains("</table>\n    <page-break/>\n    <h2>Notes</h2>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task A_page_break_right_after_another_becomes_a_blank_page()
    {
        var vm = await NewAsync(new TestFiles(), "report");
        vm.SelectElements([Nodes(vm.Outline).First(n => n.Name == "table").Position]);
        await vm.InsertPageBreakCommand.ExecuteAsync(null);
        vm.SelectElements([Nodes(vm.Outline).Single(n => n.Name == "page-break").Position]);

        await vm.InsertPageBreakCommand.ExecuteAsync(null);

        Assert.Equal("Insert a blank page: the page was still empty, so a page break would add no page.", vm.StatusText);
        Assert.Contains("</table>\n    <page-break/>\n    <blank-page/>\n    <h2>Notes</h2>", vm.SourceText);
        Assert.Equal(3, vm.Canvas.PageCount);
    }

    [AvaloniaFact]
    public async Task Landscape_orientation_turns_the_pages()
    {
        var vm = await NewAsync(new TestFiles());

        await vm.SetOrientationCommand.ExecuteAsync("landscape");

        Assert.Equal("Set the page size to A4 landscape, 1 page", vm.StatusText);
        var page = vm.Canvas.Pages.Single().Scene;
        Assert.True(page.Width > page.Height, $"{page.Width} x {page.Height}");
        Assert.Equal(842, page.Width, 0);
    }

    [AvaloniaFact]
    public async Task A_header_made_on_the_master_page_repeats_with_its_page_number_on_every_page()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files, "report");
        vm.SelectElements([Nodes(vm.Outline).First(n => n.Name == "table").Position]);
        await vm.InsertPageBreakCommand.ExecuteAsync(null);

        await vm.EditPageMasterAreaCommand.ExecuteAsync("header");
        await vm.InsertPageFieldCommand.ExecuteAsync(PageField.NumberKey);

        Assert.Contains("<master size=\"A4\" margin=\"20mm\">\n    <header>\n      <text>{page.number}</text>\n    </header>", vm.SourceText);
        await vm.ExportPdfCommand.ExecuteAsync(null);
        using var pdf = PdfFile.Open(files.Saved["report.pdf"]);
        var pages = new PdfExtractor(pdf);
        Assert.Equal(2, pages.PageCount);
        Assert.StartsWith("1\nReport\n", pages.GetPage(0).GetText().ReplaceLineEndings("\n"));
        Assert.StartsWith("2\nNotes\n", pages.GetPage(1).GetText().ReplaceLineEndings("\n"));
    }

    [AvaloniaFact]
    public async Task A_landscape_section_break_turns_only_the_pages_after_it()
    {
        var vm = await NewAsync(new TestFiles(), "report");
        vm.SelectElements([Nodes(vm.Outline).First(n => n.Name == "table").Position]);

        await vm.InsertSectionBreakCommand.ExecuteAsync("landscape");

        Assert.Equal("Insert a section break, 2 pages", vm.StatusText);
        Assert.Contains("<master size=\"A4 landscape\" margin=\"20mm\" name=\"section-2\">", vm.SourceText);
        Assert.Contains("</table>\n    <page-break master=\"section-2\"/>\n    <h2>Notes</h2>", vm.SourceText);
        Assert.Equal([false, true], vm.Canvas.Pages.Select(p => p.Scene.Width > p.Scene.Height));
    }

    [AvaloniaFact]
    public async Task The_page_setup_dialog_applies_its_margins_and_columns_and_refuses_what_is_not_a_length()
    {
        var vm = await NewAsync(new TestFiles());
        vm.OpenPageSetupDialogCommand.Execute(null);
        var dialog = vm.PageSetupDialog;
        Assert.True(dialog.IsOpen);
        Assert.Equal("20mm", dialog.MarginLeft);

        dialog.MarginLeft = "wide";
        await vm.ConfirmPageSetupDialogCommand.ExecuteAsync(null);
        Assert.True(dialog.IsOpen);
        Assert.Equal("The left margin is not a length. Write a length such as 20mm, 2cm, 1in or 36pt.", dialog.Error);

        dialog.MarginLeft = "30mm";
        dialog.ColumnIndex = 1;
        await vm.ConfirmPageSetupDialogCommand.ExecuteAsync(null);

        Assert.False(dialog.IsOpen);
        Assert.Equal("Set up the section, 1 page", vm.StatusText);
        Assert.Contains("<master size=\"A4\" margin=\"20mm 20mm 20mm 30mm\"/>", vm.SourceText);
        Assert.Contains("<flow>\n    <columns count=\"2\">\n      <text>Start here.</text>\n    </columns>\n  </flow>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task The_page_setup_card_turns_the_invoice_to_letter_landscape_in_two_columns_and_shows_why_it_refuses_a_margin()
    {
        var vm = await NewAsync(new TestFiles(), "invoice");
        var (_, view) = Show(vm);
        vm.OpenPageSetupDialogCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var card = view.FindControl<Panel>("PageSetupLayer")!.GetVisualDescendants().ToList();
        var top = card.OfType<TextBox>().Single(b => b.Watermark == "Top");
        var ok = card.OfType<Button>().Single(b => "OK".Equals(b.Content));
        string before = vm.SourceText;

        top.Text = "abc";
        Click(ok);
        Assert.Contains(card.OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text!.StartsWith("The top margin is not a length"));
        Assert.Equal(before, vm.SourceText);

        top.Text = "20mm";
        view.FindControl<ComboBox>("SetupSizePicker")!.SelectedIndex = 3;
        card.OfType<RadioButton>().Single(b => "Landscape".Equals(b.Content)).IsChecked = true;
        card.OfType<ComboBox>().Single(c => c.ItemsSource == PageSetupDialogViewModel.ColumnChoices).SelectedIndex = 1;
        Click(ok);
        await vm.LastEdit;

        Assert.Contains("<master size=\"Letter landscape\" margin=\"20mm\">", vm.SourceText);
        Assert.Contains("<flow>\n    <columns count=\"2\">", vm.SourceText);
        Assert.All(vm.Canvas.Pages, p => Assert.True(p.Scene.Width > p.Scene.Height));
    }

    [AvaloniaFact]
    public async Task A_new_master_page_renamed_and_given_to_the_pages_replaces_the_old_footer()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files, "report");

        await vm.AddMasterCommand.ExecuteAsync(null);
        vm.MasterNameText = "plain";
        await vm.RenameMasterCommand.ExecuteAsync(null);
        await vm.UseMasterForSectionCommand.ExecuteAsync(null);

        Assert.Equal([null, "plain"], vm.MasterItems.Select(m => m.Name));
        Assert.Contains("<master name=\"plain\" size=\"A4\" margin=\"20mm\">", vm.SourceText);
        Assert.Contains("<flow master=\"plain\">", vm.SourceText);
        await vm.ExportPdfCommand.ExecuteAsync(null);
        using var pdf = PdfFile.Open(files.Saved["report.pdf"]);
        Assert.DoesNotContain("Page 1 of 1", PdfExtractor.ExtractText(pdf));
    }

    [AvaloniaFact]
    public async Task With_nothing_selected_the_properties_panel_sets_the_section_s_margins()
    {
        var vm = await NewAsync(new TestFiles());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        vm.SelectedOutlineNode = null;
        Dispatcher.UIThread.RunJobs();
        var left = window.GetVisualDescendants().OfType<PropertiesPanel>().Single().GetVisualDescendants()
            .OfType<TextBox>().Single(b => b.Name == "SectionMarginLeft");
        Assert.Equal("20mm", left.Text);

        left.Focus();
        left.SelectAll();
        window.KeyTextInput("30mm");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await vm.SectionProperties.LastChange;

        Assert.Contains("<master size=\"A4\" margin=\"20mm 20mm 20mm 30mm\"/>", vm.SourceText);
    }
}
