using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One page row: its immutable scene plus all the transient per-page overlays — highlights, guides,
/// hover targets, table "+" buttons, zone and column outlines, smart-guide lines, the marquee, drop
/// targets and the inline text editor.
/// </summary>
public sealed partial class PageViewModel : ObservableObject
{
    /// <summary>
    /// How far the inline editor sits outside the text box it fits, on each edge (page pixels), so its border
    /// never runs over the ink it edits.
    /// </summary>
    public const double EditInset = 3;

    /// <summary>
    /// The floors keep a tiny or empty box editable. For example, a 10-point-wide box at Scale
    /// 1.3333 gives 13.33 + 6 = 19.33 pixels, so EditWidth becomes 120.
    /// </summary>
    private const double MinEditWidth = 120;
    private const double MinEditHeight = 24;

    /// <summary>
    /// Where we are inline-editing a text box's content: its <see cref="InlineTextEdit.Box"/> (these overlay coordinates
    /// stay unscaled, via <see cref="Scale"/>) plus the <see cref="InlineTextEdit.Style"/> its ink is drawn in, which the
    /// editor's text face is sized from. <c>null</c> while no edit is open.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingText), nameof(EditLeft), nameof(EditTop), nameof(EditWidth), nameof(EditHeight))]
    [NotifyPropertyChangedFor(nameof(EditFontSize), nameof(EditFontFamily), nameof(EditFontWeight), nameof(EditFontStyle), nameof(EditForeground), nameof(EditAlignment))]
    private InlineTextEdit? textEdit;

    /// <summary>Creates the view model for a scene.</summary>
    public PageViewModel(PageScene scene)
    {
        // The check comes before the assignment, so a null scene never reaches Scene, which Label
        // dereferences.
        ArgumentNullException.ThrowIfNull(scene);
        // Assigning through the generated property also raises Label, which is derived from the
        // scene's number.
        Scene = scene;
    }

    /// <summary>The immutable scene (page image + text boxes) this row shows.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Label))]
    public partial PageScene Scene { get; private set; }

    /// <summary>The row heading (the page number).</summary>
    public string Label => string.Create(CultureInfo.InvariantCulture, $"Page {Scene.Number}");

    /// <summary>The zoom: rendered pixels per PDF point.</summary>
    [ObservableProperty]
    private double scale = 1.3333333333333333;

    /// <summary>Whether the margin rectangle is drawn.</summary>
    [ObservableProperty]
    private bool showMargins = true;

    /// <summary>The committed guides that live with the document.</summary>
    [ObservableProperty]
    private IReadOnlyList<Guide> guides = Array.Empty<Guide>();

    /// <summary>The guide being dragged out of a ruler, until it drops.</summary>
    [ObservableProperty]
    private Guide? guidePreview;

    /// <summary>Outlines around the highlighted blocks.</summary>
    [ObservableProperty]
    private IReadOnlyList<PageBox> highlights = Array.Empty<PageBox>();

    /// <summary>The styled block or paragraph currently pointed at.</summary>
    [ObservableProperty]
    private IReadOnlyList<PageBox> hoverHighlights = Array.Empty<PageBox>();

    /// <summary>Problem pins shown on this page.</summary>
    [ObservableProperty]
    private IReadOnlyList<ProblemBadge> problemBadges = Array.Empty<ProblemBadge>();

    /// <summary>The <c>+</c> row/column buttons on tables.</summary>
    [ObservableProperty]
    private IReadOnlyList<TableAddButton> tableAddButtons = Array.Empty<TableAddButton>();

    /// <summary>Snap guide lines while a block is being dragged.</summary>
    [ObservableProperty]
    private IReadOnlyList<SmartGuideLine> smartGuides = Array.Empty<SmartGuideLine>();

    /// <summary>The column guides shown around a table's columns.</summary>
    [ObservableProperty]
    private IReadOnlyList<ColumnGuide> columnGuides = Array.Empty<ColumnGuide>();

    /// <summary>The zone outlines on this page.</summary>
    [ObservableProperty]
    private IReadOnlyList<ZoneOverlay> zones = Array.Empty<ZoneOverlay>();

    /// <summary>The "these headers match page N" marker pin; <c>null</c> when there is none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSectionNote))]
    private MasterOverlay? masterOverlay;

    /// <summary>Whether the "these headers match page N" pin is shown.</summary>
    public bool HasSectionNote => MasterOverlay?.SameAs?.Length > 0;

