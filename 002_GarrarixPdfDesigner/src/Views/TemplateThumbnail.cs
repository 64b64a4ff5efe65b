namespace Garrarix.Pdf.Designer.Views;

using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;

/// <summary>
/// One template choice's own blank page, loaded through the shared
/// thumbnails and faded in when it arrives; a sheet of that choice's
/// proportions shows in the meantime, so the gallery never sits empty.
/// </summary>
public sealed class TemplateThumbnail : Control
{
    /// <summary>The choice whose blank page this shows.</summary>
    public static readonly StyledProperty<TemplateChoice?> ChoiceProperty =
        AvaloniaProperty.Register<TemplateThumbnail, TemplateChoice?>(nameof(Choice));

    /// <summary>
    /// How much of the page is showing, from nothing to all of it; it eases
    /// from one to the other when the page arrives.
    /// </summary>
    public static readonly StyledProperty<double> PageFadeProperty =
        AvaloniaProperty.Register<TemplateThumbnail, double>(nameof(PageFade), 1);

    private static readonly IImmutableBrush Paper =
        new ImmutableSolidColorBrush(Colors.White);

    private static readonly IImmutableBrush Line =
        new ImmutableSolidColorBrush(Color.FromRgb(221, 226, 234));

    private static readonly ImmutablePen Edge =
        new(new ImmutableSolidColorBrush(Color.FromArgb(0x26, 0, 0, 0)), 0.5);

    private static readonly BoxShadows SheetShadow =
        BoxShadows.Parse("0 1 2 0 #1F000000, 0 4 12 0 #1F000000");

    private readonly MotionSlot fade = new();
    /// <summary>
    /// Each Load bumps this. A fetch that finishes after a newer Load has started sees a different
    /// number and is dropped.
    /// </summary>
    private int version;
    private TemplateThumbnails? source;

    static TemplateThumbnail()
    {
        AffectsRender<TemplateThumbnail>(ChoiceProperty, PageFadeProperty);
    }

    /// <summary>The choice whose blank page this shows.</summary>
    public TemplateChoice? Choice
    {
        get => GetValue(ChoiceProperty);
        set => SetValue(ChoiceProperty, value);
    }

    /// <summary>How much of the page is showing; see the property.</summary>
    public double PageFade
    {
        get => GetValue(PageFadeProperty);
        set => SetValue(PageFadeProperty, value);
    }

    /// <summary>The blank page this is showing, once it has loaded.</summary>
    public PageScene? Page { get; private set; }

    /// <summary>
    /// Where the page comes from; the shared one when this is not given
    /// another.
    /// </summary>
    public TemplateThumbnails Source
    {
        // Read lazily and kept once read. Setting it afterwards replaces it for later loads only.
        get => source ?? (source = TemplateThumbnails.Shared);
        set => source = value;
    }

    /// <inheritdoc />
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        ArgumentNullException.ThrowIfNull(change);
        base.OnPropertyChanged(change);
        if (change.Property == ChoiceProperty)
        {
            Load();
        }
    }

    /// <inheritdoc />
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // A page not loaded yet is asked for again once attached.
        base.OnAttachedToVisualTree(e);
        // A page already shown is not fetched again on reattach.
        if (Page is null)
        {
            Load();
        }
    }

    /// <inheritdoc />
    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        Rect bounds = new Rect(Bounds.Size).Deflate(Inset);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        bool landscape = Choice?.IsLandscape == true;
        PageScene? page = Page;
        // Uses the page's own proportions once loaded. Before that, the sheet is 1.414 times as
        // tall as wide, or the inverse of that for landscape.
        double ratio = page is { Width: > 0 }
            ? page.Height / page.Width
            : landscape ? 0.707 : 1.414;
        // Wide sheets fit inside the bounds and are centred both ways. For 200×100 bounds at
        // 0.707, the sheet is 141.4×100. Tall sheets take 80% of the width at the top: 100 wide
        // gives 80×113, cut to the height below the top inset.
        Rect sheet = ratio <= 1
            ? new Rect(
                bounds.X + (bounds.Width - Math.Min(bounds.Width, bounds.Height / ratio)) / 2,
                bounds.Y + (bounds.Height - Math.Min(bounds.Width, bounds.Height / ratio) * ratio) / 2,
                Math.Min(bounds.Width, bounds.Height / ratio),
                Math.Min(bounds.Width, bounds.Height / ratio) * ratio)
            : new Rect(
                bounds.X + (bounds.Width - bounds.Width * 0.8) / 2,
                bounds.Y,
                bounds.Width * 0.8,
                Math.Min(bounds.Width * 0.8 * ratio, Bounds.Height - bounds.Y));

        context.DrawRectangle(Paper, Edge, new RoundedRect(sheet, 2), SheetShadow);
        using DrawingContext.PushedState clip = context.PushClip(new RoundedRect(sheet, 2));
        // The page is skipped while fully faded out.
        if (page is not null && PageFade > 0)
        {
            // Real content, scaled to the sheet.
            double scale = sheet.Width / page.Width;
            using DrawingContext.PushedState opacity = context.PushOpacity(Math.Clamp(PageFade, 0, 1));
            using DrawingContext.PushedState transform = context.PushTransform(
                Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(sheet.X, sheet.Y));
            PagePainter.Paint(context, page, scale);
        }
        if (page is null || PageFade < 1)
        {
            // A stand-in of the same shape: a title and two paragraphs,
            // shown while the page loads and faded away as it arrives.
            using DrawingContext.PushedState opacity = context.PushOpacity(
                1 - Math.Clamp(page is null ? 0 : PageFade, 0, 1));
            DrawPlaceholder(context, sheet);
        }
        return;

        static void DrawPlaceholder(DrawingContext context, Rect sheet)
        {
            double inset = sheet.Width * 0.12;
            // At least 2 units thick, so the lines stay visible on small tiles.
            double line = Math.Max(2, sheet.Width * 0.025);
            double y = sheet.Y + inset;
            // Each entry is a line's share of the text width. A zero draws nothing but still
            // advances, which leaves the gap between paragraphs. Lines that would cross the bottom
            // inset are skipped.
            foreach (double fraction in new[] { 0.45, 1, 0.9, 1, 0.7, 0, 1, 0.95, 0.6 })
            {
                if (fraction > 0 && y + line < sheet.Bottom - inset)
                {
                    context.DrawRectangle(
                        Line,
                        null,
                        new RoundedRect(
                            new Rect(
                                sheet.X + inset,
                                y,
                                (sheet.Width - 2 * inset) * fraction,
                                line),
                            line / 2));
                }
                y += line * 2.6;
            }
        }
    }

    private async void Load()
    {
        int mine = ++version;
        // Clears the previous choice's page so it is never shown under the new one.
        Page = null;
        InvalidateVisual();
        TemplateChoice? choice = Choice;
        if (choice is null)
        {
            return;
        }
        // A cached page is shown at once, with no fade.
        if (Source.TryGet(choice, out PageScene cached))
        {
            Page = cached;
            InvalidateVisual();
            return;
        }
        PageScene page;
        try
        {
            page = await Source.GetAsync(choice).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Trace.TraceWarning("Cannot show the thumbnail of {0}: {1}", choice.Id, e.Message);
            return;
        }
        if (mine != version || page is null)
        {
            return;
        }
        Page = page;
        InvalidateVisual();
        // With motion off, PageFade is left as it is rather than eased.
        if (Motion.GetIsEnabled(this))
        {
            Motion.Play(this, PageFadeProperty, 0, 1, Motion.Slow, fade.Restart());
        }
    }

    // The gap between the shell tile's edge and the page it shows.
    public const double Inset = 14;
}
