/*
 * Holds an immutable colour value: a colour space, an optional pattern and the component numbers.
 * Up to four components live in inline fields, and larger sets go into a copied array, so the
 * common device colours need no allocation. The two FromPattern factories check the pattern kind
 * and pick the matching pattern colour space. Equality, hashing and ToString all read components
 * through the indexer, so both storage forms behave the same.
 */
using System.Globalization;

namespace Garrarix.Pdf.Graphics;

/// <summary>A colour: a colour space, its components and, for a pattern space, the pattern.</summary>
public readonly struct PdfColor : IEquatable<PdfColor>
{
    /// <summary>
    /// Slots past ComponentCount stay zero and are never read, because the indexer rejects those
    /// indexes.
    /// </summary>
    private readonly double _c0;
    private readonly double _c1;
    private readonly double _c2;
    private readonly double _c3;
    /// <summary>
    /// Set only when there are more than four components; the inline fields then stay zero.
    /// </summary>
    private readonly double[]? _many;

    internal PdfColor(PdfColorSpace? colorSpace, ReadOnlySpan<double> components, PdfPattern? pattern)
    {
        ColorSpace = colorSpace;
        Pattern = pattern;
        ComponentCount = components.Length;
        if (components.Length > 4)
        {
            _many = components.ToArray();
            return;
        }
        _c0 = components.Length > 0 ? components[0] : 0;
        _c1 = components.Length > 1 ? components[1] : 0;
        _c2 = components.Length > 2 ? components[2] : 0;
        _c3 = components.Length > 3 ? components[3] : 0;
    }

    /// <summary>
    /// Rebuilds the colour with the same space and component values, adding the given pattern; the
    /// components are copied out through the indexer first.
    /// </summary>
    internal PdfColor WithPattern(PdfPattern pattern)
    {
        double[] components = new double[ComponentCount];
        for (int i = 0; i < components.Length; ++i)
        {
            components[i] = this[i];
        }
        return new PdfColor(ColorSpace, components, pattern);
    }

    public PdfColorSpace? ColorSpace { get; }

    public PdfPattern? Pattern { get; }

    public int ComponentCount { get; }

    /// <summary>Whether this is <c>default(PdfColor)</c>, which has no colour space.</summary>
    public bool IsDefault => ColorSpace == null;

    public double this[int index]
    {
        get
        {
            ArgumentOutOfRangeException.ThrowIfNegative(index);
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, ComponentCount);
            // The checks above keep index below ComponentCount, so the default arm is reached only
            // for index 3 when storage is inline.
            return _many != null ? _many[index] : index switch
            {
                0 => _c0,
                1 => _c1,
                2 => _c2,
                _ => _c3,
            };
        }
    }

    /// <summary>A colour that paints with a shading or coloured tiling pattern.</summary>
    public static PdfColor FromPattern(PdfPattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        if (pattern is PdfTilingPattern tiling && !tiling.IsColored)
        {
            throw new ArgumentException("An uncoloured tiling pattern needs a colour; use FromPattern(pattern, color).", nameof(pattern));
        }
        // The default span gives zero components, which matches PatternColorSpace.Colored, whose
        // ComponentCount is 0.
        return new PdfColor(PatternColorSpace.Colored, default, pattern);
    }

    /// <summary>A colour that paints with an uncoloured tiling pattern in the given colour.</summary>
    public static PdfColor FromPattern(PdfTilingPattern pattern, PdfColor color)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        if (pattern.IsColored)
        {
            throw new ArgumentException("A coloured tiling pattern carries its own colours; use FromPattern(pattern).", nameof(pattern));
        }
        if (color.ColorSpace == null || color.Pattern != null)
        {
            throw new ArgumentException("The colour of an uncoloured pattern must be a plain colour.", nameof(color));
        }
        Span<double> components = stackalloc double[color.ComponentCount];
        color.CopyTo(components);
        // PatternColorSpace.For caches one space per underlying space, so two calls with the same
        // colour give reference-equal spaces and the results compare equal.
        return new PdfColor(PatternColorSpace.For(color.ColorSpace), components, pattern);
    }

    public void CopyTo(Span<double> destination)
    {
        for (int i = 0; i < ComponentCount; ++i)
        {
            destination[i] = this[i];
        }
    }

    public bool Equals(PdfColor other)
    {
        // Spaces and patterns match only by reference, so two separate space objects of the same
        // family never compare equal.
        if (!ReferenceEquals(ColorSpace, other.ColorSpace) || !ReferenceEquals(Pattern, other.Pattern) || ComponentCount != other.ComponentCount)
        {
            return false;
        }
        for (int i = 0; i < ComponentCount; ++i)
        {
            // double.Equals treats NaN as equal to NaN, so equality stays reflexive even for NaN
            // components.
            if (!this[i].Equals(other[i]))
            {
                return false;
            }
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is PdfColor other && Equals(other);

    public override int GetHashCode()
    {
        HashCode hash = default;
        hash.Add(ColorSpace);
        hash.Add(Pattern);
        for (int i = 0; i < ComponentCount; ++i)
        {
            // Hashes exactly the values Equals compares, so equal colours always get the same
            // hash.
            hash.Add(this[i]);
        }
        return hash.ToHashCode();
    }

    public static bool operator ==(PdfColor left, PdfColor right) => left.Equals(right);

    public static bool operator !=(PdfColor left, PdfColor right) => !left.Equals(right);

    public override string ToString()
    {
        if (ColorSpace == null)
        {
            return "(default)";
        }
        string[] components = new string[ComponentCount];
        for (int i = 0; i < ComponentCount; ++i)
        {
            // The format keeps at most five decimals, so 0.123456 prints as 0.12346, and the
            // invariant culture keeps '.' as the separator.
            components[i] = this[i].ToString("0.#####", CultureInfo.InvariantCulture);
        }
        string pattern = Pattern == null ? string.Empty : " pattern";
        return $"{ColorSpace.Family}{pattern} [{string.Join(' ', components)}]";
    }

    /// <summary>
    /// Used where a colour must have a space; default(PdfColor) has none, so this throws naming the
    /// caller's parameter.
    /// </summary>
    internal PdfColorSpace RequireSpace(string parameterName) =>
        ColorSpace ?? throw new ArgumentException("default(PdfColor) has no colour space; create colours with DeviceRgb, DeviceCmyk, DeviceGray or a colour space.", parameterName);
}
