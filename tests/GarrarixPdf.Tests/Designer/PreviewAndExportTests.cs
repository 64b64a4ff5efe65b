/*
 * Checks that the designer's page preview follows the template source and that PDF export writes
 * the same text. The shared helpers build a model on the letter starter, read the text of every
 * laid-out page by joining its glyph texts, and poll until an asynchronous layout has caught up.
 * Other test classes reach these helpers through static imports. Exported files are taken from
 * what the test file service saved and read back with the library's own PdfFile and PdfExtractor.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Garrarix.Pdf;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Extract;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The live preview of the pages and the PDF export, through the main view model as App builds it.</summary>
public sealed class PreviewAndExportTests
{
    /// <summary>Starts the letter starter, once the installed fonts have loaded, and waits for its pages.</summary>
    internal static async Task<MainViewModel> LetterAsync(TestFiles files)
    {
        // Uses the default platform services with the given TestFiles, which records what is
        // saved.
        var model = DesignerHost.Create(files);
        await model.InstalledFontsLoaded;
        await model.NewTemplateCommand.ExecuteAsync(TemplateLibrary.Starters.Single(s => s.Id == "letter"));
        return model;
    }

    /// <summary>The text the preview shows, page after page.</summary>
    internal static string PageText(MainViewModel model)
        => string.Join("\n", model.Canvas.Pages.Select(p => string.Concat(p.Scene.Glyphs.Select(g => g.Text))));

    /// <summary>Lets the UI thread run until <paramref name="done"/> holds (a typed edit lays out after a pause).</summary>
    internal static async Task Until(Func<bool> done)
    {
        // Checks up to 200 times at 25 ms, about five seconds. The final Assert turns a timeout
        // into a test failure instead of returning quietly.
        for (int i = 0; i < 200 && !done(); i++)
            await Task.Delay(25);
        Assert.True(done());
    }

    [AvaloniaFact]
    public async Task A_template_shows_its_text_on_the_pages_and_an_edit_lays_them_out_again()
    {
        var model = await LetterAsync(new TestFiles());

        Assert.Single(model.Canvas.Pages);
        Assert.Contains("Dear Ms Doe,", PageText(model));
        // Painting page one into a 100 by 140 pixel bitmap at scale 0.2 only has to complete
        // without throwing; no pixels are checked.
        var bitmap = new RenderTargetBitmap(new PixelSize(100, 140));
        using (var context = bitmap.CreateDrawingContext())
            PagePainter.Paint(context, model.Canvas.Pages[0].Scene, 0.2);

        // An ordinal replace of the placeholder sentence. Layout happens after a pause, hence the
        // Until below.
        model.EditSource(model.SourceText.Replace("Write your letter here.", "Thank you for the parcel.", StringComparison.Ordinal));

        await Until(() => PageText(model).Contains("Thank you for the parcel.", StringComparison.Ordinal));
        Assert.DoesNotContain("Write your letter here.", PageText(model));
        Assert.True(model.IsModified);
        Assert.StartsWith("Edited ", model.StatusText);
    }

    [AvaloniaFact]
    public async Task Export_saves_a_pdf_that_holds_the_template_text()
    {
        var files = new TestFiles();
        var model = await LetterAsync(files);
        model.EditSource(model.SourceText.Replace("Write your letter here.", "Thank you for the parcel.", StringComparison.Ordinal));

        await model.ExportPdfCommand.ExecuteAsync(null);

        // Deconstructs the single saved file into its name and bytes, and fails if there was none
        // or more than one.
        var (name, pdf) = Assert.Single(files.Saved);
        Assert.EndsWith(".pdf", name);
        // The text is pulled out of the saved bytes, so the edit is checked in the real PDF
        // content.
        var text = PdfExtractor.ExtractText(PdfFile.Open(pdf));
        Assert.Contains("Dear Ms Doe,", text);
        Assert.Contains("Thank you for the parcel.", text);
        Assert.StartsWith("Exported " + name, model.StatusText);
    }

    [AvaloniaFact]
    public async Task A_template_with_errors_exports_nothing_and_says_why()
    {
        var files = new TestFiles();
        var model = await LetterAsync(files);
        // Removing the closing flow tag leaves the template not well formed.
        model.EditSource(model.SourceText.Replace("</flow>", "", StringComparison.Ordinal));

        await model.ExportPdfCommand.ExecuteAsync(null);

        // Nothing at all is saved, and the status gives the reason.
        Assert.Empty(files.Saved);
        Assert.StartsWith("Cannot export the PDF file: The template has errors", model.StatusText);
    }

    [AvaloniaFact]
    public async Task Without_a_licence_the_licensed_export_options_stay_off_and_say_why()
    {
        var files = new TestFiles();
        var model = await LetterAsync(files);
        model.OpenCommandPaletteCommand.Execute(null);

        foreach (var (query, reason) in new[] { ("zugferd", "Needs a licence with e-invoicing."), ("signature workflow", "Needs a licence with signature workflows.") })
        {
            model.Palette.Query = query;
            // Each query must find exactly one result whose title equals a licensed option's title
            // with its trailing ellipsis removed.
            var entry = model.Palette.Results.Single(e => MainViewModel.LicensedOptions.Any(o => o.Title.TrimEnd('…') == e.Title));
            Assert.False(entry.IsEnabled);
            Assert.Equal(reason, entry.UnavailableReason);
            // Running a disabled entry must save nothing; this is checked after the loop for both
            // entries.
            await entry.RunAsync();
        }

        Assert.Empty(files.Saved);
        Assert.False(model.IsLicenseFull);
    }
}
