using System.Runtime.CompilerServices;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>A colour resource that can be written as a colour space (PDF 32000-1:2008, 8.6) or as a shading colour space (PDF 32000-1:2008, 8.7.4.3).</summary>
public abstract class PdfColorSpace : PdfResource
{
    /// <summary>A colour space's components are numbers (PDF 32000-1:2008, 8.6.1), or, for a pattern space, a pattern name plus an optional colour in the underlying space (8.7.3.2).</summary>
    private protected PdfColorSpace() : base(PdfResourceKind.ColorSpace)
    {
    }

    /// <summary>The number of components a colour defined in this space has (PDF 32000-1:2008, 8.6.1, Table 65).</summary>
    public abstract int ComponentCount { get; }

    /// <summary>The PDF name of this space's family (PDF 32000-1:2008, 8.6.2, Table 66).</summary>
    public abstract PdfName Family { get; }

    /// <summary>The name a page's resources call this space by, when PDF defines one for it (PDF 32000-1:2008, 8.6.2).</summary>
    internal virtual PdfName? DirectName => null;

    /// <summary>Whether a component's minimum, rather than its maximum, is where the space prints no ink.</summary>
    internal virtual bool IsSubtractive => false;

    /// <summary>A space rather than one of the pattern "colour spaces", which have no components and may not be a space's alternate or underlying space (PDF 32000-1:2008, 8.7.3.2, 8.7.3.3).</summary>
    internal virtual bool CanBeAlternate => true;

    /// <summary>The range a component's value must lie in; 0 to 1 unless a space says otherwise.</summary>
    public virtual (double Minimum, double Maximum) GetRange(int component)
    {
        // Only indices from 0 to ComponentCount - 1 are valid.
        ArgumentOutOfRangeException.ThrowIfNegative(component);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(component, ComponentCount);
        return (0, 1);
    }

    public PdfColor Color(params ReadOnlySpan<double> components)
    {
        // The count must match exactly. A pattern space with no underlying space accepts only an
        // empty list.
        if (components.Length != ComponentCount)
        {
            throw new ArgumentException($"{Family} colours have {ComponentCount} component(s), got {components.Length}.", nameof(components));
        }
        for (int i = 0; i < components.Length; ++i)
        {
            (double minimum, double maximum) = GetRange(i);
            // The negated form also rejects NaN, since every comparison with NaN is false.
            if (!(components[i] >= minimum && components[i] <= maximum))
            {
                throw new ArgumentOutOfRangeException(nameof(components), components[i], $"Component {i} of a {Family} colour must lie between {minimum} and {maximum}.");
            }
        }

        return new PdfColor(this, components, null);
    }

    /// <summary>The components that print no ink: each range's minimum in a subtractive space, its maximum otherwise.</summary>
    internal virtual void GetNoInk(Span<double> destination)
    {
        // The destination must hold at least ComponentCount values. CMYK gives 0, 0, 0, 0; RGB
        // gives 1, 1, 1; grey gives 1.
        for (int i = 0; i < ComponentCount; ++i)
        {
            (double minimum, double maximum) = GetRange(i);
            destination[i] = IsSubtractive ? minimum : maximum;
        }
    }

    /// <summary>Rejects a space that may not stand as another space's alternate or underlying one (PDF 32000-1:2008, 8.6.5.1, 8.7.3.3).</summary>
    internal static void RequireAlternate(PdfColorSpace alternate, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(alternate, parameterName);
        // Pattern spaces report false here.
        if (!alternate.CanBeAlternate)
        {
            throw new ArgumentException($"A {alternate.Family} space cannot be an alternate or underlying space; use a device, Lab or ICC-based space.", parameterName);
        }
    }
}

/// <summary>One of the three device colour spaces (PDF 32000-1:2008, 8.6.4).</summary>
public sealed class DeviceColorSpace : PdfColorSpace
{
    private readonly PdfName _family;
    private readonly int _components;

