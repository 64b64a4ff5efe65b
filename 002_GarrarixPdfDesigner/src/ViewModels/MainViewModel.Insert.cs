using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// Putting toolbox items into the template: at a target, at the selection or at the end, or into
/// a master page; moving an element; and setting several attributes in one step.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Inserts an item before, inside or after the element at <paramref name="target"/>, or at the
    /// end of the default container when there is none. A header or footer building block goes
    /// into a master page instead.
    /// </summary>
    public Task DropItemAsync(ToolboxItem item, SourcePosition? target, DropPlacement placement, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Block is { Target: BlockTarget.Header or BlockTarget.Footer } block)
        {
            return InsertMasterPieceAsync(item, block, target, placement, label);
        }

        var title = label ?? "Insert " + item.Title.ToLower(CultureInfo.CurrentCulture);
        return EditAsync(Noting(item, () => editor!.Insert(title, item.Markup, target, placement)));
    }

    /// <summary>Inserts an item where a drag on the page or the outline pointed.</summary>
    public async Task DropItemAtAsync(ToolboxItem item, DropTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        await DropItemAsync(item, target.Element, target.Placement).ConfigureAwait(true);
        if (target.Note is { } note)
        {
            StatusText = note;
        }
    }

    /// <summary>Moves an element before, inside or after another.</summary>
    public Task MoveElementAsync(SourcePosition element, SourcePosition target, DropPlacement placement) =>
        EditAsync(() => editor!.Move(element, target, placement));

    /// <summary>Inserts an item after the selected element, or at the end when nothing is selected.</summary>
    private Task InsertAtSelectionOrEndAsync(ToolboxItem item, string label) =>
        SelectedOutlineNode is { } selected
            ? DropItemAsync(item, selected.Position, DropPlacement.After, label)
            : DropItemAsync(item, null, DropPlacement.Inside, label);

    /// <summary>Says why a drop places nothing.</summary>
    public void ReportRefusedDrop(string refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        StatusText = refusal;
    }

    /// <summary>Runs an insertion and, when it changed the template, notes the item as used in the toolbox.</summary>
    private Func<EditResult> Noting(ToolboxItem item, Func<EditResult?> edit) => () =>
    {
        EditResult? result = edit();
        if (result is not null)
        {
            Toolbox.NoteUsed(item);
        }

        return result!;
    };

    /// <summary>Sets or removes several attributes of one element as one undo step; an empty value removes its attribute.</summary>
    public Task SetPropertiesAsync(SourcePosition position, string label, IReadOnlyList<KeyValuePair<string, string?>> values) =>
        EditAsync(() => editor!.SetAttributes(position, label, values)!);

    /// <summary>Takes a block out of the letter zone it was snapped to, so it stands where the
    /// geometry puts it.</summary>
    private Task PlaceFreelyAsync(SourcePosition position, PlacementGeometry geometry, string name, LetterZoneBox zone) =>
        EditAsync(() => Relabel(editor!.PlaceFreely(position, geometry), $"Place <{name}> freely, out of {zone.StandardName}")!);

    /// <summary>
    /// The one edit that puts pictures in: at the target, or, with a point on a page, each fixed
    /// on that page in a <c>place</c> of its width, each further one a little below and to the
    /// right of the one before, so none hides another.
    /// </summary>
    private EditResult InsertPictureMarkup(SourcePosition? target, DropPlacement placement, PagePoint? free,
        IReadOnlyList<string> markup, IReadOnlyList<double> widths, string label)
    {
        if (free is not { } point)
        {
            return editor!.Insert(label, markup, target, placement);
        }

        var placed = new List<string>(markup.Count);
        const double Cascade = 12;
        for (int i = 0; i < markup.Count; i++)
        {
            PlacementGeometry geometry = GeometryOn(new PageBox(point.Page, point.X + i * Cascade, point.Y + i * Cascade, widths[i], 0));
            placed.Add($"<place x=\"{Lengths.ToMillimetres(geometry.X)}\" y=\"{Lengths.ToMillimetres(geometry.Y)}\" width=\"{Lengths.ToMillimetres(geometry.Width)}\">{markup[i]}</place>");
        }

        return editor!.Insert(label, placed, null, DropPlacement.Inside);
    }
}
