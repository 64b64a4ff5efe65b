using System.Collections.ObjectModel;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The pages panel: the laid-out pages, the zoom and the page in view, the rulers with their
/// unit and zero point, the guides, and what the pointer does on a page. The main view model
/// fills it after each layout and listens to what the user does on it.
/// </summary>
public sealed partial class CanvasViewModel : ObservableObject
{
    /// <summary>Screen pixels per PDF point at 100 %.</summary>
    public const double PixelsPerPoint = 96d / 72d;

    /// <summary>The zoom steps of Zoom in and Zoom out, in percent.</summary>
    public static IReadOnlyList<double> ZoomSteps { get; } = [25, 33, 50, 67, 75, 90, 100, 110, 125, 150, 175, 200, 250, 300, 400];

    /// <summary>The units' abbreviations, in the order of <see cref="MeasureUnit"/>.</summary>
    public static IReadOnlyList<string> UnitChoices { get; } = ["mm", "cm", "in", "pt"];

    /// <summary>A length in points, in a unit.</summary>
    public static double FromPoints(double points, MeasureUnit unit) => unit switch
    {
        MeasureUnit.Millimetre => points * 25.4 / 72,
        MeasureUnit.Centimetre => points * 2.54 / 72,
        MeasureUnit.Inch => points / 72,
        _ => points,
    };

    private Guide? pickedUp;
    private Func<PageScene, MasterOverlay?>? masterOverlay;
    private IReadOnlyList<PageBox> highlights = [];
    private int handles;
    private IReadOnlyList<ProblemBadge> badges = [];
    private PageBox? tableAddCell;

    /// <summary>The pages as laid out last.</summary>
    public ObservableCollection<PageViewModel> Pages { get; } = [];

    /// <summary>Whether there is a page to show.</summary>
    public bool HasPages => Pages.Count > 0;

    /// <summary>Whether a document is shown: it has pages.</summary>
    public bool IsDocument => HasPages;

    /// <summary>How many pages there are.</summary>
    public int PageCount => Pages.Count;

    /// <summary>The number of the page in view, from 1; 0 without pages.</summary>
    [ObservableProperty]
    public partial int VisiblePage { get; private set; }

    /// <summary>The page the rulers measure: the one in view.</summary>
    public PageViewModel? RulerPage => VisiblePage >= 1 && VisiblePage <= Pages.Count ? Pages[VisiblePage - 1] : Pages.FirstOrDefault();

    /// <summary>The page number the status bar names.</summary>
    public int CurrentPage => VisiblePage;

    /// <summary>Whether the page number box is being typed in, so the page in view does not overwrite it.</summary>
    [ObservableProperty]
    public partial bool IsEditingPageInput { get; set; }

    /// <summary>How the zoom is chosen: to fit the page, to fit its width, or a percentage.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FitWidth))]
    public partial ZoomMode Mode { get; set; } = ZoomMode.FitWidth;

    /// <summary>The zoom in percent, when <see cref="Mode"/> is a percentage; else the last one fitted.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Zoom))]
    public partial double ZoomPercent { get; set; } = 100;

    /// <summary>Whether the zoom follows the width of the panel.</summary>
    public bool FitWidth
    {
        get => Mode == ZoomMode.FitWidth;
        set => Mode = value ? ZoomMode.FitWidth : Mode == ZoomMode.FitWidth ? ZoomMode.Percent : Mode;
    }

    /// <summary>The zoom as a fraction: 1 is 100 %. Setting it switches to a percentage.</summary>
    public double Zoom
    {
        get => ZoomPercent / 100;
        set
        {
            Mode = ZoomMode.Percent;
            ZoomPercent = Math.Clamp(value * 100, ZoomSteps[0], ZoomSteps[^1]);
        }
    }

    /// <summary>Whether a zoom change is shown at once rather than animated.</summary>
    public bool ZoomsImmediately { get; set; }

    /// <summary>Screen pixels per PDF point: what the pages are drawn at.</summary>
    [ObservableProperty]
    public partial double Scale { get; private set; } = PixelsPerPoint;

