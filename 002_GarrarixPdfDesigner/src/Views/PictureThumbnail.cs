/*
 * Draws a picture uniformly scaled to fit the control and centred in it. Setting Bitmap or Scene
 * stores the value and invalidates the visual so Render runs again. Render prefers the bitmap and
 * falls back to painting the scene.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garrarix.Pdf.Designer.Rendering;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// A thumbnail of a picture, scaled to fit and centred: paints the cached bitmap directly when
/// there is one, otherwise renders the <see cref="PageScene"/> through <see cref="PagePainter"/>.
/// </summary>
public sealed class PictureThumbnail : Control
{
    Bitmap? bitmap;

    PageScene? scene;

    public Bitmap? Bitmap
    {
        get => this.bitmap;
        set
        {
            this.bitmap = value;
            this.InvalidateVisual();
        }
    }

    public PageScene? Scene
    {
        get => this.scene;
        set
        {
            this.scene = value;
            this.InvalidateVisual();
        }
    }

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Size comes from the bitmap if set, else the scene; with neither it is zero, so the guard
        // below skips drawing.
        double contentWidth = this.bitmap?.Size.Width ?? this.scene?.Width ?? 0.0;
        double contentHeight = this.bitmap?.Size.Height ?? this.scene?.Height ?? 0.0;
        if (contentWidth <= 0 || contentHeight <= 0 || this.Bounds.Width <= 0 || this.Bounds.Height <= 0)
        {
            return;
        }

        // The smaller ratio keeps all content visible: a 200x100 control showing 400x400 content
        // gets zoom 0.25, a 100x100 box at x=50, y=0.
        double zoom = Math.Min(this.Bounds.Width / contentWidth, this.Bounds.Height / contentHeight);
        Rect placed = new(
            (this.Bounds.Width - (contentWidth * zoom)) / 2.0,
            (this.Bounds.Height - (contentHeight * zoom)) / 2.0,
            contentWidth * zoom,
            contentHeight * zoom);

        if (this.bitmap is not null)
        {
            context.DrawImage(this.bitmap, new Rect(this.bitmap.Size), placed);
            return;
        }

        // The clip keeps scene drawing inside the placed box, and the transform scales then
        // translates, so the painter works in content coordinates; both states are popped when
        // Render returns.
        using var clip = context.PushClip(placed);
        using var transform = context.PushTransform(
            Matrix.CreateScale(zoom, zoom) * Matrix.CreateTranslation(placed.X, placed.Y));
        // Scene is non-null here, because with no bitmap a missing scene gives zero size and
        // returns early.
        PagePainter.Paint(context, this.scene!, zoom);
    }
}
