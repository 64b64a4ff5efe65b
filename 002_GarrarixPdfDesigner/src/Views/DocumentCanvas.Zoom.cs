using Avalonia;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>Zooming onto a box: the model names the box before the zoom, and the pages scroll so
/// it stands in the middle of the panel at the new scale.</summary>
public sealed partial class DocumentCanvas
{
    /// <summary>While true (the zoom slider is being dragged), zoom changes show at once, unanimated.</summary>
    public bool ZoomsImmediately { get; set; }

    /// <summary>Keeps the box the next zoom should centre on.</summary>
    private void OnZoomFocusRequested(object? sender, PageIndexEventArgs e) => pendingFocus = e;

    /// <summary>
    /// Scrolls so the box on the page at <paramref name="index"/> stands in the middle of the
    /// panel at the scale now shown; returns that point in the page list, where the zoom animation
    /// is anchored, or null when the page is not laid out.
    /// </summary>
    private Point? CenterOn(int index, PageBox box)
    {
        RealizePage(index);
        if (PageList.ContainerFromIndex(index) is not { } container || PageOf(container) is not { } page)
        {
            return null;
        }

        var scale = page.Scale;
        var centre = new Point((box.X + box.Width / 2) * scale, (box.Y + box.Height / 2) * scale);
        if (page.TranslatePoint(centre, PageList) is not { } anchor
            || PageList.TranslatePoint(anchor, PageScroller) is not { } shown)
        {
            return null;
        }

        var x = PageScroller.Offset.X + shown.X - PageScroller.Viewport.Width / 2;
        var y = PageScroller.Offset.Y + shown.Y - PageScroller.Viewport.Height / 2;
        PageScroller.Offset = new Vector(
            Math.Clamp(x, 0, Math.Max(0, PageScroller.Extent.Width - PageScroller.Viewport.Width)),
            Math.Clamp(y, 0, Math.Max(0, PageScroller.Extent.Height - PageScroller.Viewport.Height)));
        return anchor;
    }
}
