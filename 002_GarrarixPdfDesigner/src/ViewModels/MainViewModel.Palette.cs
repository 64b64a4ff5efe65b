/*
 * Builds the editing, formatting, layout, page and ribbon entries of the command palette by
 * appending PaletteEntry objects to a list that the caller passes in. Most entries come from the
 * Command helper, whose calls pass a title, shortcut text, a command, an optional argument, a
 * detail line, search keywords and a reason shown when the entry can't run. A few entries are
 * built directly, with lambdas for running and for checking availability. Loops turn catalogues
 * such as themes, colours, fonts, page sizes and data fields into one entry per item. Some titles
 * and details read the view model's current state, so they are fixed when the list is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf;
using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Only appends, in the order written, and never clears or checks for duplicates, so calling it
    /// twice on the same list adds every entry twice. The caller owns the list and decides when to
    /// rebuild it, so state-dependent titles stay as they were at that moment.
    /// </summary>
    private void AddEditEntries(List<PaletteEntry> list)
    {
        // Undo and Redo pass empty detail and keyword strings, so only the title and the shortcut
        // text describe them.
        list.Add(Command("Undo", "Ctrl+Z", UndoCommand, null, "", "", "There is nothing to undo."));
        list.Add(Command("Redo", "Ctrl+Y", RedoCommand, null, "", "", "There is nothing to redo."));
        // The unavailable reason goes through OneElementReason rather than being passed as a bare
        // string, as happens for several single-element commands further down.
        list.Add(Command("Edit text", "F2", EditTextCommand, null, "", "type write", OneElementReason("Select a paragraph, a heading or a cell first.")));
        // Unlike most entries, this one passes a detail sentence and a fixed id, "quick insert",
        // through named and positional arguments beyond the reason.
        list.Add(Command("Quick insert (type / in an empty text box)", null, QuickInsertCommand, null, "Puts a heading, a list, a table or a building block in the place of the selected paragraph.", "slash insert replace heading list table image page break", OneElementReason("Select a paragraph, a heading or a cell first."), id: "quick insert"));
        list.Add(Command("Cut", "Ctrl+X", CutSelectionCommand, null, "", "clipboard", NeedsSelection));
        list.Add(Command("Copy", "Ctrl+C", CopyElementCommand, null, "", "clipboard", NeedsSelection));
        list.Add(Command("Paste", "Ctrl+V", PasteCommand, null, "", "clipboard picture image screenshot", NeedsEditableTemplate));
        list.Add(Command("Insert a picture from a file", null, InsertPictureCommand, null, "", "image photo logo png jpeg svg file", NeedsEditableTemplate));
        // Both rotations use the same RotateImageCommand and differ only in the argument, "90"
        // here and "-90" on the next line.
        list.Add(Command("Picture: rotate right", null, RotateImageCommand, "90", "", "image turn clockwise", "Select a picture first."));
        list.Add(Command("Picture: rotate left", null, RotateImageCommand, "-90", "", "image turn counter-clockwise", "Select a picture first."));
        list.Add(Command("Picture: add a caption", null, AddImageCaptionCommand, null, "", "image figure caption", "Select a picture first."));
        list.Add(Command("Picture: alternative text", null, EditAltTextCommand, null, "", "image alt accessibility screen reader", "Select a picture first."));
        // The shortcut slot takes the ChoosePictureKey member instead of a literal, so the key
        // text shown here follows whatever that member holds.
        list.Add(Command("Picture: choose from the template's pictures", ChoosePictureKey, ChoosePictureCommand, null, "", "image change asset assets gallery thumbnails picker", "Select a picture first."));
        list.Add(Command("Picture: replace", null, ReplacePictureCommand, null, "", "image change file", "Select a picture first."));
        // Duplicate wraps the shared NeedsSelection text in OneElementReason, while Cut, Copy and
        // Delete pass NeedsSelection unwrapped.
        list.Add(Command("Duplicate", "Ctrl+D", DuplicateSelectionCommand, null, "", "copy", OneElementReason(NeedsSelection)));
        list.Add(Command("Delete", "Delete", DeleteSelectionCommand, null, "", "remove", NeedsSelection));
        list.Add(Command("Move up", "Alt+Up", MoveSelectionUpCommand, null, "", "", OneElementReason("The selection is the first element of its parent.")));
        list.Add(Command("Move down", "Alt+Down", MoveSelectionDownCommand, null, "", "", OneElementReason("The selection is the last element of its parent.")));
        list.Add(Command("Select the parent", null, SelectParentCommand, null, "", "", NeedsSelection));
        // The "3x3" argument matches the size in the title and is the only thing that sets the
        // table's shape here.
        list.Add(Command("Insert a table (3 x 3)", null, InsertTableCommand, "3x3", "", "grid rows columns", NeedsEditableTemplate));
        list.Add(Command("Table: insert a row above", "Alt+Shift+Up", InsertRowAboveCommand, null, "", "table row", "Select a cell of a table first."));
        list.Add(Command("Table: insert a row below", "Alt+Shift+Down", InsertRowBelowCommand, null, "", "table row tab", "Select a cell of a table first."));
        list.Add(Command("Table: insert a column left", "Alt+Shift+Left", InsertColumnLeftCommand, null, "", "table column", "Select a cell of a table first."));
        list.Add(Command("Table: insert a column right", "Alt+Shift+Right", InsertColumnRightCommand, null, "", "table column", "Select a cell of a table first."));
        list.Add(Command("Table: delete the row", "Alt+Shift+Backspace", DeleteTableRowCommand, null, "", "table row remove", "Select a cell of a table first."));
        list.Add(Command("Table: delete the column", "Alt+Shift+Delete", DeleteTableColumnCommand, null, "", "table column remove", "Select a cell of a table first."));
        list.Add(Command("Table: delete the table", null, DeleteTableCommand, null, "", "table remove", "Select a cell of a table first."));
        // The unavailable reason here is narrower than the generic table message, because this
        // entry needs a neighbouring cell to the right as well as a selected cell.
        list.Add(Command("Table: merge with the cell right", "Ctrl+Alt+M", MergeCellRightCommand, null, "", "table cells join span", "Select a cell that has a cell right of it."));
        list.Add(Command("Table: merge with the cell below", null, MergeCellBelowCommand, null, "", "table cells join span rows down vertical", "Select a cell that has a cell of the same width below it."));
        list.Add(Command("Table: split the cell", null, SplitCellCommand, null, "", "table cells span", "Select a merged cell first."));
        list.Add(Command("Table: header row (repeats on each page)", null, ToggleHeaderRowCommand, null, "", "table head heading repeat", "Select a row that stands right in the table: not a repeated, conditional or footer row."));
        list.Add(Command("Table: make the columns even", null, DistributeColumnsCommand, null, "", "table distribute width", "Select a cell of a table first."));
        // Both width presets share SetColumnWidthPresetCommand and differ only in the key,
        // "first-wide" here and "content" on the next line.
        list.Add(Command("Table: first column wide", null, SetColumnWidthPresetCommand, "first-wide", "", "table column width preset", "Select a cell of a table first."));
        list.Add(Command("Table: widths from the content", null, SetColumnWidthPresetCommand, "content", "", "table column width auto preset", "Select a cell of a table first."));
        // Adds one entry for each (part, label) pair in TableLineParts. All of them share
        // ToggleTableLinePartCommand, and the part is passed as the argument.
        foreach (var (part, label) in TableLineParts)
        {
            // The label is lowered with the current culture, unlike the invariant culture used for
            // the other lowered labels. The part key is appended to the keywords so the raw key
            // can be searched as well.
            list.Add(Command("Table lines: " + label.ToLower(System.Globalization.CultureInfo.CurrentCulture), null, ToggleTableLinePartCommand, part, "", "table lines borders rules " + part, "Select a cell of a table first."));
        }
        list.Add(Command("Table: select the table", null, SelectTableCommand, null, "", "table", "Select a cell of a table first."));
        list.Add(Command("Stop the repeat", null, StopRepeatCommand, null, "", "for each loop condition unwrap", "Select a repeated row or block first."));
        // Adds one "Wrap in" entry for each container in ElementCatalog.Wrappers. The
        // WrapContainer object itself is the argument, and its Name goes into the keywords next to
        // its Title in the label.
        foreach (WrapContainer container in ElementCatalog.Wrappers)
        {
            list.Add(Command("Wrap in: " + container.Title, null, WrapSelectionCommand, container, "", "container " + container.Name, OneElementReason(NeedsSelection)));
        }
        // ConditionFields() is called once per build, and each field it yields becomes its own
        // "Show only if" entry, with the field string as the argument.
        foreach (string field in ConditionFields())
        {
            list.Add(Command("Show only if: " + field, null, ShowOnlyIfCommand, field, "", "if condition wrap hide show data field", OneElementReason("Select a row or a block first.")));
        }
        // Each AlignCommands tuple supplies the title, the shortcut text and the align argument.
        // The edge element is deconstructed but isn't passed to Command.
        foreach (var (title, shortcut, edge, align) in AlignCommands)
        {
            list.Add(Command(title, shortcut, AlignSelectionCommand, align, "", "arrange line up placed", NeedsPlacedContent));
        }
        // The boolean argument tells the two distribute entries apart: false for across, true for
        // down on the next line.
        list.Add(Command("Distribute across", "Alt+Shift+H", DistributeSelectionCommand, false, "", "arrange space evenly horizontal", "Select three or more placed elements that move."));
        list.Add(Command("Distribute down", "Alt+Shift+V", DistributeSelectionCommand, true, "", "arrange space evenly vertical", "Select three or more placed elements that move."));
        // Each PositionChoices tuple gives a mode argument, a label and a detail line. Its fourth
        // element is discarded, and the label is lowered invariantly, so a label "Fixed" becomes
        // "Position: fixed".
        foreach (var (mode, label, detail, _) in PositionChoices)
        {
            list.Add(Command("Position: " + label.ToLower(System.Globalization.CultureInfo.InvariantCulture), null, SetPositionCommand, mode, detail, "layout options place float fixed absolute wrap", "Select a block of the flow, such as a paragraph, an image or a table."));
        }
        // Works like the position loop: each TextWrapChoices tuple supplies the wrap argument, a
        // label and a detail line, and its fourth element is dropped.
        foreach (var (wrap, label, detail, _) in TextWrapChoices)
        {
            list.Add(Command("Wrap text: " + label.ToLower(System.Globalization.CultureInfo.InvariantCulture), null, SetTextWrapCommand, wrap, detail, "layout options float around", "Select a block of the flow, such as a paragraph, an image or a table."));
        }
        // Adds one entry per key in LetterZones.Standards, and the key itself is passed to
        // SnapToStandardCommand.
        foreach (string standard in LetterZones.Standards)
        {
            // Looks up the standard's address-window zone for a readable name. If Find returns
            // null, or the zone's StandardName is null, the raw key is used, so a key "x" gives
            // the title "Letter standard: x".
            string name = LetterZones.Find(standard, "address-window")?.StandardName ?? standard;
            list.Add(Command("Letter standard: " + name, null, SnapToStandardCommand, standard, "Snaps the address window to the window of " + name + ".", "address window din 5008 envelope zone", "Select an address window or a place in a letter zone, on a page whose paper the standard fits."));
        }
        // The title is the action that would apply now: "Unlock" when IsSelectionLocked is true,
        // "Lock" otherwise. The fixed id "lock" stays the same whichever title is chosen.
        list.Add(Command(IsSelectionLocked ? "Unlock" : "Lock", "Ctrl+Shift+L", ToggleLockSelectionCommand, null, "", "freeze protect", NeedsSelection, id: "lock"));
        // Same pattern as Lock: IsSelectionHidden picks "Show on the page" or "Hide on the page",
        // and the id "hide" stays fixed.
        list.Add(Command(IsSelectionHidden ? "Show on the page" : "Hide on the page", "Ctrl+Shift+H", ToggleHideSelectionCommand, null, "", "visibility invisible", NeedsSelection, id: "hide"));
        list.Add(Command("Unlock all", null, UnlockAllCommand, null, "", "lock", "No element is locked."));
        list.Add(Command("Show all hidden", null, ShowAllHiddenCommand, null, "", "hide visibility", "No element is hidden."));
        list.Add(Command("Unwrap", null, UnwrapSelectionCommand, null, "", "container remove", OneElementReason("Select a container, such as a box, first.")));
        list.Add(Command("Save as a building block", null, SaveSelectionAsBlockCommand, null, "", "snippet toolbox", NeedsSelection));
        list.Add(Command("Show properties", null, ShowSelectionPropertiesCommand, null, "", "attributes", NeedsSelection));
        list.Add(Command("Show in AXT", null, ShowSelectionInSourceCommand, null, "", "source markup xml", NeedsSelection));
        // Builds nine paragraph-style entries, for indexes 0 to 8, so ParagraphStyles must hold at
        // least nine names or the indexer throws.
        for (int index = 0; index <= 8; index++)
        {
            // A for loop shares a single index variable across all passes, so the lambda captures
            // this per-pass copy. Capturing index directly would make every entry run with 9, the
            // value left after the loop. For example, the pass with index 3 captures style 3.
            int style = index;
            // Built directly instead of through Command: running it calls
            // SetParagraphStyleCommand.ExecuteAsync with the captured style, and availability is
            // read from CanSetParagraphStyle each time the lambda is called. For example, index 2
            // gives the title "Paragraph style: " plus ParagraphStyles[2] and the shortcut
            // "Ctrl+Alt+2".
            list.Add(new PaletteEntry(PaletteCategory.Command, "Paragraph style: " + ParagraphStyles[index], () => SetParagraphStyleCommand.ExecuteAsync(style), () => CanSetParagraphStyle)
            {
                Shortcut = "Ctrl+Alt+" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Keywords = "heading title body text quote caption",
                UnavailableReason = OneElementReason("Select a paragraph or a heading first.")
            });
        }
        list.Add(Command("Bold", "Ctrl+B", ToggleBoldCommand, null, "", "text style font weight strong", "Select a paragraph, a heading or a cell first."));
        list.Add(Command("Italic", "Ctrl+I", ToggleItalicCommand, null, "", "text style font slanted emphasis", "Select a paragraph, a heading or a cell first."));
        list.Add(Command("Underline", "Ctrl+Shift+U", ToggleUnderlineCommand, null, "", "text style font", "Select a paragraph, a heading or a cell first."));
        list.Add(Command("Strike through", "Ctrl+Shift+X", ToggleStrikeCommand, null, "", "text style font strikethrough", "Select a paragraph, a heading or a cell first."));
        list.Add(Command("Link…", "Ctrl+Shift+K", ShowLinkCommand, null, "", "text hyperlink address url web href", "Select a paragraph, a heading or a cell first."));
        // Removing a link reuses SetLinkCommand with string.Empty as its argument instead of using
        // a separate command.
        list.Add(Command("Remove the link", null, SetLinkCommand, string.Empty, "", "text hyperlink address url unlink", "Select a paragraph, a heading or a cell first."));
        // "Hide the styles" is chosen only when ShowOutline and ShowStyles are both true. If
        // either is false, the title is "Show the styles". No unavailable reason is passed, and
        // the id "styles" stays fixed.
        list.Add(Command(ShowOutline && ShowStyles ? "Hide the styles" : "Show the styles", "Ctrl+Shift+9", ToggleStylesCommand, null, "", "styles panel gallery heading normal class theme modify", id: "styles"));
        list.Add(Command("Modify the style of the selection…", null, ModifyStyleCommand, null, "", "style change heading normal class", NeedsEditableTemplate));
        list.Add(Command("New style from selection", null, NewStyleFromSelectionCommand, null, "", "style create class custom", NeedsEditableTemplate));
        list.Add(Command("Update style to match selection", null, UpdateStyleFromSelectionCommand, null, "", "style update class heading", NeedsEditableTemplate));
        // Adds one entry per theme in StyleTheme.All. The theme's Name is the argument, and its
        // Description is added to the keywords so searches can match words from it.
        foreach (StyleTheme theme in StyleTheme.All)
        {
            list.Add(Command("Style set: " + theme.Name, null, ApplyStyleThemeCommand, theme.Name, "", "theme style set look " + theme.Description, NeedsEditableTemplate));
        }
        list.Add(Command("Clear formatting", "Ctrl+Space", ClearFormattingCommand, null, "", "text style font reset remove plain default automatic", "Select a paragraph, a heading or a cell first."));
        // Each TextAlignments triple gives a display name, an id and a value. The id goes in the
        // slot other calls use for shortcut text such as "Ctrl+Z", and the value goes to
        // SetTextAlignmentCommand.
        foreach (var (name, id, value) in TextAlignments)
        {
            list.Add(Command("Text: " + name.ToLower(System.Globalization.CultureInfo.InvariantCulture), id, SetTextAlignmentCommand, value, "", "paragraph alignment align justify centre center", "Select a paragraph, a heading or a cell first."));
        }
        foreach (ColorChoice colour in TextColors)
        {
            // An automatic choice gets a fixed title that points to the style's colour. Any other
            // choice gets its name in lower case. In both cases colour.Value is added to the
            // keywords, so the entry can also be found by its value.
            list.Add(Command(colour.IsAutomatic ? "Text colour: automatic (the colour of the style)" : "Text colour: " + colour.Name.ToLower(System.Globalization.CultureInfo.InvariantCulture), null, SetTextColorCommand, colour, "", "text font color colour ink " + colour.Value, "Select a paragraph, a heading or a cell first."));
        }
        list.Add(Command("Text colour: the colour picked last", null, ApplyLastTextColorCommand, null, "", "text font color colour ink last", "Select a paragraph, a heading or a cell first."));
        list.Add(Command("Text colour: more colours (any colour as #rrggbb)", null, ShowMoreTextColorsCommand, null, "", "text font color colour ink custom hex picker", "Select a paragraph, a heading or a cell first."));
        // Adds font entries directly, with lambdas: each one sets FontFamilyChoice through
        // SetFormatChoice, and all of them read CanFormatText for availability.
        foreach (string family in FontFamilyChoices)
        {
            // The setter lambda captures this local, so each entry assigns its own family when it
            // runs.
            string name = family;
            // The entry equal to AutomaticChoice gets a descriptive title instead of "Font: " plus
            // its raw value. The Id repeats the family after "font ", so each font entry has its
            // own id.
            list.Add(new PaletteEntry(PaletteCategory.Command, family == AutomaticChoice ? "Font: automatic (the font of the style)" : "Font: " + family, () => SetFormatChoice(() => FontFamilyChoice = name), () => CanFormatText)
            {
                Id = "font " + family,
                Keywords = "text typeface family",
                UnavailableReason = "Select a paragraph, a heading or a cell first."
            });
        }
        // Follows the font pattern for sizes: the captured value is assigned to FontSizeChoice
        // through SetFormatChoice. Non-automatic titles add " pt", so "12" shows as "Font size: 12
        // pt".
        foreach (string size in FontSizeChoices)
        {
            string value = size;
            list.Add(new PaletteEntry(PaletteCategory.Command, size == AutomaticChoice ? "Font size: automatic (the size of the style)" : "Font size: " + size + " pt", () => SetFormatChoice(() => FontSizeChoice = value), () => CanFormatText)
            {
                Id = "font size " + size,
                Keywords = "text points pt",
                UnavailableReason = "Select a paragraph, a heading or a cell first."
            });
        }
        // Same pattern for line spacing: each entry assigns its captured value to
        // LineSpacingChoice, and the id is "line spacing " followed by the value.
        foreach (string spacing in LineSpacingChoices)
        {
            string value = spacing;
            list.Add(new PaletteEntry(PaletteCategory.Command, spacing == AutomaticChoice ? "Line spacing: automatic (the spacing of the style)" : "Line spacing: " + spacing, () => SetFormatChoice(() => LineSpacingChoice = value), () => CanFormatText)
            {
                Id = "line spacing " + spacing,
                Keywords = "paragraph line height leading",
                UnavailableReason = "Select a paragraph, a heading or a cell first."
            });
        }
        // Increase and decrease share IndentCommand and differ only in the step, 1 here and -1 on
        // the next line. Both use IndentTip as their reason.
        list.Add(Command("Increase the indent", "Ctrl+M", IndentCommand, 1, "", "paragraph list indent more move in margin left", IndentTip));
        list.Add(Command("Decrease the indent", "Ctrl+Shift+M", IndentCommand, -1, "", "paragraph list indent less outdent move out margin left", IndentTip));
        list.Add(Command("Larger font", "Ctrl+Shift+.", GrowFontCommand, null, "", "text size grow increase", "Select a paragraph, a heading or a cell first."));
        list.Add(Command("Smaller font", "Ctrl+Shift+,", ShrinkFontCommand, null, "", "text size shrink decrease", "Select a paragraph, a heading or a cell first."));
        // Both list types share ToggleListCommand, keyed "bullet" here and "numbered" on the next
        // line.
        list.Add(Command("Bulleted list", null, ToggleListCommand, "bullet", "", "bullets list items", "Select a paragraph with plain text, or a list."));
        list.Add(Command("Numbered list", null, ToggleListCommand, "numbered", "", "numbers list items", "Select a paragraph with plain text, or a list."));
        // Each (key, name) pair from TemplateEditor.ListMarkers becomes one entry. The key is both
        // the argument and a search keyword.
        foreach ((string key, string name) in TemplateEditor.ListMarkers)
        {
            list.Add(Command("List marker: " + name, null, SetListMarkerCommand, key, "", "list marker bullet number letter roman style " + key, "Select a paragraph with plain text, or a list."));
        }
        list.Add(Command("Select all", "Ctrl+A", SelectAllCommand, null, "", "selection everything", NeedsEditableTemplate));
        // Find gives its own reason, "Open a template first.", instead of NeedsEditableTemplate.
        list.Add(Command("Find…", "Ctrl+F", FindCommand, null, "", "search look up text source", "Open a template first."));
        list.Add(Command("Page setup…", null, OpenPageSetupDialogCommand, null, "", "layout page size orientation margins columns master background numbers section", PagesTip));
        list.Add(Command("Show the page setup in the ribbon", null, ShowPageSetupCommand, null, "", "layout tab page size orientation margins", NeedsEditableTemplate));
        // The shortcut slot here holds a phrase saying where the key works, "Insert in the pages
        // panel", rather than a bare key chord. Several page and section entries below do the
        // same.
        list.Add(Command("Add a page to this section", "Insert in the pages panel", AddPageCommand, null, "", "new blank page insert after", NeedsEditableTemplate));
        list.Add(Command("Add a page at the end", null, AddPageAtEndCommand, null, "", "new blank page append last", NeedsEditableTemplate));
        list.Add(Command("Duplicate the page", null, DuplicatePageCommand, null, "", "copy page section", PagesTip));
        list.Add(Command("Delete the page", "Delete in the pages panel", DeletePageCommand, null, "", "remove page section", PagesTip));
        list.Add(Command("Move the page up", "Alt+Up in the pages panel", MovePageEarlierCommand, null, "", "reorder page up before earlier", PagesTip));
        list.Add(Command("Move the page down", "Alt+Down in the pages panel", MovePageLaterCommand, null, "", "reorder page down after later", PagesTip));
        // The "same" argument marks the plain next-page break. The landscape and portrait variants
        // later pass "landscape" and "portrait" to the same InsertSectionBreakCommand.
        list.Add(Command("Section break: next page", null, InsertSectionBreakCommand, "same", "", "new section page setup master", NeedsEditableTemplate));
        list.Add(Command("Add a section after this one", "Alt+Insert in the pages panel", AddSectionAfterCommand, null, "", "new section break master copy", PagesTip));
        list.Add(Command("Add a section before this one", null, AddSectionBeforeCommand, null, "", "new section break master copy", PagesTip));
        list.Add(Command("Add a section at the end", null, AddSectionAtEndCommand, null, "", "new section break append last", PagesTip));
        list.Add(Command("Duplicate the section", null, DuplicateSectionCommand, null, "", "copy section break master", PagesTip));
        list.Add(Command("Delete the section", null, DeleteSectionCommand, null, "", "remove section break content", PagesTip));
        list.Add(Command("Join with the previous section", null, JoinSectionCommand, null, "", "merge section break remove page break", "The current page is in the first section of its part: there is no section before it to join."));
        list.Add(Command("Move the section up", "Alt+Shift+Up in the pages panel", MoveSectionEarlierCommand, null, "", "reorder section up before earlier", "Go to a page of a flow first: these commands work on its section."));
        list.Add(Command("Move the section down", "Alt+Shift+Down in the pages panel", MoveSectionLaterCommand, null, "", "reorder section down after later", "Go to a page of a flow first: these commands work on its section."));
        list.Add(Command("Own header and footer for this section", null, OwnSectionMasterCommand, null, "", "link to previous same as previous master copy header footer section", "No other section shares the master page of this section."));
        // Like the styles toggle, the title reads "Hide the master pages" only when ShowOutline
        // and ShowMasters are both true, and the id "masters" stays fixed.
        list.Add(Command(ShowOutline && ShowMasters ? "Hide the master pages" : "Show the master pages", "Ctrl+Shift+6", ToggleMastersCommand, null, "", "masters header footer layers first odd even panel", id: "masters"));
        // The header, footer, background and foreground entries each pass an area key: "header"
        // and "footer" target this page's master, while "background" and "foreground" further down
        // go to EditMasterAreaCommand for the selected master.
        list.Add(Command("Edit the header of this page's master", null, EditPageMasterAreaCommand, "header", "", "master header top repeat", NeedsEditableTemplate));
        list.Add(Command("Edit the footer of this page's master", null, EditPageMasterAreaCommand, "footer", "", "master footer bottom page number repeat", NeedsEditableTemplate));
        list.Add(Command("Remove the header of this page's master", null, RemovePageMasterAreaCommand, "header", "", "master header delete remove top", NeedsEditableTemplate));
        list.Add(Command("Remove the footer of this page's master", null, RemovePageMasterAreaCommand, "footer", "", "master footer delete remove bottom", NeedsEditableTemplate));
        list.Add(Command("New master page", null, AddMasterCommand, null, "", "masters add header footer", NeedsEditableTemplate));
        list.Add(Command("Close the master page", "Escape", CloseMasterCommand, null, "", "masters leave back pages", "No master page is edited on the pages."));
        // SelectedMasterWords is spliced into this title and the next several, so their text names
        // the master selected when the list is built.
        list.Add(Command("Edit " + SelectedMasterWords + " on the page", null, EditMasterCommand, null, "", "masters open mode header footer layers", "Open a template with a master page first."));
        list.Add(Command("Rename " + SelectedMasterWords + "…", null, BeginRenameMasterCommand, null, "", "masters name", "Open a template with a master page first."));
        list.Add(Command("Duplicate " + SelectedMasterWords, null, DuplicateMasterCommand, null, "", "masters copy", "Open a template with a master page first."));
        list.Add(Command("Delete " + SelectedMasterWords, null, DeleteMasterCommand, null, "", "masters remove", "Open a template with a master page first."));
        list.Add(Command("Use " + SelectedMasterWords + " for this section", null, UseMasterForSectionCommand, null, "", "masters assign apply page section", "Open a template with a master page first."));
        // The title names the action that would apply now: "Same first page as the others" when
        // MasterDifferentFirstPage is true, "Different first page" otherwise. The master words
        // follow in parentheses.
        list.Add(Command((MasterDifferentFirstPage ? "Same first page as the others" : "Different first page") + " (" + SelectedMasterWords + ")", null, ToggleDifferentFirstPageCommand, null, "", "masters header footer cover title page", "Open a template with a master page first."));
        list.Add(Command((MasterDifferentOddEven ? "Same odd and even pages" : "Different odd and even pages") + " (" + SelectedMasterWords + ")", null, ToggleDifferentOddEvenCommand, null, "", "masters header footer left right book", "Open a template with a master page first."));
        list.Add(Command("Edit the background of " + SelectedMasterWords, null, EditMasterAreaCommand, "background", "", "masters layer behind letterhead watermark", "Open a template with a master page first."));
        list.Add(Command("Edit the foreground of " + SelectedMasterWords, null, EditMasterAreaCommand, "foreground", "", "masters layer above stamp", "Open a template with a master page first."));
        list.Add(Command("Section break: next page landscape", null, InsertSectionBreakCommand, "landscape", "", "new section orientation wide", NeedsEditableTemplate));
        list.Add(Command("Section break: next page portrait", null, InsertSectionBreakCommand, "portrait", "", "new section orientation upright", NeedsEditableTemplate));
        // Titles flip on ShowPageStrip, and the fixed id "pagestrip" stays the same.
        list.Add(Command(ShowPageStrip ? "Hide the pages panel" : "Show the pages panel", "Ctrl+Shift+5", TogglePageStripCommand, null, "", "pages thumbnails panel", id: "pagestrip"));
        // Adds one page-size entry per string in PageSizes, with the string itself as the
        // argument. PageSetupText is the shared reason.
        foreach (string size in PageSizes)
        {
            list.Add(Command("Page size: " + size, null, SetPageSizeCommand, size, "", "layout paper format", PageSetupText));
        }
        list.Add(Command("Orientation: portrait", null, SetOrientationCommand, "portrait", "", "layout page upright", PageSetupText));
        list.Add(Command("Orientation: landscape", null, SetOrientationCommand, "landscape", "", "layout page wide turn", PageSetupText));
        // The MarginChoice object is the argument, and its Detail becomes the entry's detail line.
        foreach (MarginChoice choice in MarginChoices)
        {
            list.Add(Command("Margins: " + choice.Name.ToLower(System.Globalization.CultureInfo.InvariantCulture), null, SetMarginsCommand, choice, choice.Detail, "layout page border", PageSetupText));
        }
        // Adds three column entries, for counts 1 to 3. Only count 1 gets a singular wording, so
        // count 2 gives "Columns: 2 columns".
        for (int count = 1; count <= 3; count++)
        {
            list.Add(Command(count == 1 ? "Columns: one column" : "Columns: " + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " columns", null, SetColumnsCommand, count, "", "layout flow newspaper", "Select one element in the flow first."));
        }
        // The four page-break entries share InsertPageBreakCommand and are told apart by the
        // argument: null for a plain break, then "blank", "right" and "left".
        list.Add(Command("Insert a page break", "Ctrl+Enter", InsertPageBreakCommand, null, "", "layout new page flow", NeedsEditableTemplate));
        list.Add(Command("Insert a blank page", null, InsertPageBreakCommand, "blank", "", "layout empty page intentionally blank", NeedsEditableTemplate));
        list.Add(Command("Page break: next right-hand page", null, InsertPageBreakCommand, "right", "", "layout odd page chapter recto", NeedsEditableTemplate));
        list.Add(Command("Page break: next left-hand page", null, InsertPageBreakCommand, "left", "", "layout even page verso", NeedsEditableTemplate));
        foreach (PageField field in PageFields)
        {
            // The field's Key is the argument and appears in the id "page-field-" plus Key, and
            // its Token is shown as the detail line.
            list.Add(Command("Insert the field " + field.Name.ToLowerInvariant(), null, InsertPageFieldCommand, field.Key, field.Token, "page document field number count date title chapter header footer", NeedsEditableTemplate, id: "page-field-" + field.Key));
        }
        // Each DataField becomes one of two kinds of entry, depending on IsList: a list field
        // gives "Repeat for every item of" that path with RepeatSelectionCommand, and any other
        // field gives "Insert the field" with its Sample in the detail.
        foreach (DataField field in DataFields())
        {
            list.Add(field.IsList
                ? Command("Repeat for every item of " + field.Path, null, RepeatSelectionCommand, field.Path, "", "data for each loop list bindings", "Select one element in the flow first.")
                : Command("Insert the field " + field.Path, null, InsertFieldCommand, field.Path, "Sample: " + field.Sample, "data value placeholder bindings", NeedsEditableTemplate));
        }
        list.Add(Command("Document properties", null, ShowDocumentPropertiesCommand, null, "", "metadata title author subject keywords", NeedsEditableTemplate));
        // Its title flips on IsRibbonCollapsed, and no reason is passed. The same Ctrl+F1 text
        // also appears on the tabs-only entry below.
        list.Add(Command(IsRibbonCollapsed ? "Show the ribbon" : "Collapse the ribbon", "Ctrl+F1", ToggleRibbonCommand, null, "", "toolbar tabs commands"));
        // Each ribbon display entry passes its RibbonDisplay value, and only the entry equal to
        // the current RibbonDisplay gets the detail "It shows so now."; the others get
        // string.Empty.
        list.Add(Command("Ribbon: full", null, SetRibbonDisplayCommand, RibbonDisplay.Full, RibbonDisplay == RibbonDisplay.Full ? "It shows so now." : string.Empty, "toolbar groups captions classic", id: "ribbon-full"));
        list.Add(Command("Ribbon: simplified, in one line", null, SetRibbonDisplayCommand, RibbonDisplay.Simplified, RibbonDisplay == RibbonDisplay.Simplified ? "It shows so now." : string.Empty, "toolbar compact single line slim", id: "ribbon-simplified"));
        list.Add(Command("Ribbon: tabs only", "Ctrl+F1", SetRibbonDisplayCommand, RibbonDisplay.TabsOnly, RibbonDisplay == RibbonDisplay.TabsOnly ? "It shows so now." : string.Empty, "toolbar collapse hide commands", id: "ribbon-tabs"));
        list.Add(Command("Table of contents…", null, OpenTableOfContentsDialogCommand, null, "", "toc chapters insert", NeedsEditableTemplate));
        // The list-of dialogs share OpenListOfDialogCommand and differ only in the key, "figures"
        // here and "tables" on the next line.
        list.Add(Command("List of figures…", null, OpenListOfDialogCommand, "figures", "", "captions insert", NeedsEditableTemplate));
        list.Add(Command("List of tables…", null, OpenListOfDialogCommand, "tables", "", "captions insert", NeedsEditableTemplate));
    }
}
