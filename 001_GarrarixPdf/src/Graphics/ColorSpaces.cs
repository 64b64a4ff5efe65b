/*
 * Defines three PDF colour spaces beyond the device ones: a CIE Lab space with a white point and
 * a* and b* ranges, a single-ink Separation space and a multi-ink DeviceN space. Each constructor
 * validates its inputs and stores them. CreateObject then builds the PDF array, and for the two
 * ink spaces it asks the PdfResourceWriter to write their alternate space and tint transform. The
 * ink spaces either take a caller's tint transform, checked for its input and output counts, or
 * derive one from full-tint colours.
 */
namespace Garrarix.Pdf.Graphics;

public sealed class LabColorSpace : PdfColorSpace
{
    public LabColorSpace((double X, double Y, double Z)? whitePoint = null, double aMin = -100, double aMax = 100, double bMin = -100, double bMax = 100)
    {
        var white = whitePoint ?? CieValues.D50;
        // The negated comparisons also reject NaN, since every comparison with NaN is false; Y
        // must be exactly 1.0, not merely close.
        if (white.Y != 1.0 || !(white.X > 0) || !(white.Z > 0))
            throw new ArgumentException("The white point must have Y = 1 and positive X and Z.", nameof(whitePoint));
        // Written as negated less-than tests so that a NaN bound also fails; equal bounds count as
        // empty.
        if (!(aMin < aMax) || !(bMin < bMax)) throw new ArgumentException("The a* and b* ranges must not be empty.", nameof(aMin));
        WhitePoint = white;
        ARange = (PdfValues.Finite(aMin, nameof(aMin)), PdfValues.Finite(aMax, nameof(aMax)));
        BRange = (PdfValues.Finite(bMin, nameof(bMin)), PdfValues.Finite(bMax, nameof(bMax)));
    }

    public (double X, double Y, double Z) WhitePoint { get; }
    public (double Min, double Max) ARange { get; }
    public (double Min, double Max) BRange { get; }
    public override int ComponentCount => 3;
    public override Objects.PdfName Family => GraphicsNames.Lab;
    /// <summary>
    /// L* is fixed at 0 to 100, while a* and b* take the constructor's ranges; any other index
    /// throws.
    /// </summary>
    public override (double Minimum, double Maximum) GetRange(int component) => component switch
    {
        0 => (0, 100), 1 => ARange, 2 => BRange, _ => throw new ArgumentOutOfRangeException(nameof(component), component, "Lab has three components.")
    };

    /// <summary>
    /// The no-ink colour is Lab white: L* 100 with a* and b* at 0, pulled into range when a range
    /// excludes 0, e.g. aMin 10, aMax 50 gives a* 10.
    /// </summary>
    internal override void GetNoInk(Span<double> destination)
    {
        destination[0] = 100;
        destination[1] = Math.Clamp(0, ARange.Min, ARange.Max);
        destination[2] = Math.Clamp(0, BRange.Min, BRange.Max);
    }

    protected internal override Objects.PdfObject CreateObject(PdfResourceWriter writer)
        => new Objects.PdfArray(GraphicsNames.Lab, new Objects.PdfDictionary
        {
            { GraphicsNames.WhitePoint, PdfValues.Numbers([WhitePoint.X, WhitePoint.Y, WhitePoint.Z]) },
            { GraphicsNames.Range, PdfValues.Numbers([ARange.Min, ARange.Max, BRange.Min, BRange.Max]) }
        });
}

public sealed class SeparationColorSpace : PdfColorSpace
{
    /// <summary>
    /// Derives a linear tint transform (exponent 1): tint 0 gives the alternate's no-ink values and
    /// tint 1 gives fullTint's components. For example, with a default Lab alternate, no ink is
    /// (100, 0, 0); a full tint of (50, 20, -30) makes tint 0.5 map to (75, 10, -15).
    /// </summary>
    public SeparationColorSpace(string colorant, PdfColor fullTint)
    {
        Colorant = RequireName(colorant, nameof(colorant));
        var alternate = fullTint.RequireSpace(nameof(fullTint));
        RequireAlternate(alternate, nameof(fullTint));
        Alternate = alternate;
        // The stack buffers are sized by the alternate's component count, and ToArray copies them
        // out, because the spans cannot outlive the constructor.
        Span<double> none = stackalloc double[alternate.ComponentCount];
        Span<double> full = stackalloc double[alternate.ComponentCount];
        alternate.GetNoInk(none);
        fullTint.CopyTo(full);
        TintTransform = new PdfExponentialFunction(none.ToArray(), full.ToArray(), 1);
    }

    public SeparationColorSpace(string colorant, PdfColorSpace alternate, PdfFunction tintTransform)
    {
        Colorant = RequireName(colorant, nameof(colorant));
        RequireAlternate(alternate, nameof(alternate));
        ArgumentNullException.ThrowIfNull(tintTransform);
        // A Separation has one input, the tint, so the transform must take exactly one value and
        // yield one value per alternate component.
        if (tintTransform.InputCount != 1 || tintTransform.OutputCount != alternate.ComponentCount)
            throw new ArgumentException($"The tint transform must map 1 input to {alternate.ComponentCount} output(s).", nameof(tintTransform));
        Alternate = alternate;
        TintTransform = tintTransform;
    }

