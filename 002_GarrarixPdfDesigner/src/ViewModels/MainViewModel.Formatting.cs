using System.ComponentModel;
using System.Globalization;
using Avalonia.Threading;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The window of the editor: the open document, its structure, the element being edited and
/// the data it is filled with.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The spacing the text resolves to.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineSpacingPlaceholder))]
    public partial string ResolvedLineSpacing { get; private set; }

    /// <summary>
    /// The spacing the text would have if the field were emptied.
    /// </summary>
    public string LineSpacingPlaceholder => LineSpacingText.Length > 0 ? LineSpacingText : ResolvedLineSpacing.Length > 0 ? ResolvedLineSpacing : "Spacing";

    /// <summary>
    /// Whether the selected text is a list which numbers its items with bullets.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBulletList { get; private set; }

    /// <summary>
    /// Whether the selected text is a list which numbers its items.
    /// </summary>
    [ObservableProperty]
    public partial bool IsNumberedList { get; private set; }

    /// <summary>
    /// The marker of the selected list, when there is one.
    /// </summary>
    [ObservableProperty]
    public partial string ListMarker { get; private set; }

    /// <summary>
    /// Whether a list can be made of the selected text.
    /// </summary>
    [ObservableProperty]
    public partial bool CanMakeList { get; private set; }

    /// <summary>
    /// Whether the selection can be indented.
    /// </summary>
    [ObservableProperty]
    public partial bool CanIndent { get; private set; }

    /// <summary>
    /// Why the indent buttons are off, when they are.
    /// </summary>
    public string IndentTip => CanIndent ? string.Empty : "Select a paragraph, a heading, a list, a box or a table to indent it.";

    /// <summary>
    /// What the increase button does, and why it is off when it is.
    /// </summary>
    public string IncreaseIndentTip => CanIndent ? "Increase indent (Ctrl+M): moves the paragraph 5 mm in from the left. In a list, moves the item a level in." : $"Increase indent (Ctrl+M). {IndentTip}";

    /// <summary>
    /// What the decrease button does, and why it is off when it is.
    /// </summary>
    public string DecreaseIndentTip => CanIndent ? "Decrease indent (Ctrl+Shift+M): moves the paragraph 5 mm back to the left, down to 0. In a list, moves the item a level out." : $"Decrease indent (Ctrl+Shift+M). {IndentTip}";

    /// <summary>
    /// Whether the text is aligned to the left.
    /// </summary>
    public bool IsAlignLeft
    {
        get => CanFormatText && Alignment == "left";
        set => SetAlignment(value, "left");
    }

    /// <summary>
    /// Whether the text is centred.
    /// </summary>
    public bool IsAlignCenter
    {
        get => Alignment == "center";
        set => SetAlignment(value, "center");
    }

    /// <summary>
    /// Whether the text is aligned to the right.
    /// </summary>
    public bool IsAlignRight
    {
        get => Alignment == "right";
        set => SetAlignment(value, "right");
    }

    /// <summary>
    /// Whether the text is justified.
    /// </summary>
    public bool IsAlignJustify
    {
        get => Alignment == "justify";
        set => SetAlignment(value, "justify");
    }

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void GrowFont() => StepFontSize(1);

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void ShrinkFont() => StepFontSize(-1);

    [RelayCommand(CanExecute = nameof(CanMakeList))]
    private Task SetListMarkerAsync(string? marker)
    {
        CommitWriting();
        var selected = SelectedOutlineNode;
        // Markers other than those in TemplateEditor.ListMarkers are ignored.
        if (editor is null || selected is null || marker is null || !TemplateEditor.ListMarkers.Any(m => m.Item1 == marker))
        {
            return Task.CompletedTask;
        }

        return EditAsync(() => editor!.MakeList(selected.Position, marker));
    }

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private Task ClearFormattingAsync()
    {
        // With a range selected in the text being written, only that range is cleared and no
        // element attributes change.
        if (ActiveWriting is { HasRange: true } writing)
        {
            writing.ClearFormat();
            writing.RequestFocus();
            RefreshFormatState();
            return Task.CompletedTask;
        }

        // Text still being written is committed first, so the attribute changes apply to the
        // element as typed.
        CommitWriting();
        if (editor is null || SelectedOutlineNode is null)
        {
            return Task.CompletedTask;
        }

        // Elements with nothing to clear are skipped, and all the others go through one
        // SetAttributesOf call.
        var changes = new List<(SourcePosition, IReadOnlyList<KeyValuePair<string, string>>)>();
        foreach (var position in SelectedPositions)
        {
            if (editor.ElementAt(position) is { } element && TextFormat.ClearChanges(element) is { Count: > 0 } change)
            {
                changes.Add((position, change));
            }
        }

        if (changes.Count == 0)
        {
            StatusText = "The selection has no formatting of its own. It shows the style of the template.";
            return Task.CompletedTask;
        }

        var primary = SelectedOutlineNode.Position;
        // The primary element stays selected after the edit. A null result is passed through
        // unchanged.
        return RefreshFormatAfterAsync(EditAsync(() =>
            editor!.SetAttributesOf("Clear formatting", changes) is { } result ? result with { Selection = primary } : null));
    }

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void ToggleBold() => IsBold = !IsBold;

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void ToggleItalic() => IsItalic = !IsItalic;

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void ToggleUnderline() => IsUnderline = !IsUnderline;

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void ToggleStrike() => IsStrike = !IsStrike;

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private Task SetTextAlignmentAsync(string? alignment)
    {
        // Null and any value other than these three apply left.
        var known = alignment is "center" or "right" or "justify";
        return ApplyFormatAsync(TextProperty.Align, known ? alignment : "left", $"Align {alignment ?? "left"}");
    }

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private Task SetTextColorAsync(ColorChoice? color)
    {
        if (color is null)
        {
            return Task.CompletedTask;
        }

        // The colour is remembered before it is applied.
        RememberTextColor(color);
        return ApplyFormatAsync(TextProperty.Color, color.Value, color.IsAutomatic ? "Remove the text colour" : $"Colour the text {color.Name.ToLower(CultureInfo.InvariantCulture)}");
    }

    [RelayCommand(CanExecute = nameof(CanMakeList))]
    private Task ToggleListAsync(string? kind)
    {
        CommitWriting();
        var selected = SelectedOutlineNode;
        if (editor is null || selected is null)
        {
            return Task.CompletedTask;
        }

        var numbered = kind == "numbered";
        // If the selection is not a list of the asked kind, it becomes one, which also switches a
        // bullet list to numbers. Clicking the kind it already is removes the list.
        if (!(numbered ? IsNumberedList : IsBulletList))
        {
            return EditAsync(() => editor!.MakeList(selected.Position, numbered ? "decimal" : "disc"));
        }

        return EditAsync(() => editor!.RemoveList(selected.Position));
    }

    [RelayCommand(CanExecute = nameof(CanIndent))]
    private Task IndentAsync(int step) => StepIndentAsync(step);

    /// <summary>
    /// Reads the formatting of the selection into the fields of the toolbar.
    /// </summary>
    private void RefreshFormatState()
    {
        // While this flag is true, ToggleFormat and SetAlignment ignore changes, so reading the
        // selection into the toolbar fields is never written back to the template as edits.
        updatingFormat = true;
        try
        {
            var element = SelectedOutlineNode is { } node ? editor?.ElementAt(node.Position) : null;
            // Formatting is also offered while text is being written in the element, even if
            // TextFormat cannot format the element itself.
            var canFormat = element is not null && (TextFormat.CanFormat(element) || ActiveWriting is not null);
            var style = canFormat ? TextStyleResolver.Resolve(element!) : null;
            CanFormatText = canFormat;
            FontFamilyText = canFormat ? TextFormat.Read(element!, TextProperty.FontFamily) ?? string.Empty : string.Empty;
            FontSizeText = canFormat ? TextFormat.Read(element!, TextProperty.Size) ?? string.Empty : string.Empty;
            LineSpacingText = canFormat ? TextFormat.Read(element!, TextProperty.LineHeight) ?? string.Empty : string.Empty;
            ResolvedFontFamily = style?.FontFamily ?? string.Empty;
            ResolvedFontSize = style?.SizeText ?? string.Empty;
            ResolvedLineSpacing = style?.LineHeightText ?? string.Empty;
            IsBold = style?.Bold ?? false;
            IsItalic = style?.Italic ?? false;
            IsUnderline = style?.Underline ?? false;
            IsStrike = style?.Strike ?? false;
            TextColor = style?.Color ?? string.Empty;
            OwnTextColor = canFormat ? TextFormat.Read(element!, TextProperty.Color) ?? string.Empty : string.Empty;
            Alignment = style?.Align ?? string.Empty;
            RefreshInlineFormatState(canFormat ? style : null);

            // Lists are looked up only for a single selection.
            var list = element is not null && !HasMultipleSelection ? editor!.ListOf(SelectedOutlineNode!.Position) : null;
            // A list without a marker attribute counts as a bullet list with "disc".
            var marker = list is null ? null : list.GetAttribute("marker") ?? "disc";
            ListMarker = marker ?? string.Empty;
            IsBulletList = marker is not null && TemplateEditor.BulletMarkers.Contains(marker);
            // Any marker outside BulletMarkers counts as numbered.
            IsNumberedList = marker is not null && !IsBulletList;
            // A list can be made from a single "text" element whose parent is an AxtElement and
            // which holds only text, or changed when the selection is already in a list.
            CanMakeList = list is not null
                || (element is { LocalName: "text" } && element.Parent is AxtElement && !HasMultipleSelection && TemplateEditor.HoldsOnlyText(element));
            CanIndent = CanIndentSelection();
        }
        finally
        {
            // The reset sits in finally because if a read threw and the flag stayed true, every
            // toggle and alignment button would stop applying anything.
            updatingFormat = false;
        }

        // IsAlignLeft is computed from CanFormatText and Alignment, so its binding is told to read
        // it again only after both have their new values.
        OnPropertyChanged(nameof(IsAlignLeft));
    }

    private void ToggleFormat(TextProperty property, bool on, string name)
    {
        if (!updatingFormat)
        {
            // Turning a style off passes null rather than "false", so the attribute is removed.
            _ = ApplyFormatAsync(property, on ? "true" : null, on ? name : $"{name} off");
        }
    }

    private void SetAlignment(bool on, string alignment)
    {
        if (updatingFormat)
        {
            return;
        }

        // Left is the fallback alignment, so unchecking it has nothing to fall back to. The
        // notification makes the toggle show checked again.
        if (!on && alignment == "left")
        {
            OnPropertyChanged(nameof(IsAlignLeft));
            return;
        }

        // Unchecking any other alignment returns the text to left.
        var value = on ? alignment : "left";
        _ = ApplyFormatAsync(TextProperty.Align, value, $"Align {value}");
    }

    /// <summary>
    /// The value picked in a list which offers the automatic choice: nothing picked keeps the
    /// current value, the automatic choice clears it.
    /// </summary>
    private string Choose(string? entry, string current, string choiceProperty)
    {
        if (entry is null)
        {
            return current;
        }

        if (entry == AutomaticChoice)
        {
            // The notification is posted so that it runs after the binding that wrote the entry
            // has finished, letting the list read the cleared value again.
            Dispatcher.UIThread.Post(() => OnPropertyChanged(choiceProperty));
            return string.Empty;
        }

        return entry;
    }

    private void StepFontSize(int step)
    {
        var text = FontSizeText.Length > 0 ? FontSizeText : ResolvedFontSize;
        // The element's own size wins, then the resolved size, then the default. Text that does
        // not parse also falls back to the default.
        var current = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : ResolvedTextStyle.Default.Size;
        // FontSizes must be non-empty invariant-culture numbers in ascending order. The fallbacks
        // sizes[^1] and sizes[0] are evaluated eagerly and throw on an empty list.
        var sizes = FontSizes.Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToList();
        // The 0.001 margin stops a size that only rounds to a listed value from counting as below
        // or above it. With 10 and 12 listed, 11 grows to 12 and shrinks to 10. Past either end,
        // the size stays at the largest or the smallest.
        var next = step > 0
            ? sizes.FirstOrDefault(s => s > current + 0.001, sizes[^1])
            : sizes.LastOrDefault(s => s < current - 0.001, sizes[0]);
        // "0.##" writes 12 as "12" and 10.5 as "10.5".
        FontSizeText = next.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private Task ApplyFormatAsync(TextProperty property, string? value, string label)
    {
        // A style applied to a range of the text being written goes no further.
        if (ApplyInlineFormat(property, value, label))
        {
            return Task.CompletedTask;
        }

        if (editor is null || SelectedOutlineNode is null)
        {
            return Task.CompletedTask;
        }

        var changes = new List<(SourcePosition, IReadOnlyList<KeyValuePair<string, string>>)>();
        foreach (var position in SelectedPositions)
        {
            if (editor.ElementAt(position) is { } element && TextFormat.Changes(element, property, value) is { Count: > 0 } change)
            {
                changes.Add((position, change));
            }
        }

        if (changes.Count == 0)
        {
            // The refresh puts back toolbar fields that were flipped but changed nothing. A
            // message is shown only when some element cannot take the property at all.
            RefreshFormatState();
            if (SelectedPositions.Any(p => editor.ElementAt(p) is { } element && !TextFormat.Supports(element, property)))
            {
                StatusText = "The selection does not take this text style. Select a paragraph, a heading or a cell.";
            }

            return Task.CompletedTask;
        }

        var primary = SelectedOutlineNode.Position;
        return RefreshFormatAfterAsync(EditAsync(() =>
            editor!.SetAttributesOf(label, changes) is { } result ? result with { Selection = primary } : null));
    }

    private async Task RefreshFormatAfterAsync(Task edit)
    {
        // The await resumes on the UI thread because RefreshFormatState sets bound properties.
        await edit.ConfigureAwait(true);
        RefreshFormatState();
    }

    /// <summary>
    /// The asset store of the open template, which keeps images apart from it.
    /// </summary>
    public IAssetStore? Assets
    {
        get => assetStore;
        set
        {
            assetStore = value;
            OnPropertyChanged(nameof(CanKeepImagesInFolder));
            OnPropertyChanged(nameof(KeepImagesInFolder));
        }
    }

    /// <summary>
    /// Converts an image into PNG.
    /// </summary>
    public Func<byte[], byte[]>? ConvertToPng { get; set; }

    /// <summary>
    /// Whether there is a template to keep pictures next to.
    /// </summary>
    public bool CanKeepImagesInFolder => Assets is not null;

    /// <summary>
    /// Whether a new picture is written into the folder next to the template, instead of into
    /// the template itself.
    /// </summary>
    public bool KeepImagesInFolder
    {
        // Without an asset store this is false even if the setting says AssetsFolder. The setting
        // itself is kept.
        get => Assets is not null && settings.ImageStorage == ImageStorage.AssetsFolder;
        set
        {
            // Setting the same value does nothing, and the folder cannot be chosen without an
            // asset store.
            if (value == KeepImagesInFolder || (value && Assets is null))
            {
                return;
            }

            settings.ImageStorage = value ? ImageStorage.AssetsFolder : ImageStorage.Embed;
            OnPropertyChanged(nameof(KeepImagesInFolder));
            StatusText = value
                ? "New pictures go into the folder \"assets\" next to the template"
                : "New pictures are embedded in the template";
        }
    }

    /// <summary>
    /// Where the pointer is on the page it is over, so a picture lands where it is put down.
    /// </summary>
    public PagePoint? PointerOnPage { get; set; }

    /// <summary>
    /// Whether the single selected element is a picture, so that the editor can ask what to
    /// put in it.
    /// </summary>
    public bool IsImageSelected
    {
        get
        {
            if (HasMultipleSelection)
            {
                return false;
            }

            return SelectedElement() is { LocalName: "image" or "svg" };
        }
    }

    /// <summary>
    /// What to say about files which cannot be opened, or null when they can all be opened.
    /// </summary>
    public static string? DropRefusal(IReadOnlyList<string> names, bool hasPicture)
    {
        ArgumentNullException.ThrowIfNull(names);

        // One file of a known kind, or a picture, lets the whole drop through.
        if (hasPicture || names.Any(n => ImageImport.KindOf(n) != DroppedFileKind.Other))
        {
            return null;
        }

        return names.Count switch
        {
            0 => "Drop pictures, a template or sample data here.",
            1 => $"Cannot use {names[0]}. Drop a picture (PNG, JPEG, GIF, BMP, WebP, TIFF or SVG), a template (.axt) or sample data (JSON or CSV).",
            _ => "Cannot use these files. Drop pictures (PNG, JPEG, GIF, BMP, WebP, TIFF or SVG), a template (.axt) or sample data (JSON or CSV).",
        };
    }

    /// <summary>
    /// Whether dropping these files would put pictures into the template.
    /// </summary>
    public bool DropsPictures(IReadOnlyList<string> names, bool hasPicture)
    {
        ArgumentNullException.ThrowIfNull(names);

        // Without an editor nothing can be inserted, even if pictures are dropped.
        if (editor is null)
        {
            return false;
        }

        return hasPicture || names.Any(n => ImageImport.KindOf(n) == DroppedFileKind.Image);
    }

    /// <summary>
    /// Opens files dropped onto the window; pictures are put into the template where they
    /// were dropped.
    /// </summary>
    public async Task DropFilesAsync(IReadOnlyList<OpenedFile> files, PagePoint? at, bool placeFreely)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Templates and sample data are opened first. When that handles the drop, no pictures are
        // inserted.
        if (await OpenDroppedAsync(files).ConfigureAwait(true))
        {
            return;
        }

        if (editor is null)
        {
            StatusText = document is null ? "Open or create a template first, then drop the pictures on its page." : CannotEditText();
            return;
        }

        var target = at is { } point ? DropTargetAt(point.Page, point.X, point.Y, null, ["image"]) : null;
        // A refused target cancels the whole drop.
        if (target?.Refusal is { } refusal)
        {
            ReportRefusedDrop(refusal);
            return;
        }

        // A free placement with a point ignores the parent and puts the picture at that point.
        // Otherwise it goes into the target element, Inside by default.
        var insideTheParent = !placeFreely || at is null;
        await InsertPicturesAsync(files, insideTheParent ? target?.Element : null, target?.Placement ?? DropPlacement.Inside, placeFreely ? at : null, MaxWidthAt(target, at), "Drop").ConfigureAwait(true);
    }
}
