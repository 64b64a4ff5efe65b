using Garrarix.Pdf.Templates.Css;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// A compiled element as a style sheet selector sees it before any data is bound: its name, id, classes and written
/// attributes, and its place among its parent's elements. A bound attribute has no text yet and counts as not set.
/// </summary>
internal sealed class LoadedCssElement : ICssElement
{
    private readonly CElement _element;
    private readonly Tree _tree;

    private LoadedCssElement(CElement element, Tree tree, LoadedCssElement? parent, int index, int count)
    {
        _element = element;
        _tree = tree;
        Parent = parent;
        Index = index;
        Count = count;
    }

    /// <inheritdoc/>
    public string Name => _element.Definition.Name;

    /// <inheritdoc/>
    public string? Id => Attribute("id");

    /// <inheritdoc/>
    public ICssElement? Parent { get; }

    /// <inheritdoc/>
    public int Index { get; }

    /// <inheritdoc/>
    public int Count { get; }

    /// <inheritdoc/>
    public bool IsEmpty => _element.I18nKey is null && _element.Children.All(c => c is CText { IsWhitespace: true });

    /// <inheritdoc/>
    public bool HasClass(string name)
        => Attribute("class") is { } classes
           && classes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(name, StringComparer.Ordinal);

    /// <inheritdoc/>
    public string? Attribute(string name)
        => _element[name] is { Bound: null, Expr: null } attribute ? attribute.Parsed as string ?? attribute.Raw : null;

    /// <summary>The elements of one compiled tree, each knowing its parent and its place among its siblings.</summary>
    internal sealed class Tree
    {
        private readonly Dictionary<CElement, (CElement? Parent, int Index, int Count)> _places = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<CElement, LoadedCssElement> _loaded = new(ReferenceEqualityComparer.Instance);

        /// <summary>Indexes every element of <paramref name="elements"/> by the elements it holds.</summary>
        public Tree(IEnumerable<CElement> elements)
        {
            foreach (var element in elements)
            {
                var children = element.Children.OfType<CElement>().ToList();
                for (int i = 0; i < children.Count; i++)
                    _places[children[i]] = (element, i, children.Count);
            }
        }

        /// <summary>The element as a selector sees it; an element no other element holds is a root.</summary>
        public LoadedCssElement Of(CElement element)
        {
            if (_loaded.TryGetValue(element, out var loaded)) return loaded;
            var (parent, index, count) = _places.TryGetValue(element, out var place) ? place : (null, 0, 1);
            loaded = new LoadedCssElement(element, this, parent is null ? null : Of(parent), index, count);
            _loaded[element] = loaded;
            return loaded;
        }
    }
}
