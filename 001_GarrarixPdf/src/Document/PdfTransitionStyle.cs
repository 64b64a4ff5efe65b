namespace Garrarix.Pdf.Document;

/// <summary>
/// The effect that moves from one page to the next in a presentation (/S of a transition dictionary).
/// </summary>
public enum PdfTransitionStyle
{
    /// <summary>
    /// The new page simply replaces the old one (/R).
    /// </summary>
    Replace,

    /// <summary>
    /// Two lines sweep across the screen, revealing the new page (/Split).
    /// </summary>
    Split,

    /// <summary>
    /// Several lines sweep across the screen, as window blinds (/Blinds).
    /// </summary>
    Blinds,

    /// <summary>
    /// A rectangle sweeps inward from the edges or outward from the centre (/Box).
    /// </summary>
    Box,

    /// <summary>
    /// A single line sweeps across the screen in one direction (/Wipe).
    /// </summary>
    Wipe,

    /// <summary>
    /// The old page dissolves gradually (/Dissolve).
    /// </summary>
    Dissolve,

    /// <summary>
    /// As Dissolve, but the effect sweeps across the screen (/Glitter).
    /// </summary>
    Glitter,

    /// <summary>
    /// The content flies in or out (/Fly).
    /// </summary>
    Fly,

    /// <summary>
    /// The old page slides off as the new one slides on (/Push).
    /// </summary>
    Push,

    /// <summary>
    /// The new page slides on over the old one (/Cover).
    /// </summary>
    Cover,

    /// <summary>
    /// The old page slides off, uncovering the new one (/Uncover).
    /// </summary>
    Uncover,

    /// <summary>
    /// The new page fades in as the old one fades out (/Fade).
    /// </summary>
    Fade,
}
