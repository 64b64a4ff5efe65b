using System.Globalization;

using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A picture placed inside a box of given width and height, fitted and positioned the way HTML's <c>object-fit</c> and
/// <c>object-position</c> do it, and cropped with <c>crop</c> before it is.
/// </summary>
/// <remarks>
/// The picture is what is left after the crop: it keeps its own width and height and is fitted into the box exactly as a
/// picture with that size would be. The cut-off part is drawn outside the frame and clipped away, so the picture
/// that remains is sharp at any size and the whole picture is still in the file for a reader to copy out.
/// </remarks>
internal sealed class FittedPicture : IElement
{
    private readonly double? _width, _height;
    private readonly PictureFit _fit;
    // The area of the picture that is still there after the crop, in points measured from the top left: where it starts,
    // and how big it is; null when the crop leaves nothing.
    private readonly (double X, double Y, double Width, double Height)? _region;
    private double _naturalWidth, _naturalHeight;
    private Action<PdfCanvas, double, double, double, double> _draw;
    private (double X, double Y) _position;
    private Align? _align;

    public FittedPicture(double naturalWidth, double naturalHeight, Action<PdfCanvas, double, double, double, double> draw, double? width, double? height, PictureFit fit, PictureCrop? crop, (double X, double Y) position, Align? align)
    {
        _naturalWidth = naturalWidth;
        _naturalHeight = naturalHeight;
        _draw = draw;
        _width = width;
        _height = height;
        _fit = fit;
        _position = position;
        _align = align;
        // Worked out once. Region, and through it Box, Measure and Draw, throws when this is null.
        _region = LeftOver(_naturalWidth, _naturalHeight, crop);
    }

    /// <summary>Whether the crop cut away everything there was to draw.</summary>
    public bool LeavesNothing => _region is null;

    /// <summary>
    /// The part of the picture that is drawn: where it starts, in points from the picture's top left, and how big it is.
    /// </summary>
    private (double X, double Y, double Width, double Height) Region
        => _region ?? throw new InvalidOperationException("Nothing of the picture is left to draw; check LeavesNothing first.");

    /// <summary>
    /// Example: a 400 × 300 picture cropped '10% 0 5% 0' keeps (0, 30, 400, 255). A crop whose
    /// opposite sides meet or cross, or a zero natural size, leaves a width or height of 0 or less
    /// and gives null.
    /// </summary>
    private static (double X, double Y, double Width, double Height)? LeftOver(double naturalWidth, double naturalHeight, PictureCrop? crop)
    {
        double left = 0, top = 0;
        double width = naturalWidth, height = naturalHeight;
        if (crop is { } edges)
        {
            left = edges.Left.Of(naturalWidth);
            top = edges.Top.Of(naturalHeight);
            width = naturalWidth - left - edges.Right.Of(naturalWidth);
            height = naturalHeight - top - edges.Bottom.Of(naturalHeight);
        }

        return width > 0 && height > 0 && double.IsFinite(width) && double.IsFinite(height)
            ? (left, top, width, height) : null;
    }

    public SpacePlan Measure(Size available)
    {
        var (width, height) = Box(available.Width);
        // Box already shrinks the width to fit, so only the height can make the picture wrap.
        return height > available.Height ? SpacePlan.Wrap() : SpacePlan.Full(width, height);
    }

