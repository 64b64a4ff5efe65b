using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Merge;

/// <summary>
///   Layout side of the merge: one document that gives every record a part of
///   its own.
/// </summary>
public static class MergeLayoutExtensions
{
    /// <summary>
    ///   Adds a flow per record and calls <paramref name="content"/> for it.
    /// </summary>
    /// <remarks>
    ///   With <paramref name="master"/> named, every record gets a section with
    ///   that master instead of a flow.
    /// </remarks>
    /// <returns>The document, for chaining.</returns>
    public static IDocumentBuilder ForEachRecord<T>(this IDocumentBuilder document, IEnumerable<T> records,
        Action<IContent, T> content, string? master = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(content);
        // ToList enumerates the records once and in full before the first part is added, so a
        // failing or lazy sequence cannot leave the document half built.
        foreach (var record in records.ToList())
        {
            // Without a master each record gets a flow; with one, a section on that master.
            if (master is null)
                document.Flow(page => content(page, record));
            else
                document.Section(master, page => content(page, record));
        }
        return document;
    }
}
