using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Colour helpers and converters for drawing an attribute's value in its own colour.
/// Where <see cref="ToReadableInk"/> has no colour to give it returns
/// <see cref="AvaloniaProperty.UnsetValue"/>, so the themed brush applies.
/// </summary>
public static class ColorText
{
    /// <summary>
    /// Anything Color.TryParse takes after trimming counts, not only #rrggbb.
    /// </summary>
    public static bool IsColor(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && Color.TryParse(text.Trim(), out _);

    /// <summary>
    /// The colour itself as a brush, where it is nearly opaque and reads on every panel
    /// background; <see langword="null"/> otherwise.
    /// </summary>
    public static IBrush? ReadableBrush(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)
            || !Color.TryParse(text.Trim(), out var value)
            || value.A < 200) return null;
        // The colour must reach 3:1 against all four backgrounds, light and dark, so only middle
        // tones pass. Black fails on #1a1e24 at about 1.3:1.
        if (PanelBackgrounds.Any(b => Contrast(value, b) < 3)) return null;
        return new ImmutableSolidColorBrush(value);
    }

    public static double Contrast(Color a, Color b)
    {
        var (x, y) = (Luminance(a), Luminance(b));
        // Runs from 1 for equal colours to 21 for black on white. The 0.05 keeps black from
        // dividing by zero, and the order of a and b does not matter.
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    private static double Luminance(Color c)
    {
        static double Channel(byte v)
        {
            double s = v / 255.0;
            // Undoes the sRGB curve so the channels can be weighted linearly.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        // White gives 1 and black gives 0. Green weighs most.
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    /// <summary>The ink used where a text holds no colour.</summary>
    public static readonly Color PaperInk = Color.Parse("#161b26");

    /// <summary>The panel backgrounds a text colour is checked against: two light ones, then two dark ones.</summary>
    private static readonly Color[] PanelBackgrounds =
    [
        Color.Parse("#ffffff"), Color.Parse("#f8f9fb"), Color.Parse("#1a1e24"), Color.Parse("#1f242b"),
    ];

    /// <summary>Parses a hexadecimal colour into a brush; <see langword="null"/> for anything that is not a colour.</summary>
    public static IValueConverter ToBrush { get; } = new FuncValueConverter<string?, IBrush?>(text =>
    {
        // Null rather than UnsetValue, so a colour that cannot be read shows no brush instead of
        // the themed one.
        if (string.IsNullOrWhiteSpace(text)
            || !Color.TryParse(text.Trim(), out var color)) return null;
        return new ImmutableSolidColorBrush(color);
    });

    /// <summary>
    /// The text's own colour as a brush where <see cref="ReadableBrush"/> gives one;
    /// <see cref="AvaloniaProperty.UnsetValue"/> otherwise.
    /// </summary>
    public static IValueConverter ToReadableInk { get; } = new FuncValueConverter<string?, object?>(text =>
        ReadableBrush(text) ?? AvaloniaProperty.UnsetValue);

    /// <summary>The text's colour as a brush; <see cref="PaperInk"/> for anything that is not a colour.</summary>
    public static IValueConverter ToPaperInk { get; } = new FuncValueConverter<string?, IBrush?>(text =>
    {
        // Empty or wrong text falls back to PaperInk. Alpha and contrast are not checked here.
        var color = text is not null && Color.TryParse(text.Trim(), out var value) ? value : PaperInk;
        return new ImmutableSolidColorBrush(color);
    });

    /// <summary>Parses a text-align value into an alignment; left for anything that is not one.</summary>
    public static IValueConverter ToAlignment { get; } = new FuncValueConverter<string?, TextAlignment>(text =>
        (text?.Trim().ToLower(CultureInfo.InvariantCulture)) switch
        {
            "center" or "centre" => TextAlignment.Center,
            "right" or "end" => TextAlignment.Right,
            "justify" => TextAlignment.Justify,
            _ => TextAlignment.Left,
        });
}
