using System;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// What <see cref="PdfPreflightRules"/>' preflight checks allow.
/// </summary>
/// <remarks>
/// <para>
/// Preflight systems agree on thresholds the same way PDF/X agrees on clauses: too much
/// ink and a press cannot dry it, and an image below a resolution prints visibly soft.
/// A preflight check's thresholds belong to its <see cref="ValidationProfile"/>, so each
/// profile can set its own.
/// </para>
/// <para>
/// A limit set to <see langword="null"/> (for ink) or zero (for the image resolution)
/// turns the corresponding check off.
/// </para>
/// </remarks>
public sealed record PdfPreflightLimits
{
    /// <summary>
    /// Creates limits from their defaults; override any of them with an object
    /// initializer.
    /// </summary>
    public PdfPreflightLimits() { }

    /// <summary>
    /// The default limits.
    /// </summary>
    /// <remarks>
    /// 300% total ink coverage, measured at 72 dpi, and images placed at 150 dpi or more.
    /// </remarks>
    public static PdfPreflightLimits Default { get; } = new();

    /// <summary>
    /// The most the inks may print at once, in percent summed over the inks at a pixel
    /// of <see cref="InkResolution"/>, or <see langword="null"/> for no ink-coverage check.
    /// </summary>
    public double? MaximumTotalAreaCoverage
    {
        get;
        init
        {
            // Writing the test as !(limit >= 0) rejects NaN as well as negatives, which a plain
            // limit < 0 test would let through. Null is allowed and turns the check off.
            if (value is { } limit && !(limit >= 0))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The limit is 0 or more.");
            }

            field = value;
        }
    } = 300;

    /// <summary>
    /// The resolution, in pixels per inch, the page is rendered at to measure the ink
    /// coverage. Used only when <see cref="MaximumTotalAreaCoverage"/> is set.
    /// </summary>
    /// <remarks>
    /// 72 dpi keeps the check cheap enough to run on every validation.
    /// </remarks>
    public double InkResolution
    {
        get;
        init
        {
            // The negated test also rejects NaN and both infinities. Both ends of the range, 1 and
            // 1200, are accepted.
            if (!(value >= 1 && value <= 1200))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(value), value, "The resolution is between 1 and 1200 dpi.");
            }

            field = value;
        }
    } = 72;

    /// <summary>
    /// The lowest resolution, in pixels per inch of print, an image may be placed at, or
    /// zero for no image-resolution check.
    /// </summary>
    public double MinimumImageResolution
    {
        get;
        init
        {
            // The negated test also rejects NaN. Zero is accepted because it means the
            // image-resolution check is off. That is why For registers that rule only when the
            // value is above zero.
            if (!(value >= 0))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "The resolution is 0 or more.");
            }

            field = value;
        }
    } = 150;
}
