using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Document;

/// <summary>A text drawn over or under every page of a document.</summary>
/// <remarks>
///   <para>
///     The position spreads nine points over the page at a
///     three-by-three grid. The margins only move an edge point: a <c>TopLeft</c> stamp sits
///     <see cref="MarginX"/> from the left and <see cref="MarginY"/> from the top, a
///     <c>MiddleCenter</c> stamp ignores them.
///   </para>
///   <para>
///     A stamp holds one line of text, set in a standard or an embedded font. A character a
///     standard font cannot show is refused with the character's code point rather than
///     silently dropped; such text is set in an embedded font.
///   </para>
/// </remarks>
/// <param name="Text">The text the stamp shows.</param>
public sealed record PdfTextStamp(string Text)
{
    /// <summary>The text the stamp shows.</summary>
    public string Text { get; init; } = Text;

    /// <summary>The font the text is set in; Helvetica when not assigned.</summary>
    public PdfFont Font { get; init; } = PdfStandardFont.Helvetica;

    /// <summary>The size the text is set at, in points.</summary>
    public double FontSize { get; init; } = 12;

    /// <summary>The colour the text is filled in; black when not assigned.</summary>
    public PdfColor? Color { get; init; }

    /// <summary>The opacity the text is drawn with, from 0 (invisible) to 1 (opaque); 1 when not assigned.</summary>
    public double Opacity { get; init; } = 1;

    /// <summary>The angle the text is set at, in degrees counter-clockwise; 0 when not assigned.</summary>
    public double Rotation { get; init; }

    /// <summary>Where on the page the text is placed; <see cref="PdfStampPosition.Center"/> when not assigned.</summary>
    public PdfStampPosition Position { get; init; } = PdfStampPosition.Center;

    /// <summary>How far the text's anchor edge sits from the page's left or right edge, in points; 36 when not assigned.</summary>
    public double MarginX { get; init; } = 36;

    /// <summary>How far the text's anchor edge sits from the page's top or bottom edge, in points; 36 when not assigned.</summary>
    public double MarginY { get; init; } = 36;

    /// <summary>Whether the text is drawn behind the page's own content rather than over it; <see langword="false"/> when not assigned.</summary>
    public bool Behind
    {
        get;
        init;
    }

    /// <summary>The layer the text is drawn into; none when not assigned.</summary>
    public PdfLayer? Layer { get; init; }

    /// <summary>The width the text will set at, in points.</summary>
    public double MeasureWidth()
        => Font switch
        {
            PdfStandardFont standard => standard.MeasureText(Text, FontSize),
            PdfEmbeddedFont embedded => embedded.MeasureText(Text, FontSize),
            _ => throw new NotSupportedException(
                $"Text stamps measure text with a standard or an embedded font, not a {Font.GetType().Name}."),
        };

    /// <summary>Prepares the stamp and returns the drawing of it on one page.</summary>
    /// <remarks>
    ///   Every argument of the stamp is checked here: a character the font cannot show, a line
    ///   break in the text, an opacity outside zero and one or a margin that is not a finite
    ///   number is refused as an argument problem.
    /// </remarks>
    internal Action<PdfCanvas> Draw(PdfPage page)
    {
        // Validating first means an unencodable character is reported before the standard font is
        // asked to measure it.
        Validate();
        var width = MeasureWidth();
        var height = CapHeight();
        var (x, y) = Anchor(page.Width, page.Height, width, height);
        // The display matrix is applied first, so the anchor computed from the page width and
        // height is placed in that same space.
        var display = page.DisplayMatrix;
        var opacity = Opacity;
        return canvas =>
        {
            if (!display.IsIdentity)
            {
                canvas.Transform(display);
            }
            // Translate before rotating so the text turns about its own centre; rotating first
            // would swing the anchor around the page origin.
            canvas.Translate(x, y);
            if (Rotation != 0)
            {
                canvas.Rotate(Rotation);
            }
            // A fully opaque stamp needs no graphics state.
            if (opacity < 1)
            {
                canvas.SetExtGState(new PdfExtGState
                {
                    FillAlpha = opacity,
                    StrokeAlpha = opacity
                });
            }
            canvas.SetFillColor(Color ?? DeviceGray.Black)
                .BeginText()
                .SetFont(Font, FontSize)
                .SetTextMatrix(1, 0, 0, 1, -width / 2, -height / 2);
            if (Font is PdfEmbeddedFont)
            {
                canvas.ShowShapedText(Text);
            }
            else
            {
                canvas.ShowText(Text);
            }
            canvas.EndText();
        };
    }

    private void Validate()
    {
        ArgumentNullException.ThrowIfNull(Text);
        ArgumentNullException.ThrowIfNull(Font);
        // Written as !(FontSize > 0) so that NaN fails along with zero and negatives.
        if (!(FontSize > 0) || !double.IsFinite(FontSize))
        {
            throw new ArgumentOutOfRangeException(nameof(FontSize), FontSize,
                "The font size must be positive.");
        }
        // The negated form also refuses NaN.
        if (!(Opacity >= 0) || Opacity > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(Opacity), Opacity,
                "The opacity must be between 0 and 1.");
        }
        if (!double.IsFinite(Rotation) || !double.IsFinite(MarginX) || !double.IsFinite(MarginY))
        {
            throw new ArgumentException("The rotation and margins must be finite numbers.");
        }
        // Either break character would split the single line the stamp draws.
        if (Text.Contains('\n', StringComparison.Ordinal) || Text.Contains('\r', StringComparison.Ordinal))
        {
            throw new ArgumentException("A text stamp holds a single line.", nameof(Text));
        }
        if (Font is PdfStandardFont standard)
        {
            foreach (var character in Text)
            {
                if (!standard.CanEncode(character))
                {
                    throw new ArgumentException(
                        $"The font {standard.BaseFont} cannot show the character U+{(int)character:X4}; "
                            + "use an embedded font.",
                        nameof(Text));
                }
            }
        }
    }

    // The capital height at the font size; 700 units per thousand for a font that reports none.
    private double CapHeight()
        => (Font is PdfStandardFont standard && standard.GetMetrics().CapHeight is { } cap and > 0 ? cap : 700)
            / 1000d * FontSize;

    // The point the centre of the text is drawn at.
    private (double X, double Y) Anchor(double pageWidth, double pageHeight, double width, double height)
    {
        // Positions are numbered 0 to 8 row by row from the top, so 5 is column 2, row 1 (right
        // edge, vertical middle). A column or row outside 0 to 2 takes the last arm.
        var column = (int)Position % 3;
        var row = (int)Position / 3;
        // On a 612-point page, a 100-point text with MarginX 36 is centred at 86 in column 0 and
        // at 526 in column 2, so the margin bounds the text's edge.
        var x = column switch
        {
            0 => MarginX + width / 2,
            1 => pageWidth / 2,
            _ => pageWidth - MarginX - width / 2,
        };
        // PDF y grows upward, so row 0 is measured down from the page height.
        var y = row switch
        {
            0 => pageHeight - MarginY - height / 2,
            1 => pageHeight / 2,
            _ => MarginY + height / 2,
        };
        return (x, y);
    }
}
