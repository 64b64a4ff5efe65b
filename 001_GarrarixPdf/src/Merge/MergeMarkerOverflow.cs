namespace Garrarix.Pdf.Merge;

/// <summary>
/// What a marker merge does with data wider than the space its placeholder spans.
/// </summary>
public enum MergeMarkerOverflow
{
    /// <summary>
    /// The text is condensed, up to the most the options allow, and then allowed to run over.
    /// </summary>
    Shrink,

    /// <summary>
    /// The text is cut at the placeholder's edge.
    /// </summary>
    Clip,

    /// <summary>
    /// The text runs over its placeholder, and the run warns.
    /// </summary>
    Warn,
}
