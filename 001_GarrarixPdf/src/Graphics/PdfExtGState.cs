using Garrarix.Pdf.Objects;
using System;

namespace Garrarix.Pdf.Graphics;

/// <summary>An ExtGState resource -- the way construction reaches the transparency world.</summary>
/// <remarks>
/// <para>
/// The alpha constants, blend mode and soft mask that transparency uses, with the stroke
/// and overprint parameters beside them, as one dictionary a graphics state can switch to
/// by name. Every property is a nullable, init-only member: a bare
/// <c>{ FillAlpha = 0.5 }</c> changes one alpha, and a zero you could never tell from
/// "not set" would be a trap. The overprint and rendering-intent entries are here for
/// completeness -- they are real ExtGState entries and cost nothing to carry.
/// </para>
/// </remarks>
public sealed class PdfExtGState : PdfResource
{
    /// <summary>
    /// Only the members whose init accessor checks a range have backing fields. The enum and bool
    /// entries accept any value, so they stay auto-properties.
    /// </summary>
    private readonly double? strokeAlpha;
    private readonly double? fillAlpha;
    private readonly int? overprintMode;
    private readonly double? lineWidth;
    private readonly double? miterLimit;
    private readonly double? flatness;
    private readonly double? smoothness;

    public PdfExtGState() : base(PdfResourceKind.ExtGState) { }

    // ---------------------------------------------------------------
    // The alpha constants
    // ---------------------------------------------------------------

    /// <summary>The stroking alpha constant (<c>CA</c>), 0..1.</summary>
    public double? StrokeAlpha
    {
        get => strokeAlpha;
        // Null means the entry is left out, so the alpha is inherited. 0 and 1 are both accepted.
        init => strokeAlpha = Unit(value, nameof(StrokeAlpha));
    }

    /// <summary>The non-stroking alpha constant (<c>ca</c>), 0..1.</summary>
    public double? FillAlpha
    {
        get => fillAlpha;
        init => fillAlpha = Unit(value, nameof(FillAlpha));
    }

    /// <summary>How painting combines with what is already there (<c>BM</c>).</summary>
    public PdfBlendMode? BlendMode { get; init; }

    /// <summary>Per-pixel transparency (<c>SMask</c>) -- see <see cref="PdfSoftMask"/>.</summary>
    public PdfSoftMask? SoftMask { get; init; }

    /// <summary>
    /// Whether the constant is <i>shape</i> (<c>true</c>) or <i>opacity</i> (<c>false</c>).
    /// </summary>
    public bool? AlphaIsShape { get; init; }

    /// <summary>
    /// Whether text within one group knocks out (<c>true</c>) rather than blending
    /// (<c>false</c>) -- the text-layer twin of <see cref="PdfTransparencyGroup.Knockout"/>.
    /// </summary>
    public bool? TextKnockout { get; init; }

    /// <summary>The stroke width, as an absolute number of points; <c>null</c> inherits.</summary>
    public double? LineWidth
    {
        get => lineWidth;
        init
        {
            // Zero is accepted. Negative values and NaN fail the pattern and throw.
            if (value is not (null or >= 0)) { throw new ArgumentOutOfRangeException(nameof(LineWidth), value, "The line width must not be negative."); }
            lineWidth = value;
        }
    }

    /// <summary>The shape at the ends of an open stroke (<c>LC</c>); <c>null</c> inherits.</summary>
    public PdfLineCap? LineCap { get; init; }

    /// <summary>The shape at the corners of a stroke (<c>LJ</c>); <c>null</c> inherits.</summary>
    public PdfLineJoin? LineJoin { get; init; }

    /// <summary>The miter threshold (<c>ML</c>); <c>null</c> inherits.</summary>
    public double? MiterLimit
    {
        get => miterLimit;
        init
        {
            // NaN fails `>= 1` and throws, as does any value below 1. Exactly 1 is accepted.
            if (value is not (null or >= 1)) { throw new ArgumentOutOfRangeException(nameof(MiterLimit), value, "The miter limit must be at least 1."); }
            miterLimit = value;
        }
    }

    // ---------------------------------------------------------------
    // Overprint
    // ---------------------------------------------------------------

    /// <summary>Whether painting in colorants this state did not place leaves them alone (<c>OP</c>) for stroking; <c>null</c> inherits.</summary>
    public bool? OverprintStroke { get; init; }

    /// <summary>As <see cref="OverprintStroke"/>, for filling (<c>op</c>).</summary>
    public bool? OverprintFill { get; init; }

    /// <summary>
    /// The overprint mode (<c>OPM</c>): how a zero-valued component is read -- <c>1</c> as
    /// "leave that colorant alone" rather than "ink it at 0%".
    /// </summary>
    public int? OverprintMode
    {
        get => overprintMode;
        init
        {
            // Only the integers 0 and 1 get through. Any other number throws.
            if (value is not (null or 0 or 1)) { throw new ArgumentOutOfRangeException(nameof(OverprintMode), value, "The overprint mode is 0 or 1."); }
            overprintMode = value;
        }
    }

