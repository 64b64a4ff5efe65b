using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Garrarix.Pdf.Designer.Views;

/// <summary>
/// Renders a font name in that font. "Helvetica", "Times" and "Courier" map to chains of
/// common system families and their metric-compatible Liberation/DejaVu equivalents. An empty
/// name, "Automatic", a theme resource and a comma-joined fallback chain use the default font;
/// any other name is tried first, with the default font as fallback.
/// </summary>
public static class FontPreview
{
    private static readonly FontFamily Sans = new("Arial, Helvetica, Liberation Sans, DejaVu Sans, $Default");
    private static readonly FontFamily Serif = new("Times New Roman, Times, Liberation Serif, DejaVu Serif, $Default");
    private static readonly FontFamily Mono = new("Courier New, Courier, Liberation Mono, DejaVu Sans Mono, $Default");

    public static FontFamily Family(string? family)
    {
        // Null and whitespace both become empty and fall through to the default font.
        var value = family?.Trim() ?? string.Empty;
        // A comma chain or a $ theme resource would nest badly inside a new chain, so these use
        // the default font.
        if (value.Length == 0 || value == "Automatic" || value.Contains(',') || value.StartsWith('$'))
            return FontFamily.Default;
        // Matching is case-insensitive, so "courier" also gets the Mono chain.
        return value.ToUpperInvariant() switch
        {
            "HELVETICA" => Sans,
            "TIMES" => Serif,
            "COURIER" => Mono,
            _ => new FontFamily(value + ", $Default"),
        };
    }

    public static IValueConverter ToFamily { get; } =
        new FuncValueConverter<string?, FontFamily>(Family);
}
