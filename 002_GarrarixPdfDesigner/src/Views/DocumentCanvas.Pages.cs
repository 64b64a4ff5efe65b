using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>The page list's parts: one page item per page, stacked down the panel, and the
/// wheel and the space bar that zoom and pan it.</summary>
public sealed partial class DocumentCanvas
{
    /// <summary>Whether the space bar is held, so a drag pans the pages.</summary>
    public bool IsSpaceHeld => spaceDown;

    /// <summary>Whether a drag is panning the pages.</summary>
    public bool IsPanning => panFrom is not null;

    /// <summary>The pages stand one below the other.</summary>
    private static Panel CreatePagesItemsPanel() => new StackPanel { Spacing = 24 };

    /// <summary>The view of one page, with the names its parts register in their own scope.</summary>
    private static Control CreatePageView()
    {
        var scope = new NameScope();
        var item = BuildPageItem(scope);
        NameScope.SetNameScope(item, scope);
        return item;
    }

    /// <summary>Ctrl and the wheel zoom about the pointer; with the space bar held, a drag pans.</summary>
    private void InitializeZoomAndPan()
    {
        PageScroller.AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            if (canvas is null || (e.KeyModifiers & KeyModifiers.Control) == 0)
            {
                return;
            }

            pendingAnchor = e.GetPosition(PageScroller);
            canvas.Zoom = Math.Clamp(canvas.Zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1), 0.1, 8);
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None && canvas?.TextEdit is null)
            {
                spaceDown = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key == Key.Space)
            {
                spaceDown = false;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        PageScroller.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!spaceDown)
            {
                return;
            }

            panFrom = e.GetPosition(this);
            panOffset = PageScroller.Offset;
            e.Pointer.Capture(PageScroller);
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        PageScroller.AddHandler(PointerMovedEvent, (_, e) =>
        {
            if (panFrom is { } from)
            {
                var moved = e.GetPosition(this) - from;
                PageScroller.Offset = new Vector(panOffset.X - moved.X, panOffset.Y - moved.Y);
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        PageScroller.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (panFrom is not null)
            {
                panFrom = null;
                e.Pointer.Capture(null);
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }
}
