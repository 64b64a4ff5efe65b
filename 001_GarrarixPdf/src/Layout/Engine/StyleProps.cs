using System;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Immutable set of optional style settings. Null means "not declared here", which lets Then layer
/// rules and Resolve fold relative lengths once sizes are known.
/// </summary>
internal sealed record StyleProps
{
    /// <summary>
    /// Shared empty instance; Then recognises it by reference and returns the other side unchanged.
    /// </summary>
    public static StyleProps None { get; } = new();

    /// <summary>
    /// One bit per corner, bits 0 to 3.
    /// </summary>
    internal const int AllCorners = 0xF;

    // Rarely set corner radii and side styles live behind boxes: a record
    // that never sets them pays one reference slot each instead of the
    // full value-type storage.
    private CornerBox? _corners;
    private Boxed<SideStyles>? _sideStyles;

    private sealed record Boxed<T>(T Value) where T : struct;

    /// <summary>
    /// Radii and mask share one box, so a mask never exists without radii.
    /// </summary>
    private sealed record CornerBox(PdfCornerRadii Radii, int Mask);

    public FontFamily? Family { get; init; }
    public string? Chain { get; init; }
    public double? Size { get; init; }

    /// <summary>Font size as a multiple of the inherited font size, '2em'
    /// style. Resolved to <see cref="Size"/> during resolution.</summary>
    public Length? RelativeSize { get; init; }
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public PdfColor? Color { get; init; }
    /// <summary>
    /// LineHeight and FixedLineHeight are one decision in Then: a later rule setting one clears the
    /// inherited other.
    /// </summary>
    public double? LineHeight { get; init; }
    public double? FixedLineHeight { get; init; }
    public Align? Align { get; init; }
    public bool? Underline { get; init; }
    public bool? Strike { get; init; }
    public PdfColor? Highlight { get; init; }
    public bool? Hyphenate { get; init; }
    public string? Lang { get; init; }

    // Bidi inheritance, Pango's model: a box takes the paragraph's
    // direction unless it names one, and a run's embedding level then
    // comes from its own characters. Null is "auto".
    public Direction? Direction { get; init; }

    // Vertical writing (CSS3 Writing Modes 3 §3.1, §3.1.2; CSS Text 3
    // §11.1.2, §11.1.3 for both). Writing mode is inherited, text
    // orientation is not; both are null at "unset", which is what the
    // initial values describe.
    public WritingMode? WritingMode { get; init; }
    public TextOrientation? TextOrientation { get; init; }

    // text-combine-upright: the CSS3 Writing Modes value all or none and
    // the digits N idea for two- or three-digit horizontal runs laid out
    // upright in a vertical line (JLREQ 3.5.6, KLREQ 3.2.5). Null at
    // "unset"; CombineDigits counts the digits and is forced to zero when
    // CombineUpright is explicitly off.
    public bool? CombineUpright { get; init; }
    public int? CombineDigits { get; init; }

    // Widow and orphan control (JLREQ 5.4): how many lines may not be
    // stranded at the bottom or moved to the top of the next page.
    // Inherited; null at "unset".
    public int? Orphans { get; init; }
    public int? Widows { get; init; }

    // Extra advance between shaped clusters, fixed points (CSS3 Text §16.3).
    // It repeats on the last character of a line, so left or both alignment
    // compensate by retiring it, which keeps the right edge where it was.
    public double? LetterSpacing { get; init; }

    // Baseline offset, positive up, fixed points (CSS Inline §2.2): sub and
    // super glyphs, and square brackets straddling the two columns (KLREQ
    // §3.3.7). The run's own ascent and descent take the offset into account
    // in line metrics, so the line growing around it needs no second pass.
    public double? Rise { get; init; }

    // Subscript rather than superscript, when the rise is on its own: Hangul
    // brackets straddle the columns, superscript does not (KLREQ 8.5.3).
    public bool? Superscript { get; init; }

    // OpenType feature tags, CSS 'font-feature-settings' syntax ("\"smcp\",
    // \"onum\"", KLREQ 8.5.1). Inherited like the other paint knobs; the list
    // is shaping data on the run, and the line breaker keeps consecutive runs
    // carrying different lists apart.
    public string? Features { get; init; }

