/*
 * Builds the ribbon controls for document styles and for the Table group, and wires them to the
 * view model. Each custom style gets a toggle tile whose content UpdateCustomStyleTile fills from
 * a StyleItem, and RefreshCustomStyleTiles keeps the checked and enabled states in line with the
 * selection. Hovering a tile starts a 250 ms debounce timer before previewing the style; leaving
 * ends the preview and restores the document, and clicking cancels it instead. The fields
 * stylePreviewKey and stylePreviewTimer are shared between StartStylePreview and StopStylePreview.
 * In the Table group, a grid of cells and a label, held in tableGridCells and tableGridLabel, mark
 * the table that the pointed-at cell would insert.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The document's styles, in the ribbon: every style as a named tile, plus one menu that holds
/// everything you do to a style.
/// </summary>
public sealed partial class MainView
{
    /// <summary>
    /// The content is a panel with the sample text first and the name second, and
    /// UpdateCustomStyleTile depends on that order. The name stays empty until that method runs.
    /// Tag holds the key that RefreshCustomStyleTiles compares with the selection's style key.
    /// </summary>
    private ToggleButton NewCustomStyleTile(MainViewModel m, string key)
    {
        var tile = new ToggleButton
        {
            Classes = { "styleTile" },
            Name = "CustomStyleTile_" + key,
            Content = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { new TextBlock { Classes = { "styleSample" }, Text = "Aa Bb" }, new TextBlock { Classes = { "styleName" }, MaxWidth = 72, TextTrimming = TextTrimming.CharacterEllipsis } },
            },
            Command = m.ApplyStyleCommand,
            CommandParameter = key,
            Tag = key,
        };
        AttachStyleTile(m, tile, key);
        return tile;
    }

    private static void UpdateCustomStyleTile(ToggleButton tile, StyleItem item, string? selectionKey)
    {
        // The list pattern matches only when the panel has exactly two TextBlock children in this
        // order; any other content leaves the tile unchanged.
        if (tile.Content is not StackPanel panel || panel.Children is not [TextBlock sample, TextBlock name])
        {
            return;
        }
        // The sample size is kept between 11 and 16 so that large or small styles still fit the
        // tile; a PreviewSize of 24 shows at 16, and one of 9 shows at 11.
        sample.FontSize = Math.Clamp(item.PreviewSize, 11, 16);
        sample.FontWeight = item.PreviewBold ? FontWeight.Bold : FontWeight.Normal;
        sample.FontStyle = item.PreviewItalic ? FontStyle.Italic : FontStyle.Normal;
        sample.FontFamily = new FontFamily(item.PreviewFamily);
        SetSampleInk(sample, item);
        name.Text = item.Name;
        // The tile is checked only when this item's key equals the selection's style key.
        tile.IsChecked = item.Key == selectionKey;
        ToolTip.SetTip(tile, $"{item.Name}: {item.Detail} Right-click to change it.");
        AutomationProperties.SetName(tile, "Style " + item.Name);
    }

    private static DropDownButton NewMoreStylesButton(MainViewModel m)
    {
        var button = new DropDownButton { Classes = { "tool" }, Name = "MoreStylesButton", Padding = new Thickness(6) };
        AutomationProperties.SetName(button, "More styles");
        // The items come from a lambda, so they reflect CustomStyleItems and SelectionStyleKey as
        // they are when the lambda runs.
        button.Flyout = Flyout(() =>
        [
            .. m.CustomStyleItems.Select(item => (object?)new MenuItem
            {
                Header = item.Name,
                Command = m.ApplyStyleCommand,
                CommandParameter = item.Key,
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "CustomStyle",
                IsChecked = item.Key == m.SelectionStyleKey,
            }),
            new Separator(),
            Entry("_Styles panel", m.ShowStyleListCommand, icon: "IconStyles"),
        ]);
        return button;
    }

    /// <summary>Wires one style's behaviour onto an existing ribbon control: its full action menu on right-click/context menu, a debounced document preview while hovered, and revert on click or leave.</summary>
    internal void AttachStyleTile(MainViewModel m, Control tile, string key)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(tile);
        // Each tile gets its own menu, built now with this key captured.
        tile.ContextFlyout = StyleTileMenu(m, key);
        tile.PointerEntered += (_, _) => StartStylePreview(key);
        tile.PointerExited += (_, _) => StopStylePreview();
        // ToggleButton derives from Button, so style tiles also get this handler. A click cancels
        // the preview without rendering, which leaves applying the style to the tile's command.
        if (tile is Button button)
        {
            button.Click += (_, _) => StopStylePreview(render: false);
        }
    }

    /// <summary>Everything you do to a style, and the same menu a right-click on any place that shows the style offers.</summary>
    internal static MenuFlyout StyleTileMenu(MainViewModel m, string key)
    {
        ArgumentNullException.ThrowIfNull(m);
        // A key with no built-in style counts as custom, and only custom styles offer Rename,
        // Duplicate and Delete.
        var custom = DocumentStyles.BuiltInOf(key) is null;
        var items = new List<object?>
        {
            Entry("_Modify…", m.ModifyStyleCommand, icon: "IconEdit", parameter: key),
            Entry("_Update to match selection", m.UpdateStyleFromSelectionCommand, icon: "IconSync"),
        };
        if (custom)
        {
            items.Add(new Separator());
            items.Add(Entry("_Rename…", m.BeginRenameStyleCommand, parameter: key));
            // Duplicate and Delete are executed with no parameter, so each item first passes the
            // key to ModifyStyleCommand and then runs the second command. Both happen in that
            // order within one click.
            items.Add(new MenuItem { Header = "_Duplicate", Icon = IconOf("IconDuplicate"), Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { m.ModifyStyleCommand.Execute(key); m.DuplicateStyleCommand.Execute(null); }) });
            items.Add(new MenuItem { Header = "De_lete…", Icon = IconOf("IconDelete"), Command = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { m.ModifyStyleCommand.Execute(key); m.DeleteStyleCommand.Execute(null); }) });
        }
        return new MenuFlyout { ItemsSource = items };
    }

    private void StartStylePreview(string key)
    {
        // Without an editable document that has a selection, hovering does nothing and no timer is
        // started.
        if (model is not { CanEdit: true, HasSelection: true })
        {
            return;
        }
        stylePreviewKey = key;
        // Replacing the timer restarts the delay. Crossing several tiles within 250 ms previews
        // only the last one.
        stylePreviewTimer?.Stop();
        stylePreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        stylePreviewTimer.Tick += async (_, _) =>
        {
            // The timer fires once: it stops on its first tick.
            stylePreviewTimer?.Stop();
            // The key is checked again because StopStylePreview clears it and another tile may
            // have replaced it. A tick that arrives after the pointer has left, or after it has
            // moved to another tile, previews nothing.
            if (model is { } m && stylePreviewKey == key)
            {
                await m.PreviewStyleAsync(key);
            }
        };
        stylePreviewTimer.Start();
    }

    /// <summary>Stops any pending preview and returns the document to how it was, unless a click is about to apply a style.</summary>
    private void StopStylePreview(bool render = true)
    {
        // Clearing both the timer and the key keeps a tick that is already queued from starting a
        // preview.
        stylePreviewTimer?.Stop();
        stylePreviewTimer = null;
        stylePreviewKey = null;
        if (model is not { } m)
        {
            return;
        }
        if (render)
        {
            // A preview ended by leaving the tile restores the document. A preview ended by a
            // click is only cancelled, so there is no restore render before the clicked style
            // applies.
            m.EndStylePreviewAsync();
        }
        else
        {
            m.CancelStylePreview();
        }
    }

    /// <summary>Highlights the tile for whatever style the current selection is using, and enables the tiles only while the document can be edited.</summary>
    private void RefreshCustomStyleTiles()
    {
        if (model is not { } m)
        {
            return;
        }
        var current = m.SelectionStyleKey;
        // Tag holds the style key that was set when the tile was created, and a null current key
        // matches no tile that has a key.
        foreach (var tile in customStyleTiles.Values)
        {
            tile.IsChecked = (string?)tile.Tag == current;
            tile.IsEnabled = m.CanEdit;
        }
        if (moreStylesButton is not null)
        {
            moreStylesButton.IsEnabled = m.CanEdit;
        }
    }
}

/// <summary>
/// The ribbon's Table group: insert a table, its shape, its header and repeating rows, its line
/// weights, and its shading -- the document's table options and the cells under the selection.
/// </summary>
public sealed partial class MainView
{
    /// <summary>The table grid's own flyout, kept so a cell click can dismiss it.</summary>
    internal Flyout TableGridFlyout { get; private set; } = null!;

    /// <summary>Connects the ribbon's Table controls to the view model. Called once its commands exist.</summary>
    private void AttachTables(MainViewModel m)
    {
        // The flyout is stored before it is assigned so that each grid cell's Click handler can
        // hide it.
        TableGridFlyout = BuildTableGrid(m);
        InsertTableButton.Flyout = TableGridFlyout;
        ColumnWidthsButton.Flyout = BuildColumnWidths(m);

        HeaderRowToggle.Click += OnHeaderRowToggleClick;
        RepeatRowButton.Flyout = Flyout(() => RepeatItems(m));
        TableLinesButton.Flyout = Flyout(() => TableLinesItems(m));
        // A shading choice with an empty Color gets a chip with no background.
        CellShadingButton.Flyout = Flyout(() => [.. MainViewModel.ShadingChoices.Select(c =>
        {
            MenuItem item = new()
            {
                Header = c.Name,
                Command = m.SetCellShadingCommand,
                CommandParameter = c,
                Icon = new Border { Classes = { "colorChip" }, Background = c.Color.Length == 0 ? null : Brush.Parse(c.Color) },
            };
            return (object?)item;
        })]);
    }

    // The toggle shows the current model's header-row state once its click has been handled.
    private void OnHeaderRowToggleClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ToggleSync.Resync(HeaderRowToggle, () => model!.IsHeaderRow);

    /// <summary>A grid of cells: point at a cell and the matching table is described, click and it's inserted.</summary>
    private Flyout BuildTableGrid(MainViewModel m)
    {
        // The list is cleared so that rebuilding the grid does not leave cells from an earlier
        // build behind.
        tableGridCells.Clear();
        var size = MainViewModel.TableGridSize;
        var grid = new UniformGrid { Rows = size, Columns = size, Name = "TableGrid" };
        // Rows and columns count from 1, so the cell in row 3 and column 4 sends "3x4" to
        // InsertTableCommand and is named TableGridCell3x4.
        for (var row = 1; row <= size; row++)
        {
            for (var column = 1; column <= size; column++)
            {
                var spec = $"{row}x{column}";
                Button cell = new()
                {
                    Classes = { "tableGridCell" },
                    Name = "TableGridCell" + spec,
                    Command = m.InsertTableCommand,
                    CommandParameter = spec,
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(1),
                    Padding = new Thickness(0),
                };
                ToolTip.SetTip(cell, $"{row} x {column} table");
                AutomationProperties.SetName(cell, $"Table of {row} rows and {column} columns");
                // The handlers capture copies, because a for loop shares one variable across its
                // iterations. Without the copies, every handler would see the loop's final values.
                var (markRows, markColumns) = (row, column);
                cell.PointerEntered += (_, _) => MarkTableGrid(markRows, markColumns);
                cell.GotFocus += (_, _) => MarkTableGrid(markRows, markColumns);
                cell.Click += (_, _) => TableGridFlyout?.Hide();
                tableGridCells.Add((cell, row, column));
                grid.Children.Add(cell);
            }
        }
        tableGridLabel = new TextBlock { Name = "TableGridLabel", Text = "Insert a table", Margin = new Thickness(2, 0, 0, 6), FontWeight = FontWeight.SemiBold };
        TextBlock hint = new() { Classes = { "muted", "small" }, Text = "A table with more than one row gets a header row. Tab moves from cell to cell.", TextWrapping = TextWrapping.Wrap, MaxWidth = StatusTextMinWidth, Margin = new Thickness(2, 6, 0, 0) };
        var panel = new StackPanel { Children = { tableGridLabel, grid, hint }, HorizontalAlignment = HorizontalAlignment.Left };
        Flyout flyout = new() { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft };
        // Each opening resets the grid to no marked cells and the label to "Insert a table".
        flyout.Opening += (_, _) => MarkTableGrid(0, 0);
        return flyout;
    }

    /// <summary>The lines' weight presets plus an exact list of line parts, each with a checkmark.</summary>
    private static List<object?> TableLinesItems(MainViewModel m)
    {
        var current = m.TableLinesValue;
        var items = new List<object?>();
        foreach (var choice in MainViewModel.TableLinesChoices)
        {
            var item = Entry(choice.Name, m.SetTableLinesCommand, parameter: choice);
            item.ToggleType = MenuItemToggleType.Radio;
            item.GroupName = "TableLines";
            // Both sets of parts are sorted and then joined, so a preset matches even when its
            // parts are stored in a different order. An empty current value checks no preset.
            item.IsChecked = string.Join(' ', MainViewModel.LineParts(current).Order(StringComparer.Ordinal)) == string.Join(' ', MainViewModel.LineParts(choice.Value).Order(StringComparer.Ordinal)) && current.Length > 0;
            items.Add(item);
        }
        items.Add(new Separator());
        // Each line part gets its own checkbox, checked when the current value contains that part.
        var parts = MainViewModel.LineParts(current);
        foreach (var (key, name) in MainViewModel.TableLineParts)
        {
            var part = Entry(name, m.ToggleTableLinePartCommand, parameter: key, tip: "Switches this part of the lines on or off; the other parts stay.");
            part.ToggleType = MenuItemToggleType.CheckBox;
            part.IsChecked = parts.Contains(key);
            items.Add(part);
        }
        return items;
    }

    /// <summary>A box for the column widths, each a length or a share of what's left over such as 1fr.</summary>
    private static Flyout BuildColumnWidths(MainViewModel m)
    {
        TextBox box = new() { Name = "ColumnWidthsBox", Width = 220, Watermark = "40mm 1fr 30mm", FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace") };
        AutomationProperties.SetName(box, "Column widths");
        ToolTip.SetTip(box, "One width per column: a length such as 30mm, a share of the rest such as 1fr, or auto");
        Flyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
        Button apply = new() { Name = "ApplyColumnWidthsButton", Content = "Apply", Classes = { "accent" } };
        // The typed text is written to the model before CanExecute is asked. The flyout closes
        // only when the command can run; otherwise it stays open so the text can be corrected.
        void Apply()
        {
            m.TableColumnWidthsText = box.Text ?? "";
            if (m.SetTableColumnWidthsCommand.CanExecute(null))
            {
                m.SetTableColumnWidthsCommand.Execute(null);
                flyout.Hide();
            }
        }
        apply.Click += (_, _) => Apply();
        // Enter applies the widths and Escape closes the flyout. Both keys are marked handled so
        // that they go no further.
        box.KeyDown += (_, args) => { if (args.Key is Key.Enter or Key.Return) { Apply(); args.Handled = true; } else if (args.Key == Key.Escape) { flyout.Hide(); args.Handled = true; } };
        flyout.Content = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Column widths", FontWeight = FontWeight.SemiBold },
                new TextBlock { Classes = { "muted", "small" }, Text = "One width per column, such as 40mm 1fr 30mm.", TextWrapping = TextWrapping.Wrap, MaxWidth = 220 },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { box, apply } },
                Hint("Widths past the table's own width are ignored, and a 1fr column takes what's left."),
            },
        };
        // Each opening reloads the current widths, and Opened selects them so that typing replaces
        // them.
        flyout.Opening += (_, _) => box.Text = m.TableColumnWidthsText;
        flyout.Opened += (_, _) => box.SelectAll();
        return flyout;
    }

    private void MarkTableGrid(int rows, int columns)
    {
        foreach (var (cell, row, column) in tableGridCells)
        {
            // A cell is marked when it lies in the rectangle from the top-left corner; pointing at
            // row 2, column 3 marks six cells.
            cell.Classes.Set("marked", row <= rows && column <= columns);
        }
        if (tableGridLabel is not null)
        {
            // A row count of 0 means that no cell is pointed at, so the label goes back to its
            // prompt.
            tableGridLabel.Text = rows == 0 ? "Insert a table" : $"{rows} x {columns} table";
        }
    }
}
