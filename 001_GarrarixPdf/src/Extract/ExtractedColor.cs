using System.Globalization;

namespace Garrarix.Pdf.Extract;

/// <summary>An RGB color as reproduced on the page, with each channel on a 0–1 scale.</summary>
/// <param name="R">The red component.</param>
/// <param name="G">The green component.</param>
/// <param name="B">The blue component.</param>
public readonly record struct ExtractedColor(double R, double G, double B)
{
    /// <summary>Opaque black, the color drawing starts from.</summary>
    public static ExtractedColor Black { get; } = new(0, 0, 0);

    /// <summary>The color as a <c>#RRGGBB</c> hexadecimal string.</summary>
    /// <returns>The color formatted for HTML, SVG, and most other tooling.</returns>
    public string ToHex() =>
        string.Create(CultureInfo.InvariantCulture, $"#{Byte(R):X2}{Byte(G):X2}{Byte(B):X2}");

    /// <inheritdoc />
    public override string ToString() => ToHex();

    internal static ExtractedColor FromGray(double gray) => new(Clamp(gray), Clamp(gray), Clamp(gray));

    internal static ExtractedColor FromRgb(double r, double g, double b) => new(Clamp(r), Clamp(g), Clamp(b));

    /// <summary>
    /// Each channel is (1 − ink) × (1 − k). For example, c = 0.5 and k = 0.2 give R = 0.5 × 0.8 =
    /// 0.4.
    /// </summary>
    internal static ExtractedColor FromCmyk(double c, double m, double y, double k) =>
        new((1 - Clamp(c)) * (1 - Clamp(k)), (1 - Clamp(m)) * (1 - Clamp(k)), (1 - Clamp(y)) * (1 - Clamp(k)));

    /// <summary>
    /// NaN maps to 0 here because Math.Clamp would pass NaN through unchanged.
    /// </summary>
    private static double Clamp(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);

    /// <summary>
    /// Clamping first keeps the result within 0–255, so X2 always writes two digits. For example,
    /// 0.5 × 255 = 127.5 rounds to 128.
    /// </summary>
    private static int Byte(double value) => (int)Math.Round(Clamp(value) * 255);
}
