using System.Globalization;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The character-level formatting state at a point — what text is effectively at
/// that position.
/// </summary>
public sealed record ResolvedTextStyle(
    string FontFamily,
    double Size,
    bool Bold,
    bool Italic,
    bool Underline,
    bool Strike,
    string Color,
    string Align,
    double LineHeight)
{
    /// <summary>
    /// The values that apply where nothing is declared.
    /// </summary>
    public static ResolvedTextStyle Default { get; } = new(
        FontFamily: "Helvetica",
        Size: 10,
        Bold: false,
        Italic: false,
        Underline: false,
        Strike: false,
        Color: string.Empty,
        Align: "left",
        LineHeight: 1.25);

    /// <summary>
    /// "0.##" drops trailing zeros and rounds to two places, so 10 gives "10" and 10.555 gives
    /// "10.56". This matches how TextFormat normalises sizes, so SameValue compares like with like.
    /// </summary>
    public string SizeText => Size.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// 1.25 stays "1.25". ValueOf maps any unlisted property to this line-height text, and gives
    /// null for an empty Color.
    /// </summary>
    public string LineHeightText => LineHeight.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The displayed value for a Tier-1 property, in the same shape the toolbar
    /// writer consumes — flags as "true" or null, size/line-height as their
    /// numbers, color possibly empty, the rest verbatim.
    /// </summary>
    public string? ValueOf(TextProperty property) => property switch
    {
        TextProperty.FontFamily => FontFamily,
        TextProperty.Size => SizeText,
        TextProperty.Bold => Bold ? "true" : null,
        TextProperty.Italic => Italic ? "true" : null,
        TextProperty.Underline => Underline ? "true" : null,
        TextProperty.Strike => Strike ? "true" : null,
        TextProperty.Color => Color.Length > 0 ? Color : null,
        TextProperty.Align => Align,
        TextProperty.LineHeight => LineHeightText,
        _ => LineHeightText,
    };
}
