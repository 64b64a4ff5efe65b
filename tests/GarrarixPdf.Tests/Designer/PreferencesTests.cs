/*
 * Tests the command palette, the window's shortcut keys, focus mode, and the preferences kept
 * between runs. A "run" is a new MainViewModel built by DesignerHost over the in-memory settings
 * store held in a field. Whatever one model writes to that store is what the next model reads
 * back, and xUnit creates a new class instance per test, so each test starts with an empty store.
 * Palette tests set a query, take the single result with a given title and run it. They then check
 * whether the palette closed or stayed open showing a reason.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Views;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace GarrarixPdf.Tests.Designer;

/// <summary>The command palette, and the preferences the designer keeps across runs: a second run is a second
/// model over the same settings store.</summary>
public sealed class PreferencesTests
{
    /// <summary>
    /// Shared by every model built in one test, it is the only thing that carries over from one run
    /// to the next.
    /// </summary>
    private readonly InMemorySettingsStore store = new();

    /// <summary>
    /// Copies the default platform with only Settings replaced. Each call gives a new model with
    /// its own file service.
    /// </summary>
    private MainViewModel Run() => DesignerHost.Create(new TestFiles(), platform => platform with { Settings = store });

    private static PaletteEntry Find(MainViewModel model, string query, string title)
    {
        model.Palette.Query = query;
        // Assert.Single both returns the entry and fails when the title matches no result or more
        // than one.
        return Assert.Single(model.Palette.Results, e => e.Title == title);
    }

    [AvaloniaFact]
    public async Task The_palette_runs_what_it_finds_and_says_why_an_entry_cannot_run()
    {
        var model = Run();
        model.OpenCommandPaletteCommand.Execute(null);

        // Running an entry that can run closes the palette, and "New: Blank A4" opens the one tab.
        await model.Palette.RunAsync(Find(model, "blank a4", "New: Blank A4"));

        Assert.False(model.Palette.IsOpen);
        Assert.Single(model.Tabs);

        model.OpenCommandPaletteCommand.Execute(null);
        var saveAs = Find(model, "save as", "Save as…");
        // Each entry carries its keyboard shortcut as display text.
        Assert.Equal("Ctrl+Shift+S", saveAs.Shortcut);

        // With nothing edited, Undo cannot run. Running it keeps the palette open and puts the
        // reason, prefixed by the command name, into Message.
        await model.Palette.RunAsync(Find(model, "undo", "Undo"));

        Assert.True(model.Palette.IsOpen);
        Assert.Equal("Undo is not available now. There is nothing to undo.", model.Palette.Message);
    }

    [AvaloniaFact]
    public async Task A_palette_row_shows_the_title_the_key_and_why_a_disabled_entry_cannot_run()
    {
        var model = Run();
        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);
        // Showing the model in a view creates the palette's ListBox so rows can be read from it.
        var list = EditingSteps.Show(model).View.FindControl<ListBox>("PaletteList")!;
        model.OpenCommandPaletteCommand.Execute(null);
        // The texts a row shows, in order.
        string?[] Row(string query, string title)
        {
            var entry = Find(model, query, title);
            // Containers for the newly filtered results are made on the UI thread, so pending jobs
            // run first.
            Dispatcher.UIThread.RunJobs();
            // Only visible TextBlocks count, which is why the enabled Save row gives three texts
            // and the disabled Undo row gives four, with its reason second.
            return list.ContainerFromItem(entry)!.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToArray();
        }

        Assert.Equal(["Save", "Ctrl+S", "Command"], Row("save", "Save"));
        Assert.Equal(["Undo", "There is nothing to undo.", "Ctrl+Z", "Command"], Row("undo", "Undo"));
    }

    [AvaloniaFact]
    public async Task The_window_keys_open_the_palette_step_the_tabs_and_toggle_focus_mode()
    {
        var model = Run();
        // Two templates give two tabs for Ctrl+Tab to step between.
        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);
        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[2]);
        var window = new MainWindow { DataContext = model };
        window.Show();
        var view = window.GetVisualDescendants().OfType<MainView>().Single();
        // A key reaches the designer's shortcuts from what has the focus inside its view.
        void Press(PhysicalKey key, RawInputModifiers modifiers)
        {
            // Keys are raised on the window but the shortcuts belong to MainView. If nothing
            // inside the view has focus, its first focusable, visible, enabled element is focused
            // before the key is sent.
            if (window.FocusManager?.GetFocusedElement() is not Visual focused || !view.IsVisualAncestorOf(focused))
            {
                view.GetVisualDescendants().OfType<InputElement>().First(e => e.Focusable && e.IsEffectivelyVisible && e.IsEffectivelyEnabled).Focus();
            }
            window.KeyPressQwerty(key, modifiers);
        }

        Press(PhysicalKey.K, RawInputModifiers.Control);
        Assert.True(model.Palette.IsOpen);
        // Ctrl+K toggles, so the second press closes what the first opened.
        Press(PhysicalKey.K, RawInputModifiers.Control);
        Assert.False(model.Palette.IsOpen);

        Press(PhysicalKey.Tab, RawInputModifiers.Control);
        // The tab switch completes asynchronously, so this polls up to 200 times at 10 ms, about
        // two seconds, before asserting.
        for (int i = 0; i < 200 && model.ActiveTab != model.Tabs[0]; i++)
        {
            await Task.Delay(10);
        }
        Assert.Same(model.Tabs[0], model.ActiveTab);

        // Ctrl+Shift+F enters focus mode and Escape leaves it.
        Press(PhysicalKey.F, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.True(model.IsFocusMode);
        Press(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(model.IsFocusMode);
    }

    [AvaloniaFact]
    public async Task Theme_motion_ribbon_and_panels_chosen_in_one_run_are_there_in_the_next()
    {
        var first = Run();
        first.OpenCommandPaletteCommand.Execute(null);
        // The theme is set through the palette and the rest through properties and a toggle
        // command, so every one of these paths must persist.
        await first.Palette.RunAsync(Find(first, "dark", "Theme: Dark"));
        first.ReduceMotion = true;
        first.IsRibbonCollapsed = true;
        first.ToggleOutlineCommand.Execute(null);
        first.ShowPageStrip = false;

        var next = Run();

        Assert.Equal(ThemeChoice.Dark, next.Theme);
        Assert.True(next.ReduceMotion);
        // A collapsed ribbon is read back as RibbonDisplay.TabsOnly.
        Assert.Equal(RibbonDisplay.TabsOnly, next.RibbonDisplay);
        Assert.False(next.ShowOutline);
        // The toolbox was never touched, so only the toggled outline comes back hidden.
        Assert.True(next.ShowToolbox);
        Assert.False(next.ShowPageStrip);
    }

    [AvaloniaFact]
    public void The_window_keeps_its_size_and_place_and_an_implausible_size_is_not_trusted()
    {
        // This model saves the layout and a separate model reads it back through the shared store.
        Run().SaveLayout(WindowLayout.Default with { Width = 1000, Height = 700, X = 40, Y = 30, IsMaximized = true });

        var layout = Run().Layout;

        // The tuple compares all five values at once: the sizes as doubles, the position as ints
        // and the maximized flag.
        Assert.Equal((1000d, 700d, 40, 30, true), (layout.Width, layout.Height, layout.X, layout.Y, layout.IsMaximized));

        // A width of 300 is not trusted, and the next run reads 640 in its place.
        Run().SaveLayout(WindowLayout.Default with { Width = 300 });
        Assert.Equal(640, Run().Layout.Width);
    }

    [AvaloniaFact]
    public async Task Focus_mode_hides_the_ribbon_and_panels_until_a_panel_is_asked_for()
    {
        var model = Run();
        // With no template open, focus mode cannot be entered.
        Assert.False(model.ToggleFocusModeCommand.CanExecute(null));
        await model.NewTemplateCommand.ExecuteAsync(MainViewModel.Blanks[0]);

        model.ToggleFocusModeCommand.Execute(null);

        Assert.False(model.ShowsRibbon);
        Assert.False(model.IsToolboxPanelShown);

        // Asking for a panel leaves focus mode and brings the ribbon back along with the toolbox.
        model.ToggleToolboxCommand.Execute(null);

        Assert.False(model.IsFocusMode);
        Assert.True(model.ShowToolbox);
        Assert.True(model.ShowsRibbon);
    }
}
