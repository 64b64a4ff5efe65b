using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Moves one indent marker of the ruler to a dragged-to value, written in the canvas
    /// unit. The right marker sets the right indent; the others set the left indent, and the first
    /// line indent too when the paragraph has one.</summary>
    public Task SetIndentFromRulerAsync(IndentMarker marker, double points)
    {
        // Points that are NaN or infinite are dropped here, so nothing after this ever formats a
        // non-finite length.
        if (editor is null || RulerIndents() is not { } indents || SelectedOutlineNode is not { } node ||
            editor.ElementAt(node.Position) is not { } element || !double.IsFinite(points))
        {
            return Task.CompletedTask;
        }

        // The right marker touches only the right indent. A NaN first line means the paragraph
        // takes no first line indent (RulerIndents sets it so), so only the left indent is
        // written. The one array written out gives the var its type, since a collection expression
        // has none of its own.
        var measures = marker == IndentMarker.Right
            ? [ParagraphMeasure.RightIndent]
            : double.IsNaN(indents.FirstLine)
                ? new[] { ParagraphMeasure.LeftIndent }
                : [ParagraphMeasure.LeftIndent, ParagraphMeasure.FirstLine];

        // A binding cannot follow a drag: it would be thrown away.
        if (measures.Any(m => ParagraphSpacing.Read(element, m) is { } value &&
                !Lengths.TryParse(value, out _)))
        {
            // Only the selected element is checked here; refusing it writes nothing to any target.
            StatusText = "Cannot change the indent: it is not a plain length, such as a binding. " +
                "Change it in the source view.";
            return Task.CompletedTask;
        }

        var (left, first, right) = indents.IndentsAt(marker, points);
        // Each measure pairs with its new value. A null value removes the attribute instead of
        // writing a zero.
        var values = measures.Select(m =>
                (m, m switch
                {
                    ParagraphMeasure.LeftIndent => IndentValue(element, m, left),
                    ParagraphMeasure.FirstLine => Math.Abs(first) < 0.01
                        ? null                          // no first line indent: the attribute goes
                        : ParagraphSpacing.Format(first, Canvas.Unit),
                    _ => IndentValue(element, m, right),
                }))
            .ToList();

        var label = marker switch
        {
            IndentMarker.Left => "Set the left indent",
            IndentMarker.Right => "Set the right indent",
            _ => "Set the first line indent",
        };
        // The edit goes to every indent target, not just the selected node, so each target is
        // checked again on its own.
        return SetParagraphValuesAsync(IndentTargets().Select(t => t.Position).ToList(), label, values);
    }

    /// <summary>Writes paragraph values onto every target in one edit; a null value removes one. A
    /// target whose value is not a plain length, such as a binding, is left out.</summary>
    private Task SetParagraphValuesAsync(
        List<SourcePosition> targets, string label, List<(ParagraphMeasure Measure, string? Value)> values)
    {
        if (editor is null)
        {
            return Task.CompletedTask;
        }

        // All targets are gathered first and written in a single edit.
        var changes = new List<(SourcePosition Target, IReadOnlyList<KeyValuePair<string, string?>> Attributes)>();
        var refused = 0;
        foreach (var target in targets)
        {
            if (editor.ElementAt(target) is not { } element)
            {
                continue;
            }

            // Only a measure of its own edit is checked, or a first line indent edit would be refused
            // for a left indent bound to a parameter.
            if (values.Any(v =>
                    ParagraphSpacing.Read(element, v.Measure) is { } value && !Lengths.TryParse(value, out _)))
            {
                // A refused target is reported only when no other target changed.
                refused++;
                continue;
            }

            var attributes = new List<KeyValuePair<string, string?>>();
            foreach (var (measure, value) in values)
            {
                attributes.AddRange(ParagraphSpacing.Changes(element, measure, value));
            }

            // A target whose values are already in place adds nothing to the edit.
            if (attributes.Count > 0)
            {
                changes.Add((target, attributes));
            }
        }

        if (changes.Count == 0)
        {
            // Nothing is written, so the ruler and panel are rebuilt from the document and show
            // its values again, not the requested ones.
            RefreshParagraph();
            if (refused > 0)
            {
                StatusText = "Cannot change the indent: it is not a plain length, such as a " +
                    "binding. Change it in the source view.";
            }

            return Task.CompletedTask;
        }

        // Here at least one change exists, so targets is not empty. The selection stays on the
        // selected node when there is one.
        var primary = SelectedOutlineNode?.Position ?? targets[0];
        return EditAsync(() => editor.SetAttributesOf(label, changes) is { } result
            ? result with { Selection = primary }
            : null);
    }

    /// <summary>The indent markers of the ruler for the selected paragraph, placed on its first box.
    /// Null when no single indentable, unlocked paragraph is selected.</summary>
    public IndentMarks? RulerIndents()
    {
        if (editor is null || SelectedOutlineNode is not { } node || sourceMap is null ||
            editor.ElementAt(node.Position) is not { } element ||
            !ParagraphSpacing.CanIndent(element) || IsLocked(node.Position))
        {
            return null;
        }

        // The place is the box the indents press against; its first page.
        if (sourceMap.Locate(node.Position) is not { Count: >= 1 } boxes)
        {
            return null;
        }

        // Only the first box is used, so a paragraph split over pages shows its indents on the
        // first page.
        var box = boxes[0];
        var hasFirstLine = ParagraphSpacing.Supports(element, ParagraphMeasure.FirstLine);
        var first = hasFirstLine
            ? ParagraphSpacing.ReadPoints(element, ParagraphMeasure.FirstLine)
            : 0;

        // A run that stays on its line sits at the insertion point; it has no indent of its own to show.
        if (first > 0 && ParagraphSpacing.StaysFlush(element))
        {
            first = 0;
        }

        // An indent that does not read as a length counts as zero.
        var left = TryIndent(element, ParagraphMeasure.LeftIndent, out var leftValue) ? leftValue : 0;
        var right = TryIndent(element, ParagraphMeasure.RightIndent, out var rightValue) ? rightValue : 0;

        // The box edge already includes the left indent, and a negative first line hangs left of
        // it. With box.X 72 and first -18, the left marker sits at 90 and the first line marker at
        // 72; with first +18 they sit at 72 and 90. Left 36 gives a Base of 36.
        return new IndentMarks(
            box.PageNumber,
            box.X + Math.Max(0, -first),
            box.X + box.Width,
            hasFirstLine ? box.X + Math.Max(0, first) : double.NaN)
        {
            Base = box.X - left,
            RightIndent = right,
        };
    }

    private void RefreshParagraph()
    {
        Canvas.IndentMarks = RulerIndents();
        CanIndent = CanIndentSelection();
        var targets = IndentTargets();
        if (targets.Count == 0)
        {
            Paragraph.Show(null);
            return;
        }

        // A common value is shown only when every target spells it alike; one that does not is shown
        // empty and names the difference.
        var values = new Dictionary<ParagraphMeasure, string?>();
        var differing = new HashSet<ParagraphMeasure>();
        foreach (var measure in Enum.GetValues<ParagraphMeasure>())
        {
            if (measure == ParagraphMeasure.FirstLine && !targets.All(t => TextFormat.CanFormat(t.Element)))
            {
                continue;   // an element that takes no text format has no first line
            }

            // A measure that some target cannot take is left out of values, not shown as empty.
            if (!targets.All(t => ParagraphSpacing.Supports(t.Element, measure)))
            {
                continue;
            }

            // Spellings are compared as written: "1cm" and "10mm" differ. An unset value (null) is
            // a spelling too.
            var spellings = targets.Select(t => ParagraphSpacing.Read(t.Element, measure)).Distinct().ToList();
            values[measure] = spellings.Count == 1 ? spellings[0] : null;
            if (spellings.Count > 1)
            {
                differing.Add(measure);
            }
        }

        // FirstLineFlush holds only when the first line is shown and every target both stays flush
        // and sets a first line.
        Paragraph.Show(new ParagraphState(targets.Select(t => t.Position).ToList(), values, differing, Canvas.Unit)
        {
            FirstLineFlush = values.ContainsKey(ParagraphMeasure.FirstLine) &&
                targets.All(t => ParagraphSpacing.StaysFlush(t.Element) && FirstLineSet(t.Element)),
        });
    }

    /// <summary>The attribute name of every paragraph spacing measure the panel shows, for the menu of
    /// element attributes' "Reset" commands: a reset clears a shown spacing the same way editing its
    /// box does.</summary>
    internal List<string> ParagraphAttributes()
    {
        var names = new List<string>();
        if (!Paragraph.HasParagraph)
        {
            return names;
        }

        foreach (var measure in Enum.GetValues<ParagraphMeasure>())
        {
            // Both indents are always listed; the first line and the spaces only when the panel
            // shows them.
            if (measure switch { ParagraphMeasure.FirstLine => Paragraph.HasFirstLine, ParagraphMeasure.SpaceBefore or ParagraphMeasure.SpaceAfter => Paragraph.HasSpace, _ => true })
            {
                names.Add(ParagraphSpacing.AttributeName(measure));
            }
        }

        return names;
    }

    private void InitializeParagraph()
    {
        Canvas.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CanvasViewModel.Unit))
            {
                // Shown values are formatted in the canvas unit, so a unit change formats them
                // again.
                RefreshParagraph();
            }
        };

        Canvas.IndentChangeRequested += async (_, e) =>
        {
            // The handler is async void: an exception left uncaught would be raised on the
            // synchronization context, not to the canvas.
            try
            {
                await SetIndentFromRulerAsync(e.Marker, e.Points).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Notify(ToastKind.Error, "The indent could not be changed: " + ex.Message);
            }
        };
    }

    private static string MeasureName(ParagraphMeasure measure) => measure switch
    {
        ParagraphMeasure.LeftIndent => "left indent",
        ParagraphMeasure.RightIndent => "right indent",
        ParagraphMeasure.FirstLine => "first line indent",
        ParagraphMeasure.SpaceBefore => "space before",
        _ => "space after",
    };

    /// <summary>The pictures the selection may show: the embedded pictures first, then the files of
    /// the document's folder, at most 200 in all.</summary>
    public async Task<IReadOnlyList<PictureChoice>> PictureChoicesAsync(CancellationToken cancellationToken = default)
    {
        // The folder gets what remains of 200. When the embedded pictures reach 200, the limit is
        // zero or less and no folder is listed.
        var embedded = EmbeddedPictureChoices();
        var folder = await FolderPictureChoicesAsync(200 - embedded.Count, cancellationToken)
            .ConfigureAwait(true);
        return [.. embedded, .. folder];
    }

    /// <summary>The embedded pictures of the template: synchronous, for menus that open with a single
    /// click.</summary>
    public IReadOnlyList<PictureChoice> EmbeddedPictureChoices() =>
        ForSelection(PictureCatalogue.Embedded(editor?.Document.Root));

    /// <summary>The picture files in the document's folder, at most the given number: asynchronous
    /// and cancellable, so a slow share stalls nothing.</summary>
    public async Task<IReadOnlyList<PictureChoice>> FolderPictureChoicesAsync(
        int limit = 200, CancellationToken cancellationToken = default)
    {
        // A limit of zero or less returns at once, without touching the folder.
        if (Assets is not { } assets || CurrentFile?.Folder is not { } folder || limit <= 0)
        {
            return [];
        }

        IReadOnlyList<string> files;
        try
        {
            files = await assets.ListPictureFilesAsync(folder, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot list the folder \"assets\": " + ex.Message;
            return [];
        }

        var folderChoices = new List<PictureChoice>();
        // The limit is taken before the svg filter, so an svg selection may get fewer than the
        // limit.
        foreach (var path in files.Take(limit))
        {
            folderChoices.Add(new PictureChoice(
                System.IO.Path.GetFileName(path), path, PictureOrigin.AssetsFolder, null));
        }

        return ForSelection(folderChoices);
    }

    /// <summary>The raw bytes of a picture: the embedded bytes of a picture already read, the file's
    /// otherwise. An empty result says the file is gone, a too large picture that it is not shown.</summary>
    public async Task<PictureBytes> ReadPictureAsync(
        PictureChoice choice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choice);

        // Bytes already carried by the choice are used whatever its origin.
        if (choice.Content is { } bytes)
        {
            return new PictureBytes(bytes, IsTooLarge: false);
        }

        // Only a folder picture can be read from the store. Any other origin without bytes reads
        // as gone.
        if (choice.Origin != PictureOrigin.AssetsFolder || Assets is not { } store ||
            CurrentFile?.Folder is not { } folder)
        {
            return new PictureBytes(null, IsTooLarge: false);
        }

        // A picture already used is served from memory; the folder guards against the cache of
        // another document.
        if (folder == assetsFolder && assets.TryGetValue(choice.Source, out var cached))
        {
            return new PictureBytes(cached, IsTooLarge: false);
        }

        try
        {
            // A file too large to show is not read only for that.
            if (await store.SizeAsync(folder, choice.Source, cancellationToken).ConfigureAwait(true)
                    is > 16L * 1024 * 1024)
            {
                return new PictureBytes(null, IsTooLarge: true);
            }

            var content = await store.ReadAsync(folder, choice.Source, cancellationToken)
                .ConfigureAwait(true);
            // The length is checked again after reading, since the size check may have passed
            // without a size. The limit is 16 MiB, 16,777,216 bytes.
            return content is not null && content.Length > 16 * 1024 * 1024
                ? new PictureBytes(null, IsTooLarge: true)
                : new PictureBytes(content, IsTooLarge: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read gives the same empty result as a missing one.
            // Cancellation still propagates.
            return new PictureBytes(null, IsTooLarge: false);
        }
    }

    /// <summary>An svg element takes only vector pictures; any other selection is offered them all.</summary>
    private IReadOnlyList<PictureChoice> ForSelection(IReadOnlyList<PictureChoice> pictures)
    {
        var element = SelectedElement();
        // The name is compared exactly, so only a lower-case "svg" is filtered.
        if (element is null || element.LocalName != "svg")
        {
            return pictures;
        }

        return pictures.Where(p => p.IsSvg).ToList();
    }

    /// <summary>Asks the window to show the picture picker.</summary>
    public event EventHandler? PicturePickerRequested;

    [RelayCommand(CanExecute = nameof(IsImageSelected))]
    private void ChoosePicture() => PicturePickerRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Whether the selected picture's source is a file beside the template, in the assets folder.</summary>
    public bool IsPictureExternal => SelectedOutlineNode is { } node
        && editor?.ElementAt(node.Position)?.GetAttribute("src") is { Length: > 0 } src && IsRelativePath(src);

    /// <summary>Replaces the selected image's picture with a chosen one: its "src" becomes the
    /// picture's source. A picture of the folder is kept in memory with its bytes.</summary>
    [RelayCommand(CanExecute = nameof(IsImageSelected))]
    private async Task UsePictureAsync(PictureChoice? choice)
    {
        if (choice is null || SelectedOutlineNode is not { } node ||
            editor?.ElementAt(node.Position) is not { } element)
        {
            return;
        }

        // An unchanged source makes no edit.
        if (element.GetAttribute("src") == choice.Source)
        {
            StatusText = "The picture shows " + choice.Name + " already.";
            return;
        }

        // Only folder pictures whose bytes were read are kept, and they are stored before the edit
        // is made.
        if (choice.Origin == PictureOrigin.AssetsFolder && choice.Content is { } bytes &&
            CurrentFile?.Folder is { } folder)
        {
            // The cache holds one folder's pictures at a time: a new folder clears it.
            if (folder != assetsFolder)
            {
                assets.Clear();
                assetsFolder = folder;
            }

            assets[choice.Source] = bytes;
        }

        await SetPropertiesAsync(node.Position, "Use picture " + choice.Name,
            [new KeyValuePair<string, string?>("src", choice.Source)]).ConfigureAwait(true);
        StatusText = "The picture shows " + choice.Name + " now.";
    }

    /// <summary>Where the selected place sits on the page, and the ways to move it.</summary>
    public PlacementViewModel Placement { get; }

    /// <summary>The property the Properties table is to scroll to; null for none.</summary>
    public string? PropertiesFocus { get; private set; }


    /// <summary>Whether the selected element of the open document has a place of its own that a
    /// position can set.</summary>
    public bool CanPositionSelection =>
        !HasMultipleSelection && SelectedOutlineNode is { } node &&
        editor?.CanSetPosition(node.Position) is true && !IsLocked(node.Position);

    /// <summary>The mode the selected place is positioned by, null when it has no place of its own.</summary>
    public PositionMode? SelectedPositionMode =>
        SelectedOutlineNode is { } node ? editor?.PositionModeOf(node.Position) : null;

    /// <summary>The text wrapping of the selected place; null when it has no place of its own.</summary>
    public TextWrapMode? SelectedTextWrap =>
        SelectedOutlineNode is { } node ? editor?.TextWrapOf(node.Position) : null;

    /// <summary>Whether the element is placed as a letter zone.</summary>
    public bool IsZonePlaced(SourcePosition element) =>
        editor?.ElementAt(element) is { } e && LetterZones.ZoneOf(e) is not null;

    /// <summary>The letter zone an element is placed as; null when it is not.</summary>
    public LetterZoneBox? ZoneOf(SourcePosition element) =>
        editor?.ElementAt(element) is not { } e ? null : LetterZones.ZoneOf(e);

    /// <summary>Whether a drag may carry the place: a movable one, or a letter zone.</summary>
    public bool CanDragPlaced(SourcePosition element) => IsMovablePlace(element) || IsZonePlaced(element);
}
