using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Job 16: tables — inserted by size, typed into cell by cell, rows and columns added, widths,
/// lines and shading set.</summary>
public sealed class TableTests
{
    private static async Task<MainViewModel> WithTableAsync(string size = "2x3")
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        await model.InsertTableCommand.ExecuteAsync(size);
        return model;
    }

    private static int Count(string source, string tag) => source.Split(tag).Length - 1;

    [AvaloniaFact]
    public async Task A_table_of_the_picked_size_goes_in_and_typing_starts_in_its_first_cell()
    {
        var model = await WithTableAsync();

        Assert.Matches(@"<text>Start here\.</text>\s*<table columns=""1fr 1fr 1fr"" [^>]*>\s*<head>(\s*<cell bold=""true"" fill=""#e8edf3""></cell>){3}\s*</head>\s*<row>(\s*<cell></cell>){3}\s*</row>\s*</table>", model.Flow());
        Assert.Equal("Insert table 2 x 3, 1 page. Type into the first cell; Tab goes to the next cell.", model.StatusText);
        Assert.Equal(MainViewModel.TableRibbonTab, model.SelectedRibbonTab);

        var box = model.Canvas.TextEdit!;
        box.Text = "Item";
        Assert.True(box.Act(TextEditAction.Indent));
        await model.LastEdit;

        Assert.Matches(@"<head>\s*<cell bold=""true"" fill=""#e8edf3"">Item</cell>\s*<cell bold=""true"" fill=""#e8edf3""></cell>", model.Flow());
        Assert.NotSame(box, model.Canvas.TextEdit);
        Assert.Equal(string.Empty, model.Canvas.TextEdit?.Text);
    }

    [AvaloniaFact]
    public async Task A_size_out_of_the_grid_inserts_nothing()
    {
        var model = await EditingSteps.NewAsync();
        var before = model.SourceText;

        await model.InsertTableCommand.ExecuteAsync("0x3");

        Assert.Equal("Pick a size, such as 3 rows by 4 columns.", model.StatusText);
        Assert.Equal(before, model.SourceText);
    }

    [AvaloniaFact]
    public async Task A_row_below_and_a_column_right_grow_the_table_around_the_selected_cell()
    {
        var model = await WithTableAsync();
        model.Canvas.TextEdit!.Text = "Item";
        model.Canvas.TextEdit.CommitCommand.Execute(null);
        await model.LastEdit;

        model.Select("cell", 3);
        await model.InsertRowBelowCommand.ExecuteAsync(null);
        Assert.Equal(2, Count(model.Flow(), "<row>"));

        model.Select("cell", 0);
        await model.InsertColumnRightCommand.ExecuteAsync(null);
        Assert.Contains("<table columns=\"1fr 1fr 1fr 1fr\"", model.Flow());
        Assert.Equal(12, Count(model.Flow(), "<cell"));
        Assert.Matches(@"<head>\s*<cell bold=""true"" fill=""#e8edf3"">Item</cell>\s*<cell bold=""true"" fill=""#e8edf3""></cell>", model.Flow());
        Assert.Equal("Insert a column right, 1 page", model.StatusText);
    }

    [AvaloniaFact]
    public async Task Merged_cells_split_back_into_the_cells_they_were()
    {
        var model = await WithTableAsync();
        model.Canvas.TextEdit?.CancelCommand.Execute(null);
        model.Select("cell", 3);

        await model.MergeCellRightCommand.ExecuteAsync(null);
        Assert.Matches(@"<row>\s*<cell span=""2""></cell>\s*<cell></cell>\s*</row>", model.Flow());
        Assert.True(model.SplitCellCommand.CanExecute(null));

        await model.SplitCellCommand.ExecuteAsync(null);
        Assert.Matches(@"<row>(\s*<cell></cell>){3}\s*</row>", model.Flow());
    }

    [AvaloniaFact]
    public async Task Column_widths_take_one_width_a_column()
    {
        var model = await WithTableAsync();
        model.Canvas.TextEdit?.CancelCommand.Execute(null);
        model.Select("cell", 0);

        await model.SetColumnWidthsCommand.ExecuteAsync("30mm 1fr 2fr");
        Assert.Contains("<table columns=\"30mm 1fr 2fr\"", model.Flow());

        await model.SetColumnWidthsCommand.ExecuteAsync("30mm 1fr");
        Assert.Equal("Give one width per column: the table has 3 columns, such as \"30mm 1fr 2fr\".", model.StatusText);
        Assert.Contains("<table columns=\"30mm 1fr 2fr\"", model.Flow());
    }

    [AvaloniaFact]
    public async Task Lines_are_set_on_the_table_and_shading_on_the_selected_cell()
    {
        var model = await WithTableAsync();
        model.Canvas.TextEdit?.CancelCommand.Execute(null);
        model.Select("cell", 3);

        await model.SetTableLinesCommand.ExecuteAsync(MainViewModel.TableLinesChoices.Single(c => c.Value == "rows"));
        Assert.Matches(@"<table [^>]*lines=""rows""", model.Flow());
        Assert.Equal("cell", model.SelectedOutlineNode?.Name);

        await model.SetCellShadingCommand.ExecuteAsync(MainViewModel.ShadingChoices.Single(c => c.Name == "Light yellow"));
        Assert.Matches(@"<row>\s*<cell fill=""#fff7d6""></cell>\s*<cell></cell>", model.Flow());

        await model.SetCellShadingCommand.ExecuteAsync(MainViewModel.ShadingChoices.Single(c => c.Name == "No shading"));
        Assert.Matches(@"<row>(\s*<cell></cell>){3}\s*</row>", model.Flow());
    }

    [AvaloniaFact]
    public async Task A_column_card_in_the_properties_panel_offers_the_item_fields_and_sets_the_width()
    {
        var model = await EditingSteps.NewAsync(starter: "invoice");
        var window = new MainWindow { DataContext = model };
        window.Show();
        model.Select("table");
        Dispatcher.UIThread.RunJobs();
        var card = window.GetVisualDescendants().OfType<PropertiesPanel>().Single().GetVisualDescendants()
            .OfType<Border>().Single(b => b.Classes.Contains("columnCard") && b.DataContext is TableColumnItem { Index: 0 });
        Assert.Equal("Remove column 1", AutomationProperties.GetName(card.GetVisualDescendants().OfType<Button>().First()));
        Assert.Contains("{line.item}", card.GetVisualDescendants().OfType<AutoCompleteBox>().Single().ItemsSource!.Cast<string>());

        var width = card.GetVisualDescendants().OfType<TextBox>().Single(b => AutomationProperties.GetName(b) == "Width");
        width.Focus();
        width.SelectAll();
        window.KeyTextInput("40mm");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await model.LastEdit;

        Assert.Contains("<table columns=\"40mm auto auto\"", model.SourceText);
    }

    [AvaloniaFact]
    public async Task A_dragged_column_line_writes_the_widths_in_millimetres()
    {
        var model = await WithTableAsync();
        model.Canvas.TextEdit?.CancelCommand.Execute(null);
        model.Select("cell", 0);
        var columns = model.TableColumnsOn(1)!;

        await model.ResizeTableColumnsAsync(columns, [30 * 72 / 25.4, 30 * 72 / 25.4, 90 * 72 / 25.4]);

        Assert.Contains("<table columns=\"30mm 30mm 90mm\"", model.Flow());
    }
}
