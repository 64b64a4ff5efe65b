using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// The main view: a ribbon over a pages / source workspace.
/// </summary>
public sealed partial class MainView : UserControl
{
    /// <summary>
    /// The state of a pointer gesture in progress.
    /// </summary>
    private sealed class DragState
    {
        /// <summary>
        /// The constructor takes only the three values every gesture has, and they cannot change
        /// afterwards. Gesture-specific values come in through object initializers. The settable
        /// members change while the pointer moves.
        /// </summary>
        public DragState(DragKind kind, Point start, string title)
        {
            Kind = kind;
            Start = start;
            Title = title;
        }

        /// <summary>
        /// Kind is the only record of which gesture this is. Init members that a gesture does not
        /// set keep their defaults: Handle stays -1, Moving stays an empty list, and members
        /// without an initializer hold their type's default. Read each member only for the kinds
        /// that fill it.
        /// </summary>
        public DragKind Kind { get; }

        /// <summary>
        /// Start stays fixed for the whole gesture. Until the first move sets LastPoint, it is the
        /// only pointer position the state holds. StartX and StartY keep the start separately, in
        /// page units.
        /// </summary>
        public Point Start { get; }

        /// <summary>
        /// Title is fixed when the gesture begins and is never reassigned during it.
        /// </summary>
        public string Title { get; }

        /// <summary>Where the pointer was at the last move, or <c>null</c> before the first one.</summary>
        public Point? LastPoint { get; set; }

        /// <summary>The page the pointer was last over.</summary>
        public PageViewModel? AltPage { get; set; }

        /// <summary>Paired with <see cref="AltPage"/>: the scene at the last live move.</summary>
        public PageScene? AltPageScene { get; set; }

        /// <summary>Paired with <see cref="AltPage"/>: the highlights at the last live move.</summary>
        public IReadOnlyList<PageBox>? AltPageHighlights { get; set; } = Array.Empty<PageBox>();

        /// <summary>A toolbox item being dragged onto the canvas.</summary>
        public ToolboxItem Item { get; init; }

        /// <summary>The names carried by the gesture.</summary>
        public IReadOnlyList<string> Names { get; init; }

        /// <summary>The item's glyph.</summary>
        public string Icon { get; init; } = "IconToolbox";

        /// <summary>The element being moved.</summary>
        public SourcePosition Element { get; init; }

        /// <summary>The page the pointer was on when the gesture began.</summary>
        public PageViewModel Page { get; init; }

        /// <summary>The element's page-coordinate rectangle at the start.</summary>
        public PageBox StartBox { get; init; }

        /// <summary>The highlighted rectangles at the start.</summary>
        public IReadOnlyList<PageBox> StartHighlights { get; init; } = Array.Empty<PageBox>();

        /// <summary>The elements being moved, each with its rectangle at the start.</summary>
        public IReadOnlyList<(SourcePosition Element, PageBox Box)> Moving { get; init; } = [];

        /// <summary>The neighbouring rectangles on the page.</summary>
        public IReadOnlyList<PageBox> Neighbours { get; set; } = Array.Empty<PageBox>();

        /// <summary>Letter areas on the page a block can be dropped into.</summary>
        public IReadOnlyList<LetterZoneBox> Zones { get; set; } = Array.Empty<LetterZoneBox>();

        /// <summary>The marquee rectangle while selecting by dragging.</summary>
        public PageBox? Marquee { get; set; }

        /// <summary>The pointer's position in page units when the gesture began.</summary>
        public double StartX { get; set; }

        /// <summary>Paired with <see cref="StartX"/>.</summary>
        public double StartY { get; set; }

        /// <summary>Which edge or corner moved, or -1 for none.</summary>
        public int Handle { get; set; } = -1;

        /// <summary>Whether the resize keeps the proportions.</summary>
        public bool KeepsAspect { get; set; }

        /// <summary>Whether the resize no longer keeps the proportions.</summary>
        public bool FreeAspect { get; set; }

        /// <summary>
        /// The resize gesture's table columns: which column every cell below belongs to,
        /// and the widths the table had when the gesture began, which it measures from.
        /// </summary>
        public TableColumns? Columns { get; init; }

        /// <summary>The gesture's column widths right now.</summary>
        public IReadOnlyList<double>? ColumnWidths { get; set; }

        /// <summary>Where a drop would land right now.</summary>
        public DropTarget? Target { get; set; }

        /// <summary>Whether the pointer is over the document, whatever the drop would hold.</summary>
        public bool OverDropArea { get; set; }

        /// <summary>Whether anything can be dropped there.</summary>
        public bool CanDrop { get; set; }

        /// <summary>The outline entry under the pointer, highlighted while the gesture runs.</summary>
        public OutlineNode? HintNode { get; set; }

        /// <summary>The shape of the drawing in progress, in page units.</summary>
        public PageBox? Shape { get; set; }
    }
}
