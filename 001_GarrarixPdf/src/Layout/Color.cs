using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// Color shorthands.
/// </summary>
public static class Color
{
    /// <summary>An RRGGBB hex color.</summary>
    public static PdfColor Hex(string hex) => DeviceRgb.FromHex(hex);

    /// <summary>Device RGB, each component 0 to 1.</summary>
    public static PdfColor Rgb(double red, double green, double blue) => DeviceRgb.Of(red, green, blue);

    /// <summary>Device gray, 0 black to 1 white.</summary>
    public static PdfColor Gray(double level) => DeviceGray.Of(level);
}

/// <summary>
/// A color family's shades from 50 (lightest) to 950 (darkest), pinned at its 500 hex value.
/// </summary>
public sealed class ColorScale
{
    /// <summary>
    /// Components are kept as doubles, indexed 0 to 2 from the parsed colour, so every shade mixes
    /// from the same base.
    /// </summary>
    private readonly double _red;
    private readonly double _green;
    private readonly double _blue;

    /// <summary>Creates a scale pinned at its 500 hex value.</summary>
    public ColorScale(string name, string hex)
    {
        // Only a null name is checked here. The hex string is left to DeviceRgb.FromHex.
        ArgumentNullException.ThrowIfNull(name);
        Name = name;

        PdfColor rgb = DeviceRgb.FromHex(hex);
        _red = rgb[0]; _green = rgb[1]; _blue = rgb[2];
    }

    /// <summary>The family, eg "red".</summary>
    public string Name { get; }

    /// <summary>
    /// The scale's 500 shade, ie the color itself.
    /// </summary>
    public PdfColor Base => Shade(500);

    /// <summary>
    /// The variant at <paramref name="shade"/>, from 50 to 950. 500 is
    /// the scale's own hex; anything above it blends toward black, anything below toward
    /// white.
    /// </summary>
    public PdfColor Shade(int shade)
    {
        // Both ends are inclusive. Any integer in between is accepted, not only multiples of 50,
        // so 425 gives a shade between 400 and 450.
        if (shade < 50 || shade > 950)
        {
            throw new ArgumentOutOfRangeException(nameof(shade), shade,
                "A shade runs from 50 (lightest) to 950 (darkest).");
        }

        // Shade 50 goes 95% of the way toward white, 950 goes 80% of the way toward
        // black, rather than landing on pure white or pure black.
        double target;
        // For example, 700 gives 200 / 450 × 0.8 ≈ 0.356 toward black, and 300 gives 200 / 450 ×
        // 0.95 ≈ 0.422 toward white. At 500 the amount is 0, so the shade equals the base.
        double amount;
        if (shade > 500)
        {
            // The d suffix makes this a floating-point division. Integer division would give 0 for
            // every shade below 950.
            amount = (shade - 500) / (950d - 500d) * 0.8;
            target = 0;
        }
        else
        {
            amount = (500 - shade) / (500d - 50d) * 0.95;
            target = 1;
        }

        // All three channels use the same target and amount, so the mix stays in line with the
        // base hue.
        return DeviceRgb.Of(Mix(_red), Mix(_green), Mix(_blue));

        // This moves the channel a straight-line fraction of the way to the target. For example,
        // 0.6 at amount 0.5 toward white gives 0.6 + 0.4 × 0.5 = 0.8.
        double Mix(double channel) => channel + (target - channel) * amount;
    }

    /// <inheritdoc cref="Base"/>
    public static implicit operator PdfColor(ColorScale scale) =>
        scale is null ? throw new ArgumentNullException(nameof(scale)) : scale.Base;

    /// <summary>The scale's 500 shade, explicitly rather than through the implicit conversion.</summary>
    public PdfColor ToPdfColor() => Base;

    /// <inheritdoc/>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Name} ({_red:0.###}, {_green:0.###}, {_blue:0.###})");
}

/// <summary>Color families, also looked up by name.</summary>
public static class Palette
{
    /// <summary>
    /// Each family is created once, and its property returns that same instance every time.
    /// </summary>
    public static ColorScale Ink { get; } = new("ink", "#1b2433");
    public static ColorScale Grey { get; } = new("grey", "#737373");
    public static ColorScale Slate { get; } = new("slate", "#64748b");
    public static ColorScale Red { get; } = new("red", "#dc2626");
    public static ColorScale Orange { get; } = new("orange", "#ea580c");
    public static ColorScale Amber { get; } = new("amber", "#d97706");
    public static ColorScale Yellow { get; } = new("yellow", "#eab308");
    public static ColorScale Green { get; } = new("green", "#16a34a");
    public static ColorScale Emerald { get; } = new("emerald", "#059669");
    public static ColorScale Teal { get; } = new("teal", "#0d9488");
    public static ColorScale Sky { get; } = new("sky", "#0284c7");
    public static ColorScale Blue { get; } = new("blue", "#2563eb");
    public static ColorScale Indigo { get; } = new("indigo", "#4f46e5");
    public static ColorScale Violet { get; } = new("violet", "#7c3aed");
    public static ColorScale Pink { get; } = new("pink", "#db2777");

