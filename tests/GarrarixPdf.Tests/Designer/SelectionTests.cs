/*
 * Tests selection and inspection on the letter starter: picking in the outline, clicking on a
 * page, select parent, select all, editing through the properties, document properties and the
 * outline filter. Outline children are reached by index under the single "flow" node, so the
 * expected indexes and counts follow the letter starter's element layout. Property edits are made
 * either on the model's PropertyItem rows or with typed keys in a real window. The results are
 * then read back from the source text or the laid-out pages.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;
using static GarrarixPdf.Tests.Designer.PreviewAndExportTests;
using static GarrarixPdf.Tests.Designer.EditingSteps;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Selecting and inspecting: the outline, select parent, select all, the properties of the
/// selection and of the document.</summary>
public sealed class SelectionTests
{
    /// <summary>
    /// Walks the whole outline with EditingSteps.Nodes; Single fails unless exactly one node is
    /// named flow.
    /// </summary>
    private static OutlineNode Flow(MainViewModel model) => Nodes(model.Outline).Single(n => n.Name == "flow");

    [AvaloniaFact]
    public async Task An_element_picked_in_the_outline_shows_its_properties_and_select_parent_climbs()
    {
        var model = await LetterAsync(new TestFiles());
        var flow = Flow(model);
        // The letter's flow has ten children. The tests below treat index 7 as the placeholder
        // sentence and index 6 as the greeting.
        Assert.Equal(10, flow.Children.Count);

        // Setting SelectedOutlineNode stands for a pick in the outline panel.
        model.SelectedOutlineNode = flow.Children[7];
        model.ShowSelectionPropertiesCommand.Execute(null);

        Assert.True(model.ShowProperties);
        Assert.Equal("text", model.Properties.ElementName);
        Assert.Equal("Write your letter here.", model.Properties.Text);
        // Attribute rows are found by attribute name, and the value keeps its unit text.
        Assert.Equal("4mm", model.Properties.Items.Single(i => i.Name == "space-after").Value);

        // Select parent moves the selection up to the flow, and the properties follow the new
        // selection.
        model.SelectParentCommand.Execute(null);
        Assert.Same(flow, model.SelectedOutlineNode);
        Assert.Equal("flow", model.Properties.ElementName);
    }

    [AvaloniaFact]
    public async Task A_click_on_a_line_of_a_page_selects_its_element()
    {
        var model = await LetterAsync(new TestFiles());
        var glyphs = model.Canvas.Pages[0].Scene.Glyphs;
        // The index found in the joined text is used as an index into the glyph list, and that
        // glyph's box centre becomes the click point.
        int at = string.Concat(glyphs.Select(g => g.Text)).IndexOf("Dear Ms Doe,", StringComparison.Ordinal);
        var box = glyphs[at].Bounds;

        // The point is the glyph box centre, in the scene's own coordinates.
        model.Canvas.SelectPoint(1, box.Center.X, box.Center.Y);

        // Clicking inside the greeting's glyph must select the greeting element.
        Assert.Same(Flow(model).Children[6], model.SelectedOutlineNode);
        Assert.Equal("Dear Ms Doe,", model.Properties.Text);
    }

    [AvaloniaFact]
    public async Task A_change_in_the_properties_is_written_to_the_source_and_the_pages()
    {
        var model = await LetterAsync(new TestFiles());
        model.SelectedOutlineNode = Flow(model).Children[7];

        // The page shows the new text only after a later layout, hence the wait.
        model.Properties.Text = "Thank you for the parcel.";
        await Until(() => PageText(model).Contains("Thank you for the parcel.", StringComparison.Ordinal));
        model.Properties.Items.Single(i => i.Name == "align").Value = "right";
        // The written attribute order is not fixed, so align may come before or after space-after.
        await Until(() => model.SourceText.Contains("align=\"right\" space-after=\"4mm\">Thank you", StringComparison.Ordinal)
            || model.SourceText.Contains("space-after=\"4mm\" align=\"right\">Thank you", StringComparison.Ordinal));

        Assert.DoesNotContain("Write your letter here.", model.SourceText);
        // The two edits together mark the document modified.
        Assert.True(model.IsModified);
    }

    [AvaloniaFact]
    public async Task Select_all_takes_the_siblings_of_the_selection_or_else_the_flow()
    {
        var model = await LetterAsync(new TestFiles());
        var flow = Flow(model);

        // Before anything is picked, select all takes the flow's ten children as one multiple
        // selection. space-after differs among them, so its row is mixed.
        model.SelectAllCommand.Execute(null);
        Assert.Equal(10, model.SelectionCount);
        Assert.Equal("Selected 10 elements.", model.StatusText);
        Assert.True(model.Properties.IsMultiple);
        Assert.True(model.Properties.Items.Single(i => i.Name == "space-after").IsMixed);

        // With the flow itself selected, its siblings are its parent's children, the flow among
        // them.
        model.SelectedOutlineNode = flow;
        model.SelectAllCommand.Execute(null);
        Assert.Equal(flow.Parent!.Children.Count, model.SelectionCount);
        // SelectedPositions are mapped back to nodes with OutlineNode.Find to show that the flow
        // is included.
        Assert.Contains(flow, model.SelectedPositions.Select(p => OutlineNode.Find(model.Outline, p)));
    }

    [AvaloniaFact]
    public async Task Document_properties_show_the_documents_metadata()
    {
        var model = await LetterAsync(new TestFiles());

        model.ShowDocumentPropertiesCommand.Execute(null);

        Assert.True(model.ShowProperties);
        Assert.Equal("document", model.Properties.ElementName);
        // The document's metadata appears as ordinary property rows.
        Assert.Equal("Letter", model.Properties.Items.Single(i => i.Name == "title").Value);
    }

    [AvaloniaFact]
    public async Task The_properties_panel_shows_the_attribute_rows_and_an_edited_row_reaches_the_template()
    {
        var files = new TestFiles();
        var model = DesignerHost.Create(files);
        var window = new MainWindow { DataContext = model };
        window.Show();
        await model.InstalledFontsLoaded;
        await model.NewTemplateCommand.ExecuteAsync(TemplateLibrary.Starters.Single(s => s.Id == "letter"));
        // Finds the TextBox bound to the named row; Single fails if the panel shows none or
        // several.
        TextBox Row(string name) => window.GetVisualDescendants().OfType<PropertiesPanel>().Single().GetVisualDescendants()
            .OfType<TextBox>().Single(b => b.DataContext is PropertyItem item && item.Name == name);

        model.ShowDocumentPropertiesCommand.Execute(null);
        // Runs pending jobs so the panel builds its rows before they are read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Letter", Row("title").Text);
        Row("author").Focus();
        // Typing goes into the focused author row, and Enter commits it. LastEdit is awaited
        // before the source is read.
        window.KeyTextInput("Ann Lee");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        await model.LastEdit;
        Assert.Contains("author=\"Ann Lee\"", model.SourceText);

        model.Select("text");
        // Reuses the red picture from the picture tests.
        files.ToOpen.Enqueue(new OpenedFile("red.png", Convert.FromBase64String(PictureTests.Red)));
        await model.InsertPictureCommand.ExecuteAsync(null);
        model.EditAltTextCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Editing the alt text must move focus to the picture's alt row.
        Assert.Same(Row("alt"), window.FocusManager?.GetFocusedElement());
    }

    [AvaloniaFact]
    public async Task The_outline_filter_keeps_the_matching_elements_and_counts_them()
    {
        var model = await LetterAsync(new TestFiles());

        // Exactly one element matches "master"; the flow does not match and is hidden.
        model.OutlineFilter = "master";
        Assert.Equal("1 element matches.", model.OutlineFilterStatus);
        Assert.False(Flow(model).IsShown);

        model.ClearOutlineFilterCommand.Execute(null);
        Assert.Equal("", model.OutlineFilterStatus);
        // Clearing the filter empties its status and shows every node again.
        Assert.All(Nodes(model.Outline), n => Assert.True(n.IsShown));
    }
}