    /// <summary>Where the pages are scrolled to.</summary>
    [ObservableProperty]
    public partial Vector ScrollOffset { get; set; }

    /// <summary>The room the pages have on screen; the fitted zooms follow it.</summary>
    [ObservableProperty]
    public partial Size Viewport { get; set; }

    /// <summary>The unit the rulers and the status bar measure in.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnitText))]
    public partial MeasureUnit Unit { get; set; } = MeasureUnit.Millimetre;

    /// <summary>The unit's abbreviation; setting one picks its unit.</summary>
    public string UnitText
    {
        get => UnitChoices[(int)Unit];
        set
        {
            int index = UnitChoices.ToList().IndexOf(value);
            if (index >= 0)
            {
                Unit = (MeasureUnit)index;
            }
        }
    }

    [ObservableProperty]
    public partial bool ShowRulers { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowGuides { get; set; } = true;

    [ObservableProperty]
    public partial bool SnapToGuides { get; set; } = true;

    /// <summary>Snaps a box being placed or resized on a page to the guides (while
    /// <see cref="SnapToGuides"/> is on), the page's centres and the edges and centres of the other
    /// blocks, within <see cref="Snapping.Distance"/> screen pixels; returns the lines to draw.</summary>
    public (PageBox Box, IReadOnlyList<SmartGuideLine> Lines) SnapSmart(PageBox box, int handle,
        IReadOnlyList<PageBox> neighbours, double pageWidth, double pageHeight) =>
        SmartGuides.Snap(box, handle, SnapToGuides ? Guides : [], neighbours, pageWidth, pageHeight,
            Snapping.Distance / Math.Max(Scale, double.Epsilon));

    [ObservableProperty]
    public partial bool ShowMargins { get; set; } = true;

    /// <summary>The guides of the document, in points from the page's top-left corner.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<Guide> Guides { get; private set; } = [];

    /// <summary>The guide being dragged out of a ruler, until it drops.</summary>
    [ObservableProperty]
    public partial Guide? GuidePreview { get; set; }

    /// <summary>The rulers' zero point, in points from the page's top-left corner.</summary>
    [ObservableProperty]
    public partial double OriginX { get; private set; }

    [ObservableProperty]
    public partial double OriginY { get; private set; }

    /// <summary>The indent markers of the ruler for the selected paragraph.</summary>
    [ObservableProperty]
    public partial IndentMarks? IndentMarks { get; set; }

    /// <summary>Where the pointer is on a page, in points; NaN off the pages.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PointerText))]
    public partial double PointerX { get; private set; } = double.NaN;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PointerText))]
    public partial double PointerY { get; private set; } = double.NaN;

    [ObservableProperty]
    public partial int PointerPage { get; private set; }

    /// <summary>The pointer's place in the ruler's unit, from the zero point.</summary>
    public string PointerText => double.IsNaN(PointerX) ? string.Empty
        : string.Create(System.Globalization.CultureInfo.CurrentCulture,
            $"{FromPoints(PointerX - OriginX, Unit):0.#} × {FromPoints(PointerY - OriginY, Unit):0.#} {UnitText}");

    /// <summary>What a drag on the page or the rulers reports, or null.</summary>
    [ObservableProperty]
    public partial string? DragStatus { get; private set; }

    /// <summary>The text being edited on the page, or null.</summary>
    [ObservableProperty]
    public partial InlineTextEdit? TextEdit { get; set; }

    /// <summary>The field list shown while typing a field on the page.</summary>
    public FieldCompletionViewModel FieldCompletion { get; } = new();

    /// <summary>The quick insert list shown after typing "/" on the page.</summary>
    public QuickInsertViewModel QuickInsert { get; } = new();

    /// <summary>A page was asked for: the view scrolls it into view.</summary>
    public event EventHandler<PageIndexEventArgs>? ScrollToPageRequested;

    /// <summary>The zoom changed around a place that should stay put.</summary>
    public event EventHandler<PageIndexEventArgs>? ZoomFocusRequested;

    /// <summary>The zero point, the guides or the indent markers moved: the rulers draw again.</summary>
    public event EventHandler? RulerMarksChanged;

    public event EventHandler? GuidesChanged;
    public event EventHandler<GuideEventArgs>? GuideRemoved;
    public event EventHandler<GuidesClearedEventArgs>? GuidesCleared;
    public event EventHandler<IndentChangeEventArgs>? IndentChangeRequested;
    public event EventHandler<MarginChangeEventArgs>? MarginChangeRequested;

    /// <summary>A click on a page: selects what is there.</summary>
    public event EventHandler<PagePointEventArgs>? PointSelected;

    /// <summary>A click released without a drag: writes there when the selection is text.</summary>
    public event EventHandler<PagePointEventArgs>? PointClicked;

    /// <summary>A click with Ctrl: adds what is there to the selection or takes it out.</summary>
    public event EventHandler<PagePointEventArgs>? PointToggled;

    /// <summary>The pointer moved over a page.</summary>
    public event EventHandler<PagePointEventArgs>? PointHovered;

    /// <summary>A double click: edits the text there.</summary>
    public event EventHandler<PagePointEventArgs>? PointDoubleClicked;

    /// <summary>A problem pin was clicked.</summary>
    public event EventHandler<ProblemBadge>? ProblemBadgeSelected;

    /// <summary>A table's + button was pressed.</summary>
    public event EventHandler<TableAddButton>? TableAddButtonPressed;

    /// <summary>Shows new pages, keeping the zoom, the page in view and the marks.</summary>
    public void Load(IReadOnlyList<PageScene> scenes)
    {
        ArgumentNullException.ThrowIfNull(scenes);
        for (int index = 0; index < scenes.Count; index++)
        {
            if (index < Pages.Count)
            {
                Pages[index].Show(scenes[index]);
            }
            else
            {
                Pages.Add(Dress(new PageViewModel(scenes[index])));
            }
        }
        while (Pages.Count > scenes.Count)
        {
            Pages.RemoveAt(Pages.Count - 1);
        }
        ApplyMarks();
        Fit();
        if (VisiblePage > Pages.Count || VisiblePage == 0)
        {
            VisiblePage = Pages.Count == 0 ? 0 : Math.Clamp(VisiblePage, 1, Pages.Count);
        }
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(IsDocument));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(RulerPage));
        FirstPageCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
    }

    private PageViewModel Dress(PageViewModel page)
    {
        page.Scale = Scale;
        page.ShowMargins = ShowMargins;
        page.Guides = ShowGuides ? Guides : [];
        return page;
    }

    /// <summary>Brings a page into view, by its number from 1.</summary>
    public void GoToPage(int number)
    {
        if (Pages.Count == 0)
        {
            return;
        }
        number = Math.Clamp(number, 1, Pages.Count);
        VisiblePage = number;
        ScrollToPageRequested?.Invoke(this, new PageIndexEventArgs(number - 1, isNavigation: true));
    }

    /// <summary>The view reports the page it shows.</summary>
    public void ReportVisiblePage(int number)
    {
        if (!IsEditingPageInput && number != VisiblePage && number >= 1 && number <= Pages.Count)
        {
            VisiblePage = number;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void FirstPage() => GoToPage(1);

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void PreviousPage() => GoToPage(VisiblePage - 1);

    [RelayCommand(CanExecute = nameof(CanGoOn))]
    private void NextPage() => GoToPage(VisiblePage + 1);

    [RelayCommand(CanExecute = nameof(CanGoOn))]
    private void LastPage() => GoToPage(Pages.Count);

    private bool CanGoBack() => VisiblePage > 1;

    private bool CanGoOn() => VisiblePage < Pages.Count;

    partial void OnVisiblePageChanged(int value)
    {
        OnPropertyChanged(nameof(RulerPage));
        OnPropertyChanged(nameof(CurrentPage));
        FirstPageCommand.NotifyCanExecuteChanged();
        PreviousPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
        LastPageCommand.NotifyCanExecuteChanged();
        RulerMarksChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ZoomIn() => Zoom = (ZoomSteps.FirstOrDefault(step => step > ZoomPercent + 0.5, ZoomSteps[^1])) / 100;

    [RelayCommand]
    private void ZoomOut() => Zoom = (ZoomSteps.LastOrDefault(step => step < ZoomPercent - 0.5, ZoomSteps[0])) / 100;

    [RelayCommand]
    private void ActualSize() => Zoom = 1;

    [RelayCommand]
    private void FitPage() => Mode = ZoomMode.FitPage;

    /// <summary>Fits the page in view to the panel's width.</summary>
    public IRelayCommand FitWidthCommand => fitWidthCommand ??= new RelayCommand(() => Mode = ZoomMode.FitWidth);

    private IRelayCommand? fitWidthCommand;

    /// <summary>Zooms so the highlighted element fills the panel.</summary>
    [RelayCommand]
    private void ZoomToSelection()
    {
        if (highlights.Count == 0 || Viewport.Width <= 0 || Viewport.Height <= 0)
        {
            return;
        }
        var box = highlights[0];
        double fit = Math.Min(Viewport.Width / Math.Max(1, box.Width), Viewport.Height / Math.Max(1, box.Height)) / PixelsPerPoint * 0.8;
        // The view hears of the box first, so the zoom that follows keeps it in view.
        ZoomFocusRequested?.Invoke(this, new PageIndexEventArgs(box.PageNumber - 1) { Box = box });
        Zoom = fit;
        GoToPage(box.PageNumber);
    }

    partial void OnModeChanged(ZoomMode value) => Fit();

    partial void OnZoomPercentChanged(double value) => Fit();

    partial void OnViewportChanged(Size value) => Fit();

    /// <summary>Works out the scale from the zoom mode and the room on screen.</summary>
    private void Fit()
    {
        var page = RulerPage?.Scene;
        double scale = PixelsPerPoint * ZoomPercent / 100;
        if (page is not null && Viewport.Width > 0 && Mode != ZoomMode.Percent)
        {
            double width = Viewport.Width / page.Width;
            scale = Mode == ZoomMode.FitWidth || Viewport.Height <= 0 ? width : Math.Min(width, Viewport.Height / page.Height);
        }
        if (Math.Abs(scale - Scale) > 1e-9)
        {
            Scale = scale;
            foreach (var shown in Pages)
            {
                shown.Scale = scale;
            }
            RulerMarksChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [RelayCommand]
    private void ToggleRulers() => ShowRulers = !ShowRulers;

    [RelayCommand]
    private void ToggleGuides() => ShowGuides = !ShowGuides;

    [RelayCommand]
    private void SetUnit(string? unit)
    {
        if (unit is not null)
        {
            UnitText = unit;
        }
    }

    partial void OnUnitChanged(MeasureUnit value) => RulerMarksChanged?.Invoke(this, EventArgs.Empty);

    partial void OnShowMarginsChanged(bool value)
    {
        foreach (var page in Pages)
        {
            page.ShowMargins = value;
        }
    }

    partial void OnShowGuidesChanged(bool value) => ShowGuidesOnPages();

    partial void OnGuidesChanged(IReadOnlyList<Guide> value)
    {
        ShowGuidesOnPages();
        ClearGuidesCommand.NotifyCanExecuteChanged();
        RulerMarksChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnGuidePreviewChanged(Guide? value)
    {
        foreach (var page in Pages)
        {
            page.GuidePreview = value;
        }
    }

    partial void OnIndentMarksChanged(IndentMarks? value) => RulerMarksChanged?.Invoke(this, EventArgs.Empty);

    private void ShowGuidesOnPages()
    {
        foreach (var page in Pages)
        {
            page.Guides = ShowGuides ? Guides : [];
        }
    }

    /// <summary>Puts the guides of a document in place.</summary>
    /// <param name="guides">The guides.</param>
    /// <param name="changed">Whether this is a change to keep, rather than the guides a document came with.</param>
    public void SetGuides(IReadOnlyList<Guide> guides, bool changed = false)
    {
        ArgumentNullException.ThrowIfNull(guides);
        Guides = [.. guides.Distinct()];
        if (changed)
        {
            GuidesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Adds a guide, dropped from a ruler.</summary>
    public void AddGuide(Guide guide)
    {
        ArgumentNullException.ThrowIfNull(guide);
        if (!Guides.Contains(guide))
        {
            SetGuides([.. Guides, guide], true);
        }
    }

    /// <summary>Takes a guide up to move it; false when there is no such guide.</summary>
    public bool PickUpGuide(Guide guide)
    {
        if (!Guides.Contains(guide))
        {
            return false;
        }
        pickedUp = guide;
        Guides = [.. Guides.Where(g => g != guide)];
        GuidePreview = guide;
        return true;
    }

    /// <summary>Puts the guide taken up back where it was.</summary>
    public void PutBackGuide()
    {
        if (pickedUp is { } guide)
        {
            pickedUp = null;
            Guides = [.. Guides, guide];
        }
        GuidePreview = null;
    }

    /// <summary>Drops the guide taken up at its new place.</summary>
    public void DropGuide(Guide guide)
    {
        pickedUp = null;
        GuidePreview = null;
        AddGuide(guide);
    }

    /// <summary>A guide dragged off the page is gone; it can be brought back.</summary>
    public void ReportGuideRemoved(Guide guide)
    {
        pickedUp = null;
        GuidePreview = null;
        GuidesChanged?.Invoke(this, EventArgs.Empty);
        GuideRemoved?.Invoke(this, new GuideEventArgs(guide));
    }

    [RelayCommand(CanExecute = nameof(HasGuides))]
    private void ClearGuides()
    {
        var cleared = Guides;
        SetGuides([], true);
        GuidesCleared?.Invoke(this, new GuidesClearedEventArgs(cleared));
    }

    private bool HasGuides() => Guides.Count > 0;

    /// <summary>Moves the rulers' zero point.</summary>
    public void SetOrigin(double x, double y)
    {
        OriginX = x;
        OriginY = y;
        ResetOriginCommand.NotifyCanExecuteChanged();
        RulerMarksChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand(CanExecute = nameof(HasOrigin))]
    private void ResetOrigin() => SetOrigin(0, 0);

    private bool HasOrigin() => OriginX != 0 || OriginY != 0;

    /// <summary>An indent marker was dragged on the ruler.</summary>
    public void RequestIndentChange(IndentMarker marker, double points)
        => IndentChangeRequested?.Invoke(this, new IndentChangeEventArgs(marker, points));

    /// <summary>A margin was dragged on the ruler.</summary>
    public void RequestMarginChange(int pageNumber, MarginSide side, double points)
        => MarginChangeRequested?.Invoke(this, new MarginChangeEventArgs(pageNumber, side, points));

    /// <summary>Outlines the selected elements, with their resize handles.</summary>
    /// <param name="boxes">Where the elements lie.</param>
    /// <param name="scroll">Whether to bring the first into view.</param>
    /// <param name="handles">Which resize handles to draw.</param>
    public void ShowHighlights(IReadOnlyList<PageBox> boxes, bool scroll, int handles)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        highlights = boxes;
        this.handles = handles;
        ApplyMarks();
        if (scroll && boxes.Count > 0 && boxes[0].PageNumber != VisiblePage)
        {
            VisiblePage = boxes[0].PageNumber;
            ScrollToPageRequested?.Invoke(this, new PageIndexEventArgs(boxes[0].PageNumber - 1) { Box = boxes[0] });
        }
    }

    /// <summary>Pins the problems on their pages.</summary>
    public void ShowProblemBadges(IReadOnlyList<ProblemBadge> problems)
    {
        badges = problems ?? [];
        ApplyMarks();
    }

    /// <summary>Shows the + buttons around the selected table cell; null hides them.</summary>
    public void ShowTableAddButtons(PageBox? cell)
    {
        tableAddCell = cell;
        ApplyMarks();
    }

    /// <summary>Marks the pages the master being edited is on; null takes the marks away.</summary>
    public void ShowMasterOverlays(Func<PageScene, MasterOverlay?>? overlay)
    {
        masterOverlay = overlay;
        ApplyMarks();
    }

    /// <summary>Shows where a dragged element or file would land; null hides it.</summary>
    public void ShowDropIndicator(DropTarget? target)
    {
        foreach (var page in Pages)
        {
            page.DropTarget = target is not null && target.Box.PageNumber == page.Scene.Number ? target : null;
        }
    }

    /// <summary>Says what a drag on the page does; null when the drag ends.</summary>
    public void ShowDragStatus(string? status) => DragStatus = status;

    /// <summary>Reports where a dragged box stands and how big it is, from the zero point, in the ruler unit.</summary>
    public void ShowDragStatus(PageBox box) => DragStatus = string.Create(System.Globalization.CultureInfo.CurrentCulture,
        $"{FromPoints(box.X - OriginX, Unit):0.#} × {FromPoints(box.Y - OriginY, Unit):0.#}, {FromPoints(box.Width, Unit):0.#} × {FromPoints(box.Height, Unit):0.#} {UnitText}");

    /// <summary>Says what a drag on a ruler does; null when the drag ends.</summary>
    public void ShowRulerStatus(string? status) => DragStatus = status;

    /// <summary>Hands each page its own share of the marks.</summary>
    private void ApplyMarks()
    {
        foreach (var page in Pages)
        {
            int number = page.Scene.Number;
            page.Highlights = [.. highlights.Where(b => b.PageNumber == number)];
            page.Handles = page.Highlights.Count > 0 ? handles : 0;
            page.ProblemBadges = [.. badges.Where(b => b.Box.PageNumber == number)];
            page.TableAddButtons = tableAddCell is { } cell && cell.PageNumber == number
                ? [new TableAddButton(cell, IsRow: true), new TableAddButton(cell, IsRow: false)]
                : [];
            page.MasterOverlay = masterOverlay?.Invoke(page.Scene);
        }
    }

    /// <summary>Hands the text edit to the page its box stands on, and takes it from the others.</summary>
    partial void OnTextEditChanged(InlineTextEdit? value)
    {
        foreach (PageViewModel page in Pages)
        {
            page.TextEdit = value is not null && page.Scene.Number == value.Box.PageNumber ? value : null;
        }
    }

    /// <summary>Ends the text edit on the page without writing it.</summary>
    public void CancelTextEdit()
    {
        TextEdit?.CancelCommand.Execute(null);
        TextEdit = null;
    }

    public void SelectPoint(int pageNumber, double x, double y) => PointSelected?.Invoke(this, new PagePointEventArgs(pageNumber, x, y));

    public void ClickPoint(int pageNumber, double x, double y) => PointClicked?.Invoke(this, new PagePointEventArgs(pageNumber, x, y));

    public void TogglePoint(int pageNumber, double x, double y) => PointToggled?.Invoke(this, new PagePointEventArgs(pageNumber, x, y));

    public void DoubleClickPoint(int pageNumber, double x, double y) => PointDoubleClicked?.Invoke(this, new PagePointEventArgs(pageNumber, x, y));

    /// <summary>The pointer moved over a page: the status bar and the rulers follow it.</summary>
    public void HoverPoint(int pageNumber, double x, double y)
    {
        PointerPage = pageNumber;
        PointerX = x;
        PointerY = y;
        PointHovered?.Invoke(this, new PagePointEventArgs(pageNumber, x, y));
    }

    public void SelectProblemBadge(ProblemBadge badge) => ProblemBadgeSelected?.Invoke(this, badge);

    public void PressTableAddButton(TableAddButton button) => TableAddButtonPressed?.Invoke(this, button);
}
