using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class DocumentCanvas
{
    private Grid CanvasGrid = null!;
    private Border RulerCorner = null!;
    private RulerView TopRuler = null!;
    private RulerView LeftRuler = null!;
    private Panel PagesPanel = null!;
    private ScrollViewer PageScroller = null!;
    private ItemsControl PageList = null!;
    private Popup QuickInsertPopup = null!;
    private Border QuickInsertCard = null!;
    private TextBlock QuickInsertHeader = null!;
    private TextBlock QuickInsertAnnouncer = null!;
    private ListBox QuickInsertList = null!;
    private Popup FieldCompletionPopup = null!;
    private Border FieldCompletionCard = null!;
    private TextBlock FieldCompletionEmpty = null!;
    private TextBlock FieldCompletionAnnouncer = null!;
    private ListBox FieldCompletionList = null!;

    /// <summary>The page scroller's vertical offset, as a property a scroll can be animated on.</summary>
    public static readonly StyledProperty<double> ScrollTopProperty =
        AvaloniaProperty.Register<DocumentCanvas, double>(nameof(ScrollTop));

    /// <summary>Builds the surface (the canvas is laid out in code, in <see cref="BuildLayout"/>) and
    /// takes its named parts out of the name scope it registers them in.</summary>
    private void InitializeComponent()
    {
        BuildLayout();
        var scope = NameScope.GetNameScope(this)!;
        CanvasGrid = scope.Find<Grid>(nameof(CanvasGrid))!;
        RulerCorner = scope.Find<Border>(nameof(RulerCorner))!;
        TopRuler = scope.Find<RulerView>(nameof(TopRuler))!;
        LeftRuler = scope.Find<RulerView>(nameof(LeftRuler))!;
        PagesPanel = scope.Find<Panel>(nameof(PagesPanel))!;
        PageScroller = scope.Find<ScrollViewer>(nameof(PageScroller))!;
        PageList = scope.Find<ItemsControl>(nameof(PageList))!;
        QuickInsertPopup = scope.Find<Popup>(nameof(QuickInsertPopup))!;
        QuickInsertCard = scope.Find<Border>(nameof(QuickInsertCard))!;
        QuickInsertHeader = scope.Find<TextBlock>(nameof(QuickInsertHeader))!;
        QuickInsertAnnouncer = scope.Find<TextBlock>(nameof(QuickInsertAnnouncer))!;
        QuickInsertList = scope.Find<ListBox>(nameof(QuickInsertList))!;
        FieldCompletionPopup = scope.Find<Popup>(nameof(FieldCompletionPopup))!;
        FieldCompletionCard = scope.Find<Border>(nameof(FieldCompletionCard))!;
        FieldCompletionEmpty = scope.Find<TextBlock>(nameof(FieldCompletionEmpty))!;
        FieldCompletionAnnouncer = scope.Find<TextBlock>(nameof(FieldCompletionAnnouncer))!;
        FieldCompletionList = scope.Find<ListBox>(nameof(FieldCompletionList))!;
    }
}
