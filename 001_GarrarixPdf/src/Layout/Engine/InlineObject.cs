using System.Runtime.CompilerServices;

using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A drawing that sits in a line of text as a single character — a glyph, a rule, a coloured box, an inline form. It
/// reports its own size and the shift of its resting position against the baseline, and paints itself through
/// <see cref="Draw"/>.
/// </summary>
/// <param name="Width">The full advance of the object, in points.</param>
/// <param name="Height">The height above the resting position, in points.</param>
/// <param name="Shift">How far the resting position moves from the baseline, in points (0 sits on the baseline; negative hangs below it).</param>
/// <param name="Draw">The drawing itself, given the canvas and the object's size.</param>
/// <param name="Alt">The character's text — what search, copy and a screen reader get instead of a bare U+FFFC (null when there is none).</param>
internal sealed record InlineObject(double Width, double Height, double Shift, Action<PdfCanvas, Size> Draw, string Alt)
{
    /// <summary>The character that stands for an inline object in extracted text — the Unicode OBJECT REPLACEMENT
    /// CHARACTER.</summary>
    public const string Character = "\uFFFC";

    /// <summary>How the object is aligned in its line: <see cref="InlineAlign.Baseline"/> keeps <see cref="Shift"/> as
    /// given; the other members are resolved against the font's proportions by <see cref="Aligned"/>.</summary>
    public InlineAlign Align { get; init; }

    /// <summary>Resolves <see cref="Align"/> against the font size and the font's ascent, descent and x-height (in
    /// thousandths of the size): <see cref="InlineAlign.Middle"/> centres the object on half the x-height,
    /// <see cref="InlineAlign.TextTop"/> puts its top at the ascent, and <see cref="InlineAlign.TextBottom"/> its bottom at
    /// the descent. The result is baseline-aligned; any other object is returned unchanged.</summary>
    public InlineObject Aligned(double size, double ascent, double descent, double xHeight) => Align switch
    {
        InlineAlign.Middle => this with { Shift = xHeight * size / 2000 - Height / 2, Align = InlineAlign.Baseline },
        InlineAlign.TextTop => this with { Shift = ascent * size / 1000 - Height, Align = InlineAlign.Baseline },
        InlineAlign.TextBottom => this with { Shift = descent * size / 1000, Align = InlineAlign.Baseline },
        _ => this,
    };

    /// <summary>How far the box's top sits above the line's resting height — the part of the line's height it contributes.</summary>
    public double Ascent => Math.Max(0, Height + Shift);

    /// <summary>How far the box's bottom sits below the line's resting height — how far <see cref="Shift"/> hangs below the
    /// baseline.</summary>
    public double Descent => Math.Max(0, -Shift);

    /// <summary>Creates an inline object; a blank <paramref name="alt"/> is dropped, any other is trimmed.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="height"/> or <paramref name="width"/> is not a positive
    /// finite number, or <paramref name="baselineShift"/> is not a finite one.</exception>
    public static InlineObject Create(double width, double height, double baselineShift, Action<PdfCanvas, Size> draw, string alt)
    {
        // The test is written negated so that NaN, which fails "> 0", is rejected as well.
        if (!(width > 0 && double.IsFinite(width))) throw new ArgumentOutOfRangeException(nameof(width), width, "The width of an inline drawing is a positive number of points.");
        if (!(height > 0 && double.IsFinite(height))) throw new ArgumentOutOfRangeException(nameof(height), height, "The height of an inline drawing is a positive number of points.");
        // The shift may be zero or negative, so only finiteness is checked.
        if (!double.IsFinite(baselineShift)) throw new ArgumentOutOfRangeException(nameof(baselineShift), baselineShift, "The baseline shift is a finite number of points.");

        // Alt ends up null for a blank text, and "  Logo " is stored as "Logo".
        return new InlineObject(width, height, baselineShift, draw, string.IsNullOrWhiteSpace(alt) ? null : alt.Trim());
    }

    /// <summary>Inline objects compare by identity: two drawings of the same size are still different objects.</summary>
    public bool Equals(InlineObject? other) => ReferenceEquals(this, other);

    /// <summary>
    /// Hashes by reference to match the identity Equals. The record's generated hash would combine
    /// fields and disagree with it in sets and dictionaries.
    /// </summary>
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}
