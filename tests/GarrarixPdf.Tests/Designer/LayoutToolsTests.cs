using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using static GarrarixPdf.Tests.Designer.EditingSteps;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Placement, alignment and distribution, the letter standards, guides, rulers and zoom: each job
/// through the main view model's own commands, as a user drives them.</summary>
public sealed class LayoutToolsTests
{
    private static string Template(string flow) => $"""
        <?xml version="1.0" encoding="utf-8"?>
        <document xmlns="urn:garrarix:pdf:template:1" lang="en" title="Test">
          <master size="A4" margin="20mm"/>
          <flow>
        {flow}
          </flow>
        </document>
        """;

    private static async Task<MainViewModel> OpenAsync(TestFiles files, string name, string source)
    {
        var vm = DesignerHost.Create(files);
        await vm.InstalledFontsLoaded;
        files.ToOpen.Enqueue(new OpenedFile(name, Encoding.UTF8.GetBytes(source)) { Bookmark = name });
        await vm.OpenCommand.ExecuteAsync(null);
        return vm;
    }

    [AvaloniaFact]
    public async Task Distributing_three_places_spaces_them_evenly_between_the_outer_two()
    {
        var vm = await OpenAsync(new TestFiles(), "places.axt", Template("""
            <place x="0mm" y="0mm" width="10mm"><text>A</text></place>
            <place x="30mm" y="0mm" width="10mm"><text>B</text></place>
            <place x="100mm" y="0mm" width="20mm"><text>C</text></place>
            """));
        vm.SelectElements([.. Nodes(vm.Outline).Where(n => n.Name == "place").Select(n => n.Position)]);

        await vm.DistributeSelectionCommand.ExecuteAsync(false);

        Assert.Equal("Distribute across, 1 page", vm.StatusText);
        Assert.Contains("<place x=\"0mm\" y=\"0mm\" width=\"10mm\"><text>A</text>", vm.SourceText);
        Assert.Contains("<place x=\"50mm\" y=\"0mm\" width=\"10mm\"><text>B</text>", vm.SourceText);
        Assert.Contains("<place x=\"100mm\" y=\"0mm\" width=\"20mm\"><text>C</text>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task Aligning_lines_up_several_places_with_each_other_and_one_place_with_the_page()
    {
        var vm = await OpenAsync(new TestFiles(), "places.axt", Template("""
            <place x="10mm" y="0mm" width="10mm"><text>A</text></place>
            <place x="40mm" y="20mm" width="30mm"><text>B</text></place>
            """));
        var places = Nodes(vm.Outline).Where(n => n.Name == "place").Select(n => n.Position).ToList();

        vm.SelectElements(places);
        await vm.AlignSelectionCommand.ExecuteAsync(AlignEdge.Right);
        string several = vm.SourceText;
        vm.SelectElements([places[0]]);
        await vm.AlignSelectionCommand.ExecuteAsync(AlignEdge.Right);

        Assert.Contains("<place x=\"60mm\" y=\"0mm\" width=\"10mm\"><text>A</text>", several);
        Assert.Contains("<place x=\"40mm\" y=\"20mm\" width=\"30mm\"><text>B</text>", several);
        // Alone, the place lines up with the right edge of the content area: 210mm less two 20mm margins.
        Assert.Equal("Align right, 1 page", vm.StatusText);
        Assert.Contains("<place x=\"160mm\" y=\"0mm\" width=\"10mm\"><text>A</text>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task A_locked_place_is_left_out_of_an_alignment()
    {
        var vm = await OpenAsync(new TestFiles(), "places.axt", Template("""
            <place x="10mm" y="0mm" width="10mm"><text>A</text></place>
            <place x="40mm" y="20mm" width="30mm"><text>B</text></place>
            """));
        var places = Nodes(vm.Outline).Where(n => n.Name == "place").Select(n => n.Position).ToList();
        vm.SelectElements([places[1]]);
        vm.ToggleLockSelectionCommand.Execute(null);

        vm.SelectElements(places);
        await vm.AlignSelectionCommand.ExecuteAsync(AlignEdge.Left);

        // Only A moves, and alone it goes to the content area's left edge; B keeps its place.
        Assert.Contains("<place x=\"0mm\" y=\"0mm\" width=\"10mm\"><text>A</text>", vm.SourceText);
        Assert.Contains("<place x=\"40mm\" y=\"20mm\" width=\"30mm\"><text>B</text>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task Snapping_to_another_standard_moves_a_place_into_that_standards_zone()
    {
        var vm = await OpenAsync(new TestFiles(), "letter.axt", Template("""
            <place zone="din5008-a:address-window"><text>Jane Doe</text></place>
            <text>Body</text>
            """));
        vm.SelectElements([Nodes(vm.Outline).First(n => n.Name == "place").Position]);

        Assert.Equal(("20", "27"), (vm.Placement.X, vm.Placement.Y));

        await vm.SnapToStandardCommand.ExecuteAsync("din5008-b");

        Assert.Equal("Snap place to DIN 5008 form B, 1 page", vm.StatusText);
        Assert.Contains("<place zone=\"din5008-b:address-window\">", vm.SourceText);
        // Form B's address field starts 45mm from the top of the sheet.
        Assert.Equal(("20", "45"), (vm.Placement.X, vm.Placement.Y));
    }

    [AvaloniaFact]
    public async Task Taking_a_place_off_its_letter_zone_keeps_it_where_it_stands()
    {
        var vm = await OpenAsync(new TestFiles(), "letter.axt", Template("""<place zone="din5008-a:address-window"><text>Jane Doe</text></place>"""));
        vm.SelectElements([Nodes(vm.Outline).Single(n => n.Name == "place").Position]);
        Assert.Equal(["margin", "din5008-a", "din5008-b"], vm.Placement.Anchors.Select(a => a.Value));

        await vm.SetAnchorAsync("margin");

        Assert.Equal("Place <place> freely, out of DIN 5008 form A, 1 page", vm.StatusText);
        // The zone's corner, 20mm and 27mm from the sheet's, is 0mm and 7mm inside the 20mm margins.
        Assert.Contains("<place x=\"0mm\" y=\"7mm\" width=\"85mm\"><text>Jane Doe</text></place>", vm.SourceText);
        Assert.Equal(("20", "27"), (vm.Placement.X, vm.Placement.Y));
    }

    [AvaloniaFact]
    public async Task Guides_stay_with_a_template_through_saving_and_come_back_when_it_opens_again()
    {
        var files = new TestFiles();
        var vm = DesignerHost.Create(files);
        await vm.InstalledFontsLoaded;
        await vm.NewTemplateCommand.ExecuteAsync(null);
        var guide = new Guide(GuideAxis.Vertical, 100);
        vm.Canvas.AddGuide(guide);

        await vm.SaveAsCommand.ExecuteAsync(null);
        Assert.Equal([guide], vm.Canvas.Guides);

        await vm.NewTemplateCommand.ExecuteAsync(null);
        Assert.Empty(vm.Canvas.Guides);
        files.ToOpen.Enqueue(new OpenedFile("Untitled.axt", files.Saved["Untitled.axt"]) { Bookmark = "Untitled.axt" });
        await vm.OpenCommand.ExecuteAsync(null);
        Assert.Equal([guide], vm.Canvas.Guides);
    }

    [AvaloniaFact]
    public async Task A_guide_dragged_back_onto_its_ruler_leaves_a_toast_that_says_so_and_whose_Undo_brings_it_back()
    {
        var vm = await NewAsync();
        var (_, view) = Show(vm);
        var guide = new Guide(GuideAxis.Vertical, 100);
        vm.Canvas.AddGuide(guide);
        vm.Canvas.PickUpGuide(guide);
        vm.Canvas.ReportGuideRemoved(guide);
        Dispatcher.UIThread.RunJobs();

        var toast = view.FindControl<ItemsControl>("ToastList")!.GetVisualDescendants().OfType<Border>().Single(b => b.Classes.Contains("toast"));
        Assert.Equal("Guide removed.", AutomationProperties.GetName(toast));
        Assert.Contains(toast.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Guide removed.");
        var undo = toast.FindControl<Button>("ToastActionButton")!;
        Assert.Equal("Undo", undo.Content);
        Click(undo);
        Assert.Equal([guide], vm.Canvas.Guides);
    }

    [AvaloniaFact]
    public async Task Nudges_in_a_row_are_one_step_to_undo()
    {
        var vm = await OpenAsync(new TestFiles(), "nudge.axt", Template("""<place x="10mm" y="10mm" width="20mm"><text>A</text></place>"""));
        vm.SelectElements([Nodes(vm.Outline).Single(n => n.Name == "place").Position]);
        var millimetre = 72 / 25.4;

        await vm.NudgeSelectionAsync(millimetre, 0);
        await vm.NudgeSelectionAsync(millimetre, millimetre);
        Assert.Contains("<place x=\"12mm\" y=\"11mm\" width=\"20mm\">", vm.SourceText);
        await vm.UndoCommand.ExecuteAsync(null);

        Assert.Equal("Undid nudge, 1 page", vm.StatusText);
        Assert.Contains("<place x=\"10mm\" y=\"10mm\" width=\"20mm\">", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task Fixing_a_paragraph_on_the_page_places_it_where_it_was_dropped()
    {
        var vm = await OpenAsync(new TestFiles(), "fix.axt", Template("""
            <text>Stays</text>
            <text>Moves</text>
            """));
        var moves = Nodes(vm.Outline).Last(n => n.Name == "text").Position;

        await vm.PlaceAtAsync(moves, 1, 200, 300);

        // 200pt and 300pt from the sheet's corner, less the 20mm margins, at the width it had in the flow.
        Assert.Equal("Fix text on the page, 1 page", vm.StatusText);
        Assert.Contains("<text>Stays</text>\n<place x=\"50.6mm\" y=\"85.8mm\" width=\"170mm\">\n  <text>Moves</text>\n</place>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task Dragging_a_margin_on_the_ruler_sets_it_on_the_master_page()
    {
        var vm = await OpenAsync(new TestFiles(), "margins.axt", Template("<text>Body</text>"));

        vm.Canvas.RequestMarginChange(1, MarginSide.Left, 30 * 72 / 25.4);
        await vm.LastEdit;

        Assert.Equal("Set the left margin, 1 page", vm.StatusText);
        Assert.Contains("<master size=\"A4\" margin=\"20mm 20mm 20mm 30mm\"/>", vm.SourceText);
    }

    [AvaloniaFact]
    public async Task A_margin_given_by_a_binding_is_not_overwritten_from_the_ruler()
    {
        var vm = await OpenAsync(new TestFiles(), "margins.axt", Template("<text>Body</text>").Replace("margin=\"20mm\"", "margin=\"{doc.margin}\""));

        vm.Canvas.RequestMarginChange(1, MarginSide.Left, 30 * 72 / 25.4);
        await vm.LastEdit;

        Assert.Equal("Cannot change the margin: it is a binding ({doc.margin}). Change it in the properties.", vm.StatusText);
        Assert.Contains("<master size=\"A4\" margin=\"{doc.margin}\"/>", vm.SourceText);
    }

    [AvaloniaFact]
    public void A_box_dragged_near_a_guide_snaps_to_it_only_while_snapping_is_on()
    {
        var vm = DesignerHost.Create(new TestFiles());
        vm.Canvas.AddGuide(new Guide(GuideAxis.Vertical, 100));
        var dragged = new PageBox(1, 98, 100, 40, 20);

        var (snapped, _) = vm.Canvas.SnapSmart(dragged, -1, [], 595, 842);
        vm.Canvas.SnapToGuides = false;
        var (free, _) = vm.Canvas.SnapSmart(dragged, -1, [], 595, 842);

        Assert.Equal(100, snapped.X, 6);
        Assert.Equal(98, free.X, 6);
    }

    [AvaloniaFact]
    public void The_rulers_unit_and_whether_they_show_are_kept_for_the_next_start()
    {
        var store = new InMemorySettingsStore();
        var vm = DesignerHost.Create(new TestFiles(), platform => platform with { Settings = store });

        vm.Canvas.SetUnitCommand.Execute("in");
        vm.Canvas.ToggleRulersCommand.Execute(null);

        var next = DesignerHost.Create(new TestFiles(), platform => platform with { Settings = store });
        Assert.Equal(MeasureUnit.Inch, next.Canvas.Unit);
        Assert.False(next.Canvas.ShowRulers);
    }

    [AvaloniaFact]
    public void Zooming_steps_through_the_zoom_steps_and_stops_at_the_ends()
    {
        var vm = DesignerHost.Create(new TestFiles());

        vm.Canvas.ActualSizeCommand.Execute(null);
        vm.Canvas.ZoomInCommand.Execute(null);
        Assert.Equal(110, vm.Canvas.ZoomPercent, 6);
        Assert.Equal(ZoomMode.Percent, vm.Canvas.Mode);
        vm.Canvas.Zoom = 0.25;
        vm.Canvas.ZoomOutCommand.Execute(null);
        Assert.Equal(25, vm.Canvas.ZoomPercent, 6);
    }
}
