namespace Garrarix.Pdf.Document;

/// <summary>
/// What an import did about a conflict or a loss.
/// </summary>
/// <param name="Kind">What happened.</param>
/// <param name="PageIndex">
/// The page that was importing when it happened, or <c>-1</c>.
/// </param>
/// <param name="Description">What happened, for a person.</param>
public sealed record PdfImportChange(
    PdfImportChangeKind Kind,
    int PageIndex,
    string Description)
{
    /// <inheritdoc />
    public override string ToString() => Description;
}

/// <summary>
/// What an import did.
/// </summary>
/// <remarks>
/// An import that renamed a colliding name without saying so is an import that has
/// changed something, and the caller needs to know what and where.
/// </remarks>
public sealed class PdfImportReport
{
    /// <summary>
    /// Changes are kept in the order they were added and exposed only read-only, so only Add and
    /// Absorb can grow this list.
    /// </summary>
    private readonly List<PdfImportChange> _changes = [];

    /// <summary>
    /// What the import did about conflicts.
    /// </summary>
    public IReadOnlyList<PdfImportChange> Changes => _changes;

    /// <summary>
    /// The number of pages that were imported.
    /// </summary>
    public int PagesImported { get; internal set; }

    /// <summary>
    /// The number of objects that were copied.
    /// </summary>
    public int ObjectsCopied { get; internal set; }

    /// <summary>
    /// The number of objects that were shared instead of duplicated.
    /// </summary>
    public int ObjectsShared { get; internal set; }

    /// <summary>
    /// The page index is stored as given; -1 stands for no particular page.
    /// </summary>
    internal void Add(PdfImportChangeKind kind, int pageIndex, string description)
        => _changes.Add(new PdfImportChange(kind, pageIndex, description));

    /// <summary>
    /// Appends the other report's changes after this one's and adds its counters, so absorbing the
    /// same report twice counts it twice.
    /// </summary>
    internal void Absorb(PdfImportReport other)
    {
        _changes.AddRange(other._changes);
        PagesImported += other.PagesImported;
        ObjectsCopied += other.ObjectsCopied;
        ObjectsShared += other.ObjectsShared;
    }
}
