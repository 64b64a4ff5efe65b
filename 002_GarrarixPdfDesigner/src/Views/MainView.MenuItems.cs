/*
 * Builds the menus of the main view from the state of a MainViewModel, and handles the page strip,
 * modal panels and keyboard focus. Most builders are static: they read the model when they run and
 * return a new list of MenuItem and Separator objects. In each radio group, the check marks copy
 * the model's current values. Top and AttachPages attach these builders to SubmenuOpened or to
 * button flyouts, so each list is rebuilt just before it opens. Entry is the common factory that
 * sets the header, command, parameter, icon, gesture and tip. AttachPages and DetachPages are a
 * pair that add and remove the same model handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views
{
    public sealed partial class MainView : Avalonia.Controls.UserControl
    {
        /// <summary>Portrait and landscape, one of them checked.</summary>
        private static System.Collections.Generic.List<object> OrientationItems(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // Both entries use SetOrientationCommand; the string parameter "portrait" or
            // "landscape" tells the command which one was picked.
            var portrait = Entry("_Portrait", m.SetOrientationCommand, null, "IconPortrait", "portrait");
            var landscape = Entry("_Landscape", m.SetOrientationCommand, null, "IconLandscape", "landscape");
            // The two radio toggles share one group name. Their starting checks come from
            // IsLandscape, so exactly one of them is checked.
            portrait.ToggleType = landscape.ToggleType = Avalonia.Controls.MenuItemToggleType.Radio;
            portrait.GroupName = landscape.GroupName = "Orientation";
            portrait.IsChecked = !m.IsLandscape;
            landscape.IsChecked = m.IsLandscape;
            return new System.Collections.Generic.List<object> { portrait, landscape };
        }

        /// <summary>The margin choices, the current one checked.</summary>
        private static System.Collections.Generic.List<object> MarginItems(Garrarix.Pdf.Designer.ViewModels.MainViewModel m) =>
            MainViewModel.MarginChoices.Select(c =>
            {
                // The choice record itself is the command parameter, and its Detail becomes the
                // tooltip.
                var item = Entry(c.Name, m.SetMarginsCommand, null, null, c, c.Detail);
                item.ToggleType = Avalonia.Controls.MenuItemToggleType.Radio;
                item.GroupName = "Margins";
                // When PageSetup is null the comparison is false, so no margin is checked.
                // Otherwise the item whose Value equals the current Margin is checked.
                item.IsChecked = m.PageSetup?.Margin == c.Value;
                return (object)item;
            }).ToList();

        /// <summary>One to three columns.</summary>
        private static System.Collections.Generic.List<object> ColumnItems(Garrarix.Pdf.Designer.ViewModels.MainViewModel m) =>
            Enumerable.Range(1, 3).Select(count =>
                (object)Entry(count == 1 ? "One column" : count.ToString(CultureInfo.InvariantCulture) + " columns",
                    m.SetColumnsCommand, null, null, count)).ToList();

        /// <summary>The text colours with a chip each, then the choice of any other colour.</summary>
        private static System.Collections.Generic.List<object> ColorItems(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            var items = new System.Collections.Generic.List<object>();
            // Each text colour becomes a radio item whose parameter is the colour record. Nothing
            // is checked while CanFormatText is false. The automatic colour is checked when
            // OwnTextColor is empty. Any other colour is checked when its Value matches
            // OwnTextColor ignoring case, so "#ff0000" matches "#FF0000". The automatic chip has
            // no background; every other chip is painted with Brush.Parse of its Value.
            items.AddRange(MainViewModel.TextColors.Select(c => (object)new Avalonia.Controls.MenuItem
            {
                Header = c.Name,
                Command = m.SetTextColorCommand,
                CommandParameter = c,
                ToggleType = Avalonia.Controls.MenuItemToggleType.Radio,
                GroupName = "TextColor",
                IsChecked = m.CanFormatText && (c.IsAutomatic
                    ? m.OwnTextColor.Length == 0
                    : string.Equals(c.Value, m.OwnTextColor, StringComparison.OrdinalIgnoreCase)),
                Icon = new Avalonia.Controls.Border
                {
                    Classes = { "colorChip" },
                    Background = c.IsAutomatic ? null : Brush.Parse(c.Value),
                },
            }));
            // The separator divides the fixed palette from the open-ended choice after it.
            items.Add(new Avalonia.Controls.Separator());
            // This entry is in the same radio group. It is checked when an own colour is set that
            // matches no listed Value, so a custom colour still shows a check somewhere.
            items.Add(new Avalonia.Controls.MenuItem
            {
                Header = "_More colours…",
                Command = m.ShowMoreTextColorsCommand,
                IsChecked = m.CanFormatText && m.OwnTextColor.Length > 0
                    && !MainViewModel.TextColors.Any(c => string.Equals(c.Value, m.OwnTextColor, StringComparison.OrdinalIgnoreCase)),
                ToggleType = Avalonia.Controls.MenuItemToggleType.Radio,
                GroupName = "TextColor",
            });
            // Without CanFormatText every item in this list, this one included, stays unchecked.
            return items;
        }

        /// <summary>The building blocks of the toolbox.</summary>
        private static System.Collections.Generic.List<object> BlockItems(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // Only toolbox items with a Block are offered. Each item is the parameter of
            // InsertItemCommand, with its Description as the tip.
            var items = m.Toolbox.AllItems.Where(i => i.Block != null)
                .Select(i => (object)Entry(i.Title, m.InsertItemCommand, null, null, i, i.Description)).ToList();
            // An empty list is swapped for one disabled item, so the submenu never opens blank.
            return items.Count > 0 ? items
                : new System.Collections.Generic.List<object>
                {
                    new Avalonia.Controls.MenuItem { Header = "No building blocks", IsEnabled = false },
                };
        }

        /// <summary>The page fields, the format of new fields, then the data fields: those of the
        /// current item first, the others after a separator.</summary>
        private static System.Collections.Generic.List<object> FieldItems(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // The format items have no command. A click sets FieldFormat on the model directly.
            // Item1 is the format text and Item2 is the label shown.
            var formats = MainViewModel.FieldFormats.Select(f =>
            {
                var item = new Avalonia.Controls.MenuItem
                {
                    Header = f.Item2,
                    ToggleType = Avalonia.Controls.MenuItemToggleType.Radio,
                    GroupName = "FieldFormat",
                    IsChecked = m.FieldFormat == f.Item1,
                };
                // The handler captures f, so each item writes its own format.
                item.Click += (_, _) => m.FieldFormat = f.Item1;
                // An empty format leaves the value unchanged. Any other format X gives the tip
                // text "{path | X}".
                Avalonia.Controls.ToolTip.SetTip(item, f.Item1.Length == 0
                    ? "Shows the value as the data has it."
                    : "Writes the field as {path | " + f.Item1 + "}.");
                return (object)item;
            }).ToList();
            // When no format equals FieldFormat, FirstOrDefault returns the default value, whose
            // Item2 is null, so the label falls back to "As it is".
            var current = MainViewModel.FieldFormats.FirstOrDefault(f => f.Item1 == m.FieldFormat).Item2 ?? "As it is";
            var items = new System.Collections.Generic.List<object>
            {
                PageFieldMenu(m),
                new Avalonia.Controls.Separator(),
                new Avalonia.Controls.MenuItem
                {
                    Header = "Format: " + current,
                    Icon = IconOf("IconData"),
                    ItemsSource = formats,
                },
                new Avalonia.Controls.Separator(),
            };
            // start records where the data fields begin. The separator test and the empty test
            // below compare against it.
            var start = items.Count;
            var separated = false;
            // A separator is added once, before the first field that is not an item field, and
            // only if some field was already added. A list made only of other fields therefore
            // gets no leading separator.
            foreach (var field in m.FieldChoices())
            {
                if (!field.IsItemField && !separated && items.Count > start)
                {
                    items.Add(new Avalonia.Controls.Separator());
                    separated = true;
                }
                // The path is both the header and the parameter of InsertFieldAtCursorCommand;
                // Detail becomes the tip.
                items.Add(Entry(field.Path, m.InsertFieldAtCursorCommand, null, null, field.Path, field.Detail));
            }
            // If the loop added nothing, a disabled hint takes the place of the fields.
            if (items.Count == start)
                items.Add(new Avalonia.Controls.MenuItem
                {
                    Header = "No data fields yet. Open or type sample data, or type {name} in a text.",
                    IsEnabled = false,
                });
            return items;
        }

        /// <summary>The page and document fields, such as the page number.</summary>
        internal static Avalonia.Controls.MenuItem PageFieldMenu(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // Each page field passes its Key to InsertPageFieldCommand. Its tip joins its Token
            // and Detail with a middle dot.
            var menu = new Avalonia.Controls.MenuItem
            {
                Header = "Page or document field",
                Icon = IconOf("IconField"),
                ItemsSource = MainViewModel.PageFields.Select(f =>
                    (object)Entry(f.Name, m.InsertPageFieldCommand, null, null, f.Key, f.Token + " · " + f.Detail)).ToList(),
            };
            Avalonia.Controls.ToolTip.SetTip(menu,
                "Inserts a page number, the number of pages, the date or the title of the document, or the current chapter.");
            return menu;
        }

        /// <summary>The fields the selection can be shown on condition of.</summary>
        internal static System.Collections.Generic.List<object> ConditionItems(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // Each path from ConditionFields becomes an entry that passes the path to
            // ShowOnlyIfCommand, with a tip naming that path.
            var items = m.ConditionFields().Select(path =>
                            (object)Entry(path, m.ShowOnlyIfCommand, null, null, path, "Show the selection only when " + path + " has a value")).ToList();
            // When the selection already has a condition or repeat, an undo entry is added after a
            // separator, with RepeatText as its tip.
            if (m.IsSelectionRepeated)
            {
                items.Add(new Avalonia.Controls.Separator());
                items.Add(Entry("Remove the condition or the repeat", m.StopRepeatCommand, null, "IconUnwrap", null, m.RepeatText));
            }
            // With no fields and no undo entry, one disabled hint is returned instead of an empty
            // list.
            return items.Count > 0 ? items
                : new System.Collections.Generic.List<object>
                {
                    new Avalonia.Controls.MenuItem
                    {
                        Header = "No fields yet. Open or type sample data first.",
                        IsEnabled = false,
                    },
                };
        }

        /// <summary>The lists the selection can be repeated for.</summary>
        internal static System.Collections.Generic.List<object> RepeatItems(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // Built the same way as ConditionItems, but from RepeatLists and
            // RepeatSelectionCommand.
            var items = m.RepeatLists().Select(path =>
                            (object)Entry(path, m.RepeatSelectionCommand, null, null, path, "Repeat the selection for each item of " + path)).ToList();
            // The undo entry uses the same StopRepeatCommand as in ConditionItems, only with a
            // different header.
            if (m.IsSelectionRepeated)
            {
                items.Add(new Avalonia.Controls.Separator());
                items.Add(Entry("Stop the repeat",
                                m.StopRepeatCommand, null, "IconUnwrap", null, m.RepeatText));
            }
            // The same fallback as above, worded for lists.
            return items.Count > 0 ? items
                : new System.Collections.Generic.List<object>
                {
                    new Avalonia.Controls.MenuItem
                    {
                        Header = "No lists yet. Open or type sample data with a list first.",
                        IsEnabled = false,
                    },
                };
        }

        /// <summary>The toolbox item of the element with the given name.</summary>
        private static Garrarix.Pdf.Designer.ViewModels.ToolboxItem ToolboxItemOf(
            Garrarix.Pdf.Designer.ViewModels.MainViewModel m, string name) =>
            m.Toolbox.AllItems.FirstOrDefault(i => i.Element?.Name == name);

        /// <summary>
        /// The menu of the selected picture, and the action that brings its check mark up to date.
        /// </summary>
        internal static (Avalonia.Controls.MenuItem Menu, System.Action Update) PictureMenu(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // This entry has no command; its state reaches the model only through the click
            // handler below.
            var keep = Entry("_Keep new pictures next to the template", null, null, null, null,
                "Saves new pictures in the folder \"assets\" next to the template, which refers to them. Off: pictures are embedded in the template.");
            keep.ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox;
            // The handler compares the item's check state with the model and does nothing if they
            // agree. Otherwise it posts the new value at Background priority, so the model changes
            // after the click has been handled.
            keep.Click += (_, _) =>
            {
                if (m.KeepImagesInFolder == (bool)keep.IsChecked) return;
                Avalonia.Threading.Dispatcher.UIThread.Post(() => m.KeepImagesInFolder = (bool)keep.IsChecked,
                    Avalonia.Threading.DispatcherPriority.Background);
            };
            // The rotate entries share RotateImageCommand. Their parameters "90" and "-90" give
            // the direction.
            var menu = new Avalonia.Controls.MenuItem
            {
                Header = "P_icture",
                Icon = IconOf("IconGroupImages"),
                ItemsSource = new object[]
                {
                    Entry("Rotate _right", m.RotateImageCommand, null, "IconRotateRight", "90",
                        "Turns the picture by 90 degrees clockwise."),
                    Entry("Rotate _left", m.RotateImageCommand, null, "IconRotateLeft", "-90",
                        "Turns the picture by 90 degrees counter-clockwise."),
                    new Avalonia.Controls.Separator(),
                    Entry("Add a _caption", m.AddImageCaptionCommand, null, "IconCaption", null, "Puts a numbered caption, such as 'Figure 1: …', under the picture."),
                    Entry("_Alternative text…", m.EditAltTextCommand, null, "IconAltText", null, "What the picture shows, for people who use a screen reader."),
                    Entry("C_hoose from the template's pictures…", m.ChoosePictureCommand, "Ctrl+Alt+P", "IconGroupImages", null,
                        "Shows the pictures of the template and of the folder \"assets\" next to it as thumbnails. A click puts one in the place of the selected picture. You can also double-click the picture."),
                    Entry("Re_place the picture…", m.ReplacePictureCommand, null, "IconOpen", null,
                        "Puts another picture from a file in its place. The size stays."),
                    new Avalonia.Controls.Separator(),
                    keep,
                },
            };
            // The tip on the parent menu sums up the submenu.
            Avalonia.Controls.ToolTip.SetTip(menu, "Rotate, caption, alternative text, and choose or replace the selected picture.");
            // The check shows when the option is on, or when the selected picture is already
            // external. The caller keeps this action and calls it again when either value changes.
            // It runs once here so the menu starts in step.
            var update = new System.Action(() => keep.IsChecked = m.KeepImagesInFolder || m.IsPictureExternal);
            update();
            return (menu, update);
        }

        /// <summary>A top-level menu, refreshed each time its submenu opens.</summary>
        private static Avalonia.Controls.MenuItem Top(string header, System.Action refresh)
        {
            // The underscore of the access key is not part of the spoken name.
            var menu = new Avalonia.Controls.MenuItem { Header = header };
            // For example, a header "P_icture" would be spoken as "Picture".
            AutomationPropertiesName(menu, header.Replace("_", string.Empty, StringComparison.Ordinal));
            // The menu is filled just before it opens.
            if (refresh != null) menu.SubmenuOpened += (_, _) => refresh();
            // With a null refresh, the menu keeps whatever items the caller gives it.
            return menu;
        }

        /// <summary>Sets the name a screen reader gives the control.</summary>
        private static void AutomationPropertiesName(Avalonia.Controls.Control control, string name) =>
            Avalonia.Automation.AutomationProperties.SetName(control, name);

        /// <summary>A menu entry of the command bar or of button flyouts.</summary>
        private static Avalonia.Controls.MenuItem Entry(string header, System.Windows.Input.ICommand command,
            string gesture = null, string icon = null, object parameter = null, string tip = null)
        {
            // Command and parameter are always assigned, even when null; the optional parts below
            // are set only when given.
            var item = new Avalonia.Controls.MenuItem { Header = header, Command = command, CommandParameter = parameter };
            if (icon != null) item.Icon = IconOf(icon);
            // The gesture text goes through PlatformGesture before it is shown next to the header.
            if (gesture != null) item.InputGesture = PlatformGesture(gesture);
            if (tip != null) Avalonia.Controls.ToolTip.SetTip(item, tip);
            return item;
        }

        /// <summary>A checkable menu entry of the command bar.</summary>
        private static Avalonia.Controls.MenuItem Toggle(string header, System.Windows.Input.ICommand command,
            string gesture, string icon, object parameter = null)
        {
            // A toggle is an Entry with no tip, made into a check box. Setting its check state is
            // left to the caller.
            var item = Entry(header, command, gesture, icon, parameter);
            item.ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox;
            return item;
        }

        /// <summary>Moves the cursor to the page number box and selects it.</summary>
        private void FocusPageBox()
        {
            // Tab navigation focuses the box, and SelectAll makes typing replace the current
            // number.
            PageBox.Focus(Avalonia.Input.NavigationMethod.Tab);
            PageBox.SelectAll();
        }

        /// <summary>A panel above the editing area is open or closed. While one is open, the
        /// shortcuts of the view are set aside and the Start page is disabled.</summary>
        private void SetModal(string name, bool open)
        {
            // Opening a name that is already open, or closing one that is not open, returns at
            // once. Each name counts once, so opening a panel twice and closing it once leaves it
            // closed.
            if (open ? !openModals.Add(name) : !openModals.Remove(name)) return;
            // Only the first panel to open parks the bindings. A null keyBindingsAside means
            // nothing is parked.
            if (open && keyBindingsAside is null)
            {
                // Otherwise the shortcuts would still act on the document behind the panel.
                keyBindingsAside = KeyBindings.ToList();
                // The copy is taken before Clear, so the same bindings can be added back later.
                KeyBindings.Clear();
                StartPage.IsEnabled = false;
            }
            else if (!open && openModals.Count == 0)
            {
                // The bindings return only when the last panel closes. Two open panels need two
                // closes.
                var aside = keyBindingsAside;
                if (aside is not null)
                {
                    keyBindingsAside = null;
                    KeyBindings.AddRange(aside);
                    StartPage.IsEnabled = true;
                }
            }
        }

        /// <summary>The control that has the keyboard focus, or null when it is inside the
        /// given layer.</summary>
        private Avalonia.Input.IInputElement FocusOutside(Avalonia.Visual layer)
        {
            // If topLevel or its FocusManager is null, the result is null.
            var focused = topLevel?.FocusManager?.GetFocusedElement();
            // Focus inside the layer counts as no outside focus, so a caller will not try to
            // return focus into the panel that is closing.
            return focused is Avalonia.Visual v && layer.IsVisualAncestorOf(v) ? null : focused;
        }

        /// <summary>Gives the keyboard focus back to the control that had it, else to the
        /// document, else to the fallback.</summary>
        private void RestoreFocus(Avalonia.Input.IInputElement previous,
                                  Avalonia.Input.InputElement fallback = null)
        {
            // Focus goes to the previous element, else the canvas, else the fallback. Each later
            // target is tried only if the earlier one did not take the focus.
            if (Takes(previous) || Canvas.Focus()) return;
            Takes(fallback);
        }

        /// <summary>
        /// Null, or anything that is not an InputElement, gives false. Focus is called last, only
        /// on an element that is visible, enabled and attached to the visual tree.
        /// </summary>
        private static bool Takes(Avalonia.Input.IInputElement target) =>
            target is Avalonia.Input.InputElement e && e.IsEffectivelyVisible
                && e.IsEffectivelyEnabled && e.IsAttachedToVisualTree() && e.Focus();

        /// <summary>The handlers of the page strip and of the page setup layer.</summary>
        private void InitializePages()
        {
            // Tunnel routing lets the strip see presses, moves and releases before the page items
            // handle them; these three handlers drive dragging pages.
            PageStripList.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,
                OnPageStripPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            PageStripList.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent,
                OnPageStripMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            PageStripList.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent,
                OnPageStripReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // A lost pointer capture ends any page drag, so a drag cannot stay half done.
            PageStripList.AddHandler(Avalonia.Input.InputElement.PointerCaptureLostEvent,
                (_, _) => EndPageDrag(), Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // Clicks, context requests and keys bubble up from the page items to one handler each
            // on the strip.
            PageStripList.AddHandler(Avalonia.Controls.Button.ClickEvent, OnPageStripButtonClick,
                Avalonia.Interactivity.RoutingStrategies.Bubble);
            PageStripList.AddHandler(Avalonia.Controls.Control.ContextRequestedEvent,
                OnPageStripContextRequested, Avalonia.Interactivity.RoutingStrategies.Bubble);
            PageStripList.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnPageStripKeyDown,
                Avalonia.Interactivity.RoutingStrategies.Bubble);
            // Only width changes matter. The first layout, when the previous width is zero, passes
            // onScreen as false.
            PagesArea.SizeChanged += (_, e) =>
            {
                if (e.WidthChanged) UpdatePageStripRoom(e.PreviousSize.Width > 0);
            };
            PageSetupLayer.PointerPressed += (_, e) =>
            {
                // A press outside the dialog's panel cancels it.
                if (e.Source == PageSetupLayer) model?.CancelPageSetupDialogCommand.Execute(null);
            };
        }

        /// <summary>Listens to the page setup, the document row and the strip visibility.</summary>
        private void AttachPages(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // DetachPages removes these handlers; every attach needs a matching detach.
            m.PageSetupDialog.PropertyChanged += OnPageSetupDialogChanged;
            m.PropertyChanged += OnPagesModelChanged;
            // The strip's room and visibility are brought in line with the model as soon as it is
            // attached.
            UpdatePageStripRoom(true);
            UpdatePageStrip();
            // Each flyout is filled just before it opens, from the state of the moment.
            AddPageButton.Flyout = Flyout(() => AddPageItems(m));
            // Each button gets its own flyout, rebuilt from the model every time it opens.
            SectionBreakButton.Flyout = Flyout(() => SectionBreakItems(m));
            LayoutPageBreakButton.Flyout = Flyout(() => PageBreakItems(m));
            RemoveAreaButton.Flyout = Flyout(() => RemoveAreaItems(m));
            // The page menu is built once and used as the strip's context menu.
            pageMenu = BuildPageMenu(m);
            PageStripList.ContextMenu = pageMenu;
        }

        /// <summary>Stops listening to the model.</summary>
        private void DetachPages(Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            m.PageSetupDialog.PropertyChanged -= OnPageSetupDialogChanged;
            // Removes exactly the two handlers AttachPages added.
            m.PropertyChanged -= OnPagesModelChanged;
        }

        private void OnPagesModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the strip's visibility is followed here; other property changes are ignored.
            if (e.PropertyName == "IsPageStripVisible") UpdatePageStrip();
        }

        private void UpdatePageStrip()
        {
            // With no model the strip is hidden.
            PageStrip.IsVisible = model?.IsPageStripVisible ?? false;
        }

        /// <summary>Tells the model whether the pages area is too narrow for the page strip.</summary>
        private void UpdatePageStripRoom(bool onScreen)
        {
            // Before a model is attached there is nothing to tell.
            if (model is null) return;
            // A zero width, as before the first layout, sends nothing. Otherwise the model learns
            // whether the width is below MinWidthForPageStrip.
            if (PagesArea.Bounds.Width > 0)
                model.SetPageStripTooNarrow(PagesArea.Bounds.Width < MinWidthForPageStrip, onScreen);
        }

        /// <summary>The items that add a page, then the items that add a section.</summary>
        internal static System.Collections.Generic.List<object> AddPageItems(
            Garrarix.Pdf.Designer.ViewModels.MainViewModel m)
        {
            // The first entry shows Insert as its gesture. The named tip argument skips the unused
            // parameter.
            var items = new System.Collections.Generic.List<object>
            {
                Entry("_Add a page to this section", m.AddPageCommand, "Insert", "IconAddPage",
                    tip: "An empty page at the end of this section, with its master page; after a page of its own, a page with the same size."),
                Entry("At the _end", m.AddPageAtEndCommand, null, null, tip: "An empty page after the last page."),
                new Avalonia.Controls.Separator(),
            };
            // The section entries come after the separator and are the same list that
            // SectionAddItems gives on its own.
            items.AddRange(SectionAddItems(m));
            return items;
        }

        /// <summary>The ways to add a new section: after or before this one, or at the end.</summary>
        internal static System.Collections.Generic.List<object> SectionAddItems(
            Garrarix.Pdf.Designer.ViewModels.MainViewModel m) =>
            new System.Collections.Generic.List<object>
            {
                Entry("A section a_fter this one", m.AddSectionAfterCommand, "Alt+Insert", "IconSectionBreak",
                    tip: "A new section after this section, with a copy of its master page: the same size, margins, header and footer, which can then change on their own."),
                Entry("A section _before this one", m.AddSectionBeforeCommand, null, null,
                    tip: "A new section before this section, with the same page setup."),
                Entry("A section at the e_nd", m.AddSectionAtEndCommand, null, null,
                    tip: "A new section after the last section."),
            };
    }
}