    // Blank points above the first line of a paragraph (heading air above).
    // Not inherited, and repeated at a page break: both parts of a split
    // keep their own margins.
    public double? SpaceBefore { get; init; }

    // Indent of the first line of a paragraph, points; negative sticks the
    // line out to the left (hanging indent). A separate indent on a list
    // item's body marks a hanging indent under its number or bullet.
    public double? TextIndent { get; init; }

    /// <summary>First-line indent as a multiple of the paragraph's font size,
    /// CSS's 'text-indent: 1.5em'. Resolved to <see cref="TextIndent"/> during
    /// manifest resolution.</summary>
    public Length? RelativeTextIndent { get; init; }

    /// <summary>Indent the first paragraph after a heading or image as well,
    /// not only paragraphs that follow one inside the same flow.</summary>
    public bool? IndentFirst { get; init; }

    // Blank points below the last line of a paragraph.
    public double? SpaceAfter { get; init; }

    // Heading rule: do not leave the heading's last line at a page bottom
    // with none of the content under it.
    public bool? KeepWithNext { get; init; }

    /// <summary>
    /// The shorthand in points; RelativePadding is its unresolved twin. A later rule setting either
    /// clears the other and every inherited per-side padding.
    /// </summary>
    public double? Padding { get; init; }
    public Length? RelativePadding { get; init; }

    // Corner radii, round or elliptical. The mask records which corners an
    // explicit corner declaration named, stored as a bitmask over the
    // PdfCornerRadii.TopLeft..BottomLeft numbering: the shorthands and
    // per-side declarations merge rather than replace (see Then), and an
    // ellipse's two radii per corner merge the same way.
    public PdfCornerRadii? Corners { get => _corners?.Radii; init => _corners = value is { } r ? new CornerBox(r, AllCorners) : null; }
    /// <summary>
    /// Assign this after Corners in an initializer. The setter only restamps the mask of radii
    /// already present, and with no radii it leaves them null, so a mask set first is lost. The
    /// getter reports all four corners when no radii are set.
    /// </summary>
    public int CornerMask { get => _corners?.Mask ?? AllCorners; init => _corners = _corners is { } c ? c with { Mask = value } : null; }

    // Stroke pattern for the border; SideStyles names sides that differ.
    public BorderStyle? BorderStyle { get; init; }
    public SideStyles? SideStyles { get => _sideStyles?.Value; init => _sideStyles = value is { } s ? new Boxed<SideStyles>(s) : null; }

    // Per-side stroke overrides over the uniform border: null inherits the
    // shorthand value, a SideBorder setting replaces it for that edge.
    public SideBorder? StrokeTop { get; init; }
    public SideBorder? StrokeRight { get; init; }
    public SideBorder? StrokeBottom { get; init; }
    public SideBorder? StrokeLeft { get; init; }

    // Side-specific lengths: null inherits the shorthand padding or falls
    // back to the author-stylesheet default.
    public Length? RelativeSpaceBefore { get; init; }
    /// <summary>
    /// Side paddings may stay relative until PaddingSides or Resolve converts them against a width
    /// and a font size.
    /// </summary>
    public Length? PaddingTop { get; init; }
    public Length? PaddingRight { get; init; }
    public Length? PaddingBottom { get; init; }
    public Length? PaddingLeft { get; init; }
    public Length? MarginLeft { get; init; }
    public Length? MarginRight { get; init; }
    public Length? MinHeight { get; init; }

    /// <summary>
    /// Tests the numeric value only, so a zero margin counts as zero whatever its unit.
    /// </summary>
    public bool HasNonZeroMargins
        => MarginLeft is { Value: not 0 } || MarginRight is { Value: not 0 };

    /// <summary>Whether a side margin is set, zero included.</summary>
    public bool HasMargins => MarginLeft is not null || MarginRight is not null;

    /// <summary>Whether a width, a least width or a greatest width is set.</summary>
    public bool HasWidths => Width is not null || MinWidth is not null || MaxWidth is not null;

    /// <summary>Whether a padding is set, by the shorthand or on any side.</summary>
    public bool HasPadding => Padding is not null || RelativePadding is not null
        || PaddingTop is not null || PaddingRight is not null || PaddingBottom is not null || PaddingLeft is not null;

