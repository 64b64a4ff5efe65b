using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// A memo behind <see cref="TextStyle.Embedded"/>: the face resolved for the run's chain.
/// </summary>
/// <remarks>
/// A layout is measured once but rendered twice, and <see cref="GridLineEngine"/> runs each
/// overflow candidate through the same fill as the live pass — so the same style is asked for
/// its face two or three times. The answer depends only on the catalogue, the chain, and the
/// bold and italic flags, so the last answer is kept and reused while those still match. The
/// names of the marked lanes passed over are noted again on every reuse.
/// </remarks>
internal sealed class EmbeddedMemo(
    LayoutFonts? fonts, string? chain, bool bold, bool italic, EmbeddedFace? face, string[]? unknown = null
) : IEquatable<EmbeddedMemo>
{
    /// <summary>Names the marked lanes passed over on the way here.</summary>
    public string[]? Unknown { get; } = unknown;

    /// <summary>The identity the other fields were resolved for.</summary>
    public LayoutFonts? Fonts { get; } = fonts;

    /// <summary>The fallback chain the run asked for.</summary>
    public string? Chain { get; } = chain;

    /// <summary>Whether the run asked for bold.</summary>
    public bool Bold { get; } = bold;

    /// <summary>Whether the run asked for italic.</summary>
    public bool Italic { get; } = italic;

    /// <summary>The resolved face, or <see langword="null"/> when the chain does not cover it.</summary>
    public EmbeddedFace? Face { get; } = face;

    /// <summary>
    /// Nothing has been resolved yet. The field's initializer hands this one to every
    /// construction, so it is never <see langword="null"/> and the hot path needs no null
    /// check — the identity check already rejects it, since its <see cref="Chain"/> is
    /// <see langword="null"/> and a run that reaches the check has a chain.
    /// </summary>
    public static EmbeddedMemo None { get; } = new(null, null, false, false, null);

    /// <summary>
    /// The record equality TextStyle generates also compares the private _embedded field. Apply
    /// builds a fresh style whose memo is None, so without this its equality check with a style
    /// that has already resolved its face would fail.
    /// </summary>
    public bool Equals(EmbeddedMemo? other) => true;   // Always equal — the memo never makes two styles unequal.
    public override bool Equals(object? obj) => obj is null || obj is EmbeddedMemo;
    /// <summary>
    /// A constant hash keeps GetHashCode consistent with Equals, so the memo adds nothing to the
    /// record's hash.
    /// </summary>
    public override int GetHashCode() => 0;             // Same reason.
}

