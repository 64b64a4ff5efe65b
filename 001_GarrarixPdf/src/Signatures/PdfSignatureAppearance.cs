using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Signatures;

/// <summary>How a signature's widget is drawn once signed.</summary>
public sealed class PdfSignatureAppearance
{
    /// <summary>Gets the image drawn on the left of the widget, or <see langword="null"/> for none.</summary>
    public PdfImageXObject? ImageValue { get; private set; }

    /// <summary>Gets the text drawn on the right of the widget, or <see langword="null"/> for none.</summary>
    public string? TextValue { get; private set; }

    /// <summary>Gets the font the text is drawn with.</summary>
    public PdfFont FontValue { get; private set; } = PdfStandardFont.Helvetica;

    /// <summary>Gets the font size the text is drawn at, at most — smaller when it does not fit.</summary>
    public double FontSizeValue { get; private set; } = 10;

    /// <summary>The appearance of one signature's widget.</summary>
    internal PdfSignatureAppearance()
    {
    }

    /// <summary>
    /// Draws an image on the left of the widget — usually the signer's hand-written name or a
    /// seal, whatever the field's <c>Rect</c> affords; it fits axis-aligned and shrinks
    /// uniformly rather than stretch.
    /// </summary>
    /// <param name="image">The image drawn.</param>
    public PdfSignatureAppearance Image(PdfImageXObject image)
    {
        ArgumentNullException.ThrowIfNull(image);
        ImageValue = image;
        return this;
    }

    /// <summary>
    /// Draws text on the right of the widget — typically a signer name, date and reason; newlines
    /// break the lines, which share the font.
    /// </summary>
    /// <param name="text">The text drawn — what the standard fonts can encode of it is drawn, the rest replaced.</param>
    public PdfSignatureAppearance Text(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        TextValue = text;
        return this;
    }

    /// <summary>
    /// Sets the font the text is drawn with and the size, at most — default is 10pt Helvetica,
    /// but a caller whose text wants an embedded face supplies one, sized down to fit.
    /// </summary>
    /// <param name="font">The font — a standard or an embedded one.</param>
    /// <param name="maxSize">The size text is drawn at, or <see langword="null"/> for 10pt.</param>
    public PdfSignatureAppearance Font(PdfFont font, double? maxSize = null)
    {
        ArgumentNullException.ThrowIfNull(font);
        // Measure returns 0 for any other font, which would switch off the fit to width. Such
        // fonts are refused here instead.
        if (font is not (PdfStandardFont or PdfEmbeddedFont))
        {
            throw new ArgumentException(
                "The appearance measures text with a standard or an embedded font.", nameof(font));
        }

        if (maxSize is { } size && (!double.IsFinite(size) || size <= 0))
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxSize), maxSize, "The font size must be a positive number.");
        }

        FontValue = font;
        // A null size resets to 10 rather than keeping a size set earlier.
        FontSizeValue = maxSize ?? 10;
        return this;
    }

    /// <summary>Draws the appearance (the image and the text) into a form XObject sized to the widget.</summary>
    internal PdfFormXObject Render(double width, double height, string? text)
    {
        var form = new PdfFormXObject(new PdfRectangle(0, 0, width, height));
        PdfCanvas canvas = form.Canvas;
        double left = 0;

        // The image takes at most half of the widget beside the text — or all of it, when there
        // is no text.
        if (ImageValue is { Width: > 0, Height: > 0 } image)
        {
            // Example: a 200×100 image in a 120×40 widget with text gives ratio 2 and desiredWidth
            // min(60, 80) = 60. It draws at 60×30 from y 5, and the text starts at 62.
            double ratio = (double)image.Width / image.Height;
            double desiredWidth = text is null ? width : Math.Min(width / 2, height * ratio);
            double drawWidth, drawHeight;
            // An image wider than its slot is bounded by width, otherwise by height, so it keeps
            // its aspect ratio.
            if (ratio >= desiredWidth / height)
            {
                drawWidth = desiredWidth;
                drawHeight = desiredWidth / ratio;
            }
            else
            {
                drawHeight = height;
                drawWidth = height * ratio;
            }

            double x = text is null ? (width - drawWidth) / 2 : (desiredWidth - drawWidth) / 2;
            canvas.DrawImage(image, x, (height - drawHeight) / 2, drawWidth, drawHeight);
            left = text is null ? width : desiredWidth + 2;
        }

        // Text is drawn only when more than the 2-point margins on both sides remain.
        if (text is not null && width - left > 4)
        {
            DrawText(canvas, text, left, width, height);
        }

        return form;
    }

    /// <summary>Draws the text in the chosen font at the largest size its lines will take.</summary>
    private void DrawText(PdfCanvas canvas, string text, double left, double right, double height)
    {
        // Dropping '\r' makes CRLF and LF text split into the same lines.
        string[] lines = text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n');
        if (FontValue is PdfStandardFont standard)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                // Replacing characters before measuring keeps the measured width equal to what is
                // drawn.
                lines[i] = standard.ReplaceUnencodable(lines[i]);
            }
        }

        double available = right - left - 4;
        // Each line takes 1.25 × size, inside a 2-point margin at top and bottom. Three lines in a
        // 40-point widget give 36 / 3.75 = 9.6.
        double size = Math.Min((height - 4) / (lines.Length * 1.25), FontSizeValue);
        // The floor is 2pt, or the maximum size when that is smaller, so very short widgets can
        // overflow vertically.
        size = Math.Clamp(size, Math.Min(2, FontSizeValue), FontSizeValue);
        double widest = lines.Max(line => Measure(line, size));
        // The widest > 0 test avoids dividing by zero for blank lines. The 2pt floor still
        // applies, so a long line can run past the right edge.
        if (widest > available && widest > 0)
        {
            size = Math.Max(Math.Min(2, FontSizeValue), size * available / widest);
        }

        double leading = size * 1.25;
        // Save and restore keep the fill colour and font from leaking into anything drawn later on
        // the canvas.
        canvas.SaveState();
        canvas.SetFillColor(DeviceGray.Black);
        canvas.BeginText();
        canvas.SetFont(FontValue, size);
        canvas.SetLeading(leading);
        // The first baseline sits one font size below the 2-point top margin.
        canvas.MoveText(left + 2, height - 2 - size);
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                canvas.NextLine();
            }

            canvas.ShowText(lines[i]);
        }

        canvas.EndText();
        canvas.RestoreState();
    }

    /// <summary>Measures a line, now in the standard fonts' units, now in an embedded face's.</summary>
    private double Measure(string line, double size) => FontValue switch
    {
        PdfStandardFont standard => standard.MeasureText(line, size),
        PdfEmbeddedFont embedded => embedded.MeasureText(line, size),
        _ => 0,
    };
}