    public void Draw(IDrawContext context, Size size)
    {
        var (width, height) = Box(size.Width);

        // The box sits at the left of the space it is given unless it is aligned otherwise.
        var x = _align switch
        {
            Align.Center => (size.Width - width) / 2,
            Align.Right => size.Width - width,
            _ => 0d
        };
        // y grows upward (the clip takes originY - drawnHeight as the bottom), so this puts the
        // box at the top of the space.
        var y = size.Height - height;

        static (double ScaleX, double ScaleY) Even(double scale) => (scale, scale);

        var (left, up, naturalWidth, naturalHeight) = Region;
        // Cover overflows the box and relies on the clip, and the last case stretches each axis on
        // its own. A kept 400 × 255 in a 200 × 200 box: Contain scales by 0.5 to 200 × 127.5,
        // Cover by about 0.784 to about 313.7 × 200.
        var (scaleX, scaleY) = _fit switch
        {
            PictureFit.Contain => Even(Math.Min(width / naturalWidth, height / naturalHeight)),
            PictureFit.Cover => Even(Math.Max(width / naturalWidth, height / naturalHeight)),
            PictureFit.None => Even(1),
            _ => (width / naturalWidth, height / naturalHeight)
        };

        var drawnWidth = naturalWidth * scaleX;
        var drawnHeight = naturalHeight * scaleY;

        // The kept part is placed in the box by its position: a fraction of the room left over, measured from the left
        // edge and from the top edge. originX is its left edge and originY its top edge.
        double originX = x + (width - drawnWidth) * _position.X;
        // A position of 0 puts the top at the box's top, and 1 puts the bottom at the box's
        // bottom. When the picture is larger than the box, the room is negative and the picture
        // overhangs by that share.
        double originY = y + height - (height - drawnHeight) * _position.Y;

        // The whole picture is drawn so that its kept part lands there: moved left by the scaled cut-off on the left,
        // and with its bottom where the scaled cut-off on top puts it.
        double deltaX = originX - left * scaleX;
        // deltaY is the bottom of the whole picture: up from the kept top by the scaled top crop,
        // then down by the whole scaled height. With scale 0.5, 30 points cut off the top and a
        // height of 300, that is originY + 15 - 150.
        double deltaY = originY + up * scaleY - _naturalHeight * scaleY;

        // Only what falls inside both the box and the kept part is shown.
        var clipLeft = Math.Max(x, originX);
        var clipRight = Math.Min(x + width, originX + drawnWidth);
        var clipBottom = Math.Max(y, originY - drawnHeight);
        var clipTop = Math.Min(y + height, originY);
        var canvas = context.Canvas;
        // With no overlap, as with a position far outside 0–100%, the size clamps to 0 and nothing
        // shows.
        _ = canvas.SaveState()
            .Rectangle(clipLeft, clipBottom, Math.Max(0, clipRight - clipLeft), Math.Max(0, clipTop - clipBottom))
            .Clip()
            .EndPath();
        // _draw gets the whole picture's left, bottom, width and height; only the clip hides the
        // cut-off part.
        _draw(canvas, deltaX, deltaY, _naturalWidth * scaleX, _naturalHeight * scaleY);
        // Drops the clip so that later drawing on the page is not cut.
        canvas.RestoreState();
    }

    public override string ToString() => "Image";

    /// <summary>How wide and how high the picture is drawn in a box <paramref name="available"/> points wide and no taller.</summary>
    private (double Width, double Height) Box(double available)
    {
        // What is drawn is what is left after the crop, wherever the natural size says otherwise.
        var drawnWidth = Region.Width;
        var drawnHeight = Region.Height;
        // Height over width of the kept part. With only one side given, the other follows it:
        // width 200 on a kept 400 × 255 gives a height of 127.5.
        var ratio = drawnHeight / drawnWidth;
        var (width, height) = (_width, _height) switch
        {
            ({ } w, { } h) => (w, h),
            ({ } w, null) => (w, w * ratio),
            (null, { } h) => (h / ratio, h),
            _ => (Region.Width, Region.Height),
        };
        // A box that is too wide shrinks keeping its proportions, so 600 × 300 into 400 becomes
        // 400 × 200. An available width of zero or less leaves the size alone.
        if (width > available && available > 0)
        {
            height *= available / width;
            width = available;
        }

        return (width, height);
    }

    /// <summary><paramref name="value"/> reads <c>left</c>, <c>center</c>, <c>right</c> or a percentage, then the same way for vertical.</summary>
    public static (double X, double Y) ParsePosition(string value)
    {
        var words = value.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length is not (1 or 2))
        {
            throw new FormatException(
                $"'{value}' is not a position; use one or two of left, center, right, top, bottom or percentages, such as 'left top' or '30% 70%'.");
        }

        double? x = null, y = null;
        foreach (var word in words)
        {
            // Keywords set their own axis in either order, so 'top left' equals 'left top', and
            // center leaves its axis at the 0.5 default.
            switch (word)
            {
                case "left": x = 0; continue;
                case "right": x = 1; continue;
                case "top": y = 0; continue;
                case "bottom": y = 1; continue;
                case "center":
                    continue;
                default:
                    if (word.EndsWith('%') && double.TryParse(word[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent)
                        && double.IsFinite(percent))
                    {
                        // A percentage sets x only while x is unset and the word reads the same as
                        // the first word; otherwise it sets y. '30%' gives (0.3, 0.5) and '30%
                        // 70%' gives (0.3, 0.7). Percentages have no bounds.
                        if (x is null && word == words[0])
                        {
                            x = percent / 100;
                        }
                        else
                        {
                            y = percent / 100;
                        }

                        continue;
                    }

                    throw new FormatException($"'{word}' is not a position; use left, center, right, top, bottom or a percentage.");
            }
        }

        return (x ?? 0.5, y ?? 0.5);
    }
}
