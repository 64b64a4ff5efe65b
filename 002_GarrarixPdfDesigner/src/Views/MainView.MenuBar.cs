/*
 * Builds the menus of the main window's menu bar: Insert, Format, Document with its Master pages
 * submenu, Help, and the Page submenu of Format. Entry turns a header, a command, a key gesture
 * text, an icon name, a command parameter and a tooltip into a menu item. Top makes each top-level
 * menu and takes an action that copies the current state of the MainViewModel onto the enabled
 * state and ticks of the items. The menus hold on to several items in local variables so that this
 * action can reach them. Some submenus, such as Text colour and Page, are built again from the
 * view model each time that action runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>The Insert menu: the heading levels, the building blocks by group, a page break, a section break.</summary>
    private static MenuItem InsertTopMenu(MainViewModel m)
    {
        // Collects every item made by Kind, so that the Insert menu's refresh action can enable or
        // disable all of them at once from m.CanEdit.
        List<MenuItem> elements = new List<MenuItem>();

        // Makes one entry for InsertItemCommand whose parameter is the toolbox item that
        // ToolboxItemOf finds for the kind, and records it in elements. The returned item is also
        // placed directly in the Insert menu's list.
        MenuItem Kind(string header, string kind, string glyph)
        {
            MenuItem item = Entry(header, m.InsertItemCommand, null, glyph, ToolboxItemOf(m, kind), null);
            elements.Add(item);
            return item;
        }

        // One entry for each heading level from 1 to 6. The parameter is the level as an int and
        // the tooltip names it. For level 3 the icon resource is "IconHeading3" and the tip is
        // "Heading 3". Select<int, object> makes the list a List<object> for ItemsSource.
        List<object> headingLevels = Enumerable.Range(1, 6).Select<int, object>(level =>
        {
            MenuItem item = Entry($"Heading level _{level}", m.InsertHeadingCommand, null, null, level, $"Heading {level}");
            item.Icon = IconOf($"IconHeading{level}");
            return item;
        }).ToList();

        // Filled on opening, as the page's context menu is.
        MenuItem blocks = RebuiltOnOpening(new MenuItem { Header = "_Building block", Icon = IconOf("IconGroupBlocks") }, () => BlockItems(m));
        MenuItem field = RebuiltOnOpening(new MenuItem { Header = "_Field", Icon = IconOf("IconField") }, () => FieldItems(m));

        // The Element submenu comes from InsertMenu with the same InsertItemCommand that Kind
        // uses.
        MenuItem element = InsertMenu("_Element", "Every element that may go at the selection, by group.",
            m, m.InsertItemCommand, null);

        // Only the Kind items and the three submenus are switched by m.CanEdit here. The picture,
        // table, break, page and list-of entries are not touched by this action.
        MenuItem insert = Top("_Insert", () =>
        {
            foreach (MenuItem item in elements)
                item.IsEnabled = m.CanEdit;
            blocks.IsEnabled = m.CanEdit;
            field.IsEnabled = m.CanEdit;
            element.IsEnabled = m.CanEdit;
        });
        insert.ItemsSource = new object[]
        {
            Kind("_Paragraph", "text", "IconGroupText"),
            new MenuItem { Header = "_Heading", Icon = IconOf("IconHeading"), ItemsSource = headingLevels },
            Kind("_Image", "image", "IconGroupImages"),
            Entry("Pic_ture from a file…", m.InsertPictureCommand, null, "IconGroupImages", null,
                "Puts a picture from a file on the page: PNG, JPEG, GIF, BMP, WebP, TIFF or SVG. You can also drop picture files on the page, or paste a picture with Ctrl+V."),
            Entry("_Table (3 x 3)", m.InsertTableCommand, null, "IconTable", "3x3",
                "A table of 3 rows and 3 columns with a header row. The Insert tab offers other sizes."),
            Kind("_List", "list", "IconList"),
            new MenuItem { Header = "Page b_reak", Icon = IconOf("IconPageBreak"), ItemsSource = PageBreakItems(m) },
            new MenuItem { Header = "_Section break", Icon = IconOf("IconSectionBreak"), ItemsSource = SectionBreakItems(m) },
            Entry("Add a pa_ge", m.AddPageCommand, null, "IconAddPage", null,
                "An empty page after this page, with the size of this page, to write on."),
            new Separator(),
            Entry("Table of _contents…", m.OpenTableOfContentsDialogCommand, null, "IconToc", null, null),
            Entry("List of fi_gures…", m.OpenListOfDialogCommand, null, null, "figures", null),
            Entry("List of t_ables…", m.OpenListOfDialogCommand, null, null, "tables", null),
            new Separator(),
            blocks,
            field,
            element
        };
        return insert;
    }

    private static MenuItem FormatMenu(MainViewModel m)
    {
        // Value is both the command parameter and the key used to look up TextAlignments. The
        // order left, centre, right, justify matters, because the refresh action ticks alignItems
        // by index 0 to 3.
        var alignments = new (string Label, string Value, string Glyph)[]
        {
            ("Align _left", "left", "IconTextLeft"),
            ("_Centre", "center", "IconTextCenter"),
            ("Align _right", "right", "IconTextRight"),
            ("_Justify", "justify", "IconTextJustify")
        };
        List<MenuItem> alignItems = alignments.Select(a =>
        {
            // Finds the TextAlignments entry whose Value equals this tuple's Value and takes its
            // Key. First throws if no entry matches. The Key goes into Entry's third argument, the
            // slot that other calls fill with a key gesture such as "Ctrl+B".
            string value = MainViewModel.TextAlignments.First(t => t.Value == a.Value).Key;
            MenuItem item = Entry(a.Label, m.SetTextAlignmentCommand, value, a.Glyph, a.Value);
            // Radio items sharing the group "MenuAlign" show one choice as chosen. Which one is
            // decided by the refresh action from the IsAlign flags.
            item.ToggleType = MenuItemToggleType.Radio;
            item.GroupName = "MenuAlign";
            return item;
        }).ToList();

        // The four emphasis toggles are kept in variables so that the refresh action can set their
        // ticks from IsBold, IsItalic, IsUnderline and IsStrike.
        MenuItem bold = Toggle("_Bold", m.ToggleBoldCommand, "Ctrl+B", "IconBold", null);
        MenuItem italic = Toggle("_Italic", m.ToggleItalicCommand, "Ctrl+I", "IconItalic", null);
        MenuItem underline = Toggle("_Underline", m.ToggleUnderlineCommand, "Ctrl+Shift+U", "IconUnderline", null);
        MenuItem strike = Toggle("_Strike through", m.ToggleStrikeCommand, "Ctrl+Shift+X", "IconStrike", null);
        // Both list toggles run ToggleListCommand. Only the parameter, "bullet" or "numbered",
        // tells them apart.
        MenuItem bullets = Toggle("_Bulleted list", m.ToggleListCommand, null, "IconList", "bullet");
        MenuItem numbers = Toggle("_Numbered list", m.ToggleListCommand, null, "IconNumberedList", "numbered");

        // One radio item per TemplateEditor.ListMarkers entry, in the same order. The refresh
        // action zips the two sequences by position to tick the item whose Marker equals
        // m.ListMarker.
        List<MenuItem> markerItems = TemplateEditor.ListMarkers.Select(choice =>
        {
            MenuItem item = Entry(choice.Description, m.SetListMarkerCommand, null, null, choice.Marker);
            item.ToggleType = MenuItemToggleType.Radio;
            item.GroupName = "MenuListMarker";
            return item;
        }).ToList();
        MenuItem marker = new MenuItem { Header = "List _marker", Icon = IconOf("IconNumberedList"), ItemsSource = markerItems };

        MenuItem spacing = new MenuItem { Header = "Line _spacing", Icon = IconOf("IconLineSpacing") };
        // These items have no command. A click writes the choice into m.LineSpacingText.
        // "Automatic" is stored as an empty string, so choosing it clears the text; any other
        // choice, such as "1.5", is stored as it stands.
        spacing.ItemsSource = MainViewModel.LineSpacingChoices.Select<string, object>(s =>
        {
            MenuItem item = new MenuItem { Header = s, ToggleType = MenuItemToggleType.Radio, GroupName = "MenuSpacing" };
            item.Click += (_, _) => m.LineSpacingText = s == "Automatic" ? string.Empty : s;
            if (s == "Automatic") ToolTip.SetTip(item, "The spacing of the style");
            return item;
        }).ToList();

        // The Select index serves as the level. It is both the command parameter and the digit of
        // the shortcut, so the entry at index 2 shows "Ctrl+Alt+D2" and sends 2. The refresh
        // action ticks the entry whose index equals m.SelectedParagraphStyle.
        List<MenuItem> styles = MainViewModel.ParagraphStyles.Select((name, level) =>
        {
            MenuItem item = Entry(name, m.SetParagraphStyleCommand, $"Ctrl+Alt+D{level}", null, level);
            item.ToggleType = MenuItemToggleType.Radio;
            item.GroupName = "MenuParagraphStyle";
            return item;
        }).ToList();
        MenuItem style = new MenuItem { Header = "Paragraph s_tyle", Icon = IconOf("IconHeading"), ItemsSource = styles };

        MenuItem page = new MenuItem { Header = "_Page", Icon = IconOf("IconPageSize") };
        // PictureMenu returns the picture submenu together with an action that brings it up to
        // date. The Format refresh action calls that action last.
        var (color, refreshPicture) = PictureMenu(m);
        // The colour list built here is replaced by a fresh ColorItems list each time the refresh
        // action runs.
        MenuItem colors = new MenuItem { Header = "Text _colour", Icon = IconOf("IconTextColor"), ItemsSource = ColorItems(m) };

        MenuItem format = Top("F_ormat", () =>
        {
            bold.IsChecked = m.IsBold;
            italic.IsChecked = m.IsItalic;
            underline.IsChecked = m.IsUnderline;
            strike.IsChecked = m.IsStrike;
            bullets.IsChecked = m.IsBulletList;
            numbers.IsChecked = m.IsNumberedList;
            // Zip stops at the shorter sequence. Both sequences come from ListMarkers, so every
            // marker item is paired.
            foreach (var pair in markerItems.Zip(TemplateEditor.ListMarkers))
                pair.First.IsChecked = m.ListMarker == pair.Second.Marker;
            alignItems[0].IsChecked = m.IsAlignLeft;
            alignItems[1].IsChecked = m.IsAlignCenter;
            alignItems[2].IsChecked = m.IsAlignRight;
            alignItems[3].IsChecked = m.IsAlignJustify;
            spacing.IsEnabled = m.CanFormatText;
            // The spacing items are read back from ItemsSource. Each Header is the spacing string
            // it was built from.
            foreach (MenuItem item in spacing.ItemsSource!.Cast<MenuItem>())
            {
                string isValue = (string)item.Header!;
                // && binds tighter than ||. An item is ticked when its text equals
                // LineSpacingText, or when it is "Automatic" and the text is empty. With
                // LineSpacingText "" the Automatic item is ticked; with "1.5" the "1.5" item is.
                item.IsChecked = isValue == m.LineSpacingText || isValue == "Automatic" && m.LineSpacingText.Length == 0;
            }
            colors.ItemsSource = ColorItems(m);
            colors.IsEnabled = m.CanFormatText;
            style.IsEnabled = m.CanSetParagraphStyle;
            for (int s = 0; s < styles.Count; s++) styles[s].IsChecked = s == m.SelectedParagraphStyle;
            // The Page submenu is rebuilt here rather than once. PageSetupItems reads the enabled
            // flags and the size tick at the moment it builds the items.
            page.ItemsSource = PageSetupItems(m);
            page.IsEnabled = m.CanEdit;
            refreshPicture();
        });
        // Five of the items below are the variables refreshed above: style, page, color, and
        // colors and spacing inside the Text and Paragraph submenus.
        format.ItemsSource = new object[]
        {
            new MenuItem
            {
                Header = "_Text",
                Icon = IconOf("IconGroupText"),
                ItemsSource = new object[]
                {
                    bold, italic, underline, strike, new Separator(),
                    Entry("_Larger font", m.GrowFontCommand, "Ctrl+Shift+OemPeriod", null, null),
                    Entry("_Smaller font", m.ShrinkFontCommand, "Ctrl+Shift+OemComma", null, null),
                    new Separator(),
                    colors,
                    Entry("Lin_k…", m.ShowLinkCommand, "Ctrl+Shift+K", "IconLink", null,
                        "Puts a web address on the selected text."),
                    new Separator(),
                    Entry("Clear _formatting", m.ClearFormattingCommand, "Ctrl+Space", "IconClearFormat", null,
                        "Removes the font, size, emphasis, colour, alignment and spacing of the selection itself.")
                }
            },
            new MenuItem
            {
                Header = "P_aragraph",
                Icon = IconOf("IconTextLeft"),
                ItemsSource = new List<object>(alignItems)
                {
                    new Separator(), bullets, numbers, marker,
                    Entry("_Increase the indent", m.IndentCommand, "Ctrl+M", "IconIndentMore", 1),
                    Entry("_Decrease the indent", m.IndentCommand, "Ctrl+Shift+M", "IconIndentLess", -1),
                    new Separator(),
                    spacing
                }
            },
            style,
            new MenuItem
            {
                Header = "St_yles",
                Icon = IconOf("IconStyles"),
                ItemsSource = new object[]
                {
                    Entry("_Styles panel", m.ToggleStylesCommand, "Ctrl+Shift+D9", "IconStyles", null,
                        "The styles of the document: change a built-in style such as Heading 2, or make your own."),
                    Entry("_Modify the style of the selection…", m.ModifyStyleCommand, null, "IconEdit", null,
                        "Opens the style of the selection in the styles panel. A change reaches every element with the style."),
                    Entry("_New style from selection", m.NewStyleFromSelectionCommand, null, "IconAdd", null,
                        "The look of the selection becomes a new style, and the selection gets it."),
                    Entry("_Update style to match selection", m.UpdateStyleFromSelectionCommand, null, "IconSync", null,
                        "The formatting of the selection moves into its style."),
                    new MenuItem { Header = "Style s_ets", Icon = IconOf("IconTheme"), ItemsSource = ThemeItems(m) }
                }
            },
            new Separator(),
            page,
            color
        };
        return format;
    }

    /// <summary>
    /// This method is an instance method, unlike the Insert and Format builders, because the Go to
    /// page item calls FocusPageBox on this view.
    /// </summary>
    private MenuItem DocumentMenu(MainViewModel m)
    {
        CanvasViewModel canvas = m.Canvas;
        // Go to page has no command. Its click moves the focus to the page box, and the refresh
        // action enables it only while the canvas has pages.
        MenuItem goTo = Entry("_Go to page…", null, "Ctrl+G", null, null,
            "Type a page number in the status bar and press Enter.");
        goTo.Click += (_, _) => FocusPageBox();

        MenuItem pageSetup = Entry("Page _setup…", m.OpenPageSetupDialogCommand, null, "IconPageSetup", null,
            "The size, orientation, margins, columns, master page, background and page numbers of this page or section.");
        // Sample data is a check box with no command. Each click inverts m.ShowSampleData, and the
        // refresh action reads the flag back into IsChecked and enables the item only while a
        // document is open.
        MenuItem sampleData = Entry("Show with sample _data", null, null, "IconData", null,
            "On: the pages show the selected record. Off: the pages show the template with its placeholders.");
        sampleData.ToggleType = MenuItemToggleType.CheckBox;
        sampleData.Click += (_, _) => m.ShowSampleData = !m.ShowSampleData;

        MenuItem document = Top("_Document", () =>
        {
            goTo.IsEnabled = canvas.HasPages;
            sampleData.IsEnabled = m.HasDocument;
            sampleData.IsChecked = m.ShowSampleData;
        });
        document.ItemsSource = new object[]
        {
            new MenuItem
            {
                // The four navigation entries use the canvas view model's commands, while the add,
                // duplicate, delete and move entries below use MainViewModel commands.
                Header = "_Pages",
                Icon = IconOf("IconFirstPage"),
                ItemsSource = new object[]
                {
                    Entry("_First page", canvas.FirstPageCommand, "Home", "IconFirstPage", null),
                    Entry("_Previous page", canvas.PreviousPageCommand, "PageUp", "IconPreviousPage", null),
                    Entry("_Next page", canvas.NextPageCommand, "PageDown", "IconNextPage", null),
                    Entry("_Last page", canvas.LastPageCommand, "End", "IconLastPage", null),
                    new Separator(),
                    goTo,
                    new Separator(),
                    Entry("_Add a page to this section", m.AddPageCommand, "Insert", "IconAddPage", null,
                        "An empty page at the end of this section, with its master page; after a page of its own, a page with the same size. Insert works in the pages panel."),
                    Entry("Add a page at the _end", m.AddPageAtEndCommand, null, null, null),
                    Entry("D_uplicate the page", m.DuplicatePageCommand, null, "IconDuplicate", null),
                    Entry("_Delete the page", m.DeletePageCommand, null, "IconDelete", null,
                        "Deletes this page; a page of a flow deletes the whole flow. In the pages panel, the Delete key does this too."),
                    Entry("Move the page _up", m.MovePageEarlierCommand, "Alt+Up", "IconMoveUp", null,
                        MovePageUpTip),
                    Entry("Move the page do_wn", m.MovePageLaterCommand, "Alt+Down", "IconMoveDown", null,
                        MovePageDownTip)
                }
            },
            pageSetup,
            MastersMenu(m),
            new Separator(),
            Entry("Open sample _data…", m.OpenDataCommand, null, "IconData", null, "Opens a JSON or CSV file with sample data."),
            sampleData,
            Entry("_Edit the sample data", m.EditSampleDataCommand, null, "IconSource", null,
                "Opens the data editor: the sample data as JSON."),
            Entry("S_ync the data with the template", m.SyncDataCommand, null, "IconReload", null,
                "Adds every field of the template that the data lacks. Existing data stays."),
            Entry("Export the data as _JSON…", m.SaveDataCommand, null, "IconSave", null,
                "Writes the sample data as a JSON file, such as a file next to the template."),
            new Separator(),
            Entry("Document _properties", m.ShowDocumentPropertiesCommand, null, "IconProperties", null,
                "The title, the author and the other metadata of the PDF."),
            Entry("_Bookmarks and chapters", m.ShowChapterListCommand, "Ctrl+Shift+D4", "IconBookmark", null),
            new Separator(),
            Entry("Pro_blems", m.ShowProblemsListCommand, "F8", "IconProblems", null),
            Entry("Re_load", m.ReloadCommand, "F5", "IconReload", null)
        };
        return document;
    }

    /// <summary>
    /// The Master pages submenu is not a Top menu. Its two check boxes are therefore ticked in a
    /// SubmenuOpened handler instead of a refresh action.
    /// </summary>
    private static MenuItem MastersMenu(MainViewModel m)
    {
        MenuItem firstPage = Entry("Different _first page", m.ToggleDifferentFirstPageCommand, null, null, null,
            "The first page gets a header and a footer of its own, such as none on a cover page.");
        MenuItem oddEven = Entry("Different _odd and even pages", m.ToggleDifferentOddEvenCommand, null, null, null,
            "Right (odd) and left (even) pages get headers and footers of their own, as in a book.");
        // The chained assignment gives both toggles the CheckBox type.
        firstPage.ToggleType = oddEven.ToggleType = MenuItemToggleType.CheckBox;

        MenuItem masters = new MenuItem
        {
            Header = "_Master pages",
            Icon = IconOf("IconMasterPage"),
            ItemsSource = new object[]
            {
                Entry("_Show the master pages", m.ShowMasterListCommand, "Ctrl+Shift+D6", "IconMasterPage", null),
                Entry("Edit the _header of this page", m.EditPageMasterAreaCommand, null,
                    "IconBlockHeader", "header", "Opens the header of the master of the current page; adds one when it has none."),
                Entry("Edit the _footer of this page", m.EditPageMasterAreaCommand, null,
                    "IconBlockFooter", "footer", "Opens the footer of the master of the current page; adds one when it has none."),
                Entry("Remove the header of this page", m.RemovePageMasterAreaCommand, null,
                    null, "header", "Removes the header of the master of the current page, on every page."),
                Entry("Remove the footer of this page", m.RemovePageMasterAreaCommand, null,
                    null, "footer", "Removes the footer of the master of the current page, on every page."),
                Entry("Own header and footer for this section", m.OwnSectionMasterCommand, null, null, null,
                    "Gives the current section a copy of the master page it shares with other sections."),
                new Separator(),
                Entry("_New master page", m.AddMasterCommand, null, "IconAdd", null),
                Entry("_Edit the master on the page", m.EditMasterCommand, null, "IconEdit", null),
                Entry("_Rename…", m.BeginRenameMasterCommand, null, null, null),
                Entry("_Duplicate", m.DuplicateMasterCommand, null, "IconDuplicate", null),
                Entry("De_lete", m.DeleteMasterCommand, null, "IconDelete", null),
                Entry("_Use for this section", m.UseMasterForSectionCommand, null, "IconMasterPage", null),
                new Separator(),
                firstPage,
                oddEven,
                Entry("_Background layer", m.EditMasterAreaCommand, null, "IconBlockLetterhead", "background",
                    "The layer behind the content, such as a letterhead or a watermark."),
                Entry("Fo_reground layer", m.EditMasterAreaCommand, null, "IconWrapInFront", "foreground",
                    "The layer above the content, such as a stamp."),
                new Separator(),
                Entry("_Close the master page", m.CloseMasterCommand, "Escape", "IconClose", null)
            }
        };
        // Copies the first-page and odd/even settings of the master onto the two check boxes each
        // time the submenu opens.
        masters.SubmenuOpened += (_, _) =>
        {
            firstPage.IsChecked = m.MasterDifferentFirstPage;
            oddEven.IsChecked = m.MasterDifferentOddEven;
        };
        // The tooltip belongs to the submenu item itself.
        ToolTip.SetTip(masters, "The commands below the first line act on the master selected in the Masters panel.");
        return masters;
    }

    /// <summary>
    /// This is an instance method because the Documentation item calls OpenDocumentation on this
    /// view.
    /// </summary>
    private MenuItem HelpMenu(MainViewModel m)
    {
        // Documentation has no command. Its click opens the documentation.
        MenuItem documentation = Entry("_Documentation", null, null, "IconHelp", null,
            "Opens the documentation of the Designer in the web browser.");
        documentation.Click += (_, _) => OpenDocumentation();

        // Top is given no action, since no Help item has a state to refresh.
        MenuItem help = Top("_Help", null);
        help.ItemsSource = new object[]
        {
            Entry("_Keyboard shortcuts", m.OpenCommandPaletteCommand, "Ctrl+K", "IconKeyboard", null,
                "The command palette lists every command with its key."),
            documentation,
            new Separator(),
            Entry("_About", m.ShowAboutCommand, null, "IconInfo", null)
        };
        return help;
    }

    /// <summary>The items of the Page menu; the four sub-menus carry their choices with a tick on the selected one.</summary>
    private static List<object> PageSetupItems(MainViewModel m) => new()
    {
        new MenuItem { Header = "_Size", Icon = IconOf("IconPageSize"), ItemsSource = PageSizeItems(m),
            IsEnabled = m.CanSetupPage },
        new MenuItem { Header = "_Orientation", Icon = IconOf("IconLandscape"), ItemsSource = OrientationItems(m),
            IsEnabled = m.CanSetupPage },
        new MenuItem { Header = "_Margins", Icon = IconOf("IconMargins"), ItemsSource = MarginItems(m),
            IsEnabled = m.CanSetupPage },
        new MenuItem { Header = "_Columns", Icon = IconOf("IconBlockColumns"), ItemsSource = ColumnItems(m),
            IsEnabled = m.CanSetColumns },
        new Separator(),
        Entry("Page _setup…", m.OpenPageSetupDialogCommand, null, "IconPageSetup", null)
    };

    /// <summary>
    /// One radio item per entry of MainViewModel.PageSizes, with the size string as the parameter.
    /// The Page submenu is rebuilt on each Format refresh, so this method runs again each time and
    /// its ticks follow the current page.
    /// </summary>
    private static List<object> PageSizeItems(MainViewModel m) => MainViewModel.PageSizes.Select<string, object>(size =>
    {
        MenuItem item = Entry(size, m.SetPageSizeCommand, null, null, size);
        item.ToggleType = MenuItemToggleType.Radio;
        item.GroupName = "PageSize";
        // The comparison ignores case, so a page size "a4" ticks the "A4" item. When PageSetup is
        // null the left side is null, so no non-null size is ticked.
        item.IsChecked = string.Equals(m.PageSetup?.Size, size, StringComparison.OrdinalIgnoreCase);
        return item;
    }).ToList();
}
