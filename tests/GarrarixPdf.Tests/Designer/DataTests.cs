using System.Text;
using Avalonia.Headless.XUnit;
using Garrarix.Pdf;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Extract;
using static GarrarixPdf.Tests.Designer.EditingSteps;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Sample data: opening and editing it, switching records, inserting data and page fields, repeating
/// and showing only if; each read back from the exported PDF.</summary>
public sealed class DataTests
{
    private static async Task<string> ExportedTextAsync(MainViewModel vm, TestFiles files)
    {
        files.Saved.Clear();
        await vm.ExportPdfCommand.ExecuteAsync(null);
        using var pdf = PdfFile.Open(files.Saved["Untitled.pdf"]);
        return PdfExtractor.ExtractText(pdf);
    }

    private void SelectFirstText(MainViewModel vm) => vm.SelectElements([Nodes(vm.Outline).First(n => n.Name == "text").Position]);

    [AvaloniaFact]
    public async Task A_field_filled_from_a_csv_file_shows_the_record_chosen()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files);
        SelectFirstText(vm);
        await vm.InsertFieldCommand.ExecuteAsync("name");
        files.ToOpen.Enqueue(new OpenedFile("people.csv", Encoding.UTF8.GetBytes("name,city\nAnn Archer,Leeds\nBob Baker,York\n")));

        await vm.OpenDataCommand.ExecuteAsync(null);
        Assert.Equal("Opened people.csv (2 records), 1 page", vm.StatusText);
        vm.ShowSampleData = true;
        var first = await ExportedTextAsync(vm, files);
        vm.SelectedRecordIndex = 1;
        var second = await ExportedTextAsync(vm, files);

        Assert.Contains("<text>Start here. {name}</text>", vm.SourceText);
        Assert.Equal(["1: Ann Archer", "2: Bob Baker"], vm.Records);
        Assert.Equal("Start here. Ann Archer", first.Trim());
        Assert.Equal("Start here. Bob Baker", second.Trim());
    }

    [AvaloniaFact]
    public async Task Sample_data_typed_in_the_editor_fills_the_fields_and_bad_json_is_only_reported()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files);
        SelectFirstText(vm);
        await vm.InsertFieldCommand.ExecuteAsync("name");
        vm.ShowSampleData = true;

        await vm.SetSampleDataTextAsync("""{ "name": "Cy Carter" }""");
        Assert.Equal("Start here. Cy Carter", (await ExportedTextAsync(vm, files)).Trim());
        await vm.SetSampleDataTextAsync("""{ "name": "Di""");

        Assert.StartsWith("Line 1: ", vm.SampleDataProblem);
        Assert.Equal("Start here. Cy Carter", (await ExportedTextAsync(vm, files)).Trim());
    }

    [AvaloniaFact]
    public async Task Every_page_field_is_one_the_library_renders()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files);

        foreach (var field in MainViewModel.PageFields)
        {
            await vm.InsertPageFieldCommand.ExecuteAsync(field.Key);
        }

        Assert.Contains("<text>" + string.Join(" ", MainViewModel.PageFields.Select(f => f.Token)) + "</text>", vm.SourceText);
        Assert.Equal("Start here.\n" + string.Join(" ", MainViewModel.PageFields.Select(_ => "1")), (await ExportedTextAsync(vm, files)).Trim().ReplaceLineEndings("\n"));
    }

    [AvaloniaFact]
    public async Task A_paragraph_repeated_for_a_list_shows_once_an_item()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files);
        await vm.SetSampleDataTextAsync("""{ "items": [ { "n": "one" }, { "n": "two" } ] }""");
        vm.ShowSampleData = true;
        SelectFirstText(vm);

        await vm.RepeatSelectionCommand.ExecuteAsync("items");

        Assert.Equal("Repeat for each item of items, 1 page", vm.StatusText);
        Assert.Contains("<for each=\"item in items\">\n      <text>Start here.</text>\n    </for>", vm.SourceText);
        Assert.Equal("Start here.\nStart here.", (await ExportedTextAsync(vm, files)).Trim().ReplaceLineEndings("\n"));
    }

    [AvaloniaFact]
    public async Task A_paragraph_shown_only_if_shows_as_the_test_decides()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files);
        await vm.SetSampleDataTextAsync("""{ "vip": false }""");
        vm.ShowSampleData = true;
        SelectFirstText(vm);

        await vm.ShowOnlyIfCommand.ExecuteAsync("vip");
        var hidden = await ExportedTextAsync(vm, files);
        await vm.SetSampleDataTextAsync("""{ "vip": true }""");

        Assert.Contains("<if test=\"vip\">\n      <text>Start here.</text>\n    </if>", vm.SourceText);
        Assert.Equal(string.Empty, hidden.Trim());
        Assert.Equal("Start here.", (await ExportedTextAsync(vm, files)).Trim());
    }

    [AvaloniaFact]
    public async Task Syncing_adds_the_fields_the_template_uses_to_the_sample_data_after_asking()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files);
        SelectFirstText(vm);
        await vm.InsertFieldCommand.ExecuteAsync("customer.name");
        await vm.SetSampleDataTextAsync("""{ "other": 1 }""");

        vm.SyncDataCommand.Execute(null);
        Assert.True(vm.IsSyncPreviewOpen);
        Assert.Equal("Add 1 field to the sample data?", vm.SyncPreviewTitle);
        await vm.ApplySyncCommand.ExecuteAsync(null);

        Assert.Equal("Added the fields to the sample data.", vm.StatusText);
        Assert.False(vm.IsSyncPreviewOpen);
        Assert.Contains("\"other\": 1", vm.SampleDataText);
        Assert.Contains("\"customer\": {\n    \"name\": \"{customer.name}\"\n  }", vm.SampleDataText.ReplaceLineEndings("\n"));
    }

    [AvaloniaFact]
    public async Task The_sample_data_is_saved_as_json_beside_the_template()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files);
        await vm.SetSampleDataTextAsync("""{ "name": "Cy" }""");

        await vm.SaveDataCommand.ExecuteAsync(null);

        Assert.Equal("Saved the sample data to Untitled.json", vm.StatusText);
        Assert.Equal("""{ "name": "Cy" }""", Encoding.UTF8.GetString(files.Saved["Untitled.json"]));
    }

    [AvaloniaFact]
    public async Task A_serial_letters_merge_is_a_list_of_records_to_the_placeholders_and_the_sync()
    {
        var vm = DesignerHost.Create(new TestFiles());
        await vm.InstalledFontsLoaded;

        await vm.NewTemplateCommand.ExecuteAsync(TemplateLibrary.Find("serial-letter"));
        // The merge repeats for each recipient: with the sample data off, one stands in.
        Assert.Equal("New template: Serial letter, 1 page", vm.StatusText);
        await vm.SetSampleDataTextAsync("{}");
        vm.SyncDataCommand.Execute(null);

        Assert.Contains("recipients", vm.SyncPreviewChanges);
    }

    [AvaloniaFact]
    public async Task Sample_data_kept_in_the_template_comes_back_when_it_opens_again()
    {
        var files = new TestFiles();
        var vm = await NewAsync(files);
        SelectFirstText(vm);
        await vm.InsertFieldCommand.ExecuteAsync("name");
        await vm.SetSampleDataTextAsync("""{ "name": "Eve Ellis" }""");
        vm.KeepDataInTemplate = true;
        await vm.LastEdit;
        await vm.SaveAsCommand.ExecuteAsync(null);
        Assert.Contains("<?garrarix-data\n{ \"name\": \"Eve Ellis\" }\n?>", Encoding.UTF8.GetString(files.Saved["Untitled.axt"]).ReplaceLineEndings("\n"));

        var again = DesignerHost.Create(files);
        await again.InstalledFontsLoaded;
        files.ToOpen.Enqueue(new OpenedFile("Untitled.axt", files.Saved["Untitled.axt"]));
        await again.OpenCommand.ExecuteAsync(null);
        again.ShowSampleData = true;

        Assert.True(again.KeepDataInTemplate);
        Assert.Equal("""{ "name": "Eve Ellis" }""", again.SampleDataText);
        Assert.Equal("Start here. Eve Ellis", (await ExportedTextAsync(again, files)).Trim());
    }
}