    /// <summary>
    /// The constructor is private, so the only instances are the static ones. PdfColor compares
    /// spaces by reference, so colours in Gray and in StandInGray are never equal.
    /// </summary>
    private DeviceColorSpace(PdfName family, int components)
    {
        _family = family;
        _components = components;
    }

    public override int ComponentCount => _components;

    public override PdfName Family => _family;

    /// <inheritdoc />
    internal override PdfName? DirectName => _family;

    /// <summary>
    /// Only the four-component CMYK space is subtractive.
    /// </summary>
    internal override bool IsSubtractive => _components == 4;

    /// <summary>
    /// A device space is written as its family name alone.
    /// </summary>
    protected internal override PdfObject CreateObject(PdfResourceWriter writer) => _family;

    /// <summary>One component, where 0 is black and 1 is white (PDF 32000-1:2008, 8.6.4.2).</summary>
    public static DeviceColorSpace Gray { get; } = new DeviceColorSpace(GraphicsNames.DeviceGray, 1);

    /// <summary>Three components, red, green and blue, each from 0 to 1 (PDF 32000-1:2008, 8.6.4.3).</summary>
    public static DeviceColorSpace Rgb { get; } = new DeviceColorSpace(GraphicsNames.DeviceRGB, 3);

    /// <summary>Four components, cyan, magenta, yellow and black, each from 0 to 1 (PDF 32000-1:2008, 8.6.4.4).</summary>
    public static DeviceColorSpace Cmyk { get; } = new DeviceColorSpace(GraphicsNames.DeviceCMYK, 4);

    /// <summary>A second DeviceGray space, distinct from <see cref="Gray" />.</summary>
    internal static DeviceColorSpace StandInGray { get; } = new(GraphicsNames.DeviceGray, 1);
}

/// <summary>Colours in the <see cref="DeviceColorSpace.Gray" /> space (PDF 32000-1:2008, 8.6.4.2).</summary>
public static class DeviceGray
{
    /// <summary>A grey between black (0) and white (1).</summary>
    public static PdfColor Of(double gray) => DeviceColorSpace.Gray.Color(gray);

    /// <summary>Ink: a grey of 0 in the <see cref="DeviceColorSpace.Gray"/> space (PDF 32000-1:2008, 8.6.4.2).</summary>
    public static PdfColor Black { get; } = Of(0);

    /// <summary>No ink over a white page: a grey of 1 in the <see cref="DeviceColorSpace.Gray"/> space (PDF 32000-1:2008, 8.6.4.2).</summary>
    public static PdfColor White { get; } = Of(1);
}

/// <summary>Colours in the <see cref="DeviceColorSpace.Rgb" /> space (PDF 32000-1:2008, 8.6.4.3).</summary>
public static class DeviceRgb
{
    public static PdfColor Of(double red, double green, double blue) => DeviceColorSpace.Rgb.Color(red, green, blue);

    /// <summary>A colour from 8-bit channel values, converting each as <c>value / 255</c>.</summary>
    public static PdfColor FromBytes(byte red, byte green, byte blue) => Of(red / 255d, green / 255d, blue / 255d);

    /// <summary>A colour from a hex colour code.</summary>
    /// <remarks>3-digit codes repeat each hex digit, so <c>#fff</c> is the same as <c>#ffffff</c>; case is ignored.</remarks>
    public static PdfColor FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        // Whitespace around the code is ignored, and so is one leading '#'.
        ReadOnlySpan<char> digits = hex.AsSpan().Trim();
        if (digits.StartsWith("#".AsSpan()))
        {
            digits = digits[1..];
        }

        if (digits.Length == 3)
        {
            // Multiplying by 17 repeats a digit: f gives 255 and 8 gives 136, the same as ff and
            // 88.
            return FromBytes((byte)(Nibble(digits[0], hex) * 17), (byte)(Nibble(digits[1], hex) * 17), (byte)(Nibble(digits[2], hex) * 17));
        }

