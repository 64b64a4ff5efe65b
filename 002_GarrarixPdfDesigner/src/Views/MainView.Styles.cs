/*
 * Routes ribbon and style-pane keyboard shortcuts to view-model commands, wires the style pane's
 * list, name boxes and field editor to their commands, builds the choice and colour flyouts for
 * style fields, and keeps the style gallery's tiles matched to the view model. AttachStyles
 * subscribes to the view model's focus and change events and builds the tiles; DetachStyles
 * removes those subscriptions. Each StylesChanged event rebuilds the custom tiles and restyles the
 * built-in tile samples. Focus and flyout actions are posted at Loaded priority so they run after
 * the layout has caught up with the state change that came just before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.ViewModels;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Code-behind for the Designer shell.
/// </summary>
public sealed partial class MainView : UserControl
{
    // Ribbon accelerators.
    bool HandleRibbonKey(KeyEventArgs e)
    {
        // The field is copied to a local so every check below reads one model; false tells the
        // caller the key was not used.
        var model = this.model;
        if (model is null || !model.HasDocument) return false;
        // The `is … or …` pattern compares the whole modifier set, so only Control alone or Meta
        // alone counts; Ctrl+Shift+B does not match ctrl.
        bool ctrl = e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta;
        bool ctrlShift = e.KeyModifiers is (KeyModifiers.Control | KeyModifiers.Shift) or (KeyModifiers.Meta | KeyModifiers.Shift);

        // Panel switches work everywhere, even inside the writing surface.
        if (e.Key == Key.F1 && ctrl)
        {
            // Marking the event handled stops it routing further once the command has run.
            model.ToggleRibbonCommand.Execute(null); e.Handled = true; return true;
        }
        if (e.Key == Key.F && ctrl)
        {
            model.FindCommand.Execute(null); e.Handled = true; return true;
        }

        // Everything below is word-processor chrome. The remaining shortcuts
        // are skipped while the writer is typing so plain letters keep working.
        if (IsTypingFocused()) return false;

        // Alt+Shift uses an exact comparison with no Meta variant, so table moves need Alt+Shift
        // on every platform.
        bool ctrlAlt = e.KeyModifiers is (KeyModifiers.Alt | KeyModifiers.Control) or (KeyModifiers.Alt | KeyModifiers.Meta);
        bool altShift = e.KeyModifiers == (KeyModifiers.Alt | KeyModifiers.Shift);
        (System.Windows.Input.ICommand?, object?) chrome = e.Key switch
        {
            Key.B when ctrl => (model.ToggleBoldCommand, (object?)null),
            Key.I when ctrl => (model.ToggleItalicCommand, (object?)null),
            Key.U when ctrlShift => (model.ToggleUnderlineCommand, (object?)null),
            Key.X when ctrlShift => (model.ToggleStrikeCommand, (object?)null),
            Key.L when ctrl => (model.SetTextAlignmentCommand, (object?)"left"),
            Key.E when ctrl => (model.SetTextAlignmentCommand, (object?)"center"),
            Key.J when ctrl => (model.SetTextAlignmentCommand, (object?)"justify"),
            Key.R when ctrlAlt => (model.SetTextAlignmentCommand, (object?)"right"),
            Key.Space when ctrl => (model.ClearFormattingCommand, (object?)null),
            Key.M when ctrl => (model.IndentCommand, (object?)1),
            Key.M when ctrlShift => (model.IndentCommand, (object?)(-1)),
            Key.A when ctrl => (model.SelectAllCommand, (object?)null),
            Key.OemPeriod when ctrlShift => (model.GrowFontCommand, (object?)null),
            Key.OemComma when ctrlShift => (model.ShrinkFontCommand, (object?)null),
            // Table structure — rows, columns and merges.
            Key.Up when altShift && model.IsInTable => (model.InsertRowAboveCommand, (object?)null),
            Key.Down when altShift && model.IsInTable => (model.InsertRowBelowCommand, (object?)null),
            Key.Left when altShift && model.IsInTable => (model.InsertColumnLeftCommand, (object?)null),
            Key.Right when altShift && model.IsInTable => (model.InsertColumnRightCommand, (object?)null),
            Key.Back when altShift && model.IsInTable => (model.DeleteTableRowCommand, (object?)null),
            Key.Delete when altShift && model.IsInTable => (model.DeleteTableColumnCommand, (object?)null),
            Key.M when ctrlAlt && model.IsInTable => (model.MergeCellRightCommand, (object?)null),
            _ => (null, (object?)null),
        };
        // No matching row means the key was not a shortcut. A matched key is consumed even when
        // CanExecute is false, so a disabled shortcut such as Ctrl+B does not fall through as a
        // plain keystroke. Because ctrl and ctrlShift never hold together, Ctrl+M yields Indent
        // with 1 and Ctrl+Shift+M yields Indent with -1; Ctrl+Alt+M matches only inside a table.
        if (chrome.Item1 is not { } command) return false;
        e.Handled = true;
        if (command.CanExecute(chrome.Item2)) command.Execute(chrome.Item2);
        return true;
    }

    void OnLinkEditorRequested(object? sender, System.EventArgs e)
    {
        if (model is { } m)
        {
            // The ribbon is expanded and the tab chosen first, and the flyout is posted at Loaded
            // priority so it opens against a button that has been laid out.
            m.IsRibbonCollapsed = false;
            m.SelectedRibbonTab = 0;
        }
        Dispatcher.UIThread.Post(() => LinkButton.Flyout?.ShowAt(LinkButton), DispatcherPriority.Loaded);
    }

    // Find opens Source and focuses its search box once the layout has
    // caught up.
    void OpenFind()
    {
        // The pattern requires both a model and an open document.
        if (model is not { HasDocument: true } m) return;
        m.ShowSource = true;
        // Setting ShowSource first and posting OpenSearch lets the Source panel appear before its
        // search box takes focus.
        Dispatcher.UIThread.Post(Source.OpenSearch, DispatcherPriority.Loaded);
    }

    // ---------------------------------------------------------------------
    // Styles - a quick style gallery plus a Style pane manager
    // ---------------------------------------------------------------------

    void InitializeStyles()
    {
        // Clicking a linked-sheet row jumps to that sheet.
        LinkedSheetList.AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                // Only clicks from a control whose data is a LinkedSheetItem are acted on; Direct
                // plus Bubble catches both the button's own click and clicks bubbling up from
                // inside it.
                if (e.Source is Control { DataContext: LinkedSheetItem item })
                {
                    model?.GoToLinkedSheetCommand.Execute(item);
                    e.Handled = true;
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // A double tap runs the command without a CanExecute check, while Enter below checks it
        // first.
        StyleList.DoubleTapped += (_, _) => model?.ApplySelectedStyleCommand.Execute(null);
        StyleList.KeyDown += (_, e) =>
        {
            // Enter with no modifiers applies the selected style only when the command allows it;
            // any other key is left alone.
            if (e.Key == Key.Enter
                && e.KeyModifiers == KeyModifiers.None
                && model?.ApplySelectedStyleCommand.CanExecute(null) == true)
            {
                model.ApplySelectedStyleCommand.Execute(null);
                e.Handled = true;
            }
        };
        NewStyleNameBox.KeyDown += (_, e) => RunOnEnter(e, model?.NewStyleCommand);
        StyleNameBox.KeyDown += (_, e) => RunOnEnter(e, model?.RenameStyleCommand);
        // Enter in any attribute field applies the whole editor.
        StyleFieldList.AddHandler(
            InputElement.KeyDownEvent,
            (_, e) => RunOnEnter(e, model?.ApplyStyleChangesCommand),
            RoutingStrategies.Bubble);
        // Leaving a text field commits the style fields.
        StyleFieldList.AddHandler(
            InputElement.LostFocusEvent,
            (_, e) => { if (e.Source is TextBox && model is { } m) _ = m.CommitStyleFieldsAsync(); },
            RoutingStrategies.Bubble);
        // A choices button opens the value flyout for its field.
        StyleFieldList.AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                // Only drop-down buttons carrying the styleFieldChoices class and a StyleField as
                // their data open the flyout; other buttons pass through.
                if (e.Source is DropDownButton b
                    && b.DataContext is StyleField f
                    && b.Classes.Contains("styleFieldChoices")
                    && model is { } m)
                {
                    ShowStyleFieldChoices(m, b, f);
                    e.Handled = true;
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    static void ShowStyleFieldChoices(MainViewModel m, Control anchor, StyleField field)
    {
        // The value is trimmed so a stray space still matches a choice and a blank value counts as
        // Automatic.
        var current = field.Value.Trim();
        if (!field.IsColor)
        {
            // Non-colour fields get "Automatic" first, which stores an empty string. Font fields
            // take FontFamilyChoices minus its first entry; other fields take their own Choices.
            // With a current value of "", only Automatic is checked.
            var choices = new[] { "Automatic" }
                .Concat(field.Property == Garrarix.Pdf.Designer.Editing.StyleProperty.Font
                    ? m.FontFamilyChoices.Skip(1)
                    : field.Choices)
                .Select(choice => (object)new MenuItem
                {
                    // The command calls PickStyleFieldValueAsync without awaiting it.
                    Header = choice,
                    Command = new RelayCommand(() => m.PickStyleFieldValueAsync(field, choice == "Automatic" ? string.Empty : choice)),
                    ToggleType = MenuItemToggleType.Radio,
                    GroupName = "StyleFieldChoice",
                    IsChecked = choice == "Automatic" ? current.Length == 0 : choice == current,
                })
                .ToList();
            new MenuFlyout { ItemsSource = choices, Placement = PlacementMode.BottomEdgeAlignedRight }
                .ShowAt(anchor);
            return;
        }

        var items = new List<object>();
        // Colour entries are checked by a case-insensitive match on their value; the automatic
        // entry's chip has no background.
        items.AddRange(MainViewModel.TextColors.Select(c => (object)new MenuItem
        {
            Header = c.Name,
            Command = new RelayCommand(() => m.PickStyleFieldValueAsync(field, c.Value)),
            ToggleType = MenuItemToggleType.Radio,
            GroupName = "StyleFieldColor",
            IsChecked = string.Equals(c.Value, current, System.StringComparison.OrdinalIgnoreCase),
            Icon = new Border
            {
                Classes = { "colorChip" },
                Background = c.IsAutomatic ? null : Avalonia.Media.Brush.Parse(c.Value),
            },
        }));
        items.Add(new Separator());
        // "More colours…" opens the full picker on the same anchor for the same field.
        items.Add(new MenuItem
        {
            Header = "More colours…",
            Command = new RelayCommand(() => ShowStyleFieldPicker(m, anchor, field)),
        });
        new MenuFlyout { ItemsSource = items, Placement = PlacementMode.BottomEdgeAlignedRight }
            .ShowAt(anchor);
    }

    /// <summary>
    /// The picker shows the field's label and current value, allows Automatic, and writes each
    /// chosen value back through PickStyleFieldValueAsync.
    /// </summary>
    internal static ColorPickerPanel ShowStyleFieldPicker(MainViewModel m, Control anchor, StyleField field)
        => ColorPickerPanel.ShowAt(
            anchor,
            field.Label,
            field.Value,
            showAutomatic: true,
            value => m.PickStyleFieldValueAsync(field, value));

    static void RunOnEnter(KeyEventArgs e, System.Windows.Input.ICommand? command)
    {
        // Only a bare Enter fires, so Shift+Enter and the like still reach the control; a null or
        // disabled command leaves the key unhandled.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
            && command is not null && command.CanExecute(null))
        {
            command.Execute(null);
            e.Handled = true;
        }
    }

    void AttachStyles(MainViewModel m)
    {
        // These two subscriptions must be paired with the removals in DetachStyles.
        m.StyleFocusRequested += OnStyleFocusRequested;
        m.StylesChanged += OnStylesChanged;
        StyleSetsButton.Flyout = Flyout(() => ThemeItems(m));
        BuildCustomStyleTiles(m);
        RefreshBuiltInTilePreviews(m);
    }

    void DetachStyles(MainViewModel m)
    {
        m.StyleFocusRequested -= OnStyleFocusRequested;
        m.StylesChanged -= OnStylesChanged;
        StopStylePreview(render: true);
    }

    /// <summary>Style sets: rebrand every built-in style, one undoable move.</summary>
    internal static List<object> ThemeItems(MainViewModel m)
    {
        // A null model throws at once rather than inside the per-theme lambda.
        ArgumentNullException.ThrowIfNull(m);
        return MainViewModel.StyleThemes.Select(theme =>
        {
            var item = new MenuItem
            {
                Header = theme.Name,
                Command = m.ApplyStyleThemeCommand,
                CommandParameter = theme.Name,
            };
            // Each tooltip adds the theme's description to a note that undo restores the built-in
            // styles.
            ToolTip.SetTip(item, $"{theme.Description} Replaces the built-in styles; undo brings them back.");
            return (object)item;
        }).ToList();
    }

    bool HandleStylesKey(KeyEventArgs e)
    {
        var m = model;
        if (m is null || !m.HasDocument) return false;
        var ctrlShift = e.KeyModifiers is (KeyModifiers.Control | KeyModifiers.Shift) or (KeyModifiers.Meta | KeyModifiers.Shift);
        // Ctrl+Shift+9 or Ctrl+Shift+NumPad9, with Meta accepted in place of Ctrl, toggles the
        // styles pane.
        if (ctrlShift && e.Key is Key.D9 or Key.NumPad9)
        {
            m.ToggleStylesCommand.Execute(null);
            e.Handled = true;
            return true;
        }
        return false;
    }

    void OnStyleFocusRequested(object? sender, string box)
        => Dispatcher.UIThread.Post(() =>
        {
            // "delete" focuses the replacement box; "new" targets the new-name box and any other
            // value the rename box, with its text selected for overtyping.
            if (box == "delete")
            {
                DeleteStylePanel.BringIntoView();
                DeleteReplacementBox.Focus();
                return;
            }
            var target = box == "new" ? NewStyleNameBox : StyleNameBox;
            target.BringIntoView();
            target.Focus();
            target.SelectAll();
        }, DispatcherPriority.Loaded);

    void OnStylesChanged(object? sender, System.EventArgs e)
    {
        if (model is { } m)
        {
            BuildCustomStyleTiles(m);
            RefreshBuiltInTilePreviews(m);
        }
    }

    void RefreshBuiltInTilePreviews(MainViewModel m)
    {
        foreach (var (tile, paragraphStyle) in styleTiles)
        {
            // Each built-in tile is matched to its StyleItem by key; tiles with no match or
            // without a leading TextBlock sample are skipped.
            string key = StyleKeyOfParagraphStyle(paragraphStyle);
            var item = m.StyleItems.FirstOrDefault(s => s.Key == key);
            if (item is null) continue;
            if (tile.Content is not StackPanel { Children.Count: >= 1 } panel) continue;
            if (panel.Children[0] is not TextBlock sample) continue;
            // The preview size is clamped so tiles stay uniform: a 28-point heading shows at 18
            // and a 9-point caption at 11.
            sample.FontSize = Math.Clamp(item.PreviewSize, 11, 18);
            sample.FontWeight = item.PreviewBold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal;
            sample.FontStyle = item.PreviewItalic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
            sample.FontFamily = new Avalonia.Media.FontFamily(item.PreviewFamily);
            SetSampleInk(sample, item);
        }
    }

    /// <summary>
    /// A tile sample draws in its style's own ink when that ink is readable;
    /// otherwise it leaves the ink at the theme default.
    /// </summary>
    static void SetSampleInk(TextBlock sample, StyleItem item)
    {
        // A null brush clears the local Foreground, so the theme's value applies again rather than
        // a stale ink from an earlier style.
        var ink = ColorText.ReadableBrush(item.PreviewColor);
        if (ink is not null) sample.Foreground = ink;
        else sample.ClearValue(TextBlock.ForegroundProperty);
    }

    void BuildCustomStyleTiles(MainViewModel m)
    {
        var all = m.CustomStyleItems.ToList();
        // Only the first four custom styles get tiles; tiles whose key is no longer among them are
        // removed from both the gallery and the dictionary.
        var shown = all.Take(4).ToList();
        foreach (var key in customStyleTiles.Keys.Where(k => !shown.Exists(i => i.Key == k)).ToList())
        {
            StyleGallery.Children.Remove(customStyleTiles[key]);
            customStyleTiles.Remove(key);
        }
        var desired = new List<Control>();
        foreach (var item in shown)
        {
            // An existing tile is reused for its key, so the tile stays the same control across
            // rebuilds.
            if (!customStyleTiles.TryGetValue(item.Key, out var tile))
            {
                tile = NewCustomStyleTile(m, item.Key);
                customStyleTiles[item.Key] = tile;
            }
            UpdateCustomStyleTile(tile, item, m.SelectionStyleKey);
            desired.Add(tile);
        }
        // With seven custom styles this shows "+3" and the tooltip "All 7 custom styles";
        // invariant culture keeps the digits fixed.
        if (all.Count > 4)
        {
            moreStylesButton ??= NewMoreStylesButton(m);
            moreStylesButton.Content = "+" + (all.Count - 4).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            ToolTip.SetTip(moreStylesButton, "All " + all.Count.ToString(
                System.Globalization.CultureInfo.InvariantCulture) + " custom styles");
            desired.Add(moreStylesButton);
        }
        else if (moreStylesButton is not null)
        {
            // The button leaves the gallery but the field keeps it, so it is reused if the count
            // rises above four again.
            StyleGallery.Children.Remove(moreStylesButton);
        }

        // Reorder the gallery's custom tiles only when they are out of step.
        var current = StyleGallery.Children
            .Where(child => child == (object?)moreStylesButton
                || child is ToggleButton tile && customStyleTiles.ContainsValue(tile))
            .ToList();
        // The custom tiles and the overflow button now in the gallery are compared, in order, with
        // the desired list; only a mismatch removes them and appends the desired list at the end
        // of the gallery.
        if (!current.SequenceEqual(desired))
        {
            foreach (var child in current)
                StyleGallery.Children.Remove(child);
            StyleGallery.Children.AddRange(desired);
        }
    }
}
