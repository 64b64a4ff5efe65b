using System.Collections.ObjectModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One element of a template's outline. The whole tree is built from one parsed document, so every
/// node's <see cref="Position" /> refers to the same source text.
/// </summary>
public sealed partial class OutlineNode : ObservableObject
{
    private const int DepthFirstExpanded = 2;
    private const int MaximumDepth = 64;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNestedMark))]
    // <remarks>
    // The top levels open as far as they go already, everything deeper stays collapsed, since a whole
    // Body tree is usually too deep to read it all at once.
    // </remarks>
    private bool isExpanded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsShown))]
    // <remarks>
    // The search's result: true when a filter is active and neither the node nor any of its descendants
    // matches it. Never persistent.
    // </remarks>
    private bool isFilteredOut;
    [ObservableProperty]
    // <remarks>
    // True exactly when the node's own name or detail contains the filter.
    // </remarks>
    private bool isMatch;
    [ObservableProperty]
    private bool isLocked;
    [ObservableProperty]
    private bool isHidden;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProblem), nameof(HasErrorMark), nameof(HasWarningMark), nameof(HasNestedMark))]
    /// <summary>
    /// Non-empty exactly when this element carries a problem. The text is the problem's own message.
    /// Never persistent.
    /// </summary>
    private string problemText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasErrorMark), nameof(HasWarningMark))]
    private bool hasError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNestedMark))]
    /// <summary>True when some descendant, at any depth, has a problem. Only feeds the triangle's mark,
    /// the descendant itself stays the one carrying <see cref="ProblemText" />.</summary>
    private bool hasNestedProblem;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDropBefore), nameof(IsDropAfter), nameof(IsDropInside))]
    // <remarks>
    // Set only while a drag is active, null at all other times.
    // </remarks>
    private DropPlacement? dropHint;

    public OutlineNode(string name, string detail, SourcePosition position, OutlineNode? parent)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(detail);
        Name = name;
        Detail = detail;
        Position = position;
        Parent = parent;
    }

    /// <summary>The element's own name, e.g. <c>h-stack</c>.</summary>
    public string Name { get; }

    /// <summary>
    /// A single short, already-shortened summary of the element, without its name, decided by
    /// <see cref="DetailOf" />. Empty for an element with nothing notable.
    /// </summary>
    public string Detail { get; }

    /// <summary>True while <see cref="Detail" /> isn't empty.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>Where the element's own name starts in the source.</summary>
    public SourcePosition Position { get; }

    /// <summary>The enclosing element's node. Null for the root.</summary>
    public OutlineNode? Parent { get; }

    /// <summary>The subtree, in document order. Every node's own children, possibly none.</summary>
    public ObservableCollection<OutlineNode> Children { get; } = [];

    /// <summary>False while <see cref="IsFilteredOut" />.</summary>
    public bool IsShown => !IsFilteredOut;

    /// <summary>True while <see cref="ProblemText" /> isn't empty.</summary>
    public bool HasProblem => ProblemText.Length > 0;

    /// <summary>True while <see cref="HasProblem" /> and <see cref="HasError" />.</summary>
    public bool HasErrorMark => HasProblem && HasError;

    /// <summary>True while <see cref="HasProblem" /> and not <see cref="HasError" />.</summary>
    public bool HasWarningMark => HasProblem && !HasError;

    /// <summary>
    /// True exactly when a descendant has a problem, this node is collapsed and carries no problem of
    /// its own.
    /// </summary>
    public bool HasNestedMark => HasNestedProblem && !IsExpanded && !HasProblem;

    /// <summary>
    /// A null hint, outside a drag, makes all three placement flags false.
    /// </summary>
    public bool IsDropBefore => DropHint == DropPlacement.Before;

    public bool IsDropAfter => DropHint == DropPlacement.After;

    public bool IsDropInside => DropHint == DropPlacement.Inside;

    /// <summary>
    /// Parses <paramref name="source" /> and returns the tree's top-level nodes, which is the root element's
    /// node alone. An empty list for source that can't be parsed or carries no element at all.
    /// </summary>
    public static IReadOnlyList<OutlineNode> Build(string source)
    {
        ArgumentNullException.ThrowIfNull(source);

        AxtDocument document;
        try
        {
            // A leading byte order mark is stripped before parsing, so columns on the first line
            // count from after the mark. Only a FormatException yields an empty outline, and any
            // other exception reaches the caller.
            document = AxtDocument.Parse(source.TrimStart('\uFEFF'));
        }
        catch (FormatException)
        {
            return [];
        }

        AxtElement? root = document.Root;
        if (root is null)
        {
            return [];
        }

        // The root is created at depth 0, which the expansion and depth limits count from.
        return [Create(root, null, 0)];
    }

    /// <summary>
    /// Searches the whole tree for the node whose <see cref="Position" /> equals the given one.
    /// </summary>
    /// <param name="roots">The tree's top-level nodes, as <see cref="Build" /> returned them.</param>
    /// <param name="position">The source position that identifies the searched element in the whole file's text.</param>
    /// <returns>
    /// The matching node, or null when no element carries that position — e.g. because the file changed
    /// fundamentally, or the element lies past the nesting limit the tree has been built with.
    /// </returns>
    public static OutlineNode? Find(IEnumerable<OutlineNode> roots, SourcePosition position)
    {
        ArgumentNullException.ThrowIfNull(roots);

        foreach (OutlineNode root in roots)
        {
            // The search is depth-first in document order, and the first node with the position is
            // returned.
            if (root.Position == position)
            {
                return root;
            }

            OutlineNode? found = Find(root.Children, position);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Hides every node whose <see cref="Name" /> and <see cref="Detail" /> have nothing to do with
    /// <paramref name="text" /> (case-insensitive), while keeping every node that either matches itself, or
    /// is an ancestor of one that does — hiding an ancestor of a match would hide the match itself, which is
    /// useless. An empty <paramref name="text" /> always means "everything shown again, unfiltered".
    /// Returns the number of nodes with <see cref="IsMatch" /> true afterwards, 0 on an empty
    /// <paramref name="text" />.
    /// </summary>
    public static int Filter(IEnumerable<OutlineNode> roots, string? text)
    {
        ArgumentNullException.ThrowIfNull(roots);

        // Null and whitespace-only text both mean no filter, and surrounding spaces are ignored,
        // so " h-stack " searches for "h-stack".
        string search = text?.Trim() ?? string.Empty;
        var count = 0;
        foreach (OutlineNode root in roots)
        {
            root.ApplyFilter(search, ref count);
        }

        return count;
    }

    /// <summary>
    /// Walks the whole subtree bottom-up, because a node's own <see cref="IsFilteredOut" /> depends on whether
    /// any of its children stays shown — and a node with a matching descendant expands, so the match is
    /// actually reachable.
    /// </summary>
    private bool ApplyFilter(string search, ref int count)
    {
        // An empty search never matches, which keeps the count at 0.
        bool matches = search.Length > 0
            && (Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || Detail.Contains(search, StringComparison.CurrentCultureIgnoreCase));
        var childMatches = false;
        foreach (OutlineNode child in Children)
        {
            // The compound assignment evaluates every child, unlike a short-circuiting or, so
            // later siblings still get their flags and count updated once an earlier sibling has
            // matched.
            childMatches |= child.ApplyFilter(search, ref count);
        }

        // Only the node's own match counts, so an ancestor kept visible because of a descendant
        // adds nothing to the count.
        count += matches ? 1 : 0;
        IsMatch = matches;
        // An empty search shows every node again and clears IsMatch everywhere. Nodes that were
        // expanded for a match stay expanded.
        IsFilteredOut = search.Length > 0 && !matches && !childMatches;
        if (childMatches)
        {
            IsExpanded = true;
        }

        return matches || childMatches;
    }

    /// <summary>
    /// Expands every ancestor of this node, from <see cref="Parent" /> up to the root, so the node itself
    /// is visible.
    /// </summary>
    public void ExpandParents()
    {
        // The walk starts at the parent, so the node itself keeps its own expansion state.
        for (OutlineNode? parent = Parent; parent is not null; parent = parent.Parent)
        {
            parent.IsExpanded = true;
        }
    }

    private static OutlineNode Create(AxtElement element, OutlineNode? parent, int depth)
    {
        AxtSpan nameSpan = element.NameSpan;
        // The position is the start of the element's name, not of the whole element, so Find must
        // be given the name's line and column.
        var node = new OutlineNode(element.Name, DetailOf(element), new SourcePosition(nameSpan.StartLine, nameSpan.StartColumn), parent)
        {
            IsExpanded = depth < DepthFirstExpanded,
        };
        // Elements nested deeper than this are never turned into nodes. A node at depth 64 keeps
        // an empty Children even when its element has children, and Find then returns null for
        // those positions.
        if (depth < MaximumDepth)
        {
            foreach (AxtElement child in element.Elements())
            {
                node.Children.Add(Create(child, node, depth + 1));
            }
        }

        return node;
    }

    private static string DetailOf(AxtElement element)
    {
        string[] preference = ["id", "name", "each", "src", "test", "class", "size"];
        foreach (string attribute in preference)
        {
            string? value = element.GetAttribute(attribute);
            if (!string.IsNullOrEmpty(value))
            {
                // The first non-empty attribute in preference order wins. An id becomes "#" plus
                // the value, e.g. "total" gives "#total", and is never shortened.
                return attribute == "id" ? '#' + value : Shorten(value);
            }
        }

        // Only a leaf element falls back to its text, with whitespace runs collapsed to single
        // spaces, e.g. "Net\n  total" gives "Net total".
        return element.Elements().Any()
            ? string.Empty
            : Shorten(string.Join(' ', element.InnerText.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)));
    }

    /// <summary>
    /// Keeps the first 32 characters and appends an ellipsis, so a 40-character value becomes 33
    /// characters.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 32 ? text : text[..32] + '…';
}
