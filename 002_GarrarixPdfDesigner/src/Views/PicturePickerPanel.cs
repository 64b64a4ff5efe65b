using System.Text;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>The list behind the Insert menu's Picture button: what the document already shows, then one Add… to add a file.</summary>
public sealed partial class PicturePickerPanel : StackPanel, IDisposable
{
    /// <summary>The height of the scrolling area that holds the tiles.</summary>
    public const double TileAreaHeight = 320;

    /// <summary>The height of a tile's picture.</summary>
    private const double PictureHeight = 72;

    /// <summary>The layout each SVG thumbnail is drawn through.</summary>
    private static readonly TemplatePreview SvgPreview = new();

    /// <summary>One SVG thumbnail layout at a time.</summary>
    private static readonly SemaphoreSlim SvgGate = new(1, 1);

    /// <summary>How many listed files are being read at once.</summary>
    private static readonly SemaphoreSlim Reads = new(2, 2);

    /// <summary>The panel that is open right now, if any.</summary>
    private static PicturePickerPanel? open;

    private readonly WrapPanel tiles = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    private readonly TextBlock empty = new()
    {
        Classes = { "pickerEmpty" },
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(24, 0),
        IsVisible = false,
    };

    /// <summary>Built once per entry: the tiles are rebuilt on every filter change, the bytes and the decode are not.</summary>
    private readonly Dictionary<string, Task<Thumbnail>> thumbnails = new(StringComparer.Ordinal);

    private readonly CancellationTokenSource closing = new();

    /// <summary>Captured off <see cref="closing"/> once, never again: asking it afterwards would read a disposed source on every settled read.</summary>
    private readonly CancellationToken closingToken;

    /// <summary>The button under the tiles that adds a picture from a file.</summary>
    private Button AddButton { get; }

    private IReadOnlyList<PictureChoice>? pictures;
    private string? current;
    private bool listing;
    private Flyout? host;

    /// <summary>What comes back from reading one entry: what it drew (or failed to), and the bytes it was drawn from.</summary>
    /// <param name="Bitmap">The decoded thumbnail.</param>
    /// <param name="Scene">The drawn SVG thumbnail.</param>
    /// <param name="Content">The bytes the decode was of — and the choice's own when it listed none.</param>
    /// <param name="Problem">What to say in the tile's place when there is no bitmap.</param>
    /// <param name="CanUse">Whether the picture can still be picked.</param>
    private sealed record Thumbnail(Bitmap? Bitmap, PageScene? Scene, byte[]? Content, string Problem, bool CanUse);

