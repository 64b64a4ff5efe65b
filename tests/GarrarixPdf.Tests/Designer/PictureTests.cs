/*
 * Exercises the designer's picture commands through the main view model. Each test builds a fresh
 * untitled template with one picture already inserted after the "text" element, runs a command,
 * and checks the flow markup, the selection and the status line. Picture bytes are queued on the
 * test file service before any command that opens a file, and the command reads them in place of a
 * dialog. The last test swaps in a file-backed asset store and a real temporary folder, so the
 * picture is written beside the template rather than embedded.
 */
using Avalonia.Headless.XUnit;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Job 15: pictures — inserted from a file, replaced, turned, captioned and described.</summary>
public sealed class PictureTests
{
    /// <summary>A red picture, 4 by 2 pixels.</summary>
    internal const string Red = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEUlEQVR4nGP4z8AARwxI7P8AZ7IH+SY4448AAAAASUVORK5CYII=";

    /// <summary>A blue picture, 2 by 2 pixels.</summary>
    private const string Blue = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAD0lEQVR4nGNgYPgPRmAKABf2A/1+6zfzAAAAAElFTkSuQmCC";

    /// <summary>
    /// Shared setup that selects "text" so the insertion point is known, then queues and inserts
    /// the red picture. It also returns the file service so a test can queue more files.
    /// </summary>
    private static async Task<(MainViewModel Model, TestFiles Files)> WithPictureAsync()
    {
        var files = new TestFiles();
        var model = await EditingSteps.NewAsync(files);
        // The assertions that follow expect the image to sit directly after this selected element.
        model.Select("text");
        files.ToOpen.Enqueue(new OpenedFile("red.png", Convert.FromBase64String(Red)));
        await model.InsertPictureCommand.ExecuteAsync(null);
        return (model, files);
    }

    [AvaloniaFact]
    public async Task A_picture_file_is_inserted_after_the_selection_embedded_in_an_untitled_template()
    {
        var (model, _) = await WithPictureAsync();

        // Red's "+" characters are escaped because base64 can contain them and "+" is a regex
        // quantifier. The alt text is expected to read Red for a file named red.png.
        Assert.Matches(@"<text>Start here\.</text>\s*<image src=""data:image/png;base64," + Red.Replace("+", @"\+") + @""" width=""[0-9.]+mm"" alt=""Red""/>\s*</flow>", model.Flow());
        Assert.Equal("image", model.SelectedOutlineNode?.Name);
        Assert.True(model.IsImageSelected);
    }

    [AvaloniaFact]
    public async Task Replacing_a_picture_changes_only_its_source_and_a_file_that_is_no_picture_is_refused()
    {
        var (model, files) = await WithPictureAsync();
        // The width from the first insert is captured so the replace can be shown to keep it.
        var width = System.Text.RegularExpressions.Regex.Match(model.Flow(), @"width=""([^""]+)""").Groups[1].Value;

        files.ToOpen.Enqueue(new OpenedFile("blue.png", Convert.FromBase64String(Blue)));
        await model.ReplacePictureCommand.ExecuteAsync(null);
        // Only src changes; the width and the alt text stay those of the red picture.
        Assert.Contains($"<image src=\"data:image/png;base64,{Blue}\" width=\"{width}\" alt=\"Red\"/>", model.Flow());
        Assert.StartsWith("Replace picture", model.StatusText);

        // A snapshot of the whole source, so a refused file can be shown to leave it unchanged.
        var before = model.SourceText;
        // A .txt file holding plain bytes is the file that is no picture, and the status must name
        // it.
        files.ToOpen.Enqueue(new OpenedFile("notes.txt", "hello"u8.ToArray()));
        await model.ReplacePictureCommand.ExecuteAsync(null);
        Assert.Equal(before, model.SourceText);
        Assert.StartsWith("Cannot use notes.txt", model.StatusText);
    }