        if (digits.Length == 6)
        {
            // The first digit of each pair is the high nibble, so "1a" gives 0x1a, that is 26.
            return FromBytes(
                (byte)((Nibble(digits[0], hex) << 4) | Nibble(digits[1], hex)),
                (byte)((Nibble(digits[2], hex) << 4) | Nibble(digits[3], hex)),
                (byte)((Nibble(digits[4], hex) << 4) | Nibble(digits[5], hex)));
        }

        // Every other length throws, including 4- and 8-digit codes with alpha.
        throw new FormatException($"'{hex}' is not a hex colour; use #rgb or #rrggbb.");
    }

    /// <summary>
    /// The whole input is passed in only so the error can show it.
    /// </summary>
    private static int Nibble(char c, string hex) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => throw new FormatException($"'{hex}' is not a hex colour; use #rgb or #rrggbb."),
    };
}

/// <summary>Colours in the <see cref="DeviceColorSpace.Cmyk" /> space (PDF 32000-1:2008, 8.6.4.4).</summary>
public static class DeviceCmyk
{
    public static PdfColor Of(double cyan, double magenta, double yellow, double black) => DeviceColorSpace.Cmyk.Color(cyan, magenta, yellow, black);
}

/// <summary>The pattern colour space (PDF 32000-1:2008, 8.7.3.2), the current colour space the four path-painting operators with a pattern colour use.</summary>
public sealed class PatternColorSpace : PdfColorSpace
{
    /// <summary>
    /// The constructor is private; instances are only Colored and those made by For.
    /// </summary>
    private PatternColorSpace(PdfColorSpace? underlying)
    {
        Underlying = underlying;
    }

    /// <summary>The space an uncoloured pattern's own colour is specified in (PDF 32000-1:2008, 8.7.3.3); null for <see cref="Colored" />.</summary>
    public PdfColorSpace? Underlying { get; }

    /// <summary>
    /// The count follows the underlying space. The coloured space has none.
    /// </summary>
    public override int ComponentCount => Underlying?.ComponentCount ?? 0;

    public override PdfName Family => GraphicsNames.Pattern;

    /// <summary>
    /// Only the coloured space is called /Pattern directly; an uncoloured one must be written as an
    /// array.
    /// </summary>
    internal override PdfName? DirectName => Underlying == null ? GraphicsNames.Pattern : null;

    internal override bool CanBeAlternate => false;

    /// <summary>The uncoloured pattern space over <paramref name="underlying" />, a plain device, Lab or ICC space (PDF 32000-1:2008, 8.7.3.3).</summary>
    public static PatternColorSpace For(PdfColorSpace underlying)
    {
        // Null and pattern spaces are rejected before the table is touched.
        RequireAlternate(underlying, nameof(underlying));
        // There is one instance per underlying space, reused on each call, so colours built over
        // the same space share a space reference and compare equal. An entry lives only as long as
        // its underlying space is reachable.
        return Uncolored.GetValue(underlying, static (PdfColorSpace underlying) => new PatternColorSpace(underlying));
    }

    private static readonly ConditionalWeakTable<PdfColorSpace, PatternColorSpace> Uncolored = new();

    /// <summary>The range of a component of <see cref="Underlying" />; a coloured pattern space has no components.</summary>
    public override (double Minimum, double Maximum) GetRange(int component)
    {
        // The coloured space throws for every index. An uncoloured one uses the underlying space's
        // ranges and bounds checks.
        return (Underlying ?? throw new ArgumentOutOfRangeException(nameof(component), component, "A coloured pattern space has no components.")).GetRange(component);
    }

    /// <summary>
    /// The uncoloured form is [/Pattern underlying], with the underlying space written through the
    /// same writer.
    /// </summary>
    protected internal override PdfObject CreateObject(PdfResourceWriter writer) => Underlying switch
    {
        null => GraphicsNames.Pattern,
        PdfColorSpace underlying => new PdfArray([GraphicsNames.Pattern, writer.WriteColorSpace(underlying)]),
    };

    /// <summary>A space whose pattern colours supply their own colours (PDF 32000-1:2008, 8.7.3.2), the usual one.</summary>
    public static PatternColorSpace Colored { get; } = new(null);
}
