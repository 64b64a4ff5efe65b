using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Menus, toolbar flyouts and dialog focus handling of the main view.
/// </summary>
public sealed partial class MainView : UserControl
{
    /// <summary>A font name shown in its own face, trimmed to fit.</summary>
    private static readonly FuncDataTemplate<object> FontNameTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding(),
        [!TextBlock.FontFamilyProperty] = new Binding { Converter = FontPreview.ToFamily },
        TextTrimming = TextTrimming.CharacterEllipsis,
    });

    /// <summary>Lays list items out in wrapping rows.</summary>
    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() => new WrapPanel());

    /// <summary>An item shown by its title.</summary>
    private static readonly FuncDataTemplate<object> TitleTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Title"),
    });

    /// <summary>A font shown in its own face, with a muted detail on the right.</summary>
    private static readonly FuncDataTemplate<object> FontEntryTemplate = new((_, _) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Children =
        {
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Name"),
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis,
                [!TextBlock.FontFamilyProperty] = new Binding("Name") { Converter = FontPreview.ToFamily },
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "muted" },
                [!TextBlock.TextProperty] = new Binding("Detail"),
                FontSize = 11,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            },
        },
    });

    /// <summary>
    /// Re-read on every open, because the header-row state may have changed since the menu was last
    /// shown.
    /// </summary>
    private void OnViewMenuOpened(object? sender, RoutedEventArgs e)
        => ToggleSync.Resync(HeaderRowToggle, () => model!.IsHeaderRow);

    /// <summary>The custom-style menu entries, rebuilt just before the
    /// menu opens: one radio item per custom style (the selection's style
    /// checked), then the Styles panel entry.</summary>
    private void OnCustomStylesMenuOpened(object? sender, RoutedEventArgs e)
    {
        // This assumes the model is set whenever the menu can open.
        var m = model!;
        var items = new System.Collections.Generic.List<object>();
        items.AddRange(System.Linq.Enumerable.Select(m.CustomStyleItems, item =>
            (object)new Avalonia.Controls.MenuItem
            {
                Header = item.Name,
                Command = m.ApplyStyleCommand,
                CommandParameter = item.Key,
                ToggleType = Avalonia.Controls.MenuItemToggleType.Radio,
                GroupName = "CustomStyle",
                IsChecked = item.Key == m.SelectionStyleKey,
            }));
        // The separator and the panel entry are always added, so with no custom styles the menu
        // holds just those two.
        items.Add(new Avalonia.Controls.Separator());
        items.Add(Entry(
            "_Styles panel", m.ShowStyleListCommand, null, "IconStyles", null, null));
        StyleItemsControl.ItemsSource = items;
    }

    /// <summary>Previews the style <paramref name="key"/> while the pointer
    /// rests on <paramref name="item"/>; the preview stops when the pointer
    /// leaves or the entry is clicked.</summary>
    private void AttachStylePreview(MenuItem item, string key)
    {
        item.PointerEntered += (_, _) => StartStylePreview(key);
        // Leaving and clicking both stop the preview, but they pass different flags to
        // StopStylePreview.
        item.PointerExited += (_, _) => StopStylePreview(true);
        item.Click += (_, _) => StopStylePreview(false);
    }

    private void OnTableMenuOpened(object? sender, RoutedEventArgs e)
    {
        RepeatMenu.ItemsSource = RepeatItems(model!);
        TableLinesMenu.ItemsSource = TableLinesItems(model!);
        // Materialised into a list, so the swatch items are built once per opening.
        CellShadingMenu.ItemsSource = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(MainViewModel.ShadingChoices, c =>
            {
                var item = new Avalonia.Controls.MenuItem
                {
                    Header = c.Name,
                    Command = model!.SetCellShadingCommand,
                    CommandParameter = c,
                };
                // the swatch as the item's icon; an empty color leaves it
                // unfilled
                item.Icon = new Avalonia.Controls.Border
                {
                    Classes = { "colorChip" },
                    Background = c.Color.Length == 0
                        ? null
                        : Avalonia.Media.Brush.Parse(c.Color),
                };
                return item;
            }));
    }

    /// <summary>
    /// Keeps a Table menu in step with the selection: the repeat submenu is
    /// rebuilt on open, and the returned action shows the menu only inside
    /// a table, enables the row and cell entries where they apply and
    /// re-reads the header-row check.
    /// </summary>
    private Action TrackTableMenu(MenuItem menu, MenuItem repeat, MenuItem header,
        List<MenuItem> rowEntries, List<MenuItem> cellEntries)
    {
        var m = model!;
        // Rebuilt on every open, so the entries follow the current selection.
        repeat.SubmenuOpened += (_, _) => repeat.ItemsSource = RepeatItems(m);
        // Nothing updates this on its own; the caller must run the returned action whenever the
        // selection changes.
        return () =>
        {
            menu.IsVisible = m.IsInTable;
            foreach (var entry in rowEntries)
            {
                entry.IsEnabled = m.IsInTableRow;
            }
            foreach (var entry in cellEntries)
            {
                entry.IsEnabled = m.IsInTableCell;
            }
            header.IsChecked = m.IsHeaderRow;
        };
    }

    /// <summary>Marks the table grid up to <paramref name="row"/> and
    /// <paramref name="column"/> when the cell is pointed at or focused.</summary>
    private void AttachTableGridCell(Control cell, int row, int column)
    {
        // Both pointing and keyboard focus mark the grid, so the picker also works from the
        // keyboard.
        cell.PointerEntered += (_, _) => MarkTableGrid(row, column);
        cell.GotFocus += (_, _) => MarkTableGrid(row, column);
    }

    /// <summary>
    /// Wires the column-widths flyout: the box is filled from the model as
    /// the flyout opens and focused once it is open; Enter or the apply
    /// button commits the typed widths. Returns one button per preset.
    /// </summary>
    private StackPanel WireColumnWidthsFlyout(TextBox box, Button apply, Flyout flyout)
    {
        var m = model!;
        void Commit()
        {
            // The text is passed on exactly as typed; nothing is trimmed or checked here.
            m.SetColumnWidthsCommand.Execute(box.Text);
            flyout.Hide();
        }
        apply.Click += (_, _) => Commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // Marked handled so that Enter goes no further than the commit.
                e.Handled = true;
                Commit();
            }
        };
        StackPanel Presets()
        {
            var panel = new Avalonia.Controls.StackPanel { Spacing = 2 };
            foreach (var (preset, label) in MainViewModel.ColumnWidthPresets)
            {
                var b = new Avalonia.Controls.Button
                {
                    Name = "ColumnWidthPreset_" + preset,
                    Content = label,
                    Classes = { "tool" },
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                };
                b.Click += (_, _) =>
                {
                    m.SetColumnWidthPresetCommand.Execute(preset);
                    flyout.Hide();
                };
                panel.Children.Add(b);
            }
            return panel;
        }
        // Refilled on every opening, so text typed and never committed is discarded.
        flyout.Opening += (_, _) => box.Text = m.ColumnWidthsText;
        // Focus waits for Opened, because the box is not yet shown while the flyout is still
        // opening.
        flyout.Opened += (_, _) => box.Focus(NavigationMethod.Unspecified);
        // The preset buttons are built once, while wiring, from the preset list as it stands then.
        return Presets();
    }

    /// <summary>
    /// Keeps <paramref name="button"/>'s check in step with whether its
    /// view is the showing one.
    /// </summary>
    private void WireViewButton(ToggleButton button)
        => button.Loaded += (_, _) => ToggleSync.Resync(button, () =>
        {
            // The model may not be set yet when the button loads, and then the button stays
            // unchecked.
            var m = model;
            if (m is null)
            {
                return false;
            }
            if (button == DesignViewButton)
            {
                return m.IsDesignView;
            }
            if (button == SplitViewButton)
            {
                return m.IsSplitView;
            }
            // Any button other than the design and split buttons is treated as the source-view
            // button.
            return m.IsSourceView;
        });

    /// <summary>Flags the header of <paramref name="tab"/> as being dragged.</summary>
    private void MarkDragging(DocumentTab tab)
        => Dispatcher.UIThread.Post(() => HeaderOf(tab)?.Classes.Add("dragging"));

    /// <summary>
    /// Builds one click-to-switch menu entry per open tab.
    /// </summary>
    private void OnTabsMenuOpening(object? sender, CancelEventArgs e)
    {
        var m = model!;
        // Rebuilt on every opening, so titles and the checked tab match the open tabs. A tab
        // titled "Report" with hint "copy" reads "Report (copy)".
        var items = new System.Collections.Generic.List<object>(
            System.Linq.Enumerable.Select(m.Tabs, tab => new Avalonia.Controls.MenuItem
            {
                Header = tab.HasHint
                    ? $"{tab.Title} ({tab.Hint})"
                    : tab.Title,
                Command = m.ActivateTabCommand,
                CommandParameter = tab,
                ToggleType = Avalonia.Controls.MenuItemToggleType.Radio,
                IsChecked = tab.IsActive,
                [Avalonia.Controls.ToolTip.TipProperty] = tab.Tip,
            }));
        TabsMenu.ItemsSource = items;
    }

    /// <summary>
    /// Builds one click-to-apply menu entry per template.
    /// </summary>
    private void OnNewMenuOpening(object? sender, CancelEventArgs e)
    {
        var m = model!;
        // Built on every opening from the current template list.
        NewMenu.ItemsSource = System.Linq.Enumerable.Select(System.Linq.Enumerable.Concat(MainViewModel.Blanks, MainViewModel.Starters), t =>
            new Avalonia.Controls.MenuItem
            {
                Header = t.Title,
                Command = m.NewTemplateCommand,
                CommandParameter = t,
                [Avalonia.Controls.ToolTip.TipProperty] = t.Description,
            });
    }

    /// <summary>A left click on New asks for its menu as a right click does, so
    /// <see cref="OnNewMenuOpening"/> fills it.</summary>
    private void OnNewClick(object? sender, RoutedEventArgs e)
        => ((Control)sender!).RaiseEvent(new ContextRequestedEventArgs());

    /// <summary>Returns focus to <paramref name="previous"/> on the next
    /// dispatcher pass.</summary>
    private void RestoreFocusLater(IInputElement? previous)
        => Dispatcher.UIThread.Post(() => RestoreFocus(previous, null));

    /// <summary>A handler that resumes typing after
    /// <paramref name="button"/> was used.</summary>
    private EventHandler ResumeTypingHandler(Button button)
        => (_, _) => ResumeTypingAfter(button);

    private void OnAboutOverlayChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // on close, restore focus to whatever held it before the
        // dialog, unless the error dialog is showing. Only showing or hiding the overlay counts,
        // and not its first value, bound before the view is on screen.
        if (e.Property != IsVisibleProperty || !IsLoaded) return;
        bool open = model?.About.ShowsInView ?? false;
        // The open state is read once when the property changes and again when the posted action
        // runs. If the overlay is showing by then, its OK button gets focus. If it was closed at
        // change time and still is, the earlier focus is restored. If it was open at change time
        // but closed before the post ran, nothing happens here, and focusBeforeAbout is kept for
        // the close notification that follows.
        Dispatcher.UIThread.Post(() =>
        {
            if (model?.About.ShowsInView ?? false)
            {
                AboutOverlay.OkButton.Focus(NavigationMethod.Tab);
            }
            else if (!open)
            {
                var previous = focusBeforeAbout;
                // Cleared before restoring, so a second close cannot return focus to a stale
                // element.
                focusBeforeAbout = null;
                // While the error dialog is open, its own handler decides where focus goes.
                if (model?.IsErrorDialogOpen != true)
                {
                    RestoreFocus(previous, null);
                }
            }
        });
    }

    private void OnErrorDialogOpenChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // As for the About card: only showing or hiding the layer on screen counts.
        if (e.Property != IsVisibleProperty || !IsLoaded) return;
        bool open = model?.IsErrorDialogOpen == true;
        // Captured at change time. Focus moves only on the next dispatcher pass, once the dialog's
        // buttons are showing.
        Dispatcher.UIThread.Post(() =>
        {
            if (open)
            {
                // with a document the focus goes to the Save again
                // button, otherwise to Continue
                (model?.HasDocument == true ? SaveAfterErrorButton : ContinueAfterErrorButton)
                    .Focus(NavigationMethod.Tab);
            }
            else
            {
                // return focus to whatever held it before the dialog
                var previous = focusBeforeError;
                // Cleared so that a later close without a new open restores nothing.
                focusBeforeError = null;
                RestoreFocus(previous, null);
            }
        });
    }
}