    /// <summary>The flatness tolerance, in device pixels (<c>FL</c>), 0..100.</summary>
    /// <remarks>
    /// How close the straight segments a curve is drawn with must come to the curve.
    /// </remarks>
    public double? Flatness
    {
        get => flatness;
        init
        {
            // The range is inclusive at both ends, so 0 and 100 pass. NaN throws.
            if (value is not (null or (>= 0 and <= 100))) { throw new ArgumentOutOfRangeException(nameof(Flatness), value, "The flatness must lie between 0 and 100."); }
            flatness = value;
        }
    }

    /// <summary>The smoothness tolerance (<c>SM</c>) -- a quality/speed trade on smooth shadings.</summary>
    public double? Smoothness
    {
        get => smoothness;
        // This shares the 0..1 check with the alpha constants, so its out-of-range error names
        // Smoothness.
        init => smoothness = Unit(value, nameof(Smoothness));
    }

    /// <summary>The rendering intent (<c>RI</c>) -- a colour-management hint.</summary>
    public PdfRenderingIntent? RenderingIntent { get; init; }

    /// <summary>Whether the renderer may adjust line widths to avoid one-pixel lines (<c>SA</c>).</summary>
    public bool? StrokeAdjustment { get; init; }

    /// <summary>This graphics state with another soft mask, every other entry kept.</summary>
    internal PdfExtGState WithSoftMask(PdfSoftMask? mask)
        => new()
        {
            StrokeAlpha = StrokeAlpha, FillAlpha = FillAlpha, BlendMode = BlendMode,
            SoftMask = mask, AlphaIsShape = AlphaIsShape,
            TextKnockout = TextKnockout,
            OverprintStroke = OverprintStroke, OverprintFill = OverprintFill, OverprintMode = OverprintMode,
            LineWidth = LineWidth, LineCap = LineCap, LineJoin = LineJoin,
            MiterLimit = MiterLimit, RenderingIntent = RenderingIntent,
            StrokeAdjustment = StrokeAdjustment, Flatness = Flatness, Smoothness = Smoothness,
        };

    /// <summary>
    /// An entry is written only when its property is set. A missing key leaves that parameter as
    /// the graphics state already has it.
    /// </summary>
    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        PdfDictionary dict = new PdfDictionary { { PdfName.Type, GraphicsNames.ExtGState } };
        AddNumber(dict, GraphicsNames.LW, LineWidth);
        // The enum's numeric value is written as the code, so the members' numbers must stay equal
        // to the codes PDF assigns.
        AddInt(dict, GraphicsNames.LC, LineCap is { } cap ? (int)cap : null);
        AddInt(dict, GraphicsNames.LJ, LineJoin is { } join ? (int)join : null);
        AddNumber(dict, GraphicsNames.ML, MiterLimit);
        if (RenderingIntent is { } intent) { dict.Add(GraphicsNames.RI, GraphicsNames.Intent(intent)); }
        AddBool(dict, GraphicsNames.OP, OverprintStroke);
        AddBool(dict, GraphicsNames.op, OverprintFill);
        AddInt(dict, GraphicsNames.OPM, OverprintMode);
        AddNumber(dict, GraphicsNames.FL, Flatness);
        AddNumber(dict, GraphicsNames.SM, Smoothness);
        AddBool(dict, GraphicsNames.SA, StrokeAdjustment);
        // The blend mode name is the enum member's name, so renaming a member changes the name
        // written into the file.
        if (BlendMode is { } blend) { dict.Add(GraphicsNames.BM, PdfName.Of(blend.ToString())); }
        // None is written as the bare name. Any other mask goes through the writer as an object of
        // its own.
        if (SoftMask is { } mask) { dict.Add(GraphicsNames.SMask, mask.IsNone ? GraphicsNames.None : writer.Write(mask)); }
        AddNumber(dict, GraphicsNames.CA, StrokeAlpha);
        AddNumber(dict, GraphicsNames.ca, FillAlpha);
        AddBool(dict, GraphicsNames.AIS, AlphaIsShape);
        AddBool(dict, GraphicsNames.TK, TextKnockout);
        return dict;
    }

    /// <summary>
    /// `and` binds tighter than `or`, so this reads as null or (0..1). NaN fails both relational
    /// tests and throws, as does any value outside the closed range.
    /// </summary>
    private static double? Unit(double? value, string name) => value is null or >= 0 and <= 1 ? value : throw new ArgumentOutOfRangeException(name, value, "The value must lie between 0 and 1.");

    /// <summary>
    /// Null values are skipped, which is what keeps unset entries out of the dictionary.
    /// </summary>
    private static void AddNumber(PdfDictionary d, PdfName key, double? value) { if (value is { } n) { d.Add(key, PdfValues.Number(n)); } }

    private static void AddInt(PdfDictionary d, PdfName key, int? value) { if (value is { } n) { d.Add(key, PdfInteger.Of(n)); } }

    private static void AddBool(PdfDictionary d, PdfName key, bool? value) { if (value is { } b) { d.Add(key, PdfBoolean.Of(b)); } }
}