/// <summary>
/// How an inline run is measured and drawn: family, size, style, color, and line height.
/// </summary>
/// <param name="Family">
/// The font family. Each face — regular, bold, italic, bold-italic — is computed from this
/// family, so a run keeps its typeface while changing its weight or posture.
/// </param>
/// <param name="Size">Font size in points.</param>
/// <param name="Bold">Request the bold face; combined with <paramref name="Italic"/> for bold-italic.</param>
/// <param name="Italic">Request the oblique face.</param>
/// <param name="Color">Fill color.</param>
/// <param name="LineHeight">
/// Line height as a <i>multiple of the font size</i>. <c>1.2</c> is the conventional default,
/// and <c>1.0</c> packs glyph boxes with no line gap.
/// </param>
/// <param name="Align">
/// Paragraph alignment, horizontal: <see cref="Layout.Align.Left"/>, <see cref="Layout.Align.Center"/>,
/// or <see cref="Layout.Align.Right"/>.
/// </param>
/// <param name="Underline">
/// Draw a line just under each fragment's baseline, in the run's <paramref name="Color"/>.
/// </param>
/// <param name="Strike">
/// Draw a line through each fragment, in the run's <paramref name="Color"/>.
/// </param>
/// <param name="Hyphenate">
/// Run each paragraph of the content through <see cref="Layout.Hyphenator"/>.
/// </param>
/// <param name="Lang">
/// The language tag for <paramref name="Hyphenate"/>; <see langword="null"/> when none is set.
/// </param>
/// <param name="Direction">
/// The base direction of the paragraph — <see cref="Direction.LeftToRight"/> or <see cref="Direction.RightToLeft"/>.
/// </param>
internal sealed record TextStyle(
    FontFamily Family,
    double Size,
    bool Bold,
    bool Italic,
    PdfColor Color,
    double LineHeight,
    Align? Align,
    bool Underline,
    bool Strike,
    bool Hyphenate,
    string? Lang,
    Direction Direction
)
{
    /// <summary>The standard face for this family, weight, and posture.</summary>
    public PdfStandardFont Font => FontFamilies.Face(Family, Bold, Italic);

    /// <summary>
    /// An explicit fallback chain — the CSS <c>font-family</c>. <see langword="null"/> unless
    /// a span declared one; the face it selects is memoized behind <see cref="Embedded"/>.
    /// </summary>
    public string? Chain { get; init; }

    /// <summary>An inline formatter — <c>&lt;inline&gt;</c>'s callback. <see langword="null"/> for text.</summary>
    public InlineObject? Object { get; init; }

    /// <summary>
    /// The catalogue faces are requested from by <see cref="Chain"/>. <see langword="null"/>
    /// falls back to the shared empty catalogue.
    /// </summary>
    public LayoutFonts? Fonts { get; init; }

    /// <summary>
    /// A face fixed ahead of time; when set, <see cref="Embedded"/> returns it without
    /// resolving the chain.
    /// </summary>
    public EmbeddedFace? Pinned { get; init; }

    /// <summary>
    /// The embedded face <see cref="Chain"/> selects for this run's weight and posture.
    /// <see langword="null"/> when there is no chain or it resolves nothing — the run draws
    /// in the matching standard face.
    /// </summary>
    public EmbeddedFace? Embedded
    {
        get
        {
            // A pinned face wins even when a chain is set, and the memo is left untouched.
            if (Pinned is not null)
            {
                return Pinned;
            }

            // Without a chain there is nothing to resolve or cache, and the run uses the standard
            // face.
            if (Chain is null)
            {
                return null;
            }

            var memo = _embedded;
            // A reference check on Chain costs less than comparing the strings. An equal string in
            // a different instance only causes one extra resolve, never a wrong face.
            if (ReferenceEquals(memo.Chain, Chain)
                && ReferenceEquals(memo.Fonts, Fonts) && memo.Bold == Bold && memo.Italic == Italic)
            {
                // The lanes are reported again on every reuse, so a cached answer reports the same
                // as a fresh resolve.
                if (memo.Unknown is not null)
                {
                    LayoutFonts.NoteUnknown(memo.Unknown);
                }
                return memo.Face;
            }

            // The memo records Fonts as given, not the Empty fallback, so a null catalogue still
            // matches null on the next call.
            var face = (Fonts ?? LayoutFonts.Empty).Primary(Chain, Bold, Italic, out var unknown);
            // The whole memo is swapped in one reference write, so a reader never sees fields from
            // two different resolves.
            _embedded = new(Fonts, Chain, Bold, Italic, face, unknown);
            return face;
        }
    }
    /// <summary>
    /// A with-expression copies this field. A copy whose Chain, Fonts, Bold or Italic changed
    /// carries a stale memo, and the identity check in Embedded rejects it.
    /// </summary>
    private EmbeddedMemo _embedded = EmbeddedMemo.None;

    public int Orphans { get; init; } = 2;
    public int Widows { get; init; } = 2;
    /// <summary>
    /// Extra advance per character, in the same points as <see cref="Size"/> (CSS
    /// <c>letter-spacing</c>, pre-resolved).
    /// </summary>
    public double LetterSpacing { get; init; }

    /// <summary>
    /// A background fill behind the text (CSS <c>background-color</c>). Null draws nothing.
    /// </summary>
    public PdfColor? Highlight { get; init; }

    /// <summary>
    /// OpenType feature settings (CSS <c>font-feature-settings</c>), space-separated:
    /// <c>"smcp"</c>, <c>"tnum"</c>. Empty turns features off.
    /// </summary>
    public string Features { get; init; } = string.Empty;

    /// <summary>The inline tag carried by the run.</summary>
    public InlineTag? Inline { get; init; }

    /// <summary>Small caps: <see cref="Features"/> lists <c>smcp</c>.</summary>
    public bool SmallCaps => Features.Length > 0
        && Features.Split(' ').Contains("smcp", StringComparer.Ordinal);

    /// <summary>Baseline shift in points; positive raises the run.</summary>
    public double Rise { get; init; }

    /// <summary>
    /// The block writing mode this style's span carries.
    /// </summary>
    public WritingMode WritingMode { get; init; } = WritingMode.HorizontalTb;

    /// <summary>Character-level orientation override over <see cref="WritingMode"/>.</summary>
    public TextOrientation TextOrientation { get; init; }

    /// <summary>Collapse a short run onto one advance (CSS <c>text-combine-upright</c>).</summary>
    public bool CombineUpright { get; init; }

    /// <summary>Upper bound, in codepoints, on a digit run the combiner takes.</summary>
    public int CombineDigits { get; init; }

    /// <summary>
    /// Font size factor for a superscript run.
    /// </summary>
    public const double SuperscriptScale = 0.65;

    /// <summary>Superscript baseline shift as a factor of the unscaled font size.</summary>
    public const double SuperscriptRise = 0.35;

    /// <summary>
    /// New style after merging declarative knobs onto <c>this</c>; <c>this</c> itself when
    /// nothing changes.
    /// </summary>
    /// <remarks>
    /// A <see cref="StyleProps.FixedLineHeight"/> in points is turned into a multiple of the
    /// <i>result</i> size, never below <see cref="MinLineHeight"/>.
    /// </remarks>
    public TextStyle Apply(StyleProps? props)
    {
        // The shared None instance is tested by reference before any property is read.
        if (props is null || ReferenceEquals(props, StyleProps.None))
        {
            return this;
        }

        // An absolute size wins; a relative one resolves against this run's size and is clamped.
        var direct = props.Size
            ?? (props.RelativeSize is { } rel
                ? Math.Clamp(rel.ToPoints(Size, Size), MinRelativeSize, MaxRelativeSize)
                : Size);
        // Superscript shrinks only the size. For a 10pt run the size becomes 6.5pt, and the 3.5pt
        // rise comes from the unscaled 10pt.
        var scale = props.Superscript == true ? direct * SuperscriptScale : direct;

        // A fixed line height is divided by the scaled size. At 12pt fixed, a 10pt run gets 1.2,
        // and a 6.5pt superscript gets about 1.846.
        var next = new TextStyle(
            props.Family ?? Family,
            scale,
            props.Bold ?? Bold,
            props.Italic ?? Italic,
            props.Color ?? Color,
            props.FixedLineHeight is { } fixedRowPoints
                ? Math.Max(MinLineHeight, fixedRowPoints / scale)
                : props.LineHeight ?? LineHeight,
            props.Align ?? Align,
            props.Underline ?? Underline,
            props.Strike ?? Strike,
            props.Hyphenate ?? Hyphenate,
            props.Lang ?? Lang,
            props.Direction ?? Direction)
        {
            // The constructor sets none of the init-only members, so anything not listed here or
            // in the with-expression below falls back to its default. Pinned, Object and Inline
            // are not carried over.
            Orphans = props.Orphans ?? Orphans,
            Widows = props.Widows ?? Widows,
            Highlight = props.Highlight ?? Highlight,
            LetterSpacing = props.LetterSpacing ?? LetterSpacing,
        };
        // A superscript adds to the current rise, so nested superscripts stack. An explicit Rise
        // applies only when there is no superscript, and Superscript false with no Rise resets it
        // to 0.
        var shaped = next with
        {
            Rise = props.Superscript == true
                ? Rise + direct * SuperscriptRise
                : props.Rise ?? (props.Superscript == false ? 0 : Rise),
            Features = props.Features ?? Features,
            WritingMode = props.WritingMode ?? WritingMode,
            TextOrientation = props.TextOrientation ?? TextOrientation,
            CombineUpright = props.CombineUpright ?? CombineUpright,
            CombineDigits = props.CombineDigits ?? CombineDigits,
            Chain = props.Family is null ? Chain : props.Chain,
            Fonts = Fonts,
        };
        // Returning this keeps the caller's instance and its resolved memo when the props change
        // nothing.
        return shaped == this ? this : shaped;
    }

    /// <summary>Smallest <see cref="LineHeight"/> multiple a fixed line height resolves to.</summary>
    public const double MinLineHeight = 0.01;

    /// <summary>Bounds, in points, for a size resolved from a relative length.</summary>
    public const double MinRelativeSize = 0.1;

    /// <inheritdoc cref="MinRelativeSize"/>
    public const double MaxRelativeSize = 14_400;

    /// <summary>Whether the run is set in a vertical writing mode.</summary>
    public bool IsVertical => WritingMode != WritingMode.HorizontalTb;
}

/// <summary>A style to apply to a run: a built-in transform name, class names, and direct props.</summary>
/// <param name="BuiltIn">Built-in transform name; <see langword="null"/> for plain runs.</param>
/// <param name="Classes">Whitespace-separated class names; <see langword="null"/> when none.</param>
/// <param name="Direct">Declarative knobs set directly on the run; <see cref="StyleProps.None"/> when unset.</param>
internal sealed record StyleRequest(string? BuiltIn, string? Classes, StyleProps Direct)
{
    /// <summary>Plain run with no transform name and no direct props.</summary>
    public static StyleRequest None { get; } = new(null, null, StyleProps.None);

    /// <summary>A request for a built-in style alone, with no classes and no direct props.</summary>
    public StyleRequest(string builtIn) : this(builtIn, null, StyleProps.None) { }
}
