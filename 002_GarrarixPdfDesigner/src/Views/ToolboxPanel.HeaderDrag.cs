using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Implements the free-floating drag of the palette by its header.  The drag
/// works in top-level coordinates, so it survives the float's own origin
/// moving mid-drag.
/// </summary>
public sealed partial class ToolboxPanel : UserControl
{
    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Model?.Toolbox is not { IsFloating: true } toolbox)
            return;

        // Buttons in the header (size toggle, close) handle their own clicks —
        // only start a move for a press that lands on the header itself.
        if (e.Source is Visual source
            && source.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        moveStart = (e.GetPosition(TopLevel.GetTopLevel(this) ?? (Visual)this),
            toolbox.FloatX, toolbox.FloatY);
        // Capture keeps move and release events coming while the pointer is off the header.
        e.Pointer.Capture(ToolboxHeader);
        e.Handled = true;
    }

    private void OnHeaderMoved(object? sender, PointerEventArgs e)
    {
        if (moveStart is not (var start, var x, var y) || Model?.Toolbox is null)
            return;

        var current = e.GetPosition(TopLevel.GetTopLevel(this) ?? (Visual)this);
        // The argument is the remaining offset to the target, not the target itself. For example,
        // an origin of 100 at press plus 30 of pointer travel, with the float already at 120,
        // gives 10.
        Model.Toolbox.MoveFloating(x + current.X - start.X - Model.Toolbox.FloatX,
                                   y + current.Y - start.Y - Model.Toolbox.FloatY);
        e.Handled = true;
    }

    private void OnHeaderReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releases that started no move do not save the layout.
        if (moveStart is null)
            return;

        moveStart = null;
        e.Pointer.Capture(null);
        Model?.Toolbox.SaveLayout();
        e.Handled = true;
    }
}
