using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private DropTarget? Resolve(SourcePosition position, AxtElement element, double ratio,
        IReadOnlyList<string>? names, PageBox box)
    {
        // A tall element's middle is inside it rather than beside it: take that before listing
        // the two sides.
        bool accepts = ElementCatalog.AcceptsBlocks(element.LocalName);
        DropPlacement primary = ratio < 0.5
            ? DropPlacement.Before : DropPlacement.After;
        // Inside takes the middle half, from 0.25 to 0.75, and only for an element that accepts
        // blocks. Otherwise the upper half means before and the lower half means after.
        DropPlacement placement = accepts && ratio is > 0.25 and < 0.75
            ? DropPlacement.Inside : primary;
        if (element.Parent is not AxtElement)
        {
            // The root has no siblings: only inside is possible.
            placement = DropPlacement.Inside;
        }

        // Without names or an editor, the target carries no refusal.
        if (names == null || editor == null)
        {
            // Without names the refusal cannot be judged yet.
            return new DropTarget(position, placement, box);
        }

        // The nearer placement is tried first, then the other one; the first refusal is kept.
        var order = placement == DropPlacement.Inside
            ? new[] { DropPlacement.Inside, primary }
            : new[] { placement, DropPlacement.Inside };
        string? favourite = null;
        foreach (var candidate in order)
        {
            // With the root, only Inside stays a candidate.
            if (candidate != DropPlacement.Inside && element.Parent is not AxtElement)
            {
                // The root has no siblings.
                continue;
            }

            if (editor.PlacementProblem(position, candidate, names) is not { } refused)
            {
                return new DropTarget(position, candidate, box);
            }

            favourite ??= refused;
        }

        // When every candidate is refused, the nearer placement is still reported, with the first
        // refusal attached.
        return new DropTarget(position, placement, box) { Refusal = favourite };
    }

    /// <summary>The gap before or after one of the container's flow elements on this page that
    /// the point's height falls into.</summary>
    /// <param name="y">The height of the point on the page.</param>
    private DropTarget? GapTarget(AxtElement container, int pageNumber,
        double y, IReadOnlyList<string>? names)
    {
        if (editor == null || sourceMap == null)
        {
            return null;
        }

        var gaps = new List<(SourcePosition Position, PageBox Box)>();
        foreach (var child in container.Elements())
        {
            var position = TemplateEditor.PositionOf(child);
            // A `<place>` is not part of the flow, so it is never an anchor for the drop gap.
            if (child.LocalName == "place")
            {
                continue;
            }

            if (editor.PositionModeOf(position) == PositionMode.Fixed)
            {
                continue;
            }

            var boxes = sourceMap.Locate(position)
                .Where(box => box.PageNumber == pageNumber).ToList();
            if (boxes.Count == 0)
            {
                continue;
            }

            // An element can have several boxes on the page. Its gap is their bounding rectangle.
            double top = boxes.Min(b => b.Y);
            double bottom = boxes.Max(b => b.Y + b.Height);
            double left = boxes.Min(b => b.X);
            double right = boxes.Max(b => b.X + b.Width);
            // One gap per element, the height of the element itself.
            gaps.Add((position, new PageBox(pageNumber, left, top, right - left, bottom - top)));
        }

        if (gaps.Count == 0)
        {
            return null;
        }

        // Below the last one belongs to the last one.
        var (gapPosition, box) = gaps[^1];
        DropPlacement placement = DropPlacement.After;
        // Gaps are visited in the container's element order. The first one whose vertical middle
        // lies below the point takes a drop before it. For example, a gap at Y 100 with height 40
        // has its middle at 120, so y = 110 drops before that element.
        foreach (var gap in gaps)
        {
            if (y < gap.Box.Y + gap.Box.Height / 2)
            {
                gapPosition = gap.Position;
                box = gap.Box;
                placement = DropPlacement.Before;
                break;
            }
        }

        // Without names, no refusal is judged.
        string? refusal = names == null
            ? null : editor.PlacementProblem(gapPosition, placement, names);
        return new DropTarget(gapPosition, placement, box) { Refusal = refusal };
    }

    /// <summary>A drop fixed on the page at the pointer: into the outermost place around the
    /// element, or into a master's background or foreground layer.</summary>
    private DropTarget? FixedDropTarget(AxtElement element, int pageNumber,
        double x, double y, IReadOnlyList<string>? names)
    {
        if (editor == null || names == null)
        {
            return null;
        }

        AxtElement? anchor = null;
        // If places are found but no master layer, the drop goes after the outermost place.
        var placement = DropPlacement.After;
        // Each place found replaces the anchor, so the outermost place below a master layer wins.
        // If the walk reaches a master layer with no place below it, the drop goes inside that
        // layer. Otherwise it goes after the outermost place.
        for (AxtNode? node = element; node is AxtElement current; node = current.Parent)
        {
            if (current.LocalName == "place")
            {
                anchor = current;
                continue;
            }

            if (current.LocalName is "background" or "foreground"
                && current.Parent is AxtElement { LocalName: "master" })
            {
                anchor ??= current;
                placement = ReferenceEquals(anchor, current)
                    ? DropPlacement.Inside : DropPlacement.After;
                break;
            }
        }

        if (anchor == null)
        {
            // Neither a place nor a master layer: no fixed drop.
            return null;
        }

        var position = TemplateEditor.PositionOf(anchor);
        string? refusal = editor.PlacementProblem(position, placement, names);
        // The box is placed at the pointer with a fixed size, since nothing has been laid out
        // there yet.
        PageBox box = new(pageNumber, x, y, FixedDropWidth, FixedDropHeight);
        return new DropTarget(position, placement, box)
        {
            Refusal = refusal,
            FixedAt = new PagePoint(pageNumber, x, y),
            Note = refusal == null ? "Fixed on the page at the pointer." : null,
        };
    }

    /// <summary>The hint shown when the pointer is over no drop target.</summary>
    public string NoDropTargetText()
    {
        // The order matters: a document without an editor means the source was loaded but cannot
        // be edited.
        if (editor != null)
        {
            return "Drop onto a page.";
        }

        if (document != null)
        {
            return "Fix the source first: the template cannot be edited.";
        }

        return "Open a template first.";
    }

    /// <summary>The page unit that laid out the page with this number: the one the source map
    /// places on it, else the one whose section covers it, else the only unit when there is no
    /// source map or the page is the first.</summary>
    private AxtElement? ContainerOfPage(int pageNumber)
    {
        if (editor == null)
        {
            return null;
        }

        IReadOnlyList<AxtElement> units = editor.PageUnits();
        if (sourceMap != null)
        {
            foreach (var unit in units)
            {
                if (OnPage(sourceMap, unit, pageNumber))
                {
                    return unit;
                }
            }
        }

        // Sections and their page ranges are read in parallel. The loop stops at the shorter list.
        for (int i = 0; i < sections.Count && i < sectionPages.Count; i++)
        {
            if (pageNumber >= sectionPages[i].First && pageNumber <= sectionPages[i].Last)
            {
                var unit = editor.ElementAt(sections[i].Unit);
                // The section's unit counts only if it is still one of the editor's page units.
                if (unit != null && units.Contains(unit))
                {
                    return unit;
                }
            }
        }

        // With a source map, the single-unit fallback applies only to page 1. A later page that
        // nothing located gets no container.
        return units.Count == 1 && (sourceMap == null || pageNumber == 1)
            ? units[0] : null;
    }

    /// <summary>Whether the source map places the unit, or one of its first 400 descendants, on
    /// this page.</summary>
    private static bool OnPage(IPreviewSourceMap map, AxtElement unit, int pageNumber)
    {
        // The unit itself first: one look-up rather than a walk over its descendants.
        if (map.Locate(TemplateEditor.PositionOf(unit)).Any(b => b.PageNumber == pageNumber))
        {
            return true;
        }

        int inspected = 0;
        foreach (var child in unit.Descendants())
        {
            if (map.Locate(TemplateEditor.PositionOf(child)).Any(b => b.PageNumber == pageNumber))
            {
                return true;
            }

            // The cap bounds the look-ups per unit. A unit whose only located descendants come
            // after the first 400 is missed here and falls to the section ranges.
            if (++inspected >= 400)
            {
                break;
            }
        }

        return false;
    }

    /// <summary>The drop target of an empty page: inside its container.</summary>
    private DropTarget? EmptyPageTarget(AxtElement container, int pageNumber,
        IReadOnlyList<string>? names)
    {
        var position = TemplateEditor.PositionOf(container);
        PageBox box = (sourceMap?.Locate(position) ?? Array.Empty<PageBox>())
            .FirstOrDefault(b => b.PageNumber == pageNumber);
        // A non-page container that holds a place or a master layer is refused as a plain
        // empty-page drop.
        if (container.LocalName != "page"
            && container.Elements().Any(child => child.LocalName
                is "place" or "background" or "foreground"))
        {
            return new DropTarget(position, DropPlacement.Inside, box) { Refusal = NoGapText };
        }

        string? refusal = names == null || editor == null
            ? null : editor.PlacementProblem(position, DropPlacement.Inside, names);
        return new DropTarget(position, DropPlacement.Inside, box) { Refusal = refusal };
    }

    /// <summary>
    /// Where a drop on an outline row goes: inside the root, inside the middle half of a row that
    /// can hold blocks, otherwise before or after it.
    /// </summary>
    public static DropPlacement OutlinePlacement(OutlineNode node, double ratio)
    {
        ArgumentNullException.ThrowIfNull(node);
        // A tall element's middle is inside it rather than beside it.
        bool accepts = ElementCatalog.AcceptsBlocks(node.Name);
        if (node.Parent == null)
        {
            return DropPlacement.Inside;
        }

        // These are the same thresholds as drops on the canvas. For example, ratio 0.6 on an
        // element that takes no blocks gives After.
        return accepts && ratio is > 0.25 and < 0.75 ? DropPlacement.Inside
            : ratio < 0.5 ? DropPlacement.Before : DropPlacement.After;
    }

    public string? AttributeOf(SourcePosition element, string name)
        => editor?.ElementAt(element)?.GetAttribute(name);

    /// <summary>Which of this element's attributes the catalog types as a length; empty for an
    /// element the catalog does not define.</summary>
    public IReadOnlySet<string> LengthAttributes(SourcePosition element)
    {
        var node = editor?.ElementAt(element);
        var definition = node == null ? null
            : ElementCatalog.DefinitionOf(node);
        if (definition == null)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        return definition.Attributes
            .Where(a => a.Kind == TemplateAttributeKind.Length)
            .Select(a => a.Name)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Whether a length attribute's written value is one the designer can rewrite: it is
    /// absent, empty, or a length that parses.</summary>
    public bool IsPlainLength(SourcePosition element, string name)
    {
        string? value = AttributeOf(element, name);
        // An absent or empty value counts as plain, so a resize can write a fresh length.
        return value == null || value.Length == 0 || Lengths.TryParse(value, out _);
    }

    /// <summary>Whether the element is a fixed-position <c>&lt;place&gt;</c> that can be dragged.
    /// Only absolute anchors move by changing <c>x</c>/<c>y</c>; relative or zone-relative places
    /// keep their intentions, so they are not movable here.</summary>
    public bool IsMovablePlace(SourcePosition element)
    {
        AxtElement? node = editor?.ElementAt(element);
        bool place = node is { LocalName: "place" }
            && node.GetAttribute("zone") is null
            && node.GetAttribute("relative-to") is null;
        if (place)
        {
            string? anchor = node!.GetAttribute("anchor");
            // Only these anchors, or no anchor, count as movable by x and y.
            place = anchor is null or "top-left" or "top" or "left";
        }

        return place && IsPlainLength(element, "x") && IsPlainLength(element, "y");
    }

    /// <summary>Which corners of the element's width/height can be dragged, as FE_HANDLE_*
    /// bits: a width edge is movable only when width is a plain length, its height edge only
    /// when height is, and a corner needs both.</summary>
    public int ResizeHandles(SourcePosition element)
    {
        if (IsZonePlaced(element))
        {
            return 0; // zones define their own size
        }

        var lengths = LengthAttributes(element); // descriptor-driven, not a fixed list
        bool width = lengths.Contains("width") && IsPlainLength(element, "width");
        bool height = lengths.Contains("height") && IsPlainLength(element, "height");
        if (!width && !height)
        {
            return 0;
        }

        // The top and left edges move the element as well, so they need it movable.
        bool movable = IsMovablePlace(element);
        bool w = width && movable;
        bool h = height && movable;
        // Entry i becomes bit i of the mask, so the order here must match the FE_HANDLE_* bit
        // values. For example, if width is plain, height is not, and the element is movable, the
        // mask is LEFT|RIGHT, which is 8 + 16 = 24. If it is not movable, the mask is 16.
        bool[] handles =
        [
            w && h,          // FE_HANDLE_TOP_LEFT
            h,               // FE_HANDLE_TOP
            width && h,      // FE_HANDLE_TOP_RIGHT
            w,               // FE_HANDLE_LEFT
            width,           // FE_HANDLE_RIGHT
            w && height,     // FE_HANDLE_BOTTOM_LEFT
            height,          // FE_HANDLE_BOTTOM
            width && height, // FE_HANDLE_BOTTOM_RIGHT
        ];
        int mask = 0;
        for (int i = 0; i < handles.Length; i++)
        {
            if (handles[i])
            {
                mask |= 1 << i;
            }
        }

        return mask;
    }

    /// <summary>Begins writing where a click landed: into the selected formatted text, or into
    /// the writable item under the pointer. Nothing begins over a master band or while another
    /// text is being written.</summary>
    private void WriteAtClick(int pageNumber, double x, double y)
    {
        if (editor == null || HasMultipleSelection
            || Canvas.TextEdit is { HasEnded: false }
            || MasterBandAt(pageNumber, x, y) != null)
        {
            return;
        }

        // The selected formatted text is written into; otherwise the writable item under the
        // pointer, inside the selection or the whole document.
        SourcePosition position;
        var chosen = SelectedOutlineNode;
        // The selection is written into only when it holds formatted text itself.
        if (chosen != null && editor.RichTextOf(chosen.Position) != null)
        {
            position = chosen.Position;
        }
        else
        {
            var container = chosen != null
                ? editor.ElementAt(chosen.Position) : editor.Document.Root;
            if (container == null || ItemAt(container, pageNumber, x, y) is not { } item)
            {
                return;
            }

            position = item;
        }

        // A click outside the text's boxes, or on their edges, begins nothing.
        if (WritingBoxes(position).Where(box =>
                box.PageNumber == pageNumber && x >= box.X && x <= box.X + box.Width
                && y >= box.Y && y <= box.Y + box.Height)
                .Select(box => (PageBox?)box).FirstOrDefault() is not { } target)
        {
            return;
        }

        // The edge margin is 4 screen pixels in page units, capped at a quarter of the box's
        // smaller side so a small box keeps an inside. For example, at scale 2 the margin is 2,
        // but a box 6 wide gets 1.5. The 0.01 floor keeps a zero scale from dividing by zero.
        double edge = Math.Min(4 / Math.Max(Canvas.Scale, 0.01),
            Math.Min(target.Width, target.Height) / 4);
        if (x < target.X + edge || x > target.X + target.Width - edge
            || y < target.Y + edge || y > target.Y + target.Height - edge)
        {
            return;
        }

        // The click point is set only while writing begins, and the finally clears it even when
        // BeginWriting throws.
        writingAt = (pageNumber, x, y);
        try
        {
            BeginWriting(position, false, 0, 0, null);
        }
        finally
        {
            writingAt = null;
        }
    }

    /// <summary>Double-click: a master band opens the master; a selected picture under the
    /// pointer is swapped; otherwise the element under the pointer is selected and its text is
    /// written, so empty areas still select a place or container rather than doing nothing.</summary>
    private void EditTextAt(int pageNumber, double x, double y)
    {
        if (MasterBandAt(pageNumber, x, y) is { } band)
        {
            // OpenMasterOfPage runs only when the hit lies inside a master. When it opens that
            // master, the click goes on to the steps below. Otherwise the band of the page's
            // master is edited and nothing else happens.
            if (sourceMap?.HitTest(pageNumber, x, y) is not { } position
                || editor?.MasterAround(position) == null
                || !OpenMasterOfPage(pageNumber))
            {
                LastEdit = OpenMasterBandAsync(pageNumber, band);
                return;
            }
        }

        // A double-click on the selected picture swaps it, just as the context menu does.
        var selected = SelectedOutlineNode;
        // The swap runs only when the command allows it. Otherwise the click falls through to
        // selection.
        if (selected is { Name: "image" or "svg" }
            && BoxOn(selected.Position, pageNumber) is { } imageBox
            && x >= imageBox.X && x <= imageBox.X + imageBox.Width
            && y >= imageBox.Y && y <= imageBox.Y + imageBox.Height
            && ChoosePictureCommand.CanExecute(null))
        {
            ChoosePictureCommand.Execute(null);
            return;
        }

        SelectAt(pageNumber, x, y);
        var target = SelectedOutlineNode;
        // When nothing is selected, a writable item anywhere in the document under the pointer is
        // still opened.
        if (target == null)
        {
            if (editor?.Document.Root is { } root
                && ItemAt(root, pageNumber, x, y) is { } item)
            {
                writingAt = (pageNumber, x, y);
                try
                {
                    BeginWriting(item, true, 0, 0, null);
                }
                finally
                {
                    writingAt = null;
                }
            }

            return;
        }

        if (target.Name == "address-window")
        {
            EditAddressWindow();
            return;
        }

        // The point is held only for the call and cleared even if it throws.
        writingAt = (pageNumber, x, y);
        try
        {
            EditTextUnder(pageNumber, x, y, target);
        }
        finally
        {
            writingAt = null;
        }
    }

    /// <summary>The master band — header above the content area, footer below it — carrying this
    /// point, or <see langword="null"/>. A fixed page without a master has no band.</summary>
    private string? MasterBandAt(int pageNumber, double x, double y)
    {
        // Any failed condition here means there is no band: editing a master, no editor, a page
        // out of range, no content area, or no section.
        if (IsEditingMaster || editor == null || pageNumber < 1 || pageNumber > Canvas.Pages.Count
            || Canvas.Pages[pageNumber - 1].Scene.ContentArea is not { } body
            || ItemOf(pageNumber)?.Section is not { } section
            || (section.IsFixedPage && section.Master == null))
        {
            return null; // a fixed page without a master has no band
        }

        // Above the content area is the header and below it is the footer. A point inside the area
        // is on no band.
        string? band = y < body.Y ? "header"
            : y > body.Y + body.Height ? "footer" : null;
        if (band == null)
        {
            return null;
        }

        // A hit outside any master means page content lies over the band, and that content takes
        // the click.
        if (sourceMap?.HitTest(pageNumber, x, y) is { } position && editor.MasterAround(position) == null)
        {
            return null; // content outside the master answered the click
        }

        return band;
    }

    /// <summary>Opens the master the page's section names, when it is one of the listed
    /// masters.</summary>
    private bool OpenMasterOfPage(int pageNumber)
    {
        // The master must be one of the listed master items, matched by element reference.
        if (editor != null && ItemOf(pageNumber) is { } item
            && editor.MasterNamed(item.Section.Master) is { } master
            && MasterItems.FirstOrDefault(m
                => ReferenceEquals(editor.ElementAt(m.Info.Position), master)) is { } entry)
        {
            CurrentPageItem = item;
            SelectedMaster = entry;
            OpenMaster(entry);
            return true;
        }

        return false;
    }

    /// <summary>Makes the clicked page current and edits the given band of its master.</summary>
    private Task OpenMasterBandAsync(int pageNumber, string band)
    {
        // Without a page item the current page stays.
        if (ItemOf(pageNumber) is { } item)
        {
            CurrentPageItem = item;
        }

        return EditPageMasterAreaAsync(band);
    }

    /// <summary>
    /// What a double-click does to the element it found: a writable item under the pointer inside
    /// an element without formatted text opens for writing; otherwise the element's text is
    /// edited.
    /// </summary>
    private void EditTextUnder(int pageNumber, double x, double y, OutlineNode selected)
    {
        // An element without formatted text opens the writable item under the pointer. When there
        // is no such item, the element's own text is edited.
        if (editor?.RichTextOf(selected.Position) == null
            && editor?.ElementAt(selected.Position) is { } element
            && ItemAt(element, pageNumber, x, y) is { } position)
        {
            BeginWriting(position, true, 0, 0, null);
            return;
        }

        EditText();
    }

    /// <summary>
    /// The block the selection stands for: itself, or the nearest block the run of inline
    /// formatting it sits inside belongs to — an <c>&lt;em&gt;</c> is not a block to the outline,
    /// yet double-clicking the text it formats must write into that text.
    /// </summary>
    private OutlineNode? TextBlockAround(OutlineNode node)
    {
        if (editor == null || editor.ElementAt(node.Position) is not { } element)
        {
            return null;
        }

        var top = element;
        // The climb stops below the root: an inline element directly under the root is not
        // replaced by the root.
        while (ElementCatalog.IsInline(top.LocalName) && top.Parent is AxtElement parent
            && parent.Parent is AxtElement)
        {
            top = parent;
        }

        // The top of the run of inline elements stands for the text when it holds formatted text.
        if (!ReferenceEquals(top, element)
            && editor.RichTextOf(TemplateEditor.PositionOf(top)) != null)
        {
            return OutlineNode.Find(Outline, TemplateEditor.PositionOf(top));
        }

        // When the element itself holds formatted text, no other block stands for it.
        if (editor.RichTextOf(node.Position) != null)
        {
            return null;
        }

        // Otherwise the nearest ancestor holding formatted text.
        for (var ancestor = element.Parent; ancestor is AxtElement parentElement;
            ancestor = parentElement.Parent)
        {
            var position = TemplateEditor.PositionOf(parentElement);
            if (editor.RichTextOf(position) != null)
            {
                return OutlineNode.Find(Outline, position);
            }
        }

        return null;
    }

    /// <summary>
    /// Select an element and open its ancestors, so it has a line in the tree — the canvas is
    /// where it was found, and the tree is where its name lives.
    /// </summary>
    private void SelectFromCanvas(OutlineNode node)
    {
        node.ExpandParents();
        // The flag is up only while the selection is assigned, and the finally lowers it even if a
        // handler throws.
        selectingFromCanvas = true;
        try
        {
            SelectedOutlineNode = node;
        }
        finally
        {
            selectingFromCanvas = false;
        }
    }

    /// <summary>The first writable <c>&lt;item&gt;</c> in this container whose writing boxes
    /// hold the point, or <see langword="null"/>.</summary>
    private SourcePosition? ItemAt(AxtElement container, int pageNumber, double x, double y)
    {
        // Descendants come in document order, so with nested items the outer one is tried first.
        SourcePosition position = container.Descendants()
            .Where(b => b.LocalName == "item" && TemplateEditor.IsWritable(b))
            .Select(TemplateEditor.PositionOf)
            .FirstOrDefault(p => WritingBoxes(p).Any(box => box.PageNumber == pageNumber
                && x >= box.X && x <= box.X + box.Width
                && y >= box.Y && y <= box.Y + box.Height));
        // No match gives the default position. A line of 0 marks that.
        return position.Line > 0 ? position : null;
    }
}
