using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// A column of a portfolio's file list.
/// </summary>
public sealed record PdfPortfolioField(
    string Key,
    string Name,
    PdfPortfolioFieldType Type,
    int Order,
    bool Visible,
    bool Editable);

/// <summary>
/// One level of a portfolio's sort order.
/// </summary>
public sealed record PdfPortfolioSort(
    string Key,
    bool Ascending = true);

/// <summary>
/// One node of a portfolio's folder tree.
/// </summary>
public sealed class PdfPortfolioFolder
{
    /// <summary>
    /// Null makes Files() build a fresh FolderIndex on every call.
    /// </summary>
    private readonly FolderIndex? _index;
    private readonly List<PdfPortfolioFolder> _children = [];
    private string? _path;

    internal PdfPortfolioFolder(
        PdfPortfolio portfolio,
        PdfDictionary dictionary,
        PdfReference? reference,
        PdfPortfolioFolder? parent,
        FolderIndex? index = null)
    {
        Portfolio = portfolio;
        Dictionary = dictionary;
        Reference = reference;
        Parent = parent;
        _index = index;
        if (parent is not null)
        {
            // Children register themselves, so a parent must be built before its children.
            parent._children.Add(this);
        }
    }

    public PdfPortfolio Portfolio { get; }

    public PdfDictionary Dictionary { get; }

    /// <summary>The folder's own reference.</summary>
    public PdfReference? Reference { get; }

    /// <summary>The folder's id.</summary>
    public int Id => Dictionary.GetInt(AttachmentNames.ID, 0);

    /// <summary>The folder's name.</summary>
    public string Name => Cos.Text(Dictionary.Get(DocumentNames.Name)) ?? string.Empty;

    public PdfPortfolioFolder? Parent { get; }

    public IReadOnlyList<PdfPortfolioFolder> Children => _children;

    /// <summary>
    /// The folder's name path ("" for the root). Computed once per
    /// folder (iteratively, so deep trees cost no stack).
    /// </summary>
    public string Path => _path ??= BuildPath();

    /// <summary>The embedded files this folder holds.</summary>
    public IReadOnlyList<PdfAttachment> Files() =>
        (_index ?? new FolderIndex(Portfolio)).FilesOf(this);

    internal bool HasPath => _path is not null;

    private string BuildPath()
    {
        var missing = new List<PdfPortfolioFolder>();
        var node = this;
        // Climb only until a cached path or the root, so each folder's path is built once; e.g.
        // root > A > B gives B "A/B".
        while (node._path is null && node.Parent is not null)
        {
            missing.Add(node);
            node = node.Parent;
        }

        // Test Parent, not _path: the root caches "" once asked, and using it as a prefix would
        // give "/A" instead of "A".
        var prefix = node.Parent is null ? null : node._path;
        for (var i = missing.Count - 1; i >= 0; i--)
        {
            prefix = prefix is null
                ? missing[i].Name
                : prefix + "/" + missing[i].Name;
            // Cache every ancestor on the way down, not just this folder.
            missing[i]._path = prefix;
        }

        return prefix ?? string.Empty;
    }

    /// <summary>
    /// The root's Path is "", so it shows as "/".
    /// </summary>
    public override string ToString() =>
        Parent is null ? "/" : Path;
}
