namespace Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security;

/// <summary>One inline run: its text, the style it takes, and an optional field marker.</summary>
internal readonly record struct StyledRun(string Text, TextStyle Style, FieldSpec? Marker = null);

// A piece of text between break opportunities, with its widths and the kind of break after it.
internal struct Fragment
{
    public int Start, End;
    public int SpaceEnd;
    /// <summary>
    /// Hang is taken off EndWidth and HyphenWidth only counts for a hyphen break. Width 40,
    /// HyphenWidth 3 and Hang 1 give an EndWidth of 42 at a hyphen break.
    /// </summary>
    public double Width, SpaceWidth, Stretch, Shrink, HyphenWidth, Trail, Hang;
    public FragmentBreak After;
    public bool EndsWithHyphen;
    public bool IsCharacterSplit;

    // The width the fragment takes when a line ends after it: the hyphen if it breaks there, less
    // its hanging part.
    public readonly double EndWidth => Width + (After == FragmentBreak.Hyphen ? HyphenWidth : 0) - Hang;
}

/// <summary>One line of a break plan: its first and last fragments, and its adjustment ratio.</summary>
internal readonly record struct LinePlan(int First, int Last, double Ratio);

/// <summary>
/// One hard-break segment of a paragraph in logical order: its text, the style each index takes,
/// its embedding levels and paragraph level, the paragraph's style, and its break fragments.
/// </summary>
internal sealed class HardLine(
    string text,
    TextStyle[] styleOf,
    byte[] levels,
    int paragraphLevel,
    TextStyle paragraph,
    List<Fragment> fragments)
{
    public string Text { get; } = text;
    /// <summary>
    /// One style per index of Text.
    /// </summary>
    public TextStyle[] StyleOf { get; } = styleOf;
    public byte[] Levels { get; } = levels;
    public int ParagraphLevel { get; } = paragraphLevel;
    public TextStyle Paragraph { get; } = paragraph;
    public List<Fragment> Fragments { get; } = fragments;
    /// <summary>
    /// An odd paragraph embedding level means right-to-left: level 1 is right-to-left, while 0 and
    /// 2 are left-to-right.
    /// </summary>
    public bool IsRightToLeft => (ParagraphLevel & 1) == 1;
    /// <summary>
    /// Init-only and 0 unless set when the line is created.
    /// </summary>
    public int End { get; init; }
}
