/*
 * Drives a designer model, built as the desktop starts it, through loading a licence file and
 * showing About. Each test's models share the class's file queue and in-memory settings store, so
 * a later Run sees what an earlier one stored. A rejected file must leave the licence at none,
 * with every licensed option disabled and giving its reason. About shows in a window when one
 * opens, and as a card when opening throws.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using GarrarixPdf.Tests.Licensing;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The licence and about job: a licence file goes through the library's registration, a rejected one is
/// reported and unlocks nothing, and the About card shows the build and the licence in force.</summary>
[Collection(nameof(LicenceCollection))]
public sealed class LicenceAndAboutTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so these fakes are never shared
    /// between tests.
    /// </summary>
    private readonly TestFiles files = new();
    private readonly InMemorySettingsStore store = new();

    /// <summary>The designer as the desktop starts it: no licence from the platform, so the app's own licence,
    /// which registers files with the library.</summary>
    private MainViewModel Run() => DesignerHost.Create(files, platform => platform with { Settings = store, License = null! });

    [AvaloniaFact]
    public async Task A_licence_file_that_is_not_valid_is_reported_and_the_licensed_options_stay_off()
    {
        var model = Run();
        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);
        // The file the load command gets when it asks for one to open, so it must be queued before
        // the command runs.
        files.ToOpen.Enqueue(new OpenedFile("garrarix.lic", Encoding.UTF8.GetBytes("-----BEGIN CERTIFICATE-----\nbm90IGEgbGljZW5jZQ==\n-----END CERTIFICATE-----")));

        await model.LoadLicenseCommand.ExecuteAsync(null);

        Assert.StartsWith("The licence was not loaded: ", model.StatusText);
        Assert.Equal(DesignerLicenseStatus.None, model.License);
        Assert.True(model.IsLicenseLimited);
        foreach (var option in MainViewModel.LicensedOptions)
        {
            Assert.False(model.UseLicensedOptionCommand.CanExecute(option));
            Assert.Equal("Needs a licence with " + DesignerLicenseStatus.FeatureName(option.Feature) + ".", model.LicensedOptionReason(option));
        }
        // A second model over the same settings store still starts without a licence, so the
        // rejected file was not kept.
        Assert.Equal(DesignerLicenseSource.None, Run().License.Source);
    }

    [AvaloniaFact]
    public void The_about_card_names_the_build_the_platform_and_the_licence_in_force()
    {
        var model = Run();

        model.ShowAboutCommand.Execute(null);

        Assert.True(model.About.ShowsInView);
        Assert.Equal(model.License.Summary, model.About.LicenceText);
        Assert.Contains("Platform: Preview on ", model.About.Details);
        Assert.Contains("Licence: " + model.License.Summary, model.About.Details);

        model.OpenCommandPaletteCommand.Execute(null);
        Assert.False(model.Palette.IsOpen);
    }

    [AvaloniaFact]
    public void The_desktop_shows_about_in_a_window_once_and_falls_back_to_the_card_when_the_window_cannot_open()
    {
        var model = Run();
        var shown = 0;
        // Swaps the window opener for a counter, so the test can check that the two runs below
        // open only one window.
        model.ShowAboutWindow = _ => shown++;

        model.ShowAboutCommand.Execute(null);
        model.ShowAboutCommand.Execute(null);

        Assert.Equal(1, shown);
        Assert.True(model.About.InWindow);
        Assert.False(model.About.ShowsInView);

        model.About.CloseCommand.Execute(null);
        // After the card is closed, an opener that throws must leave About shown as a card
        // instead.
        model.ShowAboutWindow = _ => throw new InvalidOperationException("no owner");
        model.ShowAboutCommand.Execute(null);

        Assert.True(model.About.ShowsInView);
    }
}
