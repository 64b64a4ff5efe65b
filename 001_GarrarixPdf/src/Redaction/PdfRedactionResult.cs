namespace Garrarix.Pdf.Redaction;

/// <summary>
/// The audit record of a redaction.
/// </summary>
public sealed class PdfRedactionResult
{
    /// <summary>
    /// Internal, as are the setters, so a result is created and filled in within this assembly and
    /// callers only read it as an audit record. Until the redaction sets them, Verification stays
    /// NotVerified, counts are zero, flags are false, and Pages, Problems, RemovedText and
    /// RemainingText start as empty arrays rather than null, so they can be enumerated without a
    /// null check.
    /// </summary>
    internal PdfRedactionResult()
    {
    }

    /// <summary>
    /// Gets the outcome of verifying the result.
    /// </summary>
    /// <group>Summary</group>
    public PdfRedactionVerification Verification { get; internal set; } = PdfRedactionVerification.NotVerified;

    /// <summary>
    /// Gets the 0-based pages a redaction was applied on.
    /// </summary>
    /// <group>Summary</group>
    public IReadOnlyList<int> Pages { get; internal set; } = Array.Empty<int>();

    /// <summary>
    /// Gets <c>true</c> when overlay text was requested but omitted.
    /// </summary>
    /// <group>Summary</group>
    public bool OverlayTextOmitted { get; internal set; }

    /// <summary>
    /// Gets the total number of redaction areas.
    /// </summary>
    /// <group>Summary</group>
    public int AreaCount { get; internal set; }

    /// <summary>
    /// Gets the number of redaction marks applied.
    /// </summary>
    /// <group>Summary</group>
    public int MarksApplied { get; internal set; }

    /// <summary>
    /// Gets the number of glyphs removed.
    /// </summary>
    /// <group>Content</group>
    public int GlyphsRemoved { get; internal set; }

    /// <summary>
    /// Gets the number of images removed.
    /// </summary>
    /// <group>Content</group>
    public int ImagesRemoved { get; internal set; }

    /// <summary>
    /// Gets the number of images cleared within a redaction area.
    /// </summary>
    /// <group>Content</group>
    public int ImagesCleared { get; internal set; }

    /// <summary>
    /// Gets the number of paths removed.
    /// </summary>
    /// <group>Content</group>
    public int PathsRemoved { get; internal set; }

    /// <summary>
    /// Gets the number of paths clipped at a redaction area.
    /// </summary>
    /// <group>Content</group>
    public int PathsClipped { get; internal set; }

    /// <summary>
    /// Gets the number of intersecting annotations removed.
    /// </summary>
    /// <group>Content</group>
    public int AnnotationsRemoved { get; internal set; }

    /// <summary>
    /// Gets the number of metadata entries scrubbed.
    /// </summary>
    /// <group>Scrub</group>
    public int MetadataEntriesScrubbed { get; internal set; }

    /// <summary>
    /// Gets <c>true</c> when the redaction invalidates signatures.
    /// </summary>
    /// <group>Signatures</group>
    public bool InvalidatesSignatures { get; internal set; }

    /// <summary>
    /// Gets the problems found during the redaction.
    /// </summary>
    /// <group>Summary</group>
    public IReadOnlyList<string> Problems { get; internal set; } = Array.Empty<string>();

    /// <summary>
    /// Gets the text the redaction removed.
    /// </summary>
    /// <group>Summary</group>
    public IReadOnlyList<string> RemovedText { get; internal set; } = Array.Empty<string>();

    /// <summary>
    /// Gets the text that remains inside the areas.
    /// </summary>
    /// <group>Summary</group>
    public IReadOnlyList<string> RemainingText { get; internal set; } = Array.Empty<string>();
}
