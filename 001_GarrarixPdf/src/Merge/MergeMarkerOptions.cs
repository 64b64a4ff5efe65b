using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Redaction;

namespace Garrarix.Pdf.Merge;

/// <summary>How a merge fits each piece of a record's data into the text it stands in for on the frame's pages.</summary>
/// <remarks>A piece of data is rarely as wide as the placeholder's font makes room for, so what is done about a value that
/// runs longer is stated here. The remaining replacement settings are taken from <see cref="Replace"/> unchanged.</remarks>
public sealed record MergeMarkerOptions
{
    /// <summary>What to do with a piece of data wider than the space its placeholder spans.</summary>
    public MergeMarkerOverflow Overflow { get; init; }

    /// <summary>How far a piece of data may be shrunk to fit its placeholder, when shrinking is allowed at all - as a
    /// percentage, 0 to 90. <c>20</c> default.</summary>
    public double MaxShrinkPercent
    {
        get;
        init
        {
            // The range is 0 to 90 inclusive. ReplaceOptions uses this value only when Overflow is
            // neither Clip nor Warn, and that arm also takes any undefined value. Clip and Warn
            // set the overflow to Fail and fall back to clipping or to allowing the wider text, so
            // a shrink limit set alongside them has no effect.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 90d);
            field = value;
        }
    } = 20;

    /// <summary>The replacement options the text is placed with. <see cref="PdfReplaceOptions.Default"/>.</summary>
    public PdfReplaceOptions Replace { get; init; } = PdfReplaceOptions.Default;

    /// <summary>Optional resource limits for the parse. Null keeps the library's defaults.</summary>
    public PdfLimits? Limits { get; init; }

    /// <summary><see cref="Overflow"/> and <see cref="MaxShrinkPercent"/> stated in <see cref="PdfReplaceOptions"/>' own
    /// terms, and every other field of <see cref="Replace"/> taken as given.</summary>
    internal PdfReplaceOptions ReplaceOptions() => Overflow switch
    {
        MergeMarkerOverflow.Clip => Replace with
        {
            Overflow = PdfReplaceOverflow.Fail,
            OverflowFallback = ReplaceOverflowFallback.Clip
        },
        MergeMarkerOverflow.Warn => Replace with
        {
            Overflow = PdfReplaceOverflow.Fail,
            OverflowFallback = ReplaceOverflowFallback.Allow
        },
        _ => Replace with
        {
            Overflow = PdfReplaceOverflow.Condense,
            MaxCondensePercent = MaxShrinkPercent,
            OverflowFallback = ReplaceOverflowFallback.Allow
        }
    };

    /// <summary>The default options.</summary>
    public static MergeMarkerOptions Default { get; } = new();
}
