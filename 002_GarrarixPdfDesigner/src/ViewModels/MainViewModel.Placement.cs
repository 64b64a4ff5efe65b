using System.Collections.ObjectModel;
using Avalonia.Input;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The top-level view model of the designer.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The letter-standard zones a placed element can be snapped to on the given page: the
    /// element's zone under every standard whose address window fits the page size, plus the
    /// element's own zone when it is not among them. Empty when the element or the page is not
    /// found, or when the element is neither an address window nor zone-placed.
    /// </summary>
    public IReadOnlyList<LetterZoneBox> SnapZones(SourcePosition element, int pageNumber)
    {
        // A missing node leaves the scene null, so both cases return empty.
        AxtElement? node = editor?.ElementAt(element);
        PageScene? scene = node is null
                         ? null
                         : Canvas.Pages.FirstOrDefault(p => p.Scene.Number == pageNumber)?.Scene;
        if (scene is null) {
            return [];
        }

        // An address window, or a zone-less <place> wrapping exactly one address window.
        bool isAddressWindow = node.LocalName == "address-window"
            || (node.LocalName == "place"
                && node.GetAttribute("zone") is null
                && ((AxtContainer)node).Elements().ToList() is [{ LocalName: "address-window" }]);

        LetterZoneBox? own = LetterZones.ZoneOf(node);
        string? zoneName = isAddressWindow ? "address-window" : own?.Zone;
        if (zoneName is null) {
            return [];
        }

        // One candidate per standard whose address window fits the page; standards with no zone of
        // this name drop out.
        List<LetterZoneBox> zones = LetterZones.AddressWindowsFor(scene.Width, scene.Height)
                                               .Select(w => w.Standard)
                                               .Select(s => LetterZones.Find(s, zoneName))
                                               .OfType<LetterZoneBox>()
                                               .ToList();
        // The element's own zone stays selectable even when its standard does not fit this page
        // size. Zones are compared by Key, so it is never listed twice.
        if (own is not null && zones.All(z => z.Key != own.Key)) {
            zones.Add(own);
        }

        return zones;
    }

    /// <summary>
    /// The zone a shape released at <paramref name="box"/> lands on: the nearest one whose corner
    /// lies within one point of the box's corner, or none.
    /// </summary>
    public static LetterZoneBox? ZoneAt(IEnumerable<LetterZoneBox> zones, PageBox box)
        => ZoneAt(zones, box, ZoneTolerance);

    /// <summary>
    /// The zone a shape released at <paramref name="box"/> lands on: the nearest one whose corner
    /// lies within <paramref name="tolerance"/> of the box's corner, or none.
    /// </summary>
    public static LetterZoneBox? ZoneAt(IEnumerable<LetterZoneBox> zones, PageBox box, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(zones);
        // Both corner axes must lie within the tolerance, and the nearest wins by summed distance.
        // A box at (100, 200) matches a zone at (100.6, 199.8) at distance 0.8. On a tie the
        // earlier zone wins because OrderBy keeps the input order.
        return zones.Where(z => Math.Abs(z.X - box.X) <= tolerance && Math.Abs(z.Y - box.Y) <= tolerance)
                    .OrderBy(z => Math.Abs(z.X - box.X) + Math.Abs(z.Y - box.Y))
                    .FirstOrDefault();
    }

    /// <summary>
    /// Moves a zone-placed element from <paramref name="start"/> to <paramref name="shape"/>,
    /// snapping it to a zone when it was released on one.
    /// </summary>
    public bool TryMovePlaced(SourcePosition element, PageBox start, PageBox shape, out Task task)
        => TryMovePlaced(element, start, shape, true, out task);

    /// <summary>
    /// Moves a zone-placed element: onto a zone when <paramref name="snap"/> is set and the shape
    /// lies on one, otherwise freely to the shape's position. Returns <see langword="false"/> when
    /// the element is not zone-placed, so the caller handles it; a shape that did not move places
    /// nothing. An address window whose standard comes from the master page is refused with a
    /// status message.
    /// </summary>
    private bool TryMovePlaced(SourcePosition element, PageBox start, PageBox shape, bool snap, out Task task)
    {
        task = Task.CompletedTask;
        AxtElement? node = editor?.ElementAt(element);
        if (node is null) {
            return false;
        }

        // Without snapping (nudges) no zones are looked up, so a nudge never lands on a zone even
        // when it ends on one.
        IReadOnlyList<LetterZoneBox> zones = snap ? SnapZones(element, start.PageNumber) : [];
        if (zones.Count > 0) {
            LetterZoneBox? target = ZoneAt(zones, shape);
            if (target is not null) {
                task = EditAsync(() => editor?.SnapToZone(element, target));
                return true;
            }
        }

        LetterZoneBox? own = LetterZones.ZoneOf(node);
        // Not zone-placed: false hands the move back to the caller.
        if (own is null) {
            return false;
        }

        // A move under half a point on both axes counts as no move. It returns true so the caller
        // does not fall back to its own move, and nothing is written. This also swallows a nudge
        // smaller than 0.5 pt.
        if (Math.Abs(shape.X - start.X) < 0.5 && Math.Abs(shape.Y - start.Y) < 0.5) {
            return true;
        }

        // A missing or empty standard attribute means the master page supplies the standard. The
        // move is refused but still reported as handled, so the caller does not move it either.
        if (node.LocalName == "address-window" && node.GetAttribute("standard") is not { Length: > 0 }) {
            StatusText = "The master page puts the address window in the window of " + own.StandardName
                + ". To place it freely, take the letter standard off the master page, or put a standard on the address window.";
            return true;
        }

        task = PlaceFreelyAsync(element, GeometryOn(shape), node.Name, own);
        return true;
    }

    /// <summary>Sets the selected element's positioning to the given mode, keeping its current geometry.</summary>
    [RelayCommand(CanExecute = nameof(CanSetPosition))]
    private Task SetPositionAsync(PositionMode mode)
    {
        OutlineNode? selected = SelectedOutlineNode;
        if (selected is null || editor is null) {
            return Task.CompletedTask;
        }

        PlacementGeometry geometry = CurrentGeometry(selected.Position);
        return EditAsync(() => editor?.SetPosition(selected.Position, mode, geometry));
    }

    /// <summary>Sets the selected element's text wrapping to the given mode, keeping its current geometry.</summary>
    [RelayCommand(CanExecute = nameof(CanSetTextWrap))]
    private Task SetTextWrapAsync(TextWrapMode mode)
    {
        OutlineNode? selected = SelectedOutlineNode;
        if (selected is null || editor is null) {
            return Task.CompletedTask;
        }

        PlacementGeometry geometry = CurrentGeometry(selected.Position);
        return EditAsync(() => editor?.SetTextWrap(selected.Position, mode, geometry));
    }

    /// <summary>
    /// Fixes an element on the page at the given point. An element already fixed inside a movable
    /// <c>&lt;place&gt;</c> moves that place instead; an element that cannot be placed reports
    /// <see cref="CannotPlaceText"/>.
    /// </summary>
    public Task PlaceAtAsync(SourcePosition element, int pageNumber, double x, double y)
    {
        if (editor is null || !CanPlaceAt(element)) {
            StatusText = CannotPlaceText;
            return Task.CompletedTask;
        }

        // Only the current width is carried into the fixed geometry; the height is set to zero.
        PageBox box = PlacedPreview(element, pageNumber, x, y) with { Height = 0 };
        if (editor.PositionModeOf(element) == PositionMode.Fixed && IsMovablePlace(OuterPlace(element))) {
            SourcePosition place = OuterPlace(element);
            // When the place has no box on this page, the fallback box sits at (x, y), so the move
            // offset is zero.
            PageBox current = BoxOn(place, pageNumber) ?? box;
            // MovePlacesAsync takes offsets rather than a target point, so the place's current
            // corner is subtracted.
            return MovePlacesAsync("Move <place>", [(place, x - current.X, y - current.Y)]);
        }

        PlacementGeometry geometry = GeometryOn(box);
        return EditAsync(() => editor?.SetPosition(element, PositionMode.Fixed, geometry));
    }

    /// <summary>Gets a value indicating whether the element can be fixed on the page: positionable and not locked.</summary>
    public bool CanPlaceAt(SourcePosition element)
        => editor is not null && editor.CanSetPosition(element) && !IsLocked(element);

    /// <summary>
    /// The box an element would take when placed at the given point: its current size, taken from
    /// its box on that page or else its first rendering, or an empty size when it renders nowhere.
    /// </summary>
    public PageBox PlacedPreview(SourcePosition element, int pageNumber, double x, double y)
    {
        PageBox? current = BoxOn(element, pageNumber);
        // Falls back to the first rendering anywhere, which may be on another page; only its size
        // is used.
        if (current is null && sourceMap?.Locate(element) is [var first, ..]) {
            current = first;
        }

        // An element that renders nowhere previews with zero width and height.
        return new PageBox(pageNumber, x, y, current?.Width ?? 0, current?.Height ?? 0);
    }

    /// <summary>
    /// Nudges the single selected zone-placed element by the given delta, without snapping.
    /// Returns <see langword="false"/> when the selection is not a single zone-placed element.
    /// A locked element is refused with a status message.
    /// </summary>
    private bool TryNudgeZonePlaced(double dx, double dy, out Task task)
    {
        task = Task.CompletedTask;

        OutlineNode? selected;
        // A multiple selection is never nudged here; false lets the caller handle it.
        if (!HasMultipleSelection && SelectedOutlineNode is { } n && IsZonePlaced(n.Position)) {
            selected = n;
        }
        else {
            return false;
        }

        if (IsLocked(selected!.Position)) {
            StatusText = "Cannot nudge: the element is locked. Unlock it first (Ctrl+Shift+L).";
            return true;
        }

        IReadOnlyList<PageBox>? rendered = sourceMap?.Locate(selected.Position);
        // The nudge starts from the element's first rendered box. If it renders nowhere, false is
        // returned and task stays completed.
        return rendered is [var box, ..]
            && TryMovePlaced(
                selected.Position,
                box,
                box with { X = box.X + dx, Y = box.Y + dy },
                snap: false,
                out task);
    }

    /// <summary>
    /// Snaps the selected element to a named letter standard's zone: the zone of a zone-placed
    /// <c>&lt;place&gt;</c>, otherwise the standard's address window.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSnapToStandard))]
    private Task SnapToStandardAsync(string? standard)
    {
        OutlineNode? selected = SelectedOutlineNode;
        AxtElement? node = selected?.Position is { } at ? editor?.ElementAt(at) : null;
        if (node is null || standard is null) {
            return Task.CompletedTask;
        }

        // A <place> with no zone of its own (one wrapping an address window) falls back to the
        // address-window zone, as does any other element.
        string zoneName = node.LocalName == "place"
            ? LetterZones.ZoneOf(node)?.Zone ?? "address-window"
            : "address-window";

        LetterZoneBox? zone = LetterZones.Find(standard, zoneName);
        return zone is not null
            ? EditAsync(() => editor?.SnapToZone(selected!.Position, zone))
            : Task.CompletedTask;
    }

    /// <summary>
    /// Sets one value of a placed element's box, in millimetres: <c>x</c>, <c>y</c> or, for any
    /// other name, the width. A zone-placed element is moved as by a drag; otherwise the width is
    /// written as an attribute, and a position moves the element's place.
    /// </summary>
    public Task SetPlacedBoxAsync(SourcePosition target, string name, double millimetres)
    {
        AxtElement? node = editor?.ElementAt(target);
        IReadOnlyList<PageBox>? rendered = sourceMap?.Locate(target);
        // An element that renders nowhere has no box to edit, so nothing changes.
        if (node is null || rendered is not [var box, ..]) {
            return Task.CompletedTask;
        }

        var source = (Position: target, ObjectName: node.Name);
        // Millimetres to points at 72 points per inch and 25.4 mm per inch, so 25.4 mm gives 72 pt
        // and 10 mm about 28.35 pt.
        double points = millimetres * (72 / 25.4);
        // Any name other than x or y edits the width.
        PageBox shape = name switch {
            "x" => box with { X = points },
            "y" => box with { Y = points },
            _ => box with { Width = points },
        };

        // Zone-placed elements go through the drag path with snapping on, so a typed corner within
        // one point of a zone snaps to it.
        if (IsZonePlaced(source.Position) && TryMovePlaced(source.Position, box, shape, out Task placed)) {
            return placed;
        }

        if (name == "width") {
            return IsPlainLength(source.Position, "width") && LengthAttributes(source.Position).Contains("width")
                ? SetPropertiesAsync(source.Position, $"Resize <{source.ObjectName}>", [new("width", Lengths.ToMillimetres(points))])
                : Task.CompletedTask;
        }

        // The offset is in points; only x or y changes it, so a width on a non-movable path moves
        // nothing.
        return IsMovablePlace(source.Position)
            ? MovePlacesAsync($"Move <{source.ObjectName}>", [new(source.Position, shape.X - box.X, shape.Y - box.Y)])
            : Task.CompletedTask;
    }

    /// <summary>
    /// Sets the selected element's anchor: a letter standard snaps it to that standard's zone;
    /// <c>margin</c> takes a zone-placed element off its zone and places it freely where it renders.
    /// </summary>
    public Task SetAnchorAsync(string anchor)
    {
        OutlineNode? selected = SelectedOutlineNode;
        AxtElement? node = selected is null ? null : editor?.ElementAt(selected.Position);
        if (node is null) {
            return Task.CompletedTask;
        }

        if (anchor != "margin") {
            return SnapToStandardCommand.ExecuteAsync(anchor);
        }

        LetterZoneBox? zone = LetterZones.ZoneOf(node);
        // Only a zone-placed element is taken off its zone; any other element, or one that renders
        // nowhere, is left as it is.
        IReadOnlyList<PageBox>? rendered = zone is not null ? sourceMap?.Locate(selected!.Position) : null;
        return rendered is [var box, ..]
            ? PlaceFreelyAsync(selected!.Position, GeometryOn(box), node.Name, zone)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Re-reads what the selected element's placement options offer - which positioning it is in,
    /// where it renders, which anchors apply - and rebuilds <see cref="PlacementViewModel"/>, then
    /// hides the attributes the panel edits from the Properties editor.
    /// </summary>
    private void RefreshPlacement()
    {
        OutlineNode? selected = SelectedOutlineNode;
        AxtElement? node = selected?.Position is { } at && !HasMultipleSelection ? editor?.ElementAt(at) : null;
        if (node is null) {
            Placement.Show(null);
            return;
        }

        // Null when the element cannot be positioned, so the panel shows no positioning choice.
        PositionMode? position = editor!.CanSetPosition(selected!.Position) ? editor.PositionModeOf(selected.Position) : null;
        LetterZoneBox? zone = LetterZones.ZoneOf(node);
        // Only places and zone-placed elements look up a box; others get no choices and stay on
        // margin.
        PageBox? rendered = node.LocalName == "place" || zone is not null
            ? sourceMap?.Locate(selected.Position) is [var box, ..] ? box : null
            : null;

        var choices = new List<ChoiceOption>();
        string chosen = "margin";
        if (rendered is { } page) {
            string? zoneName = node.LocalName == "address-window"
                || ((AxtContainer)node).Elements().ToList() is [{ LocalName: "address-window" }]
                ? "address-window"
                : zone?.Zone;

            choices.Add(new("margin", node.GetAttribute("anchor") is { Length: > 0 } anchor
                    ? $"Margin ({anchor})" : "Margin"));
            if (zoneName is not null) {
                choices.AddRange(SnapZones(selected.Position, page.PageNumber).Select(z => new ChoiceOption(z.Standard, z.StandardName)));
            }

            // An element with no zone shows margin, even an address window.
            chosen = zone?.Standard ?? "margin";
        }

        bool movable = IsMovablePlace(selected.Position) && !IsLocked(selected.Position);
        // A locked element is never movable, but a zone-placed one still gets the anchor choices.
        // Width is editable only on a movable place whose width is a plain length.
        Placement.Show(new(position, rendered, choices, chosen, movable || zone is not null, movable && IsPlainLength(selected.Position, "width"))
            { Target = selected.Position });

        PropertiesViewModel props = Properties;
        props.HideAttributes([.. LayoutAttributes(selected.Position), .. ParagraphAttributes()]);
    }

    /// <summary>
    /// The attributes of the element that the Placement panel edits - <c>x</c> and <c>y</c> where
    /// both are plain lengths, <c>width</c> where it is one. None with several elements selected,
    /// for an element that is not a movable place, or for one that renders nowhere.
    /// </summary>
    internal List<string> LayoutAttributes(SourcePosition element)
    {
        // Same conditions as the panel, so the Properties editor hides exactly what the panel
        // edits.
        if (HasMultipleSelection || !IsMovablePlace(element) || sourceMap?.Locate(element) is not [_, ..]) {
            return [];
        }

        List<string> attributes = [];
        // x and y go to the panel only as a pair; if either is not a plain length, both stay in
        // the Properties editor.
        if (IsPlainLength(element, "x") && IsPlainLength(element, "y")) {
            attributes.AddRange(["x", "y"]);
        }

        if (IsPlainLength(element, "width")) {
            attributes.Add("width");
        }

        return attributes;
    }

    private bool CanSetPosition(PositionMode mode) => CanPositionSelection;

    private bool CanSetTextWrap(TextWrapMode mode) => CanPositionSelection;

    private bool CanSnapToStandard(string? standard)
    {
        OutlineNode? selected = SelectedOutlineNode;
        AxtElement? node = selected?.Position is { } at ? editor?.ElementAt(at) : null;

        // An address window, or a <place> that has a zone or wraps exactly one address window,
        // and only for a standard that fits its page.
        return node is not null
            && (node.LocalName == "address-window"
                || node.LocalName == "place"
                && (node.GetAttribute("zone") is not null
                    || ((AxtContainer)node).Elements().ToList() is [{ LocalName: "address-window" }]))
            && (standard is null || StandardFits(selected!.Position, standard));
    }

    /// <summary>
    /// Whether <paramref name="standard"/> has an address window for the size of the page the
    /// element renders on; <see langword="true"/> when the element or its page is not found.
    /// </summary>
    private bool StandardFits(SourcePosition element, string standard)
    {
        // Unknown element or page counts as fitting, so the command is not disabled for something
        // not yet rendered.
        if (sourceMap?.Locate(element) is not [var box, ..] ||
            Canvas.Pages.FirstOrDefault(p => p.Scene.Number == box.PageNumber)?.Scene is not { } scene) {
            return true;
        }

        return LetterZones.AddressWindowsFor(scene.Width, scene.Height).Any(z => z.Standard == standard);
    }

    private SourcePosition OuterPlace(SourcePosition element)
    {
        // A <place> wrapping exactly this element stands for it; otherwise the element itself.
        return editor?.ElementAt(element) is { Parent: AxtElement { LocalName: "place" } wrapper }
               && ((AxtContainer)wrapper).Elements().Count() == 1
            ? TemplateEditor.PositionOf(wrapper)
            : element;
    }

    /// <summary>
    /// <paramref name="element"/>'s <see cref="PlacementGeometry"/> - its rendered box, relative to
    /// the content area of the page it renders on - or a default geometry 50 mm high when nothing
    /// renders it.
    /// </summary>
    private PlacementGeometry CurrentGeometry(SourcePosition element)
        => sourceMap?.Locate(element) is [var box, ..]
            ? GeometryOn(box)
            : new(0, 0, 141.73228346456693);

    private PlacementGeometry GeometryOn(PageBox box)
    {
        LayoutBox? origin = Canvas.Pages.FirstOrDefault(p => p.Scene.Number == box.PageNumber)?.Scene.ContentArea;
        // A page that is not found gives origin (0, 0), so the box is taken as content-relative
        // unchanged.
        return TemplateEditor.GeometryOf(box, origin?.X ?? 0, origin?.Y ?? 0);
    }

    private void DismissKeepStandard()
    {
        if (keepStandardToast is { } keepStandard)
        {
            Toasts.Remove(keepStandard);
            // Clearing the field makes a second dismiss do nothing.
            keepStandardToast = null;
        }
    }

    /// <summary>
    /// Shows the selection's properties with the recipient field focused.
    /// </summary>
    private void EditAddressWindow()
    {
        // The focus is set only for this one showing and then cleared, so later showings do not
        // jump to the recipient field.
        PropertiesFocus = "recipient";
        ShowSelectionProperties();
        PropertiesFocus = string.Empty;
    }

    private void NotifyPositionCommands()
    {
        // Raised whenever the selection changes, so the bound state and the three commands'
        // CanExecute are re-read together.
        OnPropertyChanged(nameof(CanPositionSelection));
        OnPropertyChanged(nameof(SelectedPositionMode));
        OnPropertyChanged(nameof(SelectedTextWrap));
        SetPositionCommand.NotifyCanExecuteChanged();
        SetTextWrapCommand.NotifyCanExecuteChanged();
        SnapToStandardCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Gets the problems of the template.
    /// </summary>
    public ObservableCollection<ProblemItem> ProblemItems { get; }

    /// <summary>
    /// Gets the number of errors among <see cref="ProblemItems"/>.
    /// </summary>
    public int ErrorCount => ProblemItems.Count(i => i.IsError);
}
