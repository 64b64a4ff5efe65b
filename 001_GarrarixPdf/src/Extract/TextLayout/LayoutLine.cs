using System;
using System.Collections.Generic;

namespace Garrarix.Pdf.Extract.TextLayout;

/// <summary>
/// A run of glyphs placed along a baseline: everything that will be read as one
/// line.
/// </summary>
internal sealed class LayoutLine
{
    /// <summary>
    /// Extents start inverted so the first Add replaces each; an empty line has U0 greater than U1
    /// and Top greater than Bottom.
    /// </summary>
    public LayoutLine(int direction, int capacity = 0)
    {
        Direction = direction;
        Glyphs = new List<LayoutGlyph>(capacity);
        U0 = double.MaxValue;
        U1 = double.MinValue;
        Top = double.MaxValue;
        Bottom = double.MinValue;
        CoreTop = double.MaxValue;
        CoreBottom = double.MinValue;
    }

    public int Direction { get; }

    /// <summary>The glyphs of the line, in the order they were added.</summary>
    public List<LayoutGlyph> Glyphs { get; }

    /// <summary>The furthest extent of the line along its baseline.</summary>
    public double U0 { get; private set; }

    public double U1 { get; private set; }

    /// <summary>The extent of the line along the axis perpendicular to its baseline.</summary>
    public double Top { get; private set; }

    public double Bottom { get; private set; }

    /// <summary>The baseline of the line: that of its first glyph, replaced by that of
    /// each glyph larger than all before it.</summary>
    public double Baseline { get; private set; }

    /// <summary>The size of the line: that of its largest glyph.</summary>
    public double MaxSize { get; private set; }

    /// <summary>The outermost ends of the cores of the line's glyphs.</summary>
    public double CoreTop { get; private set; }

    public double CoreBottom { get; private set; }

    public void Add(LayoutGlyph glyph)
    {
        // Checked before MaxSize is raised below. A glyph only as large as the largest keeps the
        // earlier baseline, and the first glyph always sets it whatever its size.
        if (Glyphs.Count == 0 || glyph.Size > MaxSize)
        {
            Baseline = glyph.Baseline;
        }

        Glyphs.Add(glyph);

        U0 = Math.Min(U0, glyph.U0);
        U1 = Math.Max(U1, glyph.U1);

        Top = Math.Min(Top, glyph.Top);
        Bottom = Math.Max(Bottom, glyph.Bottom);

        MaxSize = Math.Max(MaxSize, glyph.Size);

        CoreTop = Math.Min(CoreTop, glyph.CoreTop);
        CoreBottom = Math.Max(CoreBottom, glyph.CoreBottom);
    }

    public LayoutLine Copy()
    {
        // The copy gets its own list but shares the glyph objects.
        var copy = new LayoutLine(Direction, Glyphs.Count)
        {
            U0 = U0,
            U1 = U1,
            Top = Top,
            Bottom = Bottom,
            Baseline = Baseline,
            MaxSize = MaxSize,
            CoreTop = CoreTop,
            CoreBottom = CoreBottom
        };

        copy.Glyphs.AddRange(Glyphs);
        return copy;
    }

    /// <summary>
    /// Returns the line to its constructed state, keeping Direction.
    /// </summary>
    public void Clear()
    {
        Glyphs.Clear();
        U0 = double.MaxValue;
        U1 = double.MinValue;
        Top = double.MaxValue;
        Bottom = double.MinValue;
        Baseline = 0;
        MaxSize = 0;
        CoreTop = double.MaxValue;
        CoreBottom = double.MinValue;
    }
}
