using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Document;

public sealed partial class PdfAttachmentCollection
{
    /// <summary>Releases the open nested documents, leaving the next read to reopen what it
    /// needs.</summary>
    internal void ReleaseNested()
    {
        foreach (var (_, document, _) in _nested.Values)
            document?.Dispose();
        _nested.Clear();
    }

    /// <summary>Releases the open nested documents whose stream the document no longer holds or
    /// has replaced, so the next read opens what the stream now is.</summary>
    internal void ReleaseStaleNested()
    {
        if (_nested.Count == 0)
            return;
        var objects = _document.File.Objects;
        List<int>? stale = null;
        foreach (var (number, held) in _nested)
            if (!objects.Contains(number) || !ReferenceEquals(objects[number], held.Stream))
                (stale ??= []).Add(number);
        // Gathered first, since removing from the dictionary while enumerating it would throw.
        foreach (var number in stale ?? [])
        {
            _nested[number].Document?.Dispose();
            _nested.Remove(number);
        }
    }

    /// <summary>
    /// Records that the catalog's <c>EmbeddedFiles</c> tree has changed in place, so any cached
    /// read of it is recognized as stale.
    /// </summary>
    internal void Touch() => Version++;

    /// <summary>
    /// Reads the document's own <c>/Names /EmbeddedFiles</c> tree into a list, kids included: a
    /// node's own names first, then its kids in order, depth first.
    /// </summary>
    /// <remarks>
    /// Kids below <see cref="MaxNameTreeDepth"/> are not read, and a node reached twice is read
    /// once.
    /// </remarks>
    internal List<TreeEntry> ReadTree()
    {
        // Sorts a drifted leaf, so entries come in byte order, and drops an index a change
        // elsewhere made stale.
        CurrentKeys(sort: true);
        var entries = new List<TreeEntry>();
        var root = _document.File.Catalog.GetDictionary(DocumentNames.Names)
            ?.GetDictionary(AttachmentNames.EmbeddedFiles);
        if (root is null)
            return entries;
        TreeReads++;
        // Counts string keys across all nodes together, not per leaf.
        var maximum = _document.File.Limits.MaxAttachments;
        // A node the tree reaches twice is walked once.
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(PdfDictionary Node, int Depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            var (node, depth) = stack.Pop();
            if (!visited.Add(node))
                continue;
            if (node.GetArray(DocumentNames.Names) is { } names)
                for (var i = 0; i + 1 < names.Count; i += 2)
                    if (names.Get(i) is PdfString key)
                    {
                        // Only string keys count; more entries than the limit allows end the
                        // read.
                        if (entries.Count >= maximum)
                            throw new PdfLimitExceededException(
                                $"The document lists more than {maximum} attachments.",
                                nameof(PdfLimits.MaxAttachments), maximum, -1);
                        entries.Add(new(key.ToText(), names[i + 1]) { Raw = key });
                    }
            // A tree nested deeper than the bound keeps what was read of it.
            if (depth >= MaxNameTreeDepth)
                continue;
            // Kids are pushed last to first, so they are read in order.
            if (node.GetArray(PdfName.Kids) is { } kids)
                for (var i = kids.Count - 1; i >= 0; i--)
                    if (kids[i].Resolve() is PdfDictionary kid)
                        stack.Push((kid, depth + 1));
        }
        return entries;
    }
}
