using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The state of the window: the open template with its undo history, the page images,
/// the data sample, and the commands over them.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// Re-read the fields the data sample offers, in place, so that the panel keeps its place
    /// when a newer build of the template adds fields. The toolbox hears of it as well.
    private void RefreshFieldTree()
    {
        // The toolbox is refreshed even when the field panel is hidden and the tree is left alone.
        RefreshToolbox();

        if (!ShowSource || !ShowDataEditor)
        {
            return;
        }

        var fresh = BuildFieldTree();
        // An unchanged tree is not cleared, so the panel keeps its expansion and scroll.
        if (FieldTreeEquals(FieldTree, fresh))
        {
            return;
        }

        // The same collection is refilled rather than replaced, so anything bound to FieldTree
        // keeps its reference.
        FieldTree.Clear();
        foreach (var node in fresh)
        {
            FieldTree.Add(node);
        }
    }

    /// <summary>
    /// The fields the data sample offers at the point where the editor stands, with every
    /// sample value that is not declared in the schema. What the field picker draws its tree
    /// from, and what can be checked without opening the window.
    /// </summary>
    internal List<FieldTreeNode> BuildFieldTree()
    {
        var result = new List<FieldTreeNode>();
        // With no document open the tree is empty.
        if (document is null)
        {
            return result;
        }

        var items = ItemFields();
        // List-kind fields are left out of "This item". The group appears only when at least one
        // other field remains.
        var list = items.Where(field => !field.IsList).ToList();
        if (list.Count > 0)
        {
            var item = new FieldTreeNode("This item", "", "The fields of the item that the repeat around the selection shows", DataFieldKind.Group);
            foreach (var field in list)
            {
                item.Children.Add(new FieldTreeNode(field.Path, field.Path, "A field of the repeated item", DataFieldKind.Value) { CanInsert = true });
            }

            result.Add(item);
        }

        // ToDictionary throws if the sample yields two fields with the same path. Paths are
        // matched case-sensitively.
        var remaining = DataFields().ToDictionary(field => field.Path, field => field, StringComparer.Ordinal);
        var folders = new List<FieldTreeNode>();
        AppendSchemaFields(folders, TemplateSchema().Root, "", true, ref remaining);

        // Whatever the schema pass leaves in the dictionary is added as a plain sample field.
        foreach (var (path, field) in remaining)
        {
            AddSampleField(folders, path, field);
        }

        result.AddRange(folders);
        return result;
    }

    /// <summary>
    /// A dotted path counts as inside a list once the walk passes through a list node or meets a
    /// part the schema does not declare. With "lines" a list, "lines.total" gives true, but "lines"
    /// alone gives false, because the walk only moves onto the list and the loop ends there.
    /// </summary>
    private static bool IsInList(DataSchema schema, string path)
    {
        var node = schema.Root;
        foreach (var part in path.Split('.'))
        {
            if (node.Kind == DataFieldKind.List || !node.Fields.TryGetValue(part, out var child))
            {
                return true;
            }

            node = child;
        }

        return false;
    }

    /// <summary>
    /// Whether the document is shown on its own--without the ribbon and the panels--so that
    /// the layout can be read at a glance.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ShowsRibbon),
        nameof(FocusModeTip),
        nameof(IsPageStripVisible),
        nameof(IsToolboxDocked),
        nameof(IsToolboxFloating),
        nameof(IsToolboxRail),
        nameof(IsToolboxPanelShown))]
    public partial bool IsFocusMode { get; set; }

    public bool ShowsRibbon => HasDocument && !IsFocusMode;

    public string FocusModeTip => IsFocusMode
        ? "Leave focus mode: the ribbon and the panels come back (Ctrl+Shift+F or Escape)"
        : "Focus mode: only the pages, without the ribbon and the panels (Ctrl+Shift+F)";

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private void ToggleFocusMode() => IsFocusMode = !IsFocusMode;

    [RelayCommand]
    private void LeaveFocusMode() => IsFocusMode = false;

    /// Bring the ribbon back because one of its panels--the sources or the data--was opened
    /// from the toolbox.
    private bool ToggledOutOfFocus(bool shown)
    {
        // Coming out of focus mode always reports the panel as shown, whatever its state was.
        // Otherwise the result is simply the toggled state.
        if (IsFocusMode)
        {
            IsFocusMode = false;
            return true;
        }

        return !shown;
    }

    private void LeaveFocusModeFor(bool shown)
    {
        // Only opening a panel ends focus mode; hiding one leaves the mode as it is.
        if (shown)
        {
            IsFocusMode = false;
        }
    }

    public FontCatalog FontCatalog { get; }

    /// <summary>Picks an installed face, with names in their own typefaces.</summary>
    public FontPickerViewModel FontPicker => fontPicker ??= new FontPickerViewModel(PickFont);

    /// <summary>
    /// Finishes when the fonts of the machine have been listed.
    /// </summary>
    public Task InstalledFontsLoaded { get; private set; } = Task.CompletedTask;

    /// The fonts that are installed rather than bundled.
    public IFontProvider? InstalledFonts
    {
        get => installedFonts;
        set
        {
            installedFonts = value;
            // Every non-null assignment starts a new load and replaces the task to wait on.
            // Assigning null keeps the previous task.
            if (value is not null)
            {
                InstalledFontsLoaded = LoadInstalledFontsAsync(value);
            }
        }
    }

    public void PrepareFontPicker()
    {
        FontPicker.Refresh(FontCatalog.Families);
        FontPicker.Search = string.Empty;
        // The typed family is highlighted if there is one; otherwise the one "Automatic" resolves
        // to is highlighted.
        FontPicker.HighlightFamily(FontFamilyText.Length > 0 ? FontFamilyText : ResolvedFontFamily);
    }

    private async Task LoadInstalledFontsAsync(IFontProvider provider)
    {
        try
        {
            // Resuming on the captured context lets the choices collection and the render below be
            // touched from the thread that started the load.
            await FontCatalog.LoadInstalledAsync(provider).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or OperationCanceledException)
        {
            // The bundled choices are still there; opening a template that uses a font by name
            // may still resolve it, since a template brings its own faces.
            return;
        }

        RefreshFontChoices();

        // The open document was rendered before these fonts were here, and every drawer takes
        // the face by name--so it has to draw again to use them.
        if (document is not null)
        {
            await RenderAsync(CancellationToken.None, true).ConfigureAwait(true);
        }
    }

    /// <summary>Collect the faces that travel with the template, and nothing else.</summary>
    private async Task LoadTemplateFontsAsync(CancellationToken cancellationToken)
    {
        var folder = CurrentFile?.Folder;
        // A null folder equals a null folder, so a template without a file is read only once until
        // marked stale.
        if (!fontsStale && folder == fontsFolder)
        {
            return;
        }

        // The folder is recorded before anything is read. A later call for the same folder is
        // skipped unless the fonts are marked stale again.
        fontsStale = false;
        fontsFolder = folder;

        var files = new List<KeyValuePair<string, byte[]>>();
        var store = Assets;
        if (store is not null && folder is not null)
        {
            try
            {
                var paths = await store.ListFontFilesAsync(folder, cancellationToken).ConfigureAwait(true);
                foreach (var path in paths)
                {
                    var bytes = await store.ReadAsync(folder, path, cancellationToken).ConfigureAwait(true);
                    // A font file that reads back as null is skipped.
                    if (bytes is not null)
                    {
                        files.Add(new KeyValuePair<string, byte[]>(path, bytes));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled read leaves the folder to be read again on the next call.
                fontsStale = true;
                throw;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder leaves the template with the faces read so far.
            }
        }

        // This is reached even with an empty list when there is no store or no folder. It is also
        // reached with a partial list after an unreadable file.
        FontCatalog.SetTemplateFonts(files);
        RefreshFontChoices();
    }

    /// Offer "Automatic", then the family names in the order the catalog gives them.
    private void RefreshFontChoices()
    {
        var wanted = FontCatalog.Families.Select(family => family.Family).ToList();
        // The list is rebuilt only when the families differ. Index 0, "Automatic", is never
        // removed.
        if (!FontFamilyChoices.Skip(1).SequenceEqual(wanted, StringComparer.Ordinal))
        {
            // The collection is trimmed from the end down to its first entry rather than cleared,
            // so "Automatic" stays in place.
            while (FontFamilyChoices.Count > 1)
            {
                FontFamilyChoices.RemoveAt(FontFamilyChoices.Count - 1);
            }

            foreach (var family in wanted)
            {
                FontFamilyChoices.Add(family);
            }

            // The choice is looked up in the collection, so it has to be announced anew.
            OnPropertyChanged(nameof(FontFamilyChoice));
        }

        // The picker draws its lists when it is opened, so a collection that filled in after
        // that--the installed faces load in the background--has to be asked again.
        fontPicker?.Refresh(FontCatalog.Families);
    }

    /// <summary>
    /// An empty family name stands for "Automatic".
    /// </summary>
    private void PickFont(string family) => FontFamilyChoice = family.Length == 0 ? AutomaticChoice : family;

    public static IReadOnlyList<string> FontFamilies { get; } = BundledFonts.ReportSafe.Concat(["Open Sans"]).ToList();

    public static IReadOnlyList<string> FontSizes { get; } =
        ["6", "8", "10", "12", "14", "16", "18", "20", "24", "32"];

    public static IReadOnlyList<string> LineSpacings { get; } =
        ["Compact", "100", "120", "140", "160", "200"];

    public ObservableCollection<string> FontFamilyChoices { get; }

    public static IReadOnlyList<string?> FontSizeChoices { get; } =
        [AutomaticChoice, .. FontSizes];

    public static IReadOnlyList<string?> LineSpacingChoices { get; } =
        [AutomaticChoice, .. LineSpacings];

    [ObservableProperty]
    public partial bool CanFormatText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontFamilyChoice), nameof(FontFamilyPlaceholder))]
    public partial string FontFamilyText { get; set; } = "";

    /// <summary>The family behind "Automatic", for showing it in the entry.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontFamilyPlaceholder))]
    public partial string ResolvedFontFamily { get; private set; } = "";

    /// <summary>What the entry box shows: what was typed, else "Automatic"'s value.</summary>
    public string FontFamilyPlaceholder => FontFamilyText.Length > 0 ? FontFamilyText
        : ResolvedFontFamily.Length > 0 ? ResolvedFontFamily : "Font";

    /// <summary>The list's value: null when the box holds anything that is not one of them.</summary>
    public string? FontFamilyChoice
    {
        // The match ignores case and returns the catalog's spelling: typing "arial" gives "Arial"
        // if that family is listed. An empty box means no choice.
        get => FontFamilyText.Length == 0
            ? null
            : FontFamilyChoices.Skip(1).FirstOrDefault(
                family => string.Equals(family, FontFamilyText, StringComparison.OrdinalIgnoreCase));
        set => FontFamilyText = Choose(value, FontFamilyText, nameof(FontFamilyChoice));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontSizeChoice), nameof(FontSizePlaceholder))]
    public partial string FontSizeText { get; set; } = "";

    /// <summary>The size behind "Automatic", for showing it in the entry.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontSizePlaceholder))]
    public partial string ResolvedFontSize { get; private set; } = "";

    /// <summary>What the entry box shows: what was typed, else "Automatic"'s value.</summary>
    public string FontSizePlaceholder => FontSizeText.Length > 0 ? FontSizeText
        : ResolvedFontSize.Length > 0 ? ResolvedFontSize : "Size";

    /// <summary>The list's value: null when the box holds anything that is not one of them.</summary>
    public string? FontSizeChoice
    {
        // Only an exact listed string matches, so "12" selects an entry but "12.0" or " 12" gives
        // null.
        get => FontSizes.Contains(FontSizeText) ? FontSizeText : null;
        set => FontSizeText = Choose(value, FontSizeText, nameof(FontSizeChoice));
    }

    [ObservableProperty]
    public partial bool IsBold { get; set; }

    [ObservableProperty]
    public partial bool IsItalic { get; set; }

    [ObservableProperty]
    public partial bool IsUnderline { get; set; }

    [ObservableProperty]
    public partial bool IsStrike { get; set; }

    [ObservableProperty]
    public partial string? TextColor { get; private set; }

    [ObservableProperty]
    public partial string OwnTextColor { get; private set; } = "";

    /// <summary>
    /// Which alignment the selection gives: "Left", "Center", "Right", "Justify", or nothing
    /// shared between what is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAlignLeft), nameof(IsAlignCenter), nameof(IsAlignRight), nameof(IsAlignJustify))]
    public partial string? Alignment { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LineSpacingChoice), nameof(LineSpacingPlaceholder))]
    public partial string LineSpacingText { get; set; } = "";

    /// <summary>The list's value: null when the box holds anything that is not one of them.</summary>
    public string? LineSpacingChoice
    {
        get => LineSpacings.Contains(LineSpacingText) ? LineSpacingText : null;
        set => LineSpacingText = Choose(value, LineSpacingText, nameof(LineSpacingChoice));
    }
}
