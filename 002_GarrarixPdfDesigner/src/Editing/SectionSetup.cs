namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Parsed form of a <c>section</c> element, so the page-geometry field groups can be read and written as
/// individual values instead of raw strings. Everything is string-shaped because the element's attributes
/// are; a number is interpreted only where it is used.
/// </summary>
public sealed record SectionSetup
{
    /// <summary>Page paper size in CSS terms, e.g. <c>A4</c>, <c>letter</c>, or explicit dimensions.</summary>
    public string Size { get; init; } = string.Empty;

    /// <summary>
    /// Portrait versus landscape. CSS carries this inside the size value (<c>A4 landscape</c>); it is held
    /// as its own flag here so the field group can offer it as a checkbox.
    /// </summary>
    public bool Landscape { get; init; }

    /// <summary>Page margin on the top edge, any CSS length.</summary>
    public string MarginTop { get; init; } = string.Empty;

    /// <summary>Page margin on the right edge, any CSS length.</summary>
    public string MarginRight { get; init; } = string.Empty;

    /// <summary>Page margin on the bottom edge, any CSS length.</summary>
    public string MarginBottom { get; init; } = string.Empty;

    /// <summary>Page margin on the left edge, any CSS length.</summary>
    public string MarginLeft { get; init; } = string.Empty;

    /// <summary>
    /// Number of columns the flowed content is arranged into (<c>column-count</c>).
    /// </summary>
    public int Columns { get; init; } = 1;

    /// <summary>Gap between adjacent content columns (<c>column-gap</c>), any CSS length.</summary>
    public string ColumnGap { get; init; } = string.Empty;

    /// <summary>
    /// Name of a master element this section continues (<c>master</c>). Empty when the section stands on
    /// its own.
    /// </summary>
    public string Master { get; init; } = string.Empty;

    /// <summary>
    /// Background colour painted over the full page before content (<c>background</c>), any CSS colour.
    /// </summary>
    public string Background { get; init; } = string.Empty;

    /// <summary>
    /// Page-number format (<c>page-numbering</c>), a CSS counter style or <c>"{current} / {total}"</c>-style
    /// string.
    /// </summary>
    public string PageNumbering { get; init; } = string.Empty;

    /// <summary>First printed page number (<c>page-start</c>).</summary>
    public string PageStart { get; init; } = string.Empty;

    /// <summary>
    /// Mirrored-margin lay-out (<c>facing</c>).
    /// </summary>
    public bool Facing { get; init; }

    /// <summary>
    /// The single CSS margin shorthand formed from the four per-edge fields: one value when all four are
    /// the same, two when opposite edges match, four otherwise.
    /// </summary>
    public string Margin
    {
        get
        {
            // Each edge is trimmed first, so a field holding only spaces counts as unset in
            // everything below.
            string[] sides = [ MarginTop.Trim(), MarginRight.Trim(), MarginBottom.Trim(), MarginLeft.Trim() ];
            // When no edge is set, the result is empty rather than "0", so an untouched section
            // writes no margin at all.
            if (sides.All(static s => s.Length == 0))
            {
                return string.Empty;
            }

            // Blank edges are filled as CSS fan-out would read them: top falls back to "0", right
            // and bottom to top, and left to right. For example, top "1cm" and bottom "2cm" with
            // the rest blank gives 1cm 1cm 2cm 1cm.
            string top = sides[0].Length > 0 ? sides[0] : "0";
            string right = sides[1].Length > 0 ? sides[1] : top;
            string bottom = sides[2].Length > 0 ? sides[2] : top;
            string left = sides[3].Length > 0 ? sides[3] : right;

            // Only the one-, two- and four-value forms are produced. The three-value form is never
            // written, although SplitMargin accepts it.
            return top == right && right == bottom && bottom == left
                ? top
                : top == bottom && right == left
                    ? $"{top} {right}"
                    : string.Join(' ', [ top, right, bottom, left ]);
        }
    }

    /// <summary>The size attribute value as written: the size with <c>landscape</c> appended when set.</summary>
    /// <remarks>
    /// A blank <see cref="Size"/> renders as <c>A4</c> when <see cref="Landscape"/> is set, so the value is
    /// never the bare orientation keyword; otherwise a blank size gives an empty value.
    /// </remarks>
    public string SizeValue => $"{(Size.Trim().Length > 0 ? Size.Trim() : Landscape ? "A4" : string.Empty)}{(Landscape ? " landscape" : string.Empty)}";

    /// <summary>
    /// Splits a CSS margin shorthand into four per-edge values with standard fan-out, the inverse of
    /// <see cref="Margin"/> (<c>0</c> &#8594; all four, <c>0 1cm</c> &#8594; top/bottom and left/right,
    /// <c>0 1cm 2cm</c> &#8594; top / left+right / bottom).
    /// </summary>
    public static (string Top, string Right, string Bottom, string Left) SplitMargin(string margin)
    {
        // Only the space character separates values; null reads as empty.
        string[] values = (margin ?? string.Empty).Split(
            ' ', StringSplitOptions.RemoveEmptyEntries);
        // Any values past the fourth are ignored.
        return values.Length switch
        {
            0 => (string.Empty, string.Empty, string.Empty, string.Empty),
            1 => (values[0], values[0], values[0], values[0]),
            2 => (values[0], values[1], values[0], values[1]),
            3 => (values[0], values[1], values[2], values[1]),
            _ => (values[0], values[1], values[2], values[3]),
        };
    }

    /// <summary>
    /// Splits a size shorthand into the CSS size keyword and whether <c>landscape</c> was present as
    /// its own trailing word, the inverse of <see cref="SizeValue"/>.
    /// </summary>
    public static (string Size, bool Landscape) SplitSize(string value)
    {
        List<string> parts = [.. (value ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        bool landscape = false;
        // Only the last word is checked, case-insensitively. A trailing "portrait" is removed too
        // and gives false, so "A4 portrait" splits to ("A4", false).
        if (parts.Count > 0 && parts[^1].ToLowerInvariant() is "landscape" or "portrait")
        {
            landscape = parts[^1].Equals("landscape", StringComparison.OrdinalIgnoreCase);
            // "landscape" alone leaves an empty size. SizeValue never writes that form, because it
            // turns a blank landscape size into "A4 landscape".
            parts.RemoveAt(parts.Count - 1);
        }

        return (string.Join(' ', parts), landscape);
    }
}
