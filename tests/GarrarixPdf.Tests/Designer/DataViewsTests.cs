using System.Text;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Garrarix.Pdf;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;
using Garrarix.Pdf.Extract;
using static GarrarixPdf.Tests.Designer.EditingSteps;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The main view over the data and the ribbon: the data editor and its buttons, the record chooser, the
/// data field menus, and the ribbon reduced to its tabs.</summary>
public sealed class DataViewsTests
{
    /// <summary>A new template with a {name} field in its paragraph, shown in the main window.</summary>
    private static async Task<(MainViewModel Model, MainView View)> ShownAsync(TestFiles files)
    {
        var model = await NewAsync(files);
        model.Select("text");
        await model.InsertFieldCommand.ExecuteAsync("name");
        var view = Show(model).View;
        Dispatcher.UIThread.RunJobs();
        return (model, view);
    }

    [AvaloniaFact]
    public async Task Edit_the_data_shows_the_data_editor_whose_buttons_work()
    {
        var files = new TestFiles();
        var (model, view) = await ShownAsync(files);
        await model.SetSampleDataTextAsync("""{ "other": 1 }""");
        // Without the animation the source panel opens at once.
        model.ReduceMotion = true;

        model.EditSampleDataCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var editor = view.GetVisualDescendants().OfType<DataEditorView>().Single();
        Assert.True(editor.IsEffectivelyVisible);
        Click(editor.FindControl<Button>("PrettyPrintButton")!);
        await model.PrettyPrintDataCommand.ExecutionTask!;
        Click(editor.FindControl<Button>("SyncTemplateButton")!);
        Click(editor.FindControl<Button>("SaveDataFileButton")!);
        await model.SaveDataCommand.ExecutionTask!;
        ((IToggleProvider)ControlAutomationPeer.CreatePeerForElement(editor.FindControl<ToggleButton>("DataAutoSyncCheck")!)).Toggle();

        Assert.Equal("{\n  \"other\": 1\n}", model.SampleDataText.ReplaceLineEndings("\n"));
        Assert.Equal("Add 1 field to the sample data?", model.SyncPreviewTitle);
        Assert.Equal(model.SampleDataText, Encoding.UTF8.GetString(files.Saved["Untitled.json"]));
        Assert.True(model.AutoSyncData);
    }

    [AvaloniaFact]
    public async Task Keys_typed_in_the_data_editor_edit_the_data_and_leave_the_page_alone()
    {
        var (model, view) = await ShownAsync(new TestFiles());
        await model.SetSampleDataTextAsync("""{ "name": "Ann" }""");
        model.ReduceMotion = true;
        model.EditSampleDataCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var editor = view.GetVisualDescendants().OfType<DataEditorView>().Single().FindControl<TextEditor>("Editor")!;

        model.Select("text");
        editor.TextArea.Focus();
        editor.CaretOffset = 0;
        TopLevel.GetTopLevel(view)!.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);

        Assert.Contains("Start here.", model.Flow());
        Assert.Equal(""" "name": "Ann" }""", editor.Text);
    }

    [AvaloniaFact]
    public async Task The_record_chosen_in_the_view_is_the_one_the_pages_show()
    {
        var files = new TestFiles();
        var (model, view) = await ShownAsync(files);
        var picker = view.FindControl<ComboBox>("RecordPicker")!;
        Assert.False(picker.IsVisible);
        files.ToOpen.Enqueue(new OpenedFile("people.csv", Encoding.UTF8.GetBytes("name\nAnn Archer\nBob Baker\n")));
        await model.OpenDataCommand.ExecuteAsync(null);
        model.ShowSampleData = true;
        Dispatcher.UIThread.RunJobs();

        Assert.True(picker.IsVisible);
        picker.SelectedIndex = 1;
        await model.ExportPdfCommand.ExecuteAsync(null);

        using var pdf = PdfFile.Open(files.Saved["Untitled.pdf"]);
        Assert.Equal("Start here. Bob Baker", PdfExtractor.ExtractText(pdf).Trim());
    }

    [AvaloniaFact]
    public async Task The_data_editor_lists_the_fields_of_the_template_and_the_data_when_it_opens()
    {
        var (model, view) = await ShownAsync(new TestFiles());
        await model.SetSampleDataTextAsync("""{ "other": 1 }""");
        model.ReduceMotion = true;

        model.EditSampleDataCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var editor = view.GetVisualDescendants().OfType<DataEditorView>().Single();
        var fields = editor.FindControl<TreeView>("FieldTreeView")!;
        Assert.False(editor.FindControl<TextBlock>("FieldTreeEmptyHint")!.IsVisible);
        Assert.Equal(["name", "other"], fields.Items.OfType<FieldTreeNode>().Select(n => n.Name).Order());
        model.AutoSyncData = true;
        model.Select("text");
        await model.InsertFieldCommand.ExecuteAsync("city");
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(["city", "name", "other"], fields.Items.OfType<FieldTreeNode>().Select(n => n.Name).Order());
    }

    [AvaloniaFact]
    public async Task The_data_editor_shows_the_data_of_the_active_template_and_none_for_one_without()
    {
        var model = await NewAsync(starter: "invoice");
        string invoice = model.SampleDataText;

        await model.NewTemplateCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, model.SampleDataText);
        await model.ActivateTabAsync(model.Tabs[0]);
        Assert.Equal(invoice, model.SampleDataText);
        await model.ActivateTabAsync(model.Tabs[1]);
        Assert.Equal(string.Empty, model.SampleDataText);
    }

    [AvaloniaFact]
    public async Task The_record_chooser_names_the_record_shown_from_the_start()
    {
        var files = new TestFiles();
        var model = DesignerHost.Create(files);
        await model.InstalledFontsLoaded;
        var view = Show(model).View;
        files.ToOpen.Enqueue(new OpenedFile("people.axt", Encoding.UTF8.GetBytes("""
            <document xmlns="urn:garrarix:pdf:template:1"><master size="A4"/><flow><text>{name}</text></flow></document>
            <?garrarix-data
            [ { "name": "Ann" }, { "name": "Bob" }, { "name": "Cy" } ]
            ?>
            """)));

        await model.OpenCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("1: Ann", view.FindControl<ComboBox>("RecordPicker")!.SelectionBoxItem);
    }

    [AvaloniaFact]
    public async Task The_data_field_menu_lists_the_fields_of_the_sample_data()
    {
        var (model, view) = await ShownAsync(new TestFiles());
        await model.SetSampleDataTextAsync("""{ "name": "Ann", "city": "Leeds" }""");
        var button = view.FindControl<Button>("DataFieldButton")!;

        button.Flyout!.ShowAt(button);
        Dispatcher.UIThread.RunJobs();
        // What the open menu shows: its entries in the popup.
        var headers = ((MenuFlyout)button.Flyout).Items.OfType<MenuItem>().Where(i => i.GetVisualRoot() is not null).Select(i => i.Header as string).ToList();

        Assert.Contains("name", headers);
        Assert.Contains("city", headers);
    }

    [AvaloniaFact]
    public async Task The_ribbon_collapsed_to_its_tabs_hides_its_commands()
    {
        var (model, view) = await ShownAsync(new TestFiles());
        var ribbon = view.FindControl<TabControl>("Ribbon")!;
        var commands = (Control)ribbon.SelectedContent!;

        model.IsRibbonCollapsed = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(ribbon.IsEffectivelyVisible);
        Assert.False(commands.IsEffectivelyVisible);
        model.IsRibbonCollapsed = false;
        Dispatcher.UIThread.RunJobs();
        Assert.True(commands.IsEffectivelyVisible);
    }
}
