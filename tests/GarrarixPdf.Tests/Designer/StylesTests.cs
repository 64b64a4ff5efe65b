using Avalonia.Headless.XUnit;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using static GarrarixPdf.Tests.Designer.EditingSteps;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Paragraph styles, the template's own named styles and the style sets, through the main view
/// model's own commands.</summary>
public sealed class StylesTests
{
    [AvaloniaFact]
    public async Task A_paragraph_given_the_heading_style_becomes_a_chapter()
    {
        var vm = await NewAsync();
        vm.SelectElements([Nodes(vm.Outline).First(n => n.Name == "text").Position]);

        await vm.SetParagraphStyleCommand.ExecuteAsync(1);

        Assert.Equal("Rename text to h1, 1 page", vm.StatusText);
        Assert.Contains("<h1>Start here.</h1>", vm.SourceText);
        Assert.Equal("Start here.", Assert.Single(vm.Chapters).Title);
    }

    [AvaloniaFact]
    public async Task A_new_style_takes_the_look_of_the_selection_and_is_given_to_another_paragraph()
    {
        var vm = await NewAsync(starter: "letter");
        vm.SelectElements([Nodes(vm.Outline).Single(n => n.Name == "text" && n.Detail.Contains("Subject")).Position]);
        vm.NewStyleNameText = "subject";

        await vm.NewStyleFromSelectionCommand.ExecuteAsync(null);
        vm.SelectElements([Nodes(vm.Outline).Single(n => n.Name == "text" && n.Detail.Contains("Dear")).Position]);
        await vm.ApplyStyleCommand.ExecuteAsync("subject");

        Assert.Equal("Apply style subject, 1 page", vm.StatusText);
        Assert.Contains("<class name=\"subject\" bold=\"true\" space-after=\"6mm\"/>", vm.SourceText);
        Assert.Contains("<text class=\"subject\">Subject of the letter</text>", vm.SourceText);
        Assert.Contains("<text space-after=\"4mm\" class=\"subject\">Dear Ms Doe,</text>", vm.SourceText);
        Assert.Contains(vm.StyleItems, s => s.Key == "subject" && s.IsCustom);
    }

    [AvaloniaFact]
    public async Task A_style_of_the_list_shows_its_settings_and_writes_a_changed_one()
    {
        var vm = await NewAsync(starter: "letter");
        vm.SelectedStyleItem = vm.StyleItems.Single(s => s.Key == "small");
        var size = vm.StyleFields.Single(f => f.Property == StyleProperty.Size);
        Assert.Equal("8", size.Value);

        await vm.PickStyleFieldValueAsync(size, "9");

        Assert.Equal("Modify style small, 1 page", vm.StatusText);
        Assert.Contains("<class name=\"small\" size=\"9\"/>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task A_style_set_rewrites_the_templates_styles_once()
    {
        var vm = await NewAsync();

        await vm.ApplyStyleThemeCommand.ExecuteAsync("Modern");
        var applied = vm.SourceText;
        await vm.ApplyStyleThemeCommand.ExecuteAsync("Modern");

        Assert.Contains("<base size=\"10\" line-height=\"1.45\" font=\"Helvetica\" color=\"#1f2937\"/>", applied);
        Assert.Equal("The template has the style set Modern already.", vm.StatusText);
        Assert.Equal(applied, vm.SourceText);
    }

    [AvaloniaFact]
    public async Task A_style_of_a_css_sheet_is_changed_in_its_sheet()
    {
        var files = new TestFiles();
        var vm = DesignerHost.Create(files);
        await vm.InstalledFontsLoaded;
        files.ToOpen.Enqueue(new OpenedFile("css.axt", System.Text.Encoding.UTF8.GetBytes("""
            <?xml version="1.0" encoding="utf-8"?>
            <document xmlns="urn:garrarix:pdf:template:1" lang="en">
              <style>.note { font-size: 9pt; color: #555555; }</style>
              <master size="A4" margin="20mm"/>
              <flow>
                <text class="note">A note</text>
              </flow>
            </document>
            """)));
        await vm.OpenCommand.ExecuteAsync(null);
        vm.SelectedStyleItem = vm.StyleItems.Single(s => s.Key == "note");
        var size = vm.StyleFields.Single(f => f.Property == StyleProperty.Size);

        await vm.PickStyleFieldValueAsync(size, "12pt");

        Assert.Equal("Modify style note, 1 page", vm.StatusText);
        Assert.Contains("<style>.note { font-size: 12pt; color: #555555; }</style>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task Deleting_a_style_in_use_asks_first_and_gives_its_paragraphs_the_style_chosen()
    {
        var vm = await NewAsync(starter: "report");
        vm.SelectedStyleItem = vm.StyleItems.Single(s => s.Key == "small");

        await vm.DeleteStyleCommand.ExecuteAsync(null);
        Assert.True(vm.IsDeleteStylePending);
        Assert.Equal(["(none)", "muted"], vm.DeleteReplacementChoices);
        vm.DeleteReplacement = "muted";
        await vm.ConfirmDeleteStyleCommand.ExecuteAsync(null);

        Assert.False(vm.IsDeleteStylePending);
        Assert.Equal("Delete style small, 1 page", vm.StatusText);
        Assert.DoesNotContain("name=\"small\"", vm.SourceText);
        Assert.Contains("<text align=\"center\" class=\"muted\">Page {page.number} of {page.count}</text>", vm.SourceText);
    }
}
