using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// The document's named destinations: stable targets inside the document, looked
/// up by name rather than by page number.
/// </summary>
/// <remarks>
/// The legacy <c>Dests</c> dictionary, which predates the name tree and still
/// appears in older files and in destinations copied from elsewhere, is readable:
/// <see cref="Find"/> and <see cref="Names"/> consult it after the name tree.
/// Writes go to the name tree alone, the form producers use today.
/// </remarks>
public sealed class PdfNamedDestinations : IEnumerable<KeyValuePair<string, PdfDestination>>
{
    private readonly PdfDocument _document;

    internal PdfNamedDestinations(PdfDocument document) => _document = document;

    /// <summary>The number of named destinations.</summary>
    public int Count => ReadAll().Count;

    /// <summary>The names, in order.</summary>
    public IReadOnlyList<string> Names
    {
        get
        {
            // A sorted snapshot: later Set or Remove calls do not change a list that was already
            // returned.
            List<string> names = [];
            names.AddRange(ReadAll().Select(static e => e.Name));
            return names.AsReadOnly();
        }
    }

    /// <summary>The destination with the specified name, or <see langword="null"/> when there is none.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null"/>.</exception>
    public PdfDestination? this[string name] => Find(name);

    /// <summary>The destination with the specified name, or <see langword="null"/> when there is none.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null"/>.</exception>
    /// <remarks>
    /// The name tree is consulted first so a duplicate found in the legacy
    /// dictionary never shadows the canonical tree entry; names there that
    /// the tree does not carry are found through the legacy dictionary.
    /// </remarks>
    public PdfDestination? Find(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var catalog = _document.File.Catalog;
        var tree = Tree(catalog);
        // The first lookup compares encoded bytes. The fallback decodes every key, so a key stored
        // in another encoding whose text equals the name still matches.
        var value = PdfNameTree.Find(tree, new PdfString(name).Bytes)
            ?? (tree == null ? null : PdfNameTree.ReadAll(tree).FirstOrDefault(e => e.Name == name).Value);
        // The legacy dictionary is consulted only when the tree gives no value.
        if (value == null
            && catalog.GetDictionary(DocumentNames.Dests) is { } legacy
            && LegacyKey(legacy, name) is { } key)
        {
            value = legacy.Get(key);
        }
        return Explicit(value);
    }

    /// <summary>
    /// Follows a destination held by name to the one it stands for, so the rest
    /// of the library only ever has to reason about explicit pages.
    /// </summary>
    /// <returns>
    /// <paramref name="destination"/> itself when it already names a page;
    /// otherwise the destination the name points at, or <see langword="null"/>
    /// when the name is not defined.
    /// </returns>
    public PdfDestination? Resolve(PdfDestination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Find only returns explicit destinations, so this resolves a single step and never chains
        // through names.
        return destination.Name is { } name ? Find(name) : destination;
    }

    /// <summary>Adds a destination, or replaces the one with the specified name.</summary>
    /// <param name="name">The name.</param>
    /// <param name="destination">The explicit destination the name should follow.</param>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is itself named.</exception>
    /// <exception cref="ArgumentNullException">
    /// Either argument is <see langword="null"/>.
    /// </exception>
    public void Set(string name, PdfDestination destination)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(destination);
        // A named value would be stored but then hidden by Explicit, so Find could never return
        // it.
        if (destination.IsNamed)
        {
            throw new ArgumentException("A named destination must point at a page, not at another name.", nameof(destination));
        }
        // The value is converted before the tree is touched, so a conversion that throws leaves
        // the document unchanged.
        var value = destination.ToPdfObject(_document);
        var list = ReadTree();
        list.RemoveAll(e => e.Name == name);
        list.Add((name, value));
        // The whole tree is rewritten flat, which collapses any Kids structure the file had.
        PdfNameTree.WriteFlat(_document.File.Catalog, DocumentNames.Dests, list);
        // The legacy entry is dropped after the write, so the name ends up only in the tree.
        RemoveLegacy(name);
    }

    /// <summary>Removes a destination.</summary>
    /// <returns><see langword="false"/> when there was no destination with that name.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null"/>.</exception>
    public bool Remove(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var list = ReadTree();
        var removed = list.RemoveAll(e => e.Name == name) > 0;
        // When the name is absent, the existing tree, nested or not, is left as written.
        if (removed)
        {
            PdfNameTree.WriteFlat(_document.File.Catalog, DocumentNames.Dests, list);
        }
        // RemoveLegacy comes first so it always runs. With the operands swapped, a tree removal
        // would short-circuit it and leave the legacy entry behind.
        return RemoveLegacy(name) || removed;
    }

    private static PdfDictionary? Tree(PdfDictionary catalog) =>
        catalog.GetDictionary(DocumentNames.Names)?.GetDictionary(DocumentNames.Dests);

    // A destination value that fails to parse, or that names another destination,
    // is not one this class reports: the Name of any returned destination is null.
    private PdfDestination? Explicit(PdfObject? value)
    {
        var destination = PdfDestination.Read(_document, value);
        return destination is { IsNamed: false } ? destination : null;
    }

    private List<(string Name, PdfObject Value)> ReadTree() => PdfNameTree.ReadAll(Tree(_document.File.Catalog));

    // The name tree with the legacy dictionary folded in: tree entries win on
    // duplicate names (the tree is the canonical form), then all are sorted by name.
    private List<(string Name, PdfObject Value)> ReadAll()
    {
        var list = ReadTree();
        if (_document.File.Catalog.GetDictionary(DocumentNames.Dests) is { } legacy)
        {
            // Legacy keys are compared by their text, ordinal, matching the decoded tree names.
            var seen = list.Select(static e => e.Name).ToHashSet(StringComparer.Ordinal);
            foreach (var (key, value) in legacy)
            {
                if (seen.Add(key.ToString()))
                {
                    list.Add((key.ToString(), value));
                }
            }
        }
        list.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));
        return list;
    }

    // The legacy key whose text matches the name.
    private static PdfName? LegacyKey(PdfDictionary legacy, string name)
    {
        // The scan is linear because a legacy key is a PdfName, found by its text rather than by a
        // string lookup.
        foreach (var (key, _) in legacy)
        {
            if (key.ToString() == name)
            {
                return key;
            }
        }
        return null;
    }

    // Legacy entries are only ever removed, never written: Set moves a name
    // from the legacy dictionary to the name tree.
    private bool RemoveLegacy(string name)
    {
        var catalog = _document.File.Catalog;
        if (catalog.GetDictionary(DocumentNames.Dests) is not { } legacy || LegacyKey(legacy, name) is not { } key || !legacy.Remove(key))
        {
            return false;
        }
        // An empty Dests dictionary is removed rather than left in the catalog.
        if (legacy.Count == 0)
        {
            catalog.Remove(DocumentNames.Dests);
        }
        return true;
    }

    /// <summary>Enumerates the explicit destinations with their names.</summary>
    public IEnumerator<KeyValuePair<string, PdfDestination>> GetEnumerator()
    {
        foreach (var (name, value) in ReadAll())
        {
            if (Explicit(value) is { } destination)
            {
                yield return new KeyValuePair<string, PdfDestination>(name, destination);
            }
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
