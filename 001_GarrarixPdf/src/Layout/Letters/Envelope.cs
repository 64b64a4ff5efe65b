using System.Globalization;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Letters;

/// <summary>
/// An envelope: its outer size, the window it has at a stated position, and how the letter
/// goes into it — which is all that decides whether a ready-made envelope carries a letter.
/// Every size in this record is in PDF points, measured from the left and from the bottom,
/// the way <see cref="LetterZone"/> measures them; constants are written in millimetres on
/// the page and converted once through <see cref="Units"/>.
/// </summary>
/// <remarks>
/// Only the outer size and the address window are recorded, together with where the sheet
/// is folded and which end of the envelope the flap is on.
/// </remarks>
public sealed record Envelope
{
    /// <summary>
    /// Absorbs rounding from converting millimetres to points, so a window or sheet reaching
    /// exactly to an envelope edge is not rejected. Only the right and top edges get this slack.
    /// </summary>
    private const double ZoneTolerance = 1e-6;

    private readonly string name;
    private readonly string source;

    public Envelope(string name, double width, double height, PdfRectangle window, string source)
    {
        // The name must contain text, while the source only has to be non-null and may be empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(source);

        // NaN fails every comparison, so without IsFinite it would slip past the "<= 0" test.
        if (!double.IsFinite(width) || width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), width, "An envelope side must be a positive number of points.");
        if (!double.IsFinite(height) || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height), height, "An envelope side must be a positive number of points.");

        // A window of zero width or height is rejected, as is one that goes past the outer size by
        // more than ZoneTolerance.
        bool windowInside = window.Left >= 0 && window.Bottom >= 0
            && window.Right <= width + ZoneTolerance && window.Top <= height + ZoneTolerance
            && window.Width > 0 && window.Height > 0;
        if (!windowInside)
            throw new ArgumentOutOfRangeException(nameof(window), window, $"The window of envelope '{name}' does not lie on the envelope.");

        this.name = name;
        this.Width = width;
        this.Height = height;
        this.Window = window;
        this.source = source;
    }

    /// <summary>The name the standard gives the envelope.</summary>
    public string Name => this.name;

    /// <summary>The envelope's length, in PDF points.</summary>
    public double Width { get; }

    /// <summary>The envelope's height, in PDF points.</summary>
    public double Height { get; }

    /// <summary>The window, measured from the left and from the bottom like every zone of a standard.</summary>
    public PdfRectangle Window { get; }

    /// <summary>Where the window position comes from.</summary>
    public string Source => this.source;

    /// <summary>Which line the sheet is folded at. An unfolded sheet is <see cref="EnvelopeFold.Unfolded"/>.</summary>
    public EnvelopeFold Fold { get; init; }

    /// <summary>Which end of the envelope the flap is on.</summary>
    public EnvelopeOpening Opening { get; init; }

    /// <summary>The envelope's length, in millimetres.</summary>
    public double WidthMm => LetterZone.ToMm(this.Width);

    /// <summary>The envelope's height, in millimetres.</summary>
    public double HeightMm => LetterZone.ToMm(this.Height);

    /// <summary>
    /// Designs a window envelope from the figures a standard gives in millimetres, naming the
    /// source of each figure.
    /// </summary>
    public static Envelope FromMillimetres(
        string name,
        double width,
        double height,
        double windowLeft,
        double windowBottom,
        double windowWidth,
        double windowHeight,
        string source)
        => new(
            name,
            Units.Mm(width),
            Units.Mm(height),
            PdfRectangle.FromSize(Units.Mm(windowLeft), Units.Mm(windowBottom), Units.Mm(windowWidth), Units.Mm(windowHeight)),
            source);

    /// <summary>
    /// The address window the letter prepared against <paramref name="standard"/> shows
    /// through this envelope, measured from the envelope's left and bottom.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The standard has no fold mark where the envelope needs one, or the sheet does not fit
    /// this envelope.
    /// </exception>
    /// <remarks>
    /// The sheet is centred across the envelope when the flap is at the top, and lies against
    /// the closed end when the flap is at a side. A sheet that, folded as the envelope asks,
    /// is wider or taller than the envelope is an error.
    /// </remarks>
    public LetterZone WindowOn(ILetterStandard standard)
    {
        ArgumentNullException.ThrowIfNull(standard);

        var page = standard.PageSize;
        double sheetFoldY;
        switch (this.Fold)
        {
            case EnvelopeFold.Half:
                sheetFoldY = page.Height / 2;
                break;
            case EnvelopeFold.Unfolded:
                sheetFoldY = page.Height;
                break;
            default:
                // Any other fold takes its height from the standard's first fold mark, and later
                // marks are ignored.
                if (standard.FoldMarks.Count == 0)
                    throw new InvalidOperationException(
                        $"{standard.Name} has no fold mark, so it does not say how the sheet goes into an envelope.");
                sheetFoldY = standard.FoldMarks[0].Top;
                break;
        }

        // The sheet is never turned. Its width must fit the envelope's length and its folded
        // height the envelope's height.
        if (sheetFoldY > this.Height + ZoneTolerance || page.Width > this.Width + ZoneTolerance)
        {
            string folded = this.Fold == EnvelopeFold.Unfolded
                ? "flat"
                : string.Create(CultureInfo.InvariantCulture, $"folded at {LetterZone.ToMm(sheetFoldY):0.##} mm");
            throw new InvalidOperationException(string.Create(
                CultureInfo.InvariantCulture,
                $"A {standard.Name} sheet {folded} ({LetterZone.ToMm(page.Width):0.##} mm wide) does not fit envelope {this.Name} ({this.WidthMm:0.##} × {this.HeightMm:0.##} mm)."));
        }

        // With the flap on the right, the sheet lies against the left end, so the sheet and the
        // envelope share their left edge. Centred example: an A4 sheet 210 mm wide in DL, 220 mm
        // long, gives 20 − (220 − 210) / 2 = 15 mm.
        double sheetLeft = this.Opening switch
        {
            EnvelopeOpening.Right => this.Window.Left,
            EnvelopeOpening.Left => this.Window.Left - (this.Width - page.Width),
            _ => this.Window.Left - ((this.Width - page.Width) / 2d),
        };

        // With the flap at the top, the fold rests on the envelope's bottom edge. With the flap at
        // a side, the sheet's top edge meets the envelope's top. Example: C5Window with A4 halved
        // gives 148.5 − (58.5 + 45) = 45 mm, with an upper bound of 45 + 45 = 90 mm.
        double sheetBottom = this.Opening == EnvelopeOpening.Top
            ? sheetFoldY - this.Window.Top
            : this.Height - this.Window.Top;

        // The window is clipped to the sheet. A window wholly off the sheet yields a zone of zero
        // size rather than an error.
        double left = Math.Max(0, sheetLeft);
        double bottom = Math.Max(0, sheetBottom);
        double right = Math.Min(page.Width, sheetLeft + this.Window.Width);
        // The zone never reaches past the fold height.
        double top = Math.Min(sheetFoldY, sheetBottom + this.Window.Height);
        return new LetterZone("envelope-window", left, bottom, Math.Max(0, right - left), Math.Max(0, top - bottom), page.Height, this.Source);
    }

    /// <summary>
    /// Only a flap on the left or right is mentioned in the text.
    /// </summary>
    public override string ToString()
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{this.Name}: {this.WidthMm:0.##} × {this.HeightMm:0.##} mm, window {LetterZone.ToMm(this.Window.Width):0.##} × {LetterZone.ToMm(this.Window.Height):0.##} mm at {LetterZone.ToMm(this.Window.Left):0.##} mm from the left, {LetterZone.ToMm(this.Window.Bottom):0.##} mm from the bottom{(this.Opening == EnvelopeOpening.Top ? string.Empty : this.Opening == EnvelopeOpening.Right ? ", opens on the right" : ", opens on the left")}");
}