    public PicturePickerPanel()
    {
        closingToken = closing.Token;
        Spacing = 8;
        Width = 340;

        Children.Add(new TextBlock { Classes = { "panelTitle" }, Text = "Pictures" });

        SearchBox = new()
        {
            Watermark = "Search the pictures",
        };
        AutomationProperties.SetName(SearchBox, "Search the pictures");

        SearchBox.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                Show();
            }
        };

        SearchBox.KeyDown += OnSearchKeyDown;
        Children.Add(SearchBox);

        KeyboardNavigation.SetTabNavigation(tiles, KeyboardNavigationMode.Contained);
        tiles.KeyDown += OnTilesKeyDown;
        AutomationProperties.SetName(tiles, "Pictures");

        Children.Add(new Panel
        {
            Height = TileAreaHeight,
            Children =
            {
                new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = tiles },
                empty,
            },
        });

        AddButton = new()
        {
            Classes = { "tool" },
            Content = "Add…",
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        AutomationProperties.SetName(AddButton, "Add a picture from a file");
        ToolTip.SetTip(AddButton, "Picks a picture file and stores it as Insert > Picture does: embedded, or in the folder \"assets\" when you chose that.");
        AddButton.Click += (_, _) => AddRequested?.Invoke(this, EventArgs.Empty);
        Children.Add(AddButton);
    }

    /// <summary>A picture was chosen.</summary>
    public event EventHandler<PictureChoice>? Picked;

    /// <summary>Add… was clicked.</summary>
    public event EventHandler? AddRequested;

    /// <summary>The search input, under its panel title.</summary>
    public TextBox SearchBox { get; }

    /// <summary>The tiles in the wrap panel right now, the current search's matches.</summary>
    public IEnumerable<Button> Tiles => tiles.Children.OfType<Button>();

    /// <summary>What the empty state says, or nothing while there are matches on show.</summary>
    public string EmptyText => empty.IsVisible ? empty.Text ?? string.Empty : string.Empty;

    /// <summary>Reads the bytes of a picture that was listed without any.</summary>
    public Func<PictureChoice, CancellationToken, Task<PictureBytes>>? Reader { get; set; }

    /// <summary>Whether the panel is still open.</summary>
    public bool IsOpen { get; private set; } = true;

    /// <summary>Whether the folder's pictures are still being looked for, so an empty list says that instead of nothing they have found.</summary>
    public bool IsListing
    {
        get => listing;
        set
        {
            listing = value;
            Show();
        }
    }

    /// <summary>Cancelled with the panel.</summary>
    public CancellationToken Closing => closingToken;

    /// <summary>Opens the picker for the model's document at <paramref name="anchor"/>, or hands back the one already open.</summary>
    public static PicturePickerPanel Open(Control anchor, MainViewModel model, PlacementMode placement = PlacementMode.BottomEdgeAlignedRight)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(model);

        if (open is { IsOpen: true })
        {
            return open;
        }

        var currentSource = model.SelectedOutlineNode is { } selected ? model.AttributeOf(selected.Position, "src") : null;
        var chosen = model.EmbeddedPictureChoices();
        var panel = ShowAt(anchor, chosen, currentSource, choice => _ = model.UsePictureCommand.ExecuteAsync(choice), () => _ = model.ReplacePictureCommand.ExecuteAsync(null), placement);
        panel.Reader = model.ReadPictureAsync;
        open = panel;

        _ = panel.ListFilesAsync(model, 200 - chosen.Count);
        return panel;
    }

    /// <summary>Opens the list at <paramref name="anchor"/> without a model.</summary>
    /// <param name="choices">What the document already shows, before the panel's own reading of the folder adds to it.</param>
    /// <param name="currentSource">The source to mark as the current picture, or nothing.</param>
    /// <param name="picked">A picture was chosen.</param>
    /// <param name="add">Add… was clicked.</param>
    public static PicturePickerPanel ShowAt(Control anchor, IReadOnlyList<PictureChoice> choices, string? currentSource, Action<PictureChoice> picked, Action add, PlacementMode placement = PlacementMode.BottomEdgeAlignedRight)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentNullException.ThrowIfNull(picked);
        ArgumentNullException.ThrowIfNull(add);

        var panel = new PicturePickerPanel();
        panel.Start(choices, currentSource);

        var flyout = new Flyout { Content = panel, Placement = placement };
        panel.host = flyout;

        panel.Picked += (_, choice) =>
        {
            flyout.Hide();
            picked(choice);
        };

        panel.AddRequested += (_, _) =>
        {
            flyout.Hide();
            add();
        };

        flyout.Opened += (_, _) => panel.SearchBox.Focus();
        flyout.Closed += (_, _) => panel.Close();
        flyout.ShowAt(anchor);

        return panel;
    }

    /// <summary>Puts the first look at the document's own pictures on show, before the panel's reading of the folder adds to it.</summary>
    /// <param name="choices">What the document already shows.</param>
    /// <param name="currentSource">The source to mark as the current picture, or nothing.</param>
    public void Start(IReadOnlyList<PictureChoice> choices, string? currentSource)
    {
        ArgumentNullException.ThrowIfNull(choices);

        pictures = choices;
        current = currentSource;

        Show();
    }

    /// <summary>Adds pictures the panel found after opening, keeping what is already on show.</summary>
    /// <param name="more">The new choices, in the order they should appear.</param>
    public void Append(IReadOnlyList<PictureChoice> more)
    {
        ArgumentNullException.ThrowIfNull(more);
        if (more.Count == 0)
        {
            return;
        }

        pictures = [.. pictures ?? [], .. more];
        Show();
    }

    /// <summary>Cancels the reading behind the thumbnails, and forgets what it has read.</summary>
    /// <remarks>
    /// Each decoded thumbnail holds unmanaged image memory, so every bitmap is disposed once its read has
    /// completed.
    /// </remarks>
    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }

        IsOpen = false;

        closing.Cancel();
        closing.Dispose();

        foreach (var job in thumbnails.Values)
        {
            _ = job.ContinueWith(task => task.Result.Bitmap?.Dispose(), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }

        thumbnails.Clear();

        if (open == this)
        {
            open = null;
        }

        host?.Hide();
    }

    /// <summary>Disposing is closing.</summary>
    public void Dispose() => Close();

    /// <summary>Decodes one picture's bytes into a thumbnail bitmap, off the UI thread where there is one to leave.</summary>
    /// <param name="content">The bytes of one picture the Designer has already got.</param>
    /// <returns>A thumbnail, or <see langword="null"/> when the bytes are empty, an SVG, or not a bitmap that can be decoded.</returns>
    public static async Task<Bitmap?> DecodeThumbnailAsync(byte[] content)
    {
        if (content is not { Length: > 0 } || ImageImport.LooksLikeSvg(content))
        {
            return null;
        }

        if (OperatingSystem.IsBrowser())
        {
            await Task.Yield();
            return DecodeToWidth(content);
        }

        return await Task.Run(() => DecodeToWidth(content)).ConfigureAwait(false);
    }

    internal static Bitmap? DecodeToWidth(byte[] content)
    {
        try
        {
            using var stream = new MemoryStream(content, false);
            return Bitmap.DecodeToWidth(stream, 96);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or NotSupportedException or IOException or OutOfMemoryException or NullReferenceException)
        {
            return null;
        }
    }

    /// <summary>Lays out one SVG entry in a small template of its own, and hands back its scene.</summary>
    /// <param name="svg">The bytes of one inline or listed <c>.svg</c>.</param>
    /// <returns>The drawing, or <see langword="null"/> when it has no page or the layout reports an error.</returns>
    public static async Task<PageScene?> RenderSvgThumbnailAsync(byte[] svg, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(svg);

        var document = $"data:image/svg+xml;base64,{Convert.ToBase64String(svg)}";
        var source = $"""<document xmlns="urn:garrarix:pdf:template:1"><master size="96pt 72pt" margin="0"/><flow><svg src="{document}" width="96pt" height="72pt" fit="contain"/></flow></document>""";

        await SvgGate.WaitAsync(cancellationToken).ConfigureAwait(true);
        try
        {
            var result = await SvgPreview.RenderAsync(new(Encoding.UTF8.GetBytes(source), "thumbnail.axt"), cancellationToken).ConfigureAwait(true);
            return result.Pages.Count > 0 && !result.Problems.Any(problem => problem.Severity == PreviewSeverity.Error) ? result.Pages[0] : null;
        }
        catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
        {
            return null;
        }
        finally
        {
            SvgGate.Release();
        }
    }

    /// <summary>Adds the pictures in the document's folder, at most <paramref name="limit"/> of them, once they are listed.</summary>
    private async Task ListFilesAsync(MainViewModel model, int limit)
    {
        if (model.Assets is null || model.CurrentFile?.Folder is not { } folder || limit <= 0)
        {
            return;
        }

        IsListing = true;
        try
        {
            var files = await model.FolderPictureChoicesAsync(limit, Closing).ConfigureAwait(true);
            if (IsOpen)
            {
                Append(files);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsListing = false;
        }
    }

    /// <summary>Rebuilds the tiles from the current picture list filtered by the search text.</summary>
    private void Show()
    {
        tiles.Children.Clear();

        var matches = PictureCatalogue.Filter(pictures ?? [], SearchBox.Text);

        foreach (var picture in matches)
        {
            tiles.Children.Add(Tile(picture));
        }

        empty.Text = (pictures?.Count ?? 0) == 0
            ? listing ? "Looking for pictures in the folder \"assets\"…" : "The template has no pictures yet. Click Add… to pick a file."
            : $"No picture matches \"{(SearchBox.Text ?? string.Empty).Trim()}\".";

        empty.IsVisible = matches.Count == 0;
    }

    /// <summary>One tile. Its bitmap arrives after the first paint: reading the bytes and decoding never block opening the list.</summary>
    private Button Tile(PictureChoice picture)
    {
        var thumbnail = new PictureThumbnail { Width = 96, Height = PictureHeight };
        var card = new PictureCard(picture.IsSvg ? "SVG drawing" : string.Empty);

        var name = new TextBlock
        {
            Text = picture.Name,
            Width = 96,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            FontSize = 11,
        };

        var chosen = picture.Source == current;

        var tile = new Button
        {
            Classes = { "tool", "pictureTile" },
            Margin = new(0, 0, 6, 6),
            Padding = new(4),
            Content = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new Panel
                    {
                        Height = PictureHeight,
                        Children = { card, thumbnail },
                    },
                    name,
                },
            },
            Tag = picture,
        };

        tile.Classes.Set("checked", chosen);
        AutomationProperties.SetName(tile, picture.Name);
        if (chosen)
        {
            AutomationProperties.SetItemStatus(tile, "The current picture");
        }

        ToolTip.SetTip(tile, picture.Tip);
        tile.Click += (_, _) => Pick(tile);
        _ = LoadAsync(tile, thumbnail, card, picture);

        return tile;
    }

    /// <summary>Hands the tile's current choice over, once; a disabled tile has nothing to hand.</summary>
    private void Pick(Button tile)
    {
        if (tile.Tag is PictureChoice picture && tile.IsEnabled)
        {
            Picked?.Invoke(this, picture);
        }
    }

    /// <summary>Reads and decodes one tile's picture, and shows what came of it on the tile.</summary>
    private async Task LoadAsync(Button tile, PictureThumbnail thumbnail, PictureCard card, PictureChoice picture)
    {
        if (!thumbnails.TryGetValue(picture.Source, out var job))
        {
            job = MakeThumbnailAsync(picture, Closing);
            thumbnails[picture.Source] = job;
        }

        Thumbnail result;
        try
        {
            result = await job.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return; // The picker went away while its reading was still going.
        }

        Dispatcher.UIThread.VerifyAccess();

        if (!IsOpen)
        {
            return;
        }

        // A listed file's bytes become the choice's, so a click hands them on with it.
        if (result.Content is { } content)
        {
            tile.Tag = picture with { Content = content };
        }

        if (result.Bitmap is { } image)
        {
            thumbnail.Bitmap = image;
            card.IsVisible = false;
        }
        else if (result.Scene is { } drawing)
        {
            thumbnail.Scene = drawing;
            card.IsVisible = false;
        }
        else
        {
            card.Text = result.Problem;
        }

        if (!result.CanUse)
        {
            tile.IsEnabled = false;
            ToolTip.SetTip(tile, $"{picture.Name} · {result.Problem}. The Designer cannot use it.");
            ToolTip.SetShowOnDisabled(tile, true);
        }
    }

    /// <summary>Gets one picture's bytes, from the choice or through <see cref="Reader"/>, and draws its thumbnail.</summary>
    private async Task<Thumbnail> MakeThumbnailAsync(PictureChoice picture, CancellationToken cancellationToken)
    {
        PictureBytes chosen;
        if (picture.Content is { } listed)
        {
            chosen = new(listed, false);
        }
        else if (Reader is { } reader)
        {
            await Reads.WaitAsync(cancellationToken).ConfigureAwait(true);
            try
            {
                chosen = await reader(picture, cancellationToken).ConfigureAwait(true);
            }
            finally
            {
                Reads.Release();
            }
        }
        else
        {
            chosen = new(null, false);
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (chosen.IsTooLarge)
        {
            return new(null, null, null, "Too large for a preview", true);
        }
        if (chosen.Content is not { } bytes)
        {
            return new(null, null, null, "Cannot read the file", false);
        }

        if (ImageImport.LooksLikeSvg(bytes))
        {
            var drawing = await RenderSvgThumbnailAsync(bytes, cancellationToken).ConfigureAwait(true);
            return drawing is { } ? new(null, drawing, bytes, string.Empty, true) : new(null, null, bytes, "Cannot draw this SVG", false);
        }

        return await DecodeThumbnailAsync(bytes).ConfigureAwait(true) is { } image ? new(image, null, bytes, string.Empty, true) : new(null, null, bytes, "Not a picture the Designer can read", false);
    }

    /// <summary>Enter picks the only enabled match; Down moves into the tiles.</summary>
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        var tiles = Tiles.Where(tile => tile.IsEnabled).ToList();

        if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None && tiles.Count == 1)
        {
            Pick(tiles[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Down && e.KeyModifiers == KeyModifiers.None && tiles.Count > 0)
        {
            // The current picture first if it is among them.
            (tiles.FirstOrDefault(tile => tile.Classes.Contains("checked")) ?? tiles[0]).Focus(NavigationMethod.Directional);
            e.Handled = true;
        }
    }

    /// <summary>The four arrows move between the tiles: one step across, one row off (holding the column), from anywhere inside a tile.</summary>
    private void OnTilesKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyModifiers != KeyModifiers.None || e.Source is not Visual source)
        {
            return;
        }

        var all = Tiles.ToList();
        var index = all.FindIndex(tile => tile == source || tile.IsVisualAncestorOf(source));

        if (index < 0)
        {
            return;
        }

        var columns = Math.Max(1, (int)(tiles.Bounds.Width / Math.Max(1, all[index].Bounds.Width + all[index].Margin.Right)));

        var target = e.Key switch
        {
            Key.Left => index - 1,
            Key.Right => index + 1,
            Key.Up => index - columns,
            Key.Down => index + columns,
            Key.Home => 0,
            Key.End => all.Count - 1,
            _ => int.MinValue,
        };

        if (target == int.MinValue)
        {
            return;
        }

        e.Handled = true;

        // Up from the first row goes back to the search box.
        if (target < 0 && e.Key == Key.Up)
        {
            SearchBox.Focus(NavigationMethod.Directional);
            return;
        }

        all[Math.Clamp(target, 0, all.Count - 1)].Focus(NavigationMethod.Directional);
    }

    /// <summary>What a tile shows until its picture is drawn: an icon and a short note.</summary>
    private sealed class PictureCard : Border
    {
        private readonly TextBlock note;

        public PictureCard(string text)
        {
            Classes.Add("pictureCard");

            note = new TextBlock
            {
                Classes = { "pictureCardNote" },
                Text = text,
                IsVisible = text.Length > 0,
            };

            var icon = new PathIcon { Width = 18, Height = 18 };
            if (Application.Current?.TryFindResource("IconGroupImages", out var resource) == true && resource is Geometry geometry)
            {
                icon.Data = geometry;
            }

            Child = new StackPanel
            {
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { icon, note },
            };
        }

        /// <summary>The note under the icon; an empty one hides it.</summary>
        public string Text
        {
            get => note.Text ?? string.Empty;
            set
            {
                note.Text = value;
                note.IsVisible = value.Length > 0;
            }
        }
    }
}
