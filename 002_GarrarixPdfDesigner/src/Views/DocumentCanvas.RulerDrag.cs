using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The scrolling strip of editable pages. Drag-to-marquee-select and move
/// blocks directly on the canvas, move and resize them with the keyboard,
/// and edit a selected block's text inline — double-click it to type.
/// </summary>
public sealed partial class DocumentCanvas : UserControl
{
    /// <summary>
    /// Sharing one static template is fine because FuncTemplate builds a new panel each time. Only
    /// pages near the viewport stay realized, with a cache of one viewport length above and below.
    /// </summary>
    private static readonly ITemplate<Panel?> PagesPanelTemplate =
        new FuncTemplate<Panel?>(() => new VirtualizingStackPanel
        {
            Orientation = Orientation.Vertical,
            CacheLength = 1,
        });

    /// <summary>
    /// State of one ruler drag. Kind is fixed when it is created, and the init-only members are set
    /// only then.
    /// </summary>
    private sealed class RulerDrag(RulerDragKind kind)
    {
        public RulerDragKind Kind { get; } = kind;

        public IPointer? Pointer { get; init; }

        public double Value { get; set; }

        // Pane-relative coordinates, so the origin shifting mid-drag (the lists
        // scroll) can't fling the guide.
        public Point Start { get; set; }

        public bool Moved { get; set; }

        public bool Finishing { get; set; }

        public PageViewModel? Page { get; init; }

        public GuideAxis Axis { get; init; }

        public Guide? Original { get; init; }

        public MarginSide Side { get; init; }

        public double StartOriginX { get; init; }

        public double StartOriginY { get; init; }

        public IndentMarker Indent { get; init; }

        public IndentMarks? Marks { get; init; }
    }
}