    public string Colorant { get; }
    public PdfColorSpace Alternate { get; }
    public PdfFunction TintTransform { get; }
    public override int ComponentCount => 1;
    public override Objects.PdfName Family => GraphicsNames.Separation;
    internal override bool IsSubtractive => true;
    internal override bool CanBeAlternate => false;
    /// <summary>
    /// Wraps the single tint in a one-element span over a local, so no array is allocated.
    /// </summary>
    public PdfColor Tint(double tint) { double t = tint; return Color(new ReadOnlySpan<double>(in t)); }

    /// <summary>
    /// Array order is family, colorant name, alternate, tint transform.
    /// </summary>
    protected internal override Objects.PdfObject CreateObject(PdfResourceWriter writer)
        => new Objects.PdfArray(GraphicsNames.Separation, Objects.PdfName.Of(Colorant), writer.WriteColorSpace(Alternate), writer.Write(TintTransform));
    internal static string RequireName(string name, string parameterName) => PdfValues.NameText(name, parameterName);
}

public sealed class DeviceNColorSpace : PdfColorSpace
{
    public const int MaxColorants = 32;
    private readonly string[] _colorants;

    public DeviceNColorSpace(IReadOnlyList<string> colorants, IReadOnlyList<PdfColor> fullTints)
    {
        ArgumentNullException.ThrowIfNull(fullTints);
        _colorants = CheckNames(colorants);
        // CheckNames has already rejected an empty list, so equal counts guarantee that
        // fullTints[0] exists.
        if (fullTints.Count != _colorants.Length) throw new ArgumentException($"There are {_colorants.Length} colorants but {fullTints.Count} full-tint colours.", nameof(fullTints));
        var alternate = fullTints[0].RequireSpace(nameof(fullTints));
        PdfColorSpace.RequireAlternate(alternate, nameof(fullTints));
        // Each tint must use the very same alternate instance (a reference comparison, not equal
        // contents) and must carry no pattern.
        foreach (var tint in fullTints)
            if (!ReferenceEquals(tint.ColorSpace, alternate) || tint.Pattern is not null)
                throw new ArgumentException("All full-tint colours must be plain colours in the same alternate space.", nameof(fullTints));
        Alternate = alternate;
        TintTransform = PdfPostScriptFunction.Overprint(alternate, fullTints);
    }

    public DeviceNColorSpace(IReadOnlyList<string> colorants, PdfColorSpace alternate, PdfFunction tintTransform)
    {
        _colorants = CheckNames(colorants);
        PdfColorSpace.RequireAlternate(alternate, nameof(alternate));
        ArgumentNullException.ThrowIfNull(tintTransform);
        // A DeviceN transform takes one input per colorant and yields one output per alternate
        // component.
        if (tintTransform.InputCount != _colorants.Length || tintTransform.OutputCount != alternate.ComponentCount)
            throw new ArgumentException($"The tint transform must map {_colorants.Length} input(s) to {alternate.ComponentCount} output(s).", nameof(tintTransform));
        Alternate = alternate;
        TintTransform = tintTransform;
    }

    public IReadOnlyList<string> Colorants => _colorants;
    public PdfColorSpace Alternate { get; }
    public PdfFunction TintTransform { get; }
    public override int ComponentCount => _colorants.Length;
    public override Objects.PdfName Family => GraphicsNames.DeviceN;
    internal override bool IsSubtractive => true;
    internal override bool CanBeAlternate => false;

    protected internal override Objects.PdfObject CreateObject(PdfResourceWriter writer)
        => new Objects.PdfArray(GraphicsNames.DeviceN, PdfValues.Names(_colorants), writer.WriteColorSpace(Alternate), writer.Write(TintTransform));

    /// <summary>
    /// Accepts 1 to 32 names, each validated by RequireName. Duplicates are compared ordinally and
    /// rejected, except "None", which may repeat: ["Cyan", "None", "None"] passes, while ["Spot",
    /// "Spot"] throws on the second entry.
    /// </summary>
    private static string[] CheckNames(IReadOnlyList<string> colorants)
    {
        ArgumentNullException.ThrowIfNull(colorants);
        if (colorants.Count is 0 or > MaxColorants)
            throw new ArgumentException($"A DeviceN space has 1 to {MaxColorants} colorants.", nameof(colorants));
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new string[colorants.Count];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = SeparationColorSpace.RequireName(colorants[i], nameof(colorants));
            if (result[i] != "None" && !seen.Add(result[i])) throw new ArgumentException($"The colorant '{result[i]}' appears twice.", nameof(colorants));
        }
        return result;
    }
}