    /// <summary>The live rubber-band selection rectangle while the page is marquee-selecting; <c>null</c> off a drag.</summary>
    [ObservableProperty]
    private PageBox? marquee;

    /// <summary>The page-wide drop indicator while dragging over the blank area; <c>null</c> otherwise.</summary>
    [ObservableProperty]
    private DropTarget? dropTarget;

    /// <summary>Invalidation counter the canvas watches to redraw the selection handles.</summary>
    [ObservableProperty]
    private int handles;

    /// <summary>Whether an inline text edit is open.</summary>
    public bool IsEditingText => TextEdit is not null;

    /// <summary>Where the editor's box sits on screen, <see cref="EditInset"/> outside the text (which starts at <see cref="InlineTextEdit.Box"/>).</summary>
    public double EditLeft => (TextEdit?.Box.X ?? 0) * Scale - EditInset;

    /// <inheritdoc cref="EditLeft"/>
    public double EditTop => (TextEdit?.Box.Y ?? 0) * Scale - EditInset;

    /// <summary>Its width on screen, never below a minimum.</summary>
    public double EditWidth => Math.Max(MinEditWidth, (TextEdit?.Box.Width ?? 0) * Scale + 2 * EditInset);

    /// <inheritdoc cref="EditWidth"/>
    public double EditHeight => Math.Max(MinEditHeight, (TextEdit?.Box.Height ?? 0) * Scale + 2 * EditInset);

    /// <summary>The size the editor's text is drawn at — the ink's size, scaled by the zoom (and never below legibility).</summary>
    public double EditFontSize => Math.Max(6, EditStyle.Size * Scale);

    /// <summary>The editor's typeface — chosen the way its ink was drawn (see <see cref="PagePainter.Typeface"/>), so what you type matches what stays.</summary>
    public FontFamily EditFontFamily => PagePainter.Typeface(EditStyle.Font).FontFamily;

    /// <summary>Whether the editor's text is bold (the ink's, see <see cref="EditFontFamily"/>).</summary>
    public FontWeight EditFontWeight => EditStyle.Font.Bold ? FontWeight.Bold : FontWeight.Normal;

    /// <summary>Whether the editor's text is italic (the ink's, see <see cref="EditFontFamily"/>).</summary>
    public FontStyle EditFontStyle => EditStyle.Font.Italic ? FontStyle.Italic : FontStyle.Normal;

    /// <summary>The editor's text colour — its ink's own.</summary>
    public IBrush EditForeground => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(EditStyle.Color);

    /// <summary>The editor's text alignment — the ink's own.</summary>
    public TextAlignment EditAlignment => EditStyle.Alignment;

    /// <summary>
    /// Falling back to the default style keeps every Edit* font property defined while no edit is
    /// open, since bindings may read them even when the editor is hidden.
    /// </summary>
    private InlineTextStyle EditStyle => TextEdit?.Style ?? InlineTextStyle.Default;

    /// <summary>Replaces the scene with a new one from the server and clears every transient overlay.</summary>
    public void Show(PageScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Every overlay below was laid out against the old scene, so it is dropped rather than
        // left pointing at content that may have moved. The committed guides, the guide preview,
        // the open text edit, the zoom and the margin toggle carry over unchanged.
        Scene = scene;
        Highlights = [];
        HoverHighlights = [];
        ProblemBadges = [];
        TableAddButtons = [];
        SmartGuides = [];
        ColumnGuides = [];
        Zones = [];
        MasterOverlay = null;
        Marquee = null;
        DropTarget = null;
        // Handles is only an invalidation counter, so resetting it to 0 has no meaning of its own.
        // It raises a change only when the value was not already 0.
        Handles = 0;
    }

    /// <summary>
    /// The edit geometry and font size read Scale, but the generated Scale property only announces
    /// itself, so these are raised here. Family, weight, style, colour and alignment do not depend
    /// on zoom and are left alone. For example, a box at X = 100 points with Scale 1.3333 puts
    /// EditLeft at 133.33 − 3 = 130.33 pixels.
    /// </summary>
    partial void OnScaleChanged(double value)
    {
        OnPropertyChanged(nameof(EditLeft));
        OnPropertyChanged(nameof(EditTop));
        OnPropertyChanged(nameof(EditWidth));
        OnPropertyChanged(nameof(EditHeight));
        OnPropertyChanged(nameof(EditFontSize));
    }
}