    /// <summary>Whether any side has a border of its own.</summary>
    public bool HasStrokeSides => StrokeTop is not null || StrokeRight is not null || StrokeBottom is not null || StrokeLeft is not null;

    /// <summary>Resolved padding in points per side, against a reference
    /// length in points that relative units resolve against, falling back to
    /// <paramref name="fallback"/>.</summary>
    public Insets PaddingSides(double width, double fontSize, Insets fallback = default)
    {
        // With no side set, the shorthand applies to all four sides. RelativePadding is not read
        // here, so it only counts after Resolve has folded it into Padding.
        if (PaddingTop is null && PaddingRight is null && PaddingBottom is null && PaddingLeft is null)
            return Padding is { } all ? Insets.All(all) : fallback;

        return new(
            Side(PaddingTop, fallback.Top),
            Side(PaddingRight, fallback.Right),
            Side(PaddingBottom, fallback.Bottom),
            Side(PaddingLeft, fallback.Left));

        // A side set on this record wins over the shorthand. An unset side takes Padding, then the
        // matching fallback side. Negative lengths clamp to zero, e.g. -4pt gives 0.
        double Side(Length? side, double otherwise)
        {
            if (side is not { } l)
                return Padding ?? otherwise;
            double points = l.ToPoints(width, fontSize);
            // A non-finite conversion is not passed on. Positive infinity fills the reference
            // width, never below zero, and NaN or negative infinity gives no padding.
            if (!double.IsFinite(points))
                return points > 0 ? Math.Max(0, width) : 0;
            return Math.Max(0, points);
        }
    }

    // Blank points above and below the box inside its border (CSS margin and
    // padding collapsed onto one box model).
    public Length? RelativeSpaceAfter { get; init; }

    /// <summary>Relative lengths folded into their resolved twins.</summary>
    public StyleProps Resolve(double fontSize, double width) => RelativePadding is null
        && RelativeSpaceBefore is null && RelativeSpaceAfter is null && RelativeTextIndent is null
        ? this
        : this with
        {
            PaddingTop = Points(PaddingTop, fontSize, width), PaddingRight = Points(PaddingRight, fontSize, width),
            PaddingBottom = Points(PaddingBottom, fontSize, width), PaddingLeft = Points(PaddingLeft, fontSize, width),
            MarginLeft = Points(MarginLeft, fontSize, width), MarginRight = Points(MarginRight, fontSize, width),
            Padding = RelativePadding is { } p ? Math.Max(0, p.ToPoints(width, fontSize)) : Padding,
            SpaceBefore = RelativeSpaceBefore is { } b ? Math.Max(0, b.ToPoints(width, fontSize)) : SpaceBefore,
            SpaceAfter = RelativeSpaceAfter is { } a ? Math.Max(0, a.ToPoints(width, fontSize)) : SpaceAfter,
            TextIndent = RelativeTextIndent is { } t ? t.ToPoints(width, fontSize) : TextIndent,
            RelativePadding = null,
            RelativeSpaceBefore = null,
            RelativeSpaceAfter = null,
            RelativeTextIndent = null,
        };

    /// <summary>
    /// Takes fontSize before width, while Length.ToPoints takes width first; keep the swap when
    /// calling it. Negative results clamp to zero and come back as a plain point length, so a
    /// resolved side is no longer relative.
    /// </summary>
    private static Length? Points(Length? side, double fontSize, double width)
        => side is { } l ? Length.FromPoints(Math.Max(0, l.ToPoints(width, fontSize))) : null;

    // Fill colour of glyphs and rules; fall back to Color when unset.
    public PdfColor? Fill { get; init; }

    // Background the box paints: a flat colour or a gradient, both as the
    // same brush type for drawing calls.
    public PdfBrush? Background { get; init; }

    // A picture painted clipped to the box after the background, the
    // 'background-image' surface (gradients are a Background concern).
    public BackgroundPictureProps? Picture { get; init; }

    public Length? Width { get; init; }
    public Length? MinWidth { get; init; }
    public Length? MaxWidth { get; init; }
    public PdfColor? Stroke { get; init; }
    public double? StrokeWidth { get; init; }
    /// <summary>
    /// The circular all-corners radius. A later rule setting Corners clears it, and a later Radius
    /// clears inherited Corners.
    /// </summary>
    public double? Radius { get; init; }

