using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Views;

namespace GarrarixPdf.Tests.Designer;

/// <summary>Job 12: inserting elements from the menus, the toolbox and quick insert; the built-in building
/// blocks and the user's own.</summary>
public sealed class InsertTests
{
    [AvaloniaFact]
    public async Task A_heading_from_the_menu_goes_after_the_selected_paragraph_and_is_selected()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");

        await model.InsertHeadingCommand.ExecuteAsync(2);

        Assert.Matches(@"<text>Start here\.</text>\s*<h2>Heading</h2>\s*</flow>", model.Flow());
        Assert.Equal("h2", model.SelectedOutlineNode?.Name);
        Assert.Equal("Insert heading 2, 1 page", model.StatusText);
    }

    [AvaloniaFact]
    public async Task The_Insert_menu_opens_and_its_paragraph_image_and_list_go_in()
    {
        var model = await EditingSteps.NewAsync();
        var insert = (MenuItem)EditingSteps.Show(model).View.FindControl<Menu>("MainMenu")!.Items[0]!;

        insert.Open();
        Dispatcher.UIThread.RunJobs();
        foreach (var header in new[] { "_Paragraph", "_Image", "_List" })
        {
            insert.Items.OfType<MenuItem>().Single(i => (string?)i.Header == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await model.LastEdit;
        }

        Assert.Matches(@"<text>Start here\.</text>\s*<text>New paragraph</text>\s*<image [^>]*/>\s*<list>", model.Flow());
    }

    [AvaloniaFact]
    public async Task With_nothing_selected_an_element_goes_at_the_end_of_the_flow()
    {
        var model = await EditingSteps.NewAsync();
        Assert.Null(model.SelectedOutlineNode);

        await model.InsertItemCommand.ExecuteAsync(model.Toolbox.AllItems.First(i => i.Id == "h3"));

        Assert.Matches(@"<text>Start here\.</text>\s*<h3>Heading</h3>\s*</flow>", model.Flow());
        Assert.Equal("Insert heading 3, 1 page", model.StatusText);
    }

    [AvaloniaFact]
    public async Task A_block_goes_inside_a_selected_container_and_a_header_block_into_the_master_header()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("flow");
        await model.InsertItemCommand.ExecuteAsync(model.Toolbox.AllItems.First(i => i.Id == "heading-paragraph"));

        Assert.Matches(@"<text>Start here\.</text>\s*<h2>Heading</h2>\s*<text>A paragraph of text below the heading\.</text>\s*</flow>", model.Flow());

        model.Select("text");
        await model.InsertItemCommand.ExecuteAsync(model.Toolbox.AllItems.First(i => i.Id == "letterhead"));

        Assert.Matches(@"<master size=""A4"" margin=""20mm"">\s*<header>\s*<text align=""right"" bold=""true"" size=""14"">Sender Ltd</text>", model.SourceText);
        Assert.Equal("Insert letterhead, 1 page", model.StatusText);
    }

    [AvaloniaFact]
    public async Task A_slash_typed_in_a_paragraph_opens_quick_insert_and_the_choice_replaces_the_paragraph()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");

        model.QuickInsertCommand.Execute(null);
        var quick = model.Canvas.QuickInsert;
        Assert.True(quick.IsOpen);
        Assert.True(quick.ReplacesText);
        model.Canvas.TextEdit!.Text = "/tab";
        Assert.Equal(["Table", "Table of contents", "Item table"], quick.Results.Select(r => r.Title));
        await quick.ChooseCommand.ExecuteAsync(null);
        await model.LastEdit;

        Assert.DoesNotContain("Start here.", model.SourceText);
        Assert.Matches(@"<flow>\s*<table ", model.Flow());
        Assert.False(quick.IsOpen);
    }

    [AvaloniaFact]
    public async Task Leaving_the_box_closes_its_quick_insert_list_and_leaves_the_paragraph()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.QuickInsertCommand.Execute(null);
        Assert.True(model.Canvas.QuickInsert.IsOpen);

        model.Canvas.TextEdit!.CancelCommand.Execute(null);

        Assert.False(model.Canvas.QuickInsert.IsOpen);
        Assert.Contains("<text>Start here.</text>", model.SourceText);
    }

    [AvaloniaFact]
    public async Task A_block_the_user_saved_is_in_the_toolbox_after_a_restart_and_inserts_its_markup()
    {
        var settings = new InMemorySettingsStore();
        var first = DesignerHost.Create(new TestFiles(), platform => platform with { Settings = settings });
        await first.NewTemplateCommand.ExecuteAsync(null);
        first.Select("text");
        first.SaveSelectionAsBlockCommand.Execute(null);
        Assert.Equal("Saved the building block My text Start here.. It is in the toolbox under My blocks.", first.StatusText);

        var model = DesignerHost.Create(new TestFiles(), platform => platform with { Settings = settings });
        await model.NewTemplateCommand.ExecuteAsync(null);
        var saved = Assert.Single(model.Toolbox.AllItems, i => i.Block is { IsUserBlock: true });
        model.Select("text");
        await model.InsertItemCommand.ExecuteAsync(saved);

        Assert.Matches(@"<flow>\s*<text>Start here\.</text>\s*<text>Start here\.</text>\s*</flow>", model.Flow());
    }

    [AvaloniaFact]
    public async Task A_deleted_block_of_the_user_comes_back_in_its_place_from_the_notice()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        model.SaveSelectionAsBlockCommand.Execute(null);
        model.SaveSelectionAsBlockCommand.Execute(null);
        var first = model.Toolbox.AllItems.First(i => i.Block is { IsUserBlock: true });

        model.DeleteUserBlockCommand.Execute(first);
        Assert.Equal(["My text Start here. 2"], model.Toolbox.AllItems.Where(i => i.Block is { IsUserBlock: true }).Select(i => i.Title));
        var notice = model.Toasts.Last();
        Assert.Equal("Undo", notice.ActionText);
        notice.Action!.Execute(null);

        Assert.Equal(["My text Start here.", "My text Start here. 2"], model.Toolbox.AllItems.Where(i => i.Block is { IsUserBlock: true }).Select(i => i.Title));
        Assert.Equal("Restored the building block My text Start here.", model.StatusText);
    }

    [AvaloniaFact]
    public async Task The_Insert_menus_building_block_and_field_list_a_saved_block_and_the_sample_fields_and_put_them_in()
    {
        var model = await EditingSteps.NewAsync(starter: "invoice");
        model.Select("text", 1);
        model.SaveSelectionAsBlockCommand.Execute(null);
        var insert = (MenuItem)EditingSteps.Show(model).View.FindControl<Menu>("MainMenu")!.Items[0]!;
        insert.Open();
        Dispatcher.UIThread.RunJobs();

        foreach (var (menu, entry) in new[] { ("_Building block", "My text {customer.name}, {customer.city}"), ("_Field", "total") })
        {
            var submenu = insert.Items.OfType<MenuItem>().Single(i => (string?)i.Header == menu);
            submenu.Open();
            Dispatcher.UIThread.RunJobs();
            submenu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == entry).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await model.LastEdit;
        }

        Assert.Matches(@"<text[^>]*>\{customer\.name\}, \{customer\.city\}</text>\s*<text[^>]*>\{customer\.name\}, \{customer\.city\} \{total\}</text>", model.Flow());
    }

    [AvaloniaFact]
    public async Task The_page_menu_s_field_list_keeps_its_page_field_submenu_as_it_opens_and_the_page_number_goes_in()
    {
        var model = await EditingSteps.NewAsync();
        model.Select("text");
        var view = EditingSteps.Show(model).View;
        var canvas = view.FindControl<DocumentCanvas>("Canvas")!;
        var menu = canvas.ContextMenu!;
        menu.Open(canvas);
        var field = menu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == "Field");
        field.Open();
        Dispatcher.UIThread.RunJobs();
        var pageFields = field.Items.OfType<MenuItem>().Single(i => (string?)i.Header == "Page or document field");
        pageFields.Open();
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(pageFields, field.Items);
        pageFields.Items.OfType<MenuItem>().First().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await model.LastEdit;
        Assert.Contains(MainViewModel.PageFields[0].Token, model.Flow());
    }

    [AvaloniaFact]
    public async Task The_toolbox_collapsed_to_a_strip_has_a_button_per_group_whose_flyout_inserts_the_chosen_item()
    {
        var (model, window, view) = await ShowToolboxAsync(ToolboxDockMode.Collapsed);

        var buttons = view.FindControl<Border>("ToolboxRail")!.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible).ToList();
        Assert.Equal(model.Toolbox.RailEntries.Select(e => e.Title), buttons.Select(AutomationProperties.GetName));
        EditingSteps.Click(buttons.Single(b => AutomationProperties.GetName(b) == "Text"));
        Dispatcher.UIThread.RunJobs();
        var flyout = window.GetVisualDescendants().OfType<MenuFlyoutPresenter>().Single();
        flyout.Items.OfType<MenuItem>().Single(i => (string?)i.Header == "Heading 2").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await model.LastEdit;

        Assert.Matches(@"<text>Start here\.</text>\s*<h2>Heading</h2>\s*</flow>", model.Flow());
    }

    [AvaloniaFact]
    public async Task The_floating_toolbox_moves_by_a_drag_on_its_header_and_grows_by_a_drag_on_its_grip()
    {
        var (_, window, view) = await ShowToolboxAsync(ToolboxDockMode.Floating);
        var card = view.FindControl<Border>("FloatingCard")!;
        var before = card.Bounds;

        Drag(window, view.FindControl<ToolboxPanel>("ToolboxPanel")!.FindControl<Border>("ToolboxHeader")!, new Vector(40, 30));
        Drag(window, view.FindControl<Border>("FloatingResizeGrip")!, new Vector(50, 20));

        Assert.True(card.IsEffectivelyVisible);
        Assert.Equal(new Rect(before.X + 40, before.Y + 30, before.Width + 50, before.Height + 20), card.Bounds);
    }

    /// <summary>A new template in the shown main window, with the toolbox put <paramref name="place"/>.</summary>
    private static async Task<(MainViewModel Model, Window Window, MainView View)> ShowToolboxAsync(ToolboxDockMode place)
    {
        var model = await EditingSteps.NewAsync();
        var (window, view) = EditingSteps.Show(model);
        model.PlaceToolboxCommand.Execute(place);
        Dispatcher.UIThread.RunJobs();
        return (model, window, view);
    }

    /// <summary>Presses the left button on the middle of <paramref name="control"/>, moves it by <paramref name="by"/> and lets go.</summary>
    private static void Drag(Window window, Control control, Vector by)
    {
        var start = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(start, MouseButton.Left);
        window.MouseMove(start + by);
        window.MouseUp(start + by, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
