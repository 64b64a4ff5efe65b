using Garrarix.Pdf.Designer.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// A drawn page in miniature: paper, the ink laid over it, and nothing else.
/// An empty sheet until it has a scene.
/// </summary>
public sealed class PageThumbnail : Control
{
    public static readonly StyledProperty<PageScene?> SceneProperty =
        AvaloniaProperty.Register<PageThumbnail, PageScene?>(nameof(Scene));

    /// <summary>
    /// The region of the page to show, in page coordinates. The scene is drawn
    /// translated and scaled so that region alone fills the surface.
    /// </summary>
    public static readonly StyledProperty<Rect?> CropProperty =
        AvaloniaProperty.Register<PageThumbnail, Rect?>(nameof(Crop));

    // White rather than a theme brush: the thumbnail is a drawing of a page.
    private static readonly IImmutableBrush Paper = new ImmutableSolidColorBrush(Colors.White);
    /// <summary>
    /// Alpha 51 of 255 is 20% black, drawn as a half-unit hairline around the paper.
    /// </summary>
    private static readonly ImmutablePen Edge = new(new ImmutableSolidColorBrush(Color.FromArgb(51, 0, 0, 0)), 0.5);

    static PageThumbnail()
    {
        // A crop change alters only the drawing, so it triggers a re-render but not a re-measure.
        AffectsRender<PageThumbnail>(SceneProperty, CropProperty);
        AffectsMeasure<PageThumbnail>(SceneProperty);
    }

    public PageScene? Scene
    {
        get => GetValue(SceneProperty);
        set => SetValue(SceneProperty, value);
    }

    public Rect? Crop
    {
        get => GetValue(CropProperty);
        set => SetValue(CropProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        Rect bounds = new(Bounds.Size);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // Cropping needs a scene with positive width and a crop with positive size. Otherwise the
        // whole page is drawn instead.
        if (Scene is { Width: > 0 } withCrop && Crop is { Width: > 0, Height: > 0 } crop)
        {
            // Example: bounds 100×200 and crop 50×50 give scale min(2, 4) = 2, and a 100×100 sheet
            // centred at (0, 50).
            double scale = Math.Min(bounds.Width / crop.Width, bounds.Height / crop.Height);
            Rect sheet = new(
                (bounds.Width - (crop.Width * scale)) / 2,
                (bounds.Height - (crop.Height * scale)) / 2,
                crop.Width * scale,
                crop.Height * scale);
            context.DrawRectangle(Paper, Edge, sheet);
            // The matrices apply left to right: the crop origin moves to zero, then it is scaled,
            // then it is placed at the sheet's corner.
            using (context.PushClip(sheet))
            using (context.PushTransform(
                Matrix.CreateTranslation(-crop.X, -crop.Y)
                * Matrix.CreateScale(scale, scale)
                * Matrix.CreateTranslation(sheet.X, sheet.Y)))
            {
                PagePainter.Paint(context, withCrop, scale);
            }

            return;
        }

        // Without a crop, the paper fills the whole surface. The page is scaled from the top-left
        // corner, and any leftover space stays blank paper.
        context.DrawRectangle(Paper, Edge, bounds);
        if (Scene is not { Width: > 0 } whole)
        {
            return;
        }

        // Fit the page to the surface, and clip: the ink may run past the edge.
        double fit = Math.Min(bounds.Width / whole.Width, bounds.Height / whole.Height);
        using (context.PushClip(bounds))
        using (context.PushTransform(Matrix.CreateScale(fit, fit)))
        {
            PagePainter.Paint(context, whole, fit);
        }
    }
}
