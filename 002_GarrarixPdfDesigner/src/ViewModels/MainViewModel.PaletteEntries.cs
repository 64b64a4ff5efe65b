/*
 * Builds the command palette's list of entries afresh on each call from the view model's current
 * state. The entries go in this order: opening and new-template commands, then document commands,
 * licence and recent-file housekeeping, then edit, view and setting entries, then toolbox items,
 * samples and recent files. The document-dependent sections depend on one reading of HasDocument,
 * and toolbox availability depends on one reading of CanEdit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The entries the command palette offers for the current state:
    /// document commands only while a document is open, then the toolbox,
    /// the samples and the recent files.</summary>
    public IReadOnlyList<PaletteEntry> PaletteEntries()
    {
        var entries = new List<PaletteEntry>();
        // HasDocument is read once so that all three open-only sections agree, even if the state
        // changes while the list is being built.
        bool open = HasDocument;

        entries.Add(Command("Open a template", "Ctrl+O", OpenCommand, null, "", "file load", null, null));
        // Blank choices come before starters, and each choice is passed to NewTemplateCommand as
        // its parameter.
        foreach (TemplateChoice choice in Blanks.Concat(Starters))
        {
            entries.Add(Command("New: " + choice.Title, null, NewTemplateCommand, choice, choice.Description, "new create template", null, null));
        }

        if (open)
        {
            entries.Add(Command("Save", "Ctrl+S", SaveCommand, null, "", "file", null, null));
            entries.Add(Command("Save as…", "Ctrl+Shift+S", SaveAsCommand, null, "", "file copy", null, null));
            entries.Add(Command("Close the template", CloseTabKey, CloseTemplateCommand, null, "", "file tab", null, null));
            entries.Add(Command("Copy the path of the template", null, CopyTabPathCommand, null, "", "file tab folder clipboard", null, null));
            // The reveal entry appears only when RevealFile is set, so it can be absent even while
            // a document is open.
            if (RevealFile != null)
            {
                entries.Add(Command("Show the template in the file manager", null, RevealTabCommand, null, "", "file tab folder explorer finder reveal", null, null));
            }
            entries.Add(Command("Reload: lay the template out again", "F5", ReloadCommand, null, "", "refresh render", null, null));
            entries.Add(Command("Open sample data", null, OpenDataCommand, null, "", "json csv record", null, null));
            // The label is chosen from ShowSampleData when the list is built. If sample data is
            // on, the entry reads as turning it off, and the lambda flips it.
            entries.Add(Setting(
                ShowSampleData ? "Show the template with placeholders (sample data off)" : "Show with sample data",
                () => ShowSampleData = !ShowSampleData,
                null, false, "json data record placeholder field toggle", "sampledata"));
            entries.Add(Command("Edit the sample data", null, EditSampleDataCommand, null, "", "json data editor", null, null));
            entries.Add(Command("Sync the data with the template", null, SyncDataCommand, null, "", "json data fields schema", null, null));
            entries.Add(Command("Pretty print the data", null, PrettyPrintDataCommand, null, "", "json format indent", null, null));
            entries.Add(Command("Export the data as JSON", null, SaveDataCommand, null, "", "json export save file", null, null));
            entries.Add(Command("Export PDF", ExportPdfKey, ExportPdfCommand, null, "", "save print", null, null));
            foreach (LicensedOption option in LicensedOptions)
            {
                // A trailing ellipsis is trimmed from each option's title for the palette. Unlike
                // the other commands, this one passes LicensedOptionReason(option) instead of
                // null.
                entries.Add(Command(option.Title.TrimEnd('…'), null, UseLicensedOptionCommand, option, "", option.Keywords + " licence license export", LicensedOptionReason(option), null));
            }
        }

        entries.Add(Command("Load a licence file", null, LoadLicenseCommand, null, "", "license key", null, null));
        entries.Add(Command("Clear the recent files", null, ClearRecentFilesCommand, null, "", "history", null, null));

        if (open)
        {
            AddEditEntries(entries);
            AddViewEntries(entries);
        }

        AddSettingEntries(entries, open);

        if (open)
        {
            // The lambda captures this value and does not re-read CanEdit, so toolbox availability
            // stays as it was when the list was built.
            bool editable = CanEdit;
            foreach (ToolboxItem item in Toolbox.AllItems)
            {
                // An item with a Block counts as a building block, and one without counts as an
                // element.
                PaletteCategory category = item.Block == null ? PaletteCategory.Element : PaletteCategory.BuildingBlock;
                // The Id joins the category name and the title, for example "Element: Text" if
                // that category's name is "Element".
                entries.Add(new PaletteEntry(category, item.Title, () => InsertItemCommand.ExecuteAsync(item), () => editable)
                {
                    Id = PaletteEntry.CategoryName(category) + ": " + item.Title,
                    Detail = item.Description,
                    Keywords = "insert add " + (item.Element?.Name ?? string.Empty),
                    UnavailableReason = NeedsEditableTemplate,
                });
            }
        }

        foreach (TemplateChoice sample in Samples)
        {
            // Samples and recent files pass no availability predicate, unlike toolbox items.
            entries.Add(new PaletteEntry(PaletteCategory.Sample, sample.Title, () => NewTemplateCommand.ExecuteAsync(sample), null)
            {
                Id = "Sample: " + sample.Title,
                Detail = sample.Description,
                Keywords = "open example template",
            });
        }

        foreach (RecentFileItem recent in RecentFiles)
        {
            entries.Add(new PaletteEntry(PaletteCategory.RecentFile, recent.Name, () => OpenRecentCommand.ExecuteAsync(recent), null)
            {
                Id = "Recent file: " + recent.Name,
                Detail = recent.Folder,
                Keywords = "open file",
            });
        }

        // The mutable list goes back to the caller typed as read-only.
        return entries;
    }
}