    /// <summary>
    /// Merges a later rule onto this one: each field the over rule sets wins, and an unset one
    /// inherits. Twin fields (absolute and relative size, line height and fixed line height, rise
    /// and superscript, space before and after, indent, padding) are one decision. Setting either
    /// twin in the over rule clears the inherited other, e.g. Size 12 under RelativeSize 2em leaves
    /// only the 2em. A padding shorthand in the over rule also clears inherited per-side paddings.
    /// </summary>
    public StyleProps Then(StyleProps over)
    {
        // Only the shared None instance short-circuits; any other empty record goes through the
        // full merge and yields a new record.
        if (ReferenceEquals(over, None))
            return this;
        if (ReferenceEquals(this, None))
            return over;

        // Computed up front, because the initializer below must set Corners before CornerMask.
        var (corners, cornerMask) = MergeCorners(over);
        // Circular and elliptical radii ride one corner type, so the
        // circular-radius fallback below — the shorthand that cascades to
        // every corner — has to drop the ellipse rather than lose it; the
        // mask's numbering matches PdfCornerRadii's, which makes the repair
        // one overwrite per corner named circularly.
        return new StyleProps
        {
            Family = over.Family ?? Family,
            Chain = over.Family is not null ? over.Chain : Chain, // replaces wholesale, never concatenates
            // A relative size is one winner with the absolute one, so
            // the whole decision is made once: whichever the over rule
            // declares is the size after merging, and the other must not
            // linger and override it afterwards.
            Size = over.Size ?? (over.RelativeSize is not null ? null : Size),
            RelativeSize = over.RelativeSize ?? (over.Size is not null ? null : RelativeSize),
            Bold = over.Bold ?? Bold,
            Italic = over.Italic ?? Italic,
            Color = over.Color ?? Color,
            LineHeight = over.LineHeight ?? (over.FixedLineHeight is not null ? null : LineHeight),
            FixedLineHeight = over.FixedLineHeight ?? (over.LineHeight is not null ? null : FixedLineHeight),
            Align = over.Align ?? Align,
            Underline = over.Underline ?? Underline,
            Strike = over.Strike ?? Strike,
            Highlight = over.Highlight ?? Highlight,
            Hyphenate = over.Hyphenate ?? Hyphenate,
            Lang = over.Lang ?? Lang,
            Direction = over.Direction ?? Direction,
            WritingMode = over.WritingMode ?? WritingMode,
            TextOrientation = over.TextOrientation ?? TextOrientation,
            CombineUpright = over.CombineUpright ?? CombineUpright,
            CombineDigits = over.CombineDigits ?? CombineDigits,
            Orphans = over.Orphans ?? Orphans,
            Widows = over.Widows ?? Widows,
            LetterSpacing = over.LetterSpacing ?? LetterSpacing,
            Rise = over.Rise ?? (over.Superscript is not null ? null : Rise),
            Superscript = over.Superscript ?? (over.Rise is not null ? null : Superscript),
            Features = over.Features ?? Features,
            SpaceBefore = over.SpaceBefore ?? (over.RelativeSpaceBefore is not null ? null : SpaceBefore),
            TextIndent = over.TextIndent ?? (over.RelativeTextIndent is not null ? null : TextIndent),
            RelativeTextIndent = over.RelativeTextIndent ?? (over.TextIndent is not null ? null : RelativeTextIndent),
            IndentFirst = (over.TextIndent is not null || over.RelativeTextIndent is not null) ? over.IndentFirst : (over.IndentFirst ?? IndentFirst),
            SpaceAfter = over.SpaceAfter ?? (over.RelativeSpaceAfter is not null ? null : SpaceAfter),
            KeepWithNext = over.KeepWithNext ?? KeepWithNext,
            RelativeSpaceBefore = over.RelativeSpaceBefore ?? (over.SpaceBefore is not null ? null : RelativeSpaceBefore),
            RelativeSpaceAfter = over.RelativeSpaceAfter ?? (over.SpaceAfter is not null ? null : RelativeSpaceAfter),
            Padding = over.Padding ?? (over.RelativePadding is not null ? null : Padding),
            RelativePadding = over.RelativePadding ?? (over.Padding is not null ? null : RelativePadding),
            PaddingTop = over.PaddingTop ?? ((over.Padding is not null || over.RelativePadding is not null) ? null : PaddingTop),
            PaddingRight = over.PaddingRight ?? ((over.Padding is not null || over.RelativePadding is not null) ? null : PaddingRight),
            PaddingBottom = over.PaddingBottom ?? ((over.Padding is not null || over.RelativePadding is not null) ? null : PaddingBottom),
            PaddingLeft = over.PaddingLeft ?? ((over.Padding is not null || over.RelativePadding is not null) ? null : PaddingLeft),
            MarginLeft = over.MarginLeft ?? MarginLeft,
            MarginRight = over.MarginRight ?? MarginRight,
            MinHeight = over.MinHeight ?? MinHeight,
            Fill = over.Fill ?? Fill,
            Background = over.Background ?? Background,
            // Background layers merge per another-one-wins: a rule with
            // layers restacks the outgoing set, base always beneath.
            Picture = BackgroundPictureProps.Merge(Picture, over.Picture),
            Width = over.Width ?? Width,
            MinWidth = over.MinWidth ?? MinWidth,
            MaxWidth = over.MaxWidth ?? MaxWidth,
            Stroke = over.Stroke ?? Stroke,
            StrokeWidth = over.StrokeWidth ?? StrokeWidth,
            // The circular radius cascades as the all-corners shorthand; an
            // explicit corner wins where declared, which the mask records.
            Radius = over.Radius ?? (over.Corners is not null ? null : Radius),
            Corners = corners,
            CornerMask = cornerMask,
            BorderStyle = over.BorderStyle ?? BorderStyle,
            SideStyles = Engine.SideStyles.Merge(over.BorderStyle is not null ? null : SideStyles, over.SideStyles),
            // The uniform stroke cascades the same way as the uniform border
            // style: a side keyword setting its own stroke wins for its side.
            StrokeTop = over.StrokeTop ?? (over.Stroke is not null ? null : StrokeTop),
            StrokeRight = over.StrokeRight ?? (over.Stroke is not null ? null : StrokeRight),
            StrokeBottom = over.StrokeBottom ?? (over.Stroke is not null ? null : StrokeBottom),
            StrokeLeft = over.StrokeLeft ?? (over.Stroke is not null ? null : StrokeLeft),
        };
    }

