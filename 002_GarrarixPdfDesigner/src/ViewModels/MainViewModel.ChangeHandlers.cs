/*
 * Change hooks that CommunityToolkit.Mvvm calls after the view model's observable properties
 * change. They keep the rest of the workspace in step: command availability and computed
 * properties are refreshed, layout, theme and motion choices are written back to settings, and
 * format, style, master and embedded-data edits are handed to the editor. They also move the
 * canvas, source view and outline selection together. Many hooks first check a guard flag such as
 * updatingFormat, loadingStyle, loadingMaster, updatingRecords, updatingCurrentPage or
 * rebuildingOutline, so that values set while state is being loaded do not turn into new edits.
 */
using System.Linq;
using Avalonia.Platform.Storage;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The whole workspace: the open document being inspected, the template being edited,
/// and the sample data set the canvas is filled with.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    partial void OnOutlineFilterChanged(string value) => ApplyOutlineFilter();

    partial void OnIsOutlineSearchOpenChanged(bool value)
    {
        if (!value)
        {
            // Clearing the filter runs OnOutlineFilterChanged again, so closing the search box
            // always leaves the outline unfiltered.
            OutlineFilter = string.Empty;
        }
    }

    partial void OnCurrentFileChanged(OpenedFile? value)
    {
        // Focus mode can only run with a file open, so the command is re-evaluated and the mode is
        // forced off when no file is left.
        ToggleFocusModeCommand.NotifyCanExecuteChanged();
        if (value is null)
        {
            IsFocusMode = false;
        }

        // Guides take one of three paths: with no file they are cleared and the origin reset;
        // after a save flagged by guidesFollowSave, the new key is taken and KeepGuides runs
        // instead of loading the guides stored for it; otherwise guides are reloaded only when the
        // key is null or differs from guidesFile. For example, reopening the same file leaves its
        // guides untouched.
        string? key = GuidesKeyOf(value);
        if (value is null)
        {
            guidesFile = null;
            Canvas.SetGuides(Array.Empty<Guide>(), false);
            Canvas.SetOrigin(0, 0);
        }
        else if (guidesFollowSave)
        {
            guidesFile = key;
            KeepGuides();
        }
        else if (key is null || key != guidesFile)
        {
            guidesFile = key;
            Canvas.SetGuides(key is not null ? settings.GuidesOf(key) : Array.Empty<Guide>(), false);
            Canvas.SetOrigin(0, 0);
        }

        // guidesFollowSave is one-shot: it is cleared on every file change, so it affects only the
        // change that follows the save.
        guidesFollowSave = false;
        // The tab shows the file it now holds: its name, folder and path.
        SyncActiveTab();
    }

    partial void OnIsModifiedChanged(bool value)
    {
        OnPropertyChanged(nameof(SaveStateText));
        SyncActiveTab();
    }

    partial void OnSourceTextChanged(string value)
    {
        // The editor may be absent, so the count is taken from editor?.Document rather than from
        // the value passed in.
        WordCount = Garrarix.Pdf.Designer.Editing.WordCount.Count(editor?.Document);
        OnPropertyChanged(nameof(WordCountText));
    }

    partial void OnSelectedOutlineNodeChanged(OutlineNode? value)
    {
        // Selection changes made while the outline is being rebuilt are ignored entirely,
        // including the steps below.
        if (rebuildingOutline)
        {
            return;
        }

        // An unfinished canvas text edit on a different element is committed before the selection
        // moves away from it.
        if (Canvas.TextEdit is { HasEnded: false } edit && edit.Element != value?.Position)
        {
            edit.CommitCommand.Execute(null);
        }

        if (!keepOtherSelection)
        {
            // Extra selected elements are dropped unless keepOtherSelection asks for a
            // multi-selection to be kept.
            otherSelected.Clear();
        }

        OnSelectionSetChanged(!selectingFromCanvas);
        RefreshFieldTree();
        // A selection that came from the source view does not navigate the source again, which
        // would loop back into this handler.
        if (value is null || selectingFromSource)
        {
            return;
        }

        SourceNavigationRequested?.Invoke(this, new SourceNavigationEventArgs(value.Position, value.Name.Length));
    }

    partial void OnSelectedRecordIndexChanged(int value)
    {
        // The index must lie inside the record list, so -1 or a stale index after the records
        // shrank is ignored, as are changes made while updatingRecords is set.
        if (!updatingRecords && data is not null && value >= 0 && value < data.Set.Records.Count && document is not null)
        {
            ShowRecordAsync(value);
        }
    }

    partial void OnLicenseChanged(DesignerLicenseStatus value)
    {
        OnPropertyChanged(nameof(LicenseTip));
        OnPropertyChanged(nameof(IsLicenseFull));
        OnPropertyChanged(nameof(IsLicenseLimited));
        UseLicensedOptionCommand.NotifyCanExecuteChanged();
    }

    partial void OnThemeChanged(ThemeChoice value)
    {
        // Settings are written only on a real change, but the theme is applied every time.
        if (settings.Theme != value)
        {
            settings.Theme = value;
        }

        ApplyTheme?.Invoke(value);
    }

    partial void OnShowOutlineChanged(bool value)
    {
        LeaveFocusModeFor(value);
        // Layout is replaced with a copy through a with-expression, and only when settings already
        // hold a layout and the value differs.
        if (settings.Layout is { } layout && layout.ShowOutline != value)
        {
            settings.Layout = layout with { ShowOutline = value };
        }
    }

    partial void OnShowSourceChanged(bool value)
    {
        if (settings.Layout is { } layout && layout.ShowSource != value)
        {
            settings.Layout = layout with { ShowSource = value };
        }

        RefreshFieldTree();
        FollowShowSource(value);
    }

    partial void OnShowDataEditorChanged(bool value) => RefreshFieldTree();

    partial void OnStatusTextChanged(string value)
    {
        // ToastFor decides which status messages also become a notification; a null result means
        // none.
        if (ToastFor(value) is { } kind)
        {
            Notify(kind, value);
        }
    }

    partial void OnShowSampleDataChanged(bool value)
    {
        if (document is null)
        {
            return;
        }

        ShowSampleDataChangedAsync(value);
    }

    partial void OnKeepDataInTemplateChanged(bool value)
    {
        // Changes made while embedded data is loading are not written back.
        if (loadingEmbeddedData || document is null)
        {
            return;
        }

        if (editor is null)
        {
            StatusText = CannotEditText();
            return;
        }

        // Turning the option on with no sample data only explains why nothing was written.
        if (value && SampleDataText.Length == 0)
        {
            StatusText = "The template keeps the sample data as soon as there is some. Type JSON, or select Sync with template.";
            return;
        }

        WriteEmbeddedData();
    }

    partial void OnShowToolboxChanged(bool value)
    {
        LeaveFocusModeFor(value);
        NotifyToolboxPlace();
        if (settings.Layout is { } layout && layout.ShowToolbox != value)
        {
            settings.Layout = layout with { ShowToolbox = value };
        }
    }

    partial void OnShowPropertiesChanged(bool value)
    {
        LeaveFocusModeFor(value);
        if (settings.Layout is { } layout && layout.ShowProperties != value)
        {
            settings.Layout = layout with { ShowProperties = value };
        }
    }

    partial void OnIsFocusModeChanged(bool value)
    {
        // Because StatusText changes, this message may also become a toast through
        // OnStatusTextChanged.
        StatusText = value ? "Focus mode. Ctrl+Shift+F or Escape ends it." : "Focus mode is off.";
    }

    partial void OnCanFormatTextChanged(bool value)
    {
        // Every text formatting command depends on CanFormatText, so each one's availability is
        // re-checked here.
        GrowFontCommand.NotifyCanExecuteChanged();
        ShrinkFontCommand.NotifyCanExecuteChanged();
        ToggleBoldCommand.NotifyCanExecuteChanged();
        ToggleItalicCommand.NotifyCanExecuteChanged();
        ToggleUnderlineCommand.NotifyCanExecuteChanged();
        ToggleStrikeCommand.NotifyCanExecuteChanged();
        SetTextAlignmentCommand.NotifyCanExecuteChanged();
        SetTextColorCommand.NotifyCanExecuteChanged();
        NotifyTextColorCommands();
        SetLinkCommand.NotifyCanExecuteChanged();
        ShowLinkCommand.NotifyCanExecuteChanged();
        ClearFormattingCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsAlignLeft));
    }

    partial void OnFontFamilyTextChanged(string value)
    {
        if (!updatingFormat)
        {
            // Only changes made while updatingFormat is clear become edits; an empty value removes
            // the font instead of setting one.
            ApplyFormatAsync(TextProperty.FontFamily, value,
                value.Length > 0 ? "Set the font to " + value : "Remove the font");
        }
    }

    partial void OnFontSizeTextChanged(string value)
    {
        if (!updatingFormat)
        {
            ApplyFormatAsync(TextProperty.Size, value,
                value.Length > 0 ? "Set the size to " + value + " pt" : "Remove the size");
        }
    }

    partial void OnIsBoldChanged(bool value) => ToggleFormat(TextProperty.Bold, value, "Bold");

    partial void OnIsItalicChanged(bool value) => ToggleFormat(TextProperty.Italic, value, "Italic");

    partial void OnIsUnderlineChanged(bool value) => ToggleFormat(TextProperty.Underline, value, "Underline");

    partial void OnIsStrikeChanged(bool value) => ToggleFormat(TextProperty.Strike, value, "Strike through");

    partial void OnLineSpacingTextChanged(string value)
    {
        if (!updatingFormat)
        {
            ApplyFormatAsync(TextProperty.LineHeight, value,
                value.Length > 0 ? "Set the line spacing to " + value : "Remove the line spacing");
        }
    }

    partial void OnCanMakeListChanged(bool value)
    {
        ToggleListCommand.NotifyCanExecuteChanged();
        SetListMarkerCommand.NotifyCanExecuteChanged();
    }

    partial void OnCanIndentChanged(bool value)
    {
        IndentCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IndentTip));
        OnPropertyChanged(nameof(IncreaseIndentTip));
        OnPropertyChanged(nameof(DecreaseIndentTip));
    }

    partial void OnShowMastersChanged(bool value)
    {
        // The masters and styles panels are exclusive: showing masters hides styles.
        if (value)
        {
            ShowStyles = false;
        }
    }

    /// <summary>Selects the given base layout, or none.</summary>
    partial void OnSelectedMasterChanged(MasterItem? value) => LoadSelectedMaster();

    partial void OnMasterDifferentFirstPageChanged(bool value)
    {
        if (!loadingMaster && SelectedMaster is { } master && editor is not null)
        {
            // The master name is captured when the change happens and passed to the editor through
            // MasterEditAsync.
            MasterEditAsync(() => editor.SetDifferentFirstPage(master.Name, value));
        }
    }

    partial void OnMasterDifferentOddEvenChanged(bool value)
    {
        if (!loadingMaster && SelectedMaster is { } master && editor is not null)
        {
            MasterEditAsync(() => editor.SetDifferentOddEven(master.Name, value));
        }
    }

    partial void OnCurrentPageItemChanged(PageStripItem? value)
    {
        // The page strip marking runs even during updatingCurrentPage; only the setup refresh and
        // navigation are skipped.
        MarkCurrentPage();
        if (updatingCurrentPage)
        {
            return;
        }

        RefreshPageSetup();
        NotifySectionCommands();
        // When the change came from the canvas scrolling (followingView), the canvas is not moved
        // back; otherwise it jumps only if the page differs from the visible one.
        if (!followingView && value is not null && value.Number != Canvas.VisiblePage)
        {
            Canvas.GoToPage(value.Number);
        }
    }

    partial void OnSelectedRibbonTabChanged(int value)
    {
        if (value != TableRibbonTab)
        {
            // The table tab is never stored, so lastRibbonTab always holds the last tab other than
            // the table tab.
            lastRibbonTab = value;
        }
    }

    partial void OnShowStylesChanged(bool value)
    {
        if (value)
        {
            ShowChapters = false;
            ShowMasters = false;
            RefreshStyles();
        }
    }

    partial void OnSelectedStyleItemChanging(StyleItem? oldValue, StyleItem? newValue)
    {
        // Pending field edits of an editable style are committed to the old style before the
        // selection moves to the new one.
        if (!loadingStyle && oldValue is { IsReadOnly: false } && CanEdit && StyleFields.Any(f => f.IsPending))
        {
            CommitStyleFieldsAsync(oldValue, true);
        }
    }

    partial void OnSelectedStyleItemChanged(StyleItem? value)
    {
        if (!loadingStyle)
        {
            LoadSelectedStyle(false);
        }
    }

    partial void OnStyleAlignChanged(string? value)
    {
        if (loadingStyle || value is null || SelectedStyleItem is not { IsReadOnly: false } item || editor is null)
        {
            return;
        }

        // The automatic choice means removing the style's own alignment; if it has none there is
        // nothing to write, so the box is reset to null under loadingStyle to keep this hook from
        // running again.
        string? align = value == AutomaticChoice ? null : value;
        if (align is null && !item.Info.Own.ContainsKey(StyleProperty.Align))
        {
            loadingStyle = true;
            StyleAlign = null;
            loadingStyle = false;
            return;
        }

        WriteStyleSetting(item, StyleProperty.Align, align);
    }

    partial void OnStyleBasedOnChanged(string? value)
    {
        // Only custom styles can change their base; an empty value is ignored and NoBaseStyle maps
        // to no base at all.
        if (loadingStyle || SelectedStyleItem is not { IsCustom: true } item || editor is null
            || string.IsNullOrEmpty(value))
        {
            return;
        }

        string? basedOn = value == NoBaseStyle ? null : value;
        StyleEditAsync(() => editor.SetBasedOn(item.Key, basedOn), item.Key);
    }

    partial void OnReduceMotionChanged(bool value)
    {
        if (settings.ReduceMotion != value)
        {
            settings.ReduceMotion = value;
        }
    }

    /// <summary>
    /// Opens the Section tab, where the active section is managed instead of guessed at:
    /// it replaces Page Design, and puts its master pages up if nothing else was open.
    /// </summary>
    [RelayCommand, System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    private void ToggleChapters()
    {
        if (ShowChapters)
        {
            ShowChapters = false;
            // Closing reads ShowSource from the saved layout, or shows the source when settings
            // hold no layout.
            ShowSource = settings.Layout?.ShowSource ?? true;
            return;
        }

        ShowStyles = false;
        ShowChapters = true;
        ShowSource = false;
        // The masters list is refreshed and shown only when it is not already open, so an open
        // masters panel keeps its state.
        if (!ShowMasters)
        {
            RefreshMasters();
            ShowMasters = true;
        }
    }

}
