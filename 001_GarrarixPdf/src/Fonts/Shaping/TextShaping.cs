/*
 * Defines the options for shaping a run of text, and parses and prints OpenType feature settings
 * such as "smcp", "-liga", "salt=2" or "kern[3:5]". It also holds the positioned glyphs a shaper
 * returns. ShapedText either copies a glyph sequence or adopts an array it is handed, and sums the
 * advances once when it is built. It maps each glyph back to its source characters through cluster
 * indices. ScriptNotSupportedException reports a script that needs a shaper plugin, along with the
 * character index where that script was found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Fonts.Shaping;

/// <summary>Options for shaping a run of text. Pass <see langword="null"/> to use the shaper's defaults.</summary>
public sealed record TextShapingOptions
{
    /// <summary>
    /// Shared instance with every init default: kerning and ligatures on, no feature list, and no
    /// script or language.
    /// </summary>
    public static TextShapingOptions Default { get; } = new();

    /// <summary>An OpenType script tag ("Latn", "Arab", "Deva", ...) the run must be rendered in.</summary>
    public string? Script { get; init; }

    public TextDirection Direction { get; init; }

    /// <summary>When a script needs shaping and no shaper plugin is installed, shape it as
    /// codepoint-by-codepoint glyph mapping without reorder, mark or substitution rules rather
    /// than throwing. The result is usable but not typographically correct.</summary>
    public bool AllowBasicShaping { get; init; }
    public string? Language { get; init; }
    /// <summary>
    /// Records compare this list with its own Equals, which for arrays and List&lt;T&gt; compares
    /// references, so equal contents in different lists make options unequal.
    /// </summary>
    public IReadOnlyList<FontFeature> Features { get; init; } = [];
    public bool Kerning { get; init; } = true;
    public bool Ligatures { get; init; } = true;
    public bool Vertical { get; init; }
}

/// <summary>An OpenType font feature setting: a feature tag and a value or range.</summary>
public readonly record struct FontFeature(string Tag, int Value = 1, int Start = 0, int End = int.MaxValue)
{
    public static FontFeature Parse(string text)
    {
        // Checked here because TryParse turns a null string into an empty span and returns false,
        // which would otherwise surface as a FormatException.
        ArgumentNullException.ThrowIfNull(text);
        return TryParse(text, out var feature)
            ? feature
            : throw new FormatException($"'{text}' is not a font feature setting such as 'smcp', '-liga' or 'salt=2'.");
    }

    public static bool TryParse(string text, out FontFeature feature)
    {
        // On every false return, the caller gets a zeroed struct whose Tag is null.
        feature = default;
        var span = text.AsSpan().Trim();
        int value = 1;
        // A leading '+' sets the value to 1 and '-' sets it to 0; without a sign the value is 1.
        if (span.Length > 0 && span[0] is '+' or '-')
        {
            value = span[0] == '+' ? 1 : 0;
            span = span[1..];
        }

        // An explicit value overrides the sign, so "-salt=2" yields 2. NumberStyles.None takes
        // only digits, so "salt=-1", "salt= 2" and "salt=" fail. The value must come last:
        // "kern=2[1:3]" fails because "2[1:3]" is not a number.
        var equals = span.IndexOf('=');
        if (equals >= 0)
        {
            if (!int.TryParse(span[(equals + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }
            span = span[..equals];
        }

        int start = 0, end = int.MaxValue;
        var bracket = span.IndexOf('[');
        if (bracket >= 0)
        {
            // The range must close the text, so "kern[1:3" and "kern[1:3]x" both fail.
            if (span[^1] != ']')
            {
                return false;
            }
            var range = span[(bracket + 1)..^1];
            var colon = range.IndexOf(':');
            var startText = colon >= 0 ? range[..colon] : range;
            var endText = colon >= 0 ? range[(colon + 1)..] : range;
            // An empty start keeps 0, so "[:5]" covers 0 to 5. For example, "-liga[2:5]" gives tag
            // liga, value 0, start 2 and end 5.
            if (startText.Length > 0 && !int.TryParse(startText, NumberStyles.None, CultureInfo.InvariantCulture, out start))
            {
                return false;
            }

            if (colon < 0)
            {
                // A single index covers one character: "[3]" gives start 3 and end 4.
                end = start + 1;
            }
            else if (endText.Length > 0 && !int.TryParse(endText, NumberStyles.None, CultureInfo.InvariantCulture, out end))
            {
                return false;
            }

            span = span[..bracket];
        }

        // The tag is whatever precedes '[' or '='. It must be 1 to 4 characters and is not padded
        // to four.
        if (span.Length is 0 or > 4)
        {
            return false;
        }

        foreach (var character in span)
        {
            if (character is < '!' or > '~')
            {
                return false; // Tags are printable ASCII characters.
            }
        }

        feature = new(span.ToString(), value, start, end);
        return true;
    }

    public override string ToString()
    {
        // Prints "[start:]" for open ranges and nothing for the whole run. "[3]" prints as
        // "[3:4]", which parses back to the same value.
        var range = Start == 0 && End == int.MaxValue
            ? string.Empty
            : End == int.MaxValue ? $"[{Start}:]" : $"[{Start}:{End}]";
        // Every value except 1 is printed explicitly, so "-liga" prints as "liga=0", which
        // TryParse reads back to an equal feature.
        return Value == 1 ? $"{Tag}{range}" : string.Create(CultureInfo.InvariantCulture, $"{Tag}{range}={Value}");
    }
}

/// <summary>One glyph produced by shaping, with advances expressed in font design units and the
/// index of the first source character the glyph represents.</summary>
public readonly record struct ShapedGlyph(int GlyphId, int Cluster, int XAdvance, int YAdvance, int XOffset, int YOffset);

/// <summary>The result of shaping a run of text: positioned glyph ids ready for content stream
/// operators or measurement.</summary>
public sealed class ShapedText
{
    private readonly ShapedGlyph[] _glyphs;

    public ShapedText(OpenTypeFont font, string text, IEnumerable<ShapedGlyph> glyphs)
        : this(font, text, glyphs, vertical: false)
    {
    }

    public IReadOnlyList<ShapingDiagnostic> Diagnostics { get; init; } = [];

    public ShapedText(OpenTypeFont font, string text, IEnumerable<ShapedGlyph> glyphs, bool vertical)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(glyphs);
        Font = font;
        Text = text;
        IsVertical = vertical;
        // A fresh array, so later changes to the caller's sequence do not reach this instance.
        _glyphs = glyphs.ToArray();
        (AdvanceWidth, AdvanceHeight) = Advances(_glyphs);
    }

    /// <summary>
    /// Stores the given array without copying or null checks. Glyphs exposes it directly, so the
    /// caller must not modify it afterwards.
    /// </summary>
    private ShapedText(OpenTypeFont font, string text, bool vertical, ShapedGlyph[] glyphs)
    {
        Font = font;
        Text = text;
        IsVertical = vertical;
        _glyphs = glyphs;
        (AdvanceWidth, AdvanceHeight) = Advances(glyphs);
    }

    internal static ShapedText FromOwnedGlyphs(OpenTypeFont font, string text, ShapedGlyph[] glyphs,
        bool vertical, IReadOnlyList<ShapingDiagnostic> diagnostics)
        => new(font, text, vertical, glyphs) { Diagnostics = diagnostics ?? Array.Empty<ShapingDiagnostic>() };

    private static (int Width, int Height) Advances(ReadOnlySpan<ShapedGlyph> glyphs)
    {
        int width = 0, height = 0;
        foreach (var glyph in glyphs)
        {
            width += glyph.XAdvance;
            // Subtracted so that downward vertical advances count as positive height: two glyphs
            // with YAdvance -1000 give AdvanceHeight 2000.
            height -= glyph.YAdvance;
        }

        return (width, height);
    }

    public OpenTypeFont Font { get; }
    public string Text { get; }
    public bool IsVertical { get; }
    public ReadOnlySpan<ShapedGlyph> Glyphs => _glyphs;
    public int Count => _glyphs.Length;
    public ShapedGlyph this[int index] => _glyphs[index];
    public int AdvanceWidth { get; }
    public int AdvanceHeight { get; }

    /// <summary>
    /// Converts design units to text-space size: an AdvanceWidth of 1500 at 1000 units per em and
    /// size 12 gives 18.
    /// </summary>
    public double GetHeight(double fontSize) => AdvanceHeight * fontSize / Font.UnitsPerEm;
    public double GetWidth(double fontSize) => AdvanceWidth * fontSize / Font.UnitsPerEm;

    /// <summary>The source characters a glyph stands for.</summary>
    public string GetClusterText(int index)
    {
        var start = _glyphs[index].Cluster;
        // Only the first glyph of a cluster reports its text, so joining the text of all glyphs
        // does not repeat characters.
        for (var i = 0; i < index; i++)
        {
            if (_glyphs[i].Cluster == start)
            {
                return string.Empty; // Another glyph covers the same characters.
            }
        }

        var end = Text.Length;
        // The end is the smallest cluster above start across all glyphs, so glyph order does not
        // matter. With text "ffix" and clusters 0, 0, 2, 3, the glyphs give "ff", "", "i" and "x".
        foreach (var glyph in _glyphs)
        {
            if (glyph.Cluster > start && glyph.Cluster < end)
            {
                end = glyph.Cluster;
            }
        }

        // A cluster at or beyond the text length yields an empty string.
        return start < Text.Length ? Text[start..end] : string.Empty;
    }
}

public sealed record ShapingDiagnostic(ShapingDiagnosticKind Kind, int Start, int Length, string Message);

public sealed class ScriptNotSupportedException : NotSupportedException
{
    public ScriptNotSupportedException(string script, int index)
        : base($"{script} text (at index {index}) needs a shaper plugin. Set PdfEmbeddedFontOptions.Shaper to the HarfBuzz plugin, or set TextShapingOptions.AllowBasicShaping to shape it glyph by glyph.")
    {
        // Kept so callers can see which script failed and the character index where it was found,
        // without parsing the message.
        Script = script;
        Index = index;
    }

    public string Script { get; }
    public int Index { get; }
}