    // Corners cascade as one radii value, so an explicit all-corners rule
    // replaces them wholesale (the author-stylesheet defaults must be able to
    // switch rounding off), while side-keyword rules add their corners onto
    // the inherited set.
    private (PdfCornerRadii? Corners, int Mask) MergeCorners(StyleProps over)
    {
        if (over.Corners is not { } incoming)
        {
            // The circular-radius shorthand cascades as every corner, so an
            // explicit corner from an earlier rule yields to it; its mask
            // still clears.
            if (over.Radius is not null)
                return (null, AllCorners);
            // The over rule touches no corner, so the inherited radii and mask carry through.
            return (Corners, CornerMask);
        }

        int mask = over.CornerMask;
        // If there is nothing to merge onto, or the over rule names every corner, its radii and
        // mask replace the inherited set as they are.
        if (mask == AllCorners || (Corners is null && Radius is null))
            return (incoming, mask);

        // Overwrite only the corners the over rule names (the over mask); the
        // unnamed corners keep the inherited radii even circularly.
        var merged = Corners ?? new PdfCornerRadii(Radius!.Value);
        for (int i = 0; i < 4; i++)
        {
            // Bit i stands for corner i, in the same numbering that StyleBuilder.Corner and
            // WithCorner take.
            if ((mask & (1 << i)) is not 0)
            {
                var (x, y) = StyleBuilder.Corner(incoming, i);
                // Both radii of the corner are copied, so an elliptical corner keeps its shape
                // when it overwrites the inherited one.
                merged = StyleBuilder.WithCorner(merged, i, x, y);
            }
        }
        // Starting from a circular Radius fills all four corners, and Then drops that Radius once
        // corners arrive, so every corner is now explicit and the mask becomes full. Otherwise the
        // named corners join the inherited ones, e.g. 0b0001 | 0b0100 gives 0b0101.
        return (merged, (Corners is null ? AllCorners : CornerMask) | mask);
    }
}
