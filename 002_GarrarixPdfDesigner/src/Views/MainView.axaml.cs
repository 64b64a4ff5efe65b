using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class MainView : UserControl
{
    private IInputElement focusBeforeAbout;
    private bool syncingOutline;
    public const double StatusTextMinWidth = 160d;
    public const double CanvasMinWidth = 260d;
    public const double CanvasComfortWidth = 560d;
    private readonly DispatcherTimer reloadTimer;
    // Panes slide rather than pop. Instant resizes were the clearest
    // "this app does not feel finished" signal left.
    private readonly MotionSlot outlineMotion = new();
    private readonly MotionSlot sourceMotion = new();
    private readonly MotionSlot propertiesMotion = new();
    private readonly MotionSlot pageMotion = new();

    /// <summary>
    /// These index the same grid as SourceColumn, with the splitter at 3 between source and
    /// properties.
    /// </summary>
    internal const int LeftColumn = 0;
    internal const int PropertiesColumn = 4;

    private MainViewModel model;

    private bool showingEditor;
    private TopLevel topLevel;
    private double outlineWidth;
    private double sourceWidth;
    private double propertiesWidth;
    private bool propertiesYieldedToData;
    private bool fitPending;
    private double shownSourceWidth;
    private IInputElement focusBeforeError;
    public const double DragThreshold = 5d;
    private readonly MotionSlot leftRowsMotion = new();

    private DragState pending;
    private DragState dragging;
    private PageViewModel columnHoverPage;

    private bool finishing;
    /// <summary>
    /// Ordinal comparison: names that differ only in case count as different modals, and adding a
    /// name already present leaves the set unchanged.
    /// </summary>
    private readonly HashSet<string> openModals = new(StringComparer.Ordinal);

    // The bindings a popup borrowed off MainWindow, put back when no
    // popup borrows any longer.
    private List<KeyBinding> keyBindingsAside;
    /// <summary>
    /// Kept apart from DragThreshold, so the page strip waits for 6 of movement rather than 5.
    /// </summary>
    private const double PageDragThreshold = 6;
    /// <summary>
    /// Within 24 of the strip's edge a drag scrolls it, by 16 each timer tick.
    /// </summary>
    internal const double PageDragScrollEdge = 24;
    private const double PageDragScrollStep = 16;

    // The strip needs room of its own even on a narrow window; below
    // this it gives its share back rather than squeezing the canvas.
    internal const double MinWidthForPageStrip = 640;
    private readonly List<ListBoxItem> dropMarks = new();
    private readonly List<ListBoxItem> draggedItems = new();
    private PageStripItem pagePressed;
    private int? sectionPressed;
    private Point pagePressPoint;
    private bool pageDragging;
    private PageDropTarget pageDrop;
    private int? sectionDrop;
    private ContextMenu pageMenu;

    // Scrolls the strip while a drag presses against its edge; built
    // lazily because a press can never reach it otherwise.
    private DispatcherTimer pageDragScroll;
    private Point pageDragPoint;
    /// <summary>
    /// The shortcuts named in these tips are plain text. If the pages panel's keys change, these
    /// have to change with them.
    /// </summary>
    public const string MovePageUpTip =
        "Moves this page alone one page up, also into the section before " +
        "(Alt+Up in the pages panel).";
    public const string MovePageDownTip =
        "Moves this page alone one page down, also into the section after " +
        "(Alt+Down in the pages panel).";
    public const string MoveSectionUpTip =
        "Moves the whole section before the section before it " +
        "(Alt+Shift+Up in the pages panel).";
    public const string MoveSectionDownTip =
        "Moves the whole section after the section after it " +
        "(Alt+Shift+Down in the pages panel).";

    private const int PaletteStep = 8;

    private IInputElement focusBeforePalette;
    private const long DoubleClickWindow = 800;

    // How far one wheel notch moves a ribbon row.
    private const double WheelStep = 60;

    private long ribbonExpandedByTap;
    private ScrollViewer ribbonScroll;

    internal const int MaxCustomStyleTiles = 4;

    private DispatcherTimer stylePreviewTimer;
    private string stylePreviewKey;
    private TextBlock tableGridLabel;

    // Column 3 is the 1px splitter.
    internal const int SourceColumn = 2;

    public const double SourceMinWidth = 200;

    // Below this the switcher carried its labels out of the window,
    // on top of the chrome at its right. One width is both rules:
    // the controls moved aside no wider than the switcher took to
    // fit, so a layout that is not overlapping still has the room
    // that proves it.
    public const double ViewSwitchLabelsMinWidth = 900d;
    private DocumentTab pressedTab;
    private Point pressedTabAt;
    private bool movingTab;
    private DispatcherTimer sessionTimer;
    private DocumentTab hoveredTab;
    private DateTime hoveredTabSince;
    private IInputElement focusBeforePrompt;
    private string arrangedShape;
    private readonly MotionSlot toolboxMotion = new();
    private (Point, double, double)? toolboxResize;
    /// <summary>
    /// Keys are held weakly, so a menu lives only as long as its box, and no entry has to be
    /// removed when a box goes away.
    /// </summary>
    private readonly ConditionalWeakTable<RichTextBox, MenuFlyout> typingMenus = new();
    /// <summary>
    /// Static, so one pending action is shared by every MainView instance rather than kept per
    /// view.
    /// </summary>
    private static Action<object> deferredAction;
}
