using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garrarix.Pdf;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;
using static GarrarixPdf.Tests.Designer.PreviewAndExportTests;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The user's fonts: added from a file, used on the pages and in the PDF, kept for the next start, removed.</summary>
public sealed class FontsTests
{
    private const string DejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    private static OpenedFile FontFile() => new("DejaVuSans.ttf", File.ReadAllBytes(DejaVu));

    private static bool Offers(MainViewModel model, string family)
        => model.DesignerFontFamilies.Any(f => f.Name == family && !f.IsBundled);

    /// <summary>The fonts the text of the exported PDF is set in, by PostScript name.</summary>
    private static async Task<string> ExportedFontsAsync(MainViewModel model, TestFiles files)
    {
        files.Saved.Clear();
        await model.ExportPdfCommand.ExecuteAsync(null);
        var pdf = new PdfExtractor(PdfFile.Open(Assert.Single(files.Saved).Value));
        return string.Join(" ", pdf.GetPages().SelectMany(p => p.Glyphs).Select(g => g.Font.PostScriptName).Distinct());
    }

    [AvaloniaFact]
    public async Task An_added_font_sets_the_text_of_the_pdf_and_removing_it_takes_it_out()
    {
        var files = new TestFiles();
        var model = await LetterAsync(files);
        model.EditSource(model.SourceText.Replace("<base size=\"11\"", "<base font=\"DejaVu Sans\" size=\"11\"", StringComparison.Ordinal));
        await Until(() => model.StatusText.StartsWith("Edited ", StringComparison.Ordinal));
        Assert.DoesNotContain("DejaVuSans", await ExportedFontsAsync(model, files));

        files.ToOpen.Enqueue(FontFile());
        await model.AddFontCommand.ExecuteAsync(null);

        Assert.StartsWith("Added the font DejaVu Sans from DejaVuSans.ttf", model.StatusText);
        Assert.True(Offers(model, "DejaVu Sans"));
        Assert.Contains("DejaVuSans", await ExportedFontsAsync(model, files));

        await model.RemoveFontCommand.ExecuteAsync(model.DesignerFontFamilies.Single(f => f.Name == "DejaVu Sans"));

        Assert.StartsWith("Removed the font DejaVu Sans", model.StatusText);
        Assert.False(Offers(model, "DejaVu Sans"));
        Assert.DoesNotContain("DejaVuSans", await ExportedFontsAsync(model, files));
    }

    [AvaloniaFact]
    public async Task An_added_font_is_there_at_the_next_start()
    {
        var settings = new InMemorySettingsStore();
        var files = new TestFiles();
        files.ToOpen.Enqueue(FontFile());
        var first = DesignerHost.Create(files, p => p with { Settings = settings });
        await first.AddFontCommand.ExecuteAsync(null);

        var next = DesignerHost.Create(new TestFiles(), p => p with { Settings = settings });

        Assert.True(Offers(next, "DejaVu Sans"));
    }

    [AvaloniaFact]
    public async Task A_file_that_is_not_a_font_is_refused_and_says_why()
    {
        var files = new TestFiles();
        var model = await LetterAsync(files);
        int before = model.DesignerFontFamilies.Count;
        files.ToOpen.Enqueue(new OpenedFile("notes.ttf", Encoding.UTF8.GetBytes("not a font")));

        await model.AddFontCommand.ExecuteAsync(null);

        Assert.StartsWith("notes.ttf is not a font file the Designer can read", model.StatusText);
        Assert.Equal(before, model.DesignerFontFamilies.Count);
    }

    [AvaloniaFact]
    public async Task A_bundled_font_cannot_be_removed()
    {
        var model = await LetterAsync(new TestFiles());
        var bundled = model.DesignerFontFamilies.First(f => f.IsBundled);
        int before = model.DesignerFontFamilies.Count;

        await model.RemoveFontCommand.ExecuteAsync(bundled);

        Assert.Equal(before, model.DesignerFontFamilies.Count);
        Assert.Contains(bundled, model.DesignerFontFamilies);
    }

    [AvaloniaFact]
    public async Task The_start_page_lists_an_added_font_and_its_Remove_button_removes_it()
    {
        var files = new TestFiles();
        var window = DesignerHost.CreateWindow(files);
        window.Show();
        var model = (MainViewModel)window.DataContext!;
        files.ToOpen.Enqueue(FontFile());
        await model.AddFontCommand.ExecuteAsync(null);
        var list = window.GetVisualDescendants().OfType<StartPage>().Single().FindControl<ItemsControl>("FontList")!;
        list.UpdateLayout();

        var remove = list.GetVisualDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Remove the font DejaVu Sans");
        remove.Command!.Execute(remove.CommandParameter);

        await Until(() => !Offers(model, "DejaVu Sans"));
        Assert.DoesNotContain(list.Items, f => ((DesignerFontFamily)f!).Name == "DejaVu Sans");
    }
}
