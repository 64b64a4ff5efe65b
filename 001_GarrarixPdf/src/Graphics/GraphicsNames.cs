/*
 * Holds one PdfName per graphics-related PDF key or value. Each is built once in a static readonly
 * field, so writers can share the same instance instead of creating names on every call. Every
 * field built with nameof gets the identifier's exact text, case included. The four
 * rendering-intent names are private and leave the class only through Intent, which turns a
 * PdfRenderingIntent into the matching name.
 */
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>Cached names for the graphics object graphs written into documents.</summary>
internal static class GraphicsNames
{
    /// <summary>
    /// Each field's text is whatever nameof yields, so renaming a field also renames the key
    /// written into the PDF. Rename one only together with the key it must match.
    /// </summary>
    public static readonly PdfName AIS = PdfName.Of(nameof(AIS));
    public static readonly PdfName Alpha = PdfName.Of(nameof(Alpha));
    public static readonly PdfName Alternate = PdfName.Of(nameof(Alternate));
    public static readonly PdfName AntiAlias = PdfName.Of(nameof(AntiAlias));
    public static readonly PdfName BBox = PdfName.Of(nameof(BBox));
    public static readonly PdfName BC = PdfName.Of(nameof(BC));
    public static readonly PdfName BM = PdfName.Of(nameof(BM));
    public static readonly PdfName Background = PdfName.Of(nameof(Background));
    public static readonly PdfName BaseFont = PdfName.Of(nameof(BaseFont));
    public static readonly PdfName BitsPerCoordinate = PdfName.Of(nameof(BitsPerCoordinate));
    public static readonly PdfName BitsPerFlag = PdfName.Of(nameof(BitsPerFlag));
    public static readonly PdfName Bounds = PdfName.Of(nameof(Bounds));
    public static readonly PdfName C0 = PdfName.Of(nameof(C0));
    public static readonly PdfName C1 = PdfName.Of(nameof(C1));
    /// <summary>
    /// CA and the lowercase ca below are two distinct names because PDF names are case-sensitive,
    /// and the same holds for OP and op. Both spellings are needed where a graphics state sets
    /// stroking and nonstroking values separately.
    /// </summary>
    public static readonly PdfName CA = PdfName.Of(nameof(CA));
    public static readonly PdfName CS = PdfName.Of(nameof(CS));
    public static readonly PdfName ColorSpace = PdfName.Of(nameof(ColorSpace));
    public static readonly PdfName Coords = PdfName.Of(nameof(Coords));
    public static readonly PdfName Decode = PdfName.Of(nameof(Decode));
    public static readonly PdfName DeviceCMYK = PdfName.Of(nameof(DeviceCMYK));
    public static readonly PdfName DeviceGray = PdfName.Of(nameof(DeviceGray));
    public static readonly PdfName DeviceN = PdfName.Of(nameof(DeviceN));
    public static readonly PdfName DeviceRGB = PdfName.Of(nameof(DeviceRGB));
    public static readonly PdfName Domain = PdfName.Of(nameof(Domain));
    public static readonly PdfName Encode = PdfName.Of(nameof(Encode));
    public static readonly PdfName Encoding = PdfName.Of(nameof(Encoding));
    public static readonly PdfName ExtGState = PdfName.Of(nameof(ExtGState));
    public static readonly PdfName Extend = PdfName.Of(nameof(Extend));
    public static readonly PdfName FL = PdfName.Of(nameof(FL));
    public static readonly PdfName Form = PdfName.Of(nameof(Form));
    public static readonly PdfName Function = PdfName.Of(nameof(Function));
    public static readonly PdfName FunctionType = PdfName.Of(nameof(FunctionType));
    public static readonly PdfName Functions = PdfName.Of(nameof(Functions));
    public static readonly PdfName G = PdfName.Of(nameof(G));
    public static readonly PdfName Group = PdfName.Of(nameof(Group));
    public static readonly PdfName Height = PdfName.Of(nameof(Height));
    public static readonly PdfName I = PdfName.Of(nameof(I));
    public static readonly PdfName ICCBased = PdfName.Of(nameof(ICCBased));
    public static readonly PdfName Image = PdfName.Of(nameof(Image));
    public static readonly PdfName ImageMask = PdfName.Of(nameof(ImageMask));
    public static readonly PdfName Indexed = PdfName.Of(nameof(Indexed));
    public static readonly PdfName Interpolate = PdfName.Of(nameof(Interpolate));
    public static readonly PdfName K = PdfName.Of(nameof(K));
    public static readonly PdfName LC = PdfName.Of(nameof(LC));
    public static readonly PdfName LJ = PdfName.Of(nameof(LJ));
    public static readonly PdfName LW = PdfName.Of(nameof(LW));
    public static readonly PdfName Lab = PdfName.Of(nameof(Lab));
    public static readonly PdfName Luminosity = PdfName.Of(nameof(Luminosity));
    public static readonly PdfName ML = PdfName.Of(nameof(ML));
    public static readonly PdfName Mask = PdfName.Of(nameof(Mask));
    public static readonly PdfName Matrix = PdfName.Of(nameof(Matrix));
    public static readonly PdfName None = PdfName.Of(nameof(None));
    public static readonly PdfName OP = PdfName.Of(nameof(OP));
    public static readonly PdfName OPM = PdfName.Of(nameof(OPM));
    public static readonly PdfName PaintType = PdfName.Of(nameof(PaintType));
    public static readonly PdfName Pattern = PdfName.Of(nameof(Pattern));
    public static readonly PdfName PatternType = PdfName.Of(nameof(PatternType));
    public static readonly PdfName Properties = PdfName.Of(nameof(Properties));
    public static readonly PdfName RI = PdfName.Of(nameof(RI));
    public static readonly PdfName Range = PdfName.Of(nameof(Range));
    public static readonly PdfName S = PdfName.Of(nameof(S));
    public static readonly PdfName SA = PdfName.Of(nameof(SA));
    public static readonly PdfName SM = PdfName.Of(nameof(SM));
    public static readonly PdfName SMask = PdfName.Of(nameof(SMask));
    public static readonly PdfName Separation = PdfName.Of(nameof(Separation));
    public static readonly PdfName Shading = PdfName.Of(nameof(Shading));
    public static readonly PdfName ShadingType = PdfName.Of(nameof(ShadingType));
    public static readonly PdfName TK = PdfName.Of(nameof(TK));
    public static readonly PdfName TR = PdfName.Of(nameof(TR));
    public static readonly PdfName TilingType = PdfName.Of(nameof(TilingType));
    public static readonly PdfName Transparency = PdfName.Of(nameof(Transparency));
    public static readonly PdfName Type1 = PdfName.Of(nameof(Type1));
    public static readonly PdfName WhitePoint = PdfName.Of(nameof(WhitePoint));
    public static readonly PdfName Width = PdfName.Of(nameof(Width));
    public static readonly PdfName WinAnsiEncoding = PdfName.Of(nameof(WinAnsiEncoding));
    public static readonly PdfName XStep = PdfName.Of(nameof(XStep));
    public static readonly PdfName YStep = PdfName.Of(nameof(YStep));
    /// <summary>
    /// These identifiers must stay lowercase. Otherwise nameof would produce CA and OP, which would
    /// collide with the fields above and write the wrong key.
    /// </summary>
    public static readonly PdfName ca = PdfName.Of(nameof(ca));
    public static readonly PdfName op = PdfName.Of(nameof(op));
    /// <summary>
    /// Private, like the other intent names. Callers reach it only through Intent.
    /// </summary>
    private static readonly PdfName Perceptual = PdfName.Of(nameof(Perceptual));
    public static readonly PdfName VerticesPerRow = PdfName.Of(nameof(VerticesPerRow));
    public static readonly PdfName BitsPerSample = PdfName.Of(nameof(BitsPerSample));
    public static readonly PdfName Order = PdfName.Of(nameof(Order));
    public static readonly PdfName CalGray = PdfName.Of(nameof(CalGray));
    public static readonly PdfName CalRGB = PdfName.Of(nameof(CalRGB));
    public static readonly PdfName BlackPoint = PdfName.Of(nameof(BlackPoint));
    public static readonly PdfName Gamma = PdfName.Of(nameof(Gamma));
    private static readonly PdfName RelativeColorimetric = PdfName.Of(nameof(RelativeColorimetric));
    private static readonly PdfName AbsoluteColorimetric = PdfName.Of(nameof(AbsoluteColorimetric));
    /// <summary>
    /// Spelled out rather than taken from nameof because the field is called SaturationIntent,
    /// while the PDF intent name is Saturation. Editing this string changes the intent written into
    /// documents.
    /// </summary>
    private static readonly PdfName SaturationIntent = PdfName.Of("Saturation");

    /// <summary>
    /// Three enum values have their own arms. Any other value, including an integer cast to the
    /// enum, falls through the discard to RelativeColorimetric, so this never throws. For example,
    /// (PdfRenderingIntent)99 yields the RelativeColorimetric name.
    /// </summary>
    public static PdfName Intent(PdfRenderingIntent intent) => intent switch
    {
        PdfRenderingIntent.Perceptual => Perceptual,
        PdfRenderingIntent.AbsoluteColorimetric => AbsoluteColorimetric,
        PdfRenderingIntent.Saturation => SaturationIntent,
        _ => RelativeColorimetric,
    };
}
