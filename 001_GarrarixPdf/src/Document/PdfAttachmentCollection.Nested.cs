using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Security;

namespace Garrarix.Pdf.Document;

public sealed partial class PdfAttachmentCollection
{
    /// <summary>
    /// An index over the tree while it is one leaf: its keys with their raw strings and values,
    /// and the stamps the root and the leaf had at the last write, so a change made elsewhere is
    /// noticed.
    /// </summary>
    private sealed class KeyIndex
    {
        public KeyIndex(PdfDictionary root, PdfArray names,
            Dictionary<string, (PdfString Raw, PdfObject Value)> entries)
        {
            Root = root;
            Names = names;
            Entries = entries;
            // Stamps taken at build. Seal retakes them after this class's own edits, so only
            // changes made elsewhere invalidate the index.
            RootStamp = root.Stamp;
            NamesStamp = names.Stamp;
        }
        public PdfDictionary Root { get; }
        public PdfArray Names { get; }
        public Dictionary<string, (PdfString Raw, PdfObject Value)> Entries { get; }
        public long RootStamp { get; private set; }
        public long NamesStamp { get; private set; }
        // Set when a key was appended out of order; the leaf is sorted before the index is
        // used again.
        public bool Unsorted { get; set; }
        public void Seal() { RootStamp = Root.Stamp; NamesStamp = Names.Stamp; }
    }

    /// <summary>
    /// Returns the key index while the tree is still the one it was built over, else drops it and
    /// returns null. A leaf appended out of order is sorted before the index is dropped, and
    /// before it is returned when <paramref name="sort"/> is set.
    /// </summary>
    private KeyIndex? CurrentKeys(bool sort = true)
    {
        if (_keys is not { } keys)
            return null;
        var root = _document.File.Catalog.GetDictionary(DocumentNames.Names)
            ?.GetDictionary(AttachmentNames.EmbeddedFiles);
        // A replaced root, or a moved stamp on the root or the leaf, means the tree was changed
        // outside this index.
        if (!ReferenceEquals(root, keys.Root) || root!.Stamp != keys.RootStamp
            || keys.Names.Stamp != keys.NamesStamp)
        {
            // Sorted before the index is dropped, so the leaf never stays out of order once
            // nothing tracks it.
            if (keys.Unsorted)
                LeafMoves += SortLeaf(keys.Names);
            _keys = null;
            return null;
        }
        if (sort && keys.Unsorted)
        {
            LeafMoves += SortLeaf(keys.Names);
            // Sorting moves the leaf's stamp, so it is resealed to keep the index current.
            keys.Unsorted = false;
            keys.Seal();
        }
        return keys;
    }

    /// <summary>One name-tree entry: its decoded key, its value and the string it was read from.</summary>
    internal readonly record struct TreeEntry(string Key, PdfObject Value)
    {
        public PdfString? Raw { get; init; }
    }
}
