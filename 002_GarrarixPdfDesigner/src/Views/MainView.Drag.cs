using Avalonia.Controls;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>Ending a drag: its marks come off the window, and Escape or a lost capture drops it.</summary>
public sealed partial class MainView
{
    /// <summary>Takes the drag's marks off the window: the ghost, the drop line on the pages
    /// and in the outline, and the drag's status.</summary>
    private void ClearDragVisuals()
    {
        DragGhost.IsVisible = false;
        DragGhost.Classes.Set("refused", false);
        DragGhostHint.IsVisible = false;
        if (dragging is { } drag)
        {
            ClearOutlineHint(drag);
        }

        model?.Canvas.ShowDropIndicator(null);
        model?.Canvas.ShowDragStatus(null);
    }

    /// <summary>Takes the drop mark off the outline row the drag last pointed at.</summary>
    private static void ClearOutlineHint(DragState drag)
    {
        if (drag.HintNode is { } node)
        {
            node.DropHint = null;
            drag.HintNode = null;
        }
    }

    /// <summary>Drops the drag in flight without doing anything: the page a fixed placement
    /// previewed on is put back, and the marks come off.</summary>
    private void CancelDrag()
    {
        if (dragging is not { } drag)
        {
            return;
        }

        RestoreAltPreview(drag);
        ClearDragVisuals();
        dragging = null;
    }

    /// <summary>The panels as they stand now, for the window to keep with its own size and
    /// place: which panels show and the widths they were dragged to.</summary>
    public WindowLayout CaptureLayout()
    {
        WindowLayout layout = model?.Layout ?? WindowLayout.Default;
        if (model is null)
        {
            return layout;
        }

        RememberWidths();
        return layout with
        {
            ShowOutline = model.ShowOutline,
            ShowSource = model.ShowSource,
            ShowToolbox = model.ShowToolbox,
            ShowProperties = model.ShowProperties,
            OutlineWidth = outlineWidth,
            SourceWidth = sourceWidth,
            PropertiesWidth = propertiesWidth,
        };
    }

    /// <summary>A short muted note under a flyout's fields.</summary>
    private static TextBlock Hint(string text) => new()
    {
        Classes = { "muted", "small" },
        Text = text,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        MaxWidth = 220,
    };
}