    /// <summary>
    /// Resolves a family by name, case-insensitively. "gray" is a recognized spelling
    /// alongside "grey".
    /// </summary>
    public static bool TryGet(string name, [NotNullWhen(true)] out ColorScale? scale)
    {
        // A null name reaches the discard arm and yields null. Surrounding spaces and case are
        // ignored, so " Red " finds Red.
        scale = name?.Trim().ToLowerInvariant() switch
        {
            "ink" => Ink,
            "grey" or "gray" => Grey,
            "slate" => Slate,
            "red" => Red,
            "orange" => Orange,
            "amber" => Amber,
            "yellow" => Yellow,
            "green" => Green,
            "emerald" => Emerald,
            "teal" => Teal,
            "sky" => Sky,
            "blue" => Blue,
            "indigo" => Indigo,
            "violet" => Violet,
            "pink" => Pink,
            _ => null,
        };
        // The result is false exactly when scale is null, which matches the NotNullWhen contract.
        return scale is not null;
    }
}

/// <summary>Font family names a theme carries, by role.</summary>
/// <param name="Body">The text body's family, eg "Helvetica".</param>
/// <param name="Heading">The family for headings and emphasised figures.</param>
/// <param name="Mono">A monospaced family for source and aligned columns.</param>
public sealed record ThemeFonts(string Body, string Heading, string Mono);

/// <summary>
/// A document's palette and fonts. Every field carries a default, so a theme
/// only overrides what it wants to differ: <c>new() { Primary = Palette.Indigo.Shade(600) }</c>.
/// </summary>
public sealed record Theme
{
    /// <summary>The default theme: blue-700 accent, Helvetica text and Courier for monospace.</summary>
    public static Theme Default { get; } = new();

    /// <summary>The accent color.</summary>
    public PdfColor Primary { get; init; } = Palette.Blue.Shade(700);

    /// <summary>Body text's fill.</summary>
    public PdfColor Text { get; init; } = Palette.Ink;

    /// <summary>Secondary text.</summary>
    public PdfColor Muted { get; init; } = Palette.Grey.Shade(600);

    /// <summary>A tinted band behind content.</summary>
    public PdfColor Surface { get; init; } = Palette.Slate.Shade(50);

    /// <summary>Hairline borders.</summary>
    public PdfColor Rule { get; init; } = Palette.Slate.Shade(300);

    /// <summary>Font families by role.</summary>
    public ThemeFonts Fonts { get; init; } = new(
        Body: "Helvetica",
        Heading: "Helvetica",
        Mono: "Courier");
}

/// <summary>
/// Unit conversions. PDF works in points; 1 pt = 1/72 inch, 1 mm = 2.834645669291339 pt.
/// </summary>
public static class Units
{
    /// <summary>
    /// There are 72 points per inch and 25.4 mm per inch, so a millimetre is 72 / 25.4 ≈ 2.8346 pt.
    /// </summary>
    public const double PointsPerInch = 72;
    public const double PointsPerMillimetre = 2.834645669291339;

    /// <summary>
    /// This returns the value unchanged, so point values read the same way as the other units.
    /// </summary>
    public static double Pt(this int points) => points;

    public static double Pt(this double points) => points;

    public static double Mm(this int millimetres) => millimetres * PointsPerMillimetre;

    public static double Mm(this double millimetres) => millimetres * PointsPerMillimetre;

    /// <summary>
    /// A centimetre is ten millimetres. For example, 2.Cm() = 20 × 2.8346 ≈ 56.69 pt.
    /// </summary>
    public static double Cm(this int centimetres) => centimetres * 10 * PointsPerMillimetre;

    public static double Cm(this double centimetres) => centimetres * 10 * PointsPerMillimetre;

    /// <summary>
    /// For example, 1.5.In() = 108 pt.
    /// </summary>
    public static double In(this int inches) => inches * PointsPerInch;

    public static double In(this double inches) => inches * PointsPerInch;

    /// <summary><paramref name="percent"/> of the parent along the measured axis.</summary>
    public static Length Percent(this int percent) => new(percent, LengthUnit.Percent);

    /// <inheritdoc cref="Percent(int)" />
    public static Length Percent(this double percent) => new(percent, LengthUnit.Percent);

    /// <summary>
    /// <paramref name="ems"/> of the element's computed text size, see <see cref="LengthUnit.Em"/>.
    /// </summary>
    public static Length Em(this int ems) => new(ems, LengthUnit.Em);

    /// <inheritdoc cref="Em(int)" />
    public static Length Em(this double ems) => new(ems, LengthUnit.Em);
}
