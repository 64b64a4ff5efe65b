using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The conflict policy for interactive form fields.
/// </summary>
public enum PdfFieldConflict
{
    /// <summary>
    /// Rename the incoming field that collides with an existing one.
    /// </summary>
    Rename,

    /// <summary>
    /// The incoming field replaces the existing one.
    /// </summary>
    Overwrite,

    /// <summary>
    /// The existing field is kept and the incoming one is not imported.
    /// </summary>
    Skip,

    /// <summary>
    /// A named root field joins the existing field of the same name.
    /// </summary>
    Merge,

    /// <summary>
    /// Incoming form fields and their widgets are not imported.
    /// </summary>
    Drop,

    /// <summary>
    /// A name collision fails the import.
    /// </summary>
    Fail,
}

/// <summary>
/// The link policy.
/// </summary>
public enum PdfLinkPolicy
{
    /// <summary>
    /// Internal links are kept; external targets are healed.
    /// </summary>
    Retarget,

    /// <summary>
    /// Links that leave the imported set are removed.
    /// </summary>
    RemoveExternal,

    /// <summary>
    /// Links that go to a page are removed.
    /// </summary>
    DropPageLinks,
}

/// <summary>
/// The layer policy.
/// </summary>
public enum PdfLayerPolicy
{
    /// <summary>
    /// An identically named, identically defined layer is reused; a name collision is
    /// renamed.
    /// </summary>
    Merge,

    /// <summary>
    /// Collisions are renamed and everything is kept.
    /// </summary>
    Rename,

    /// <summary>
    /// Content that depends on a colliding layer is removed with it.
    /// </summary>
    SkipDependentContent,

    /// <summary>
    /// An incoming layer joins the existing layer of the same name.
    /// </summary>
    MergeByName,
}

/// <summary>
/// The attachment policy.
/// </summary>
public enum PdfAttachmentMergePolicy
{
    /// <summary>
    /// Attachments are kept; a name collision is renamed.
    /// </summary>
    Rename,

    /// <summary>
    /// A byte-identical attachment is deduplicated.
    /// </summary>
    MergeDuplicates,

    /// <summary>
    /// Attachments are not brought in at all.
    /// </summary>
    Skip,

    /// <summary>
    /// A name collision is renamed.
    /// </summary>
    RenameDuplicates,

    /// <summary>
    /// On a name collision the existing attachment is kept.
    /// </summary>
    KeepExisting,

    /// <summary>
    /// On a name collision the incoming attachment replaces the existing one.
    /// </summary>
    ReplaceExisting,

    /// <summary>
    /// Attachments are not copied.
    /// </summary>
    Drop,
}

/// <summary>
/// The structure tree policy.
/// </summary>
public enum PdfStructurePolicy
{
    /// <summary>
    /// The structure is brought in and its page references are renumbered.
    /// </summary>
    Merge,

    /// <summary>
    /// References into pages that were not imported are cut away.
    /// </summary>
    Filter,

    /// <summary>
    /// The structure is not brought in.
    /// </summary>
    Drop,

    /// <summary>
    /// The structure is copied so the reading order of the imported pages is kept.
    /// </summary>
    PreserveReadingOrder,
}

/// <summary>
/// Options for an import, per aspect.
/// </summary>
/// <remarks>
/// <para>
/// The aspects are kept apart because they are not all of the same kind. Copying a page
/// is a tree operation; melting its resources into existing resources is judgement.
/// Both are sometimes what is wanted and sometimes not, and the caller decides per
/// aspect.
/// </para>
/// </remarks>
public sealed record PdfImportOptions
{
    /// <summary>
    /// The default options.
    /// </summary>
    public static PdfImportOptions Default { get; } = new();

    /// <summary>
    /// The conflict policy for interactive form fields.
    /// </summary>
    public PdfFieldConflict FormFields { get; init; }

    /// <summary>
    /// The link policy.
    /// </summary>
    public PdfLinkPolicy Links { get; init; }

    /// <summary>
    /// The layer policy.
    /// </summary>
    public PdfLayerPolicy Layers { get; init; }

    /// <summary>
    /// Whether annotations are brought in.
    /// </summary>
    public bool Annotations { get; init; } = true;

    /// <summary>
    /// Whether equal resources are shared instead of duplicated.
    /// </summary>
    public bool ShareResources { get; init; } = true;

    /// <summary>
    /// The attachment policy.
    /// </summary>
    public PdfAttachmentMergePolicy Attachments { get; init; }

    /// <summary>
    /// The structure tree policy.
    /// </summary>
    public PdfStructurePolicy Structure { get; init; }

    /// <summary>
    /// Whether bookmarks are brought in.
    /// </summary>
    public bool Bookmarks { get; init; } = true;

    /// <summary>
    /// Whether named destinations are brought in.
    /// </summary>
    public bool NamedDestinations { get; init; } = true;
}
