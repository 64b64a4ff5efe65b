/*
 * Settings for one content rewrite: the areas to redact, which kinds of content to remove, the
 * optional content groups treated as hidden, and the replace targets with the options, subset
 * extender and overlay font used to plan them.
 */
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Redaction;

internal sealed class RewriteRules
{
    public List<PdfRectangle> Areas { get; } = new();
    public bool RemoveInvisibleText { get; set; }
    public bool RedactImages { get; set; } = true;
    public bool RedactPaths { get; set; } = true;
    public IReadOnlySet<PdfDictionary>? HiddenGroups { get; set; }
    public List<ReplaceTarget> Targets { get; } = new();
    public PdfReplaceOptions ReplaceOptions { get; set; } = PdfReplaceOptions.Default;
    public SubsetExtender? Extender { get; set; }
    public OverlayFont Overlay { get; set; } = OverlayFont.Standard;
    /// <summary>
    /// If this is passed to ReplacementTagging.For, -1 makes new MCIDs start at the parents array
    /// length.
    /// </summary>
    public int HighestMcid { get; set; } = -1;
}