    [AvaloniaFact]
    public async Task Turning_right_wraps_the_picture_in_a_rotation_and_turning_back_takes_it_away()
    {
        var (model, _) = await WithPictureAsync();

        // The parameter is a string. A right turn of "90" is expected as degrees="-90", so the
        // sign in the markup is the opposite of the turn asked for.
        await model.RotateImageCommand.ExecuteAsync("90");
        Assert.Matches(@"<rotate degrees=""-90"">\s*<image ", model.Flow());
        Assert.Equal("Rotate picture right, 1 page", model.StatusText);

        // The image is selected again, so the turn back applies to the picture inside the rotate
        // element.
        model.Select("image");
        await model.RotateImageCommand.ExecuteAsync("-90");
        // Turning back removes the rotate wrapper rather than leaving a zero angle, and the image
        // returns to its place after the text.
        Assert.DoesNotContain("<rotate", model.SourceText);
        Assert.Matches(@"<text>Start here\.</text>\s*<image ", model.Flow());
    }

    [AvaloniaFact]
    public async Task A_caption_goes_under_the_picture_and_opens_for_typing()
    {
        var (model, _) = await WithPictureAsync();

        await model.AddImageCaptionCommand.ExecuteAsync(null);

        // The caption must be the next sibling after the image, just before the flow closes, with
        // kind="figure".
        Assert.Matches(@"<image [^>]*/>\s*<caption kind=""figure"">Caption</caption>\s*</flow>", model.Flow());
        Assert.Equal("caption", model.SelectedOutlineNode?.Name);
        // A non-null Canvas.TextEdit holding the placeholder shows the caption is open for typing.
        Assert.Equal("Caption", model.Canvas.TextEdit?.Text);
    }

    [AvaloniaFact]
    public async Task The_alternative_text_is_edited_in_the_properties_and_written_to_the_picture()
    {
        var (model, _) = await WithPictureAsync();
        var asked = false;
        // The flag is set only by this handler, which proves the view was asked to show the panel.
        model.PropertiesRequested += (_, _) => asked = true;

        model.EditAltTextCommand.Execute(null);
        Assert.True(asked);
        Assert.True(model.ShowProperties);
        // Setting a row's value starts an edit, and LastEdit is awaited so the source is written
        // before the asserts.
        model.Properties.Items.Single(i => i.Name == "alt").Value = "A red bar";
        await model.LastEdit;

        Assert.Contains("alt=\"A red bar\"", model.Flow());
        Assert.Equal("Set alt, 1 page", model.StatusText);
    }

    [AvaloniaFact]
    public async Task In_a_template_with_a_folder_a_picture_can_be_kept_in_the_assets_folder_beside_it()
    {
        // FileAssetStore writes to disk, so a real folder is used, and finally deletes it
        // recursively even when an assertion fails.
        var folder = Directory.CreateTempSubdirectory("designer-pictures").FullName;
        try
        {
            var files = new TestFiles();
            // The platform record is copied with only Assets replaced, so the other services stay
            // DesignerHost's defaults.
            var model = DesignerHost.Create(files, platform => platform with { Assets = new FileAssetStore() });
            // Folder gives the opened template a location that a relative assets path can be
            // resolved against.
            files.ToOpen.Enqueue(new OpenedFile("letter.axt", System.Text.Encoding.UTF8.GetBytes(TemplateLibrary.BlankSource("A4"))) { Folder = folder });
            await model.OpenCommand.ExecuteAsync(null);
            model.KeepImagesInFolder = true;
            model.Select("text");

            files.ToOpen.Enqueue(new OpenedFile("red.png", Convert.FromBase64String(Red)));
            await model.InsertPictureCommand.ExecuteAsync(null);

            // src becomes a path relative to the template, under assets, and keeps the file name.
            Assert.Matches(@"<image src=""assets/red\.png"" width=""[0-9.]+mm"" alt=""Red""/>", model.Flow());
            // The file on disk must hold exactly the bytes that were inserted.
            Assert.Equal(Convert.FromBase64String(Red), File.ReadAllBytes(Path.Combine(folder, "assets", "red.png")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
