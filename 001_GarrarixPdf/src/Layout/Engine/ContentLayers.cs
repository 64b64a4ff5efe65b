using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The content groups one document declares and uses: the groups the markers name, the
/// membership dictionaries of layers that sit under other layers, and the catalog entries that
/// list them.</summary>
internal sealed class ContentLayers
{
    private readonly Dictionary<string, PdfPropertyList> _groups = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PdfPropertyList> _content = new(StringComparer.Ordinal);
    private readonly List<string> _order = new();
    private readonly IReadOnlyList<ContentLayerSpec> _declared;
    private readonly PdfResourceWriter _writer;

    public ContentLayers(IReadOnlyList<ContentLayerSpec> declared, PdfResourceWriter writer)
    {
        _declared = declared;
        _writer = writer;
    }

    public bool Any => _order.Count > 0;

    /// <summary>The longest name a layer may have.</summary>
    public const int MaxNameLength = 127;

    /// <summary>
    /// Null passes through as null; any other name must hold a non-space character and at most
    /// MaxNameLength characters.
    /// </summary>
    public static string? CheckName(string? name, string parameter)
        => name is null ? null
            : string.IsNullOrWhiteSpace(name)
                ? throw new ArgumentException("The name of a layer is not empty or white space.", parameter)
                : name.Length > MaxNameLength
                    ? throw new ArgumentException($"The name of a layer has at most {MaxNameLength} characters; '{Node.Excerpt(name)}' has {name.Length}.", parameter)
                : name;

    /// <summary>The name the marker of a layer names: the group itself, or the own dictionary
    /// of a membership expression that needs more than one group.</summary>
    public PdfPropertyList Content(string name)
    {
        // A name keeps the first list built for it, so its markers never get two dictionaries.
        if (_content.TryGetValue(name, out PdfPropertyList? found)) return found;
        List<string> chain = Chain(name);
        PdfPropertyList list;
        // A nested layer needs all its groups on, so it gets an OCMD with AllOn over the chain
        // instead of its bare group.
        if (chain.Count == 1) list = Group(name);
        else
        {
            var groups = new PdfArray();
            // Group also registers each parent as used, so parents reach the catalog even when no
            // marker names them.
            foreach (string member in chain) groups.Add(_writer.Write(Group(member)));
            list = new PdfPropertyList(new PdfDictionary
            {
                { PdfName.Type, PdfName.Of("OCMD") },
                { PdfName.Of("OCGs"), groups },
                { PdfName.Of("P"), PdfName.Of("AllOn") }
            });
        }
        _content.Add(name, list);
        return list;
    }

    /// <summary>The catalog entries the used layers cost: the groups themselves, the switches
    /// that flip them off, and the tree a viewer lists them in.</summary>
    public void Write(PdfArray groups, PdfArray order, PdfArray off)
    {
        foreach (string name in _order)
        {
            PdfReference member = _writer.Write(_groups[name]);
            groups.Add(member);
            ContentLayerSpec? spec = Spec(name);
            // Only declared layers with Visible false start off; undeclared layers start visible.
            if (spec is { Visible: false }) off.Add(member);
        }
        foreach (string name in _order)
        {
            // A layer whose parent is not among the used groups is listed at the top level.
            if (Spec(name)?.Parent is null || !_groups.ContainsKey(Spec(name)!.Parent!))
                AddOrder(name, order, 0);
        }
    }

    /// <summary>Lists a layer in the tree, followed by an array of the used layers that name it
    /// as their parent.</summary>
    private void AddOrder(string name, PdfArray order, int depth)
    {
        order.Add(_writer.Write(_groups[name]));
        // Recursion stops past MaxDepth levels, and deeper layers are listed without their
        // children.
        if (depth > MaxDepth) return;
        PdfArray? children = null;
        foreach (string other in _order)
            if (string.Equals(Spec(other)?.Parent, name, StringComparison.Ordinal))
                AddOrder(other, children ??= new PdfArray(), depth + 1);
        // The children array follows its parent only when it has entries.
        if (children is not null) order.Add(children);
    }

    /// <summary>How deep the tree of layers nests, and how long a chain of parents may grow.</summary>
    public const int MaxDepth = 16;

    /// <summary>The name itself, preceded by every parent it declares, the outermost first.</summary>
    private List<string> Chain(string name)
    {
        var chain = new List<string> { name };
        ContentLayerSpec? spec = Spec(name);
        // An undeclared parent has no spec, so it ends the chain as the outermost layer.
        while (spec?.Parent is { } parent)
        {
            // With MaxDepth 16, a layer may have 16 ancestors; a 17th, or any repeated name,
            // throws.
            if (chain.Contains(parent, StringComparer.Ordinal) || chain.Count > MaxDepth)
                throw new LayoutOverflowException($"The layer '{name}' sits in a chain of layers that leads back to itself or is more than {MaxDepth} deep. Check the parent: of the layers.", "Layers");
            chain.Insert(0, parent);
            spec = Spec(parent);
        }
        return chain;
    }

    private PdfPropertyList Group(string name)
    {
        if (!_groups.TryGetValue(name, out PdfPropertyList? group))
        {
            group = new PdfPropertyList(new PdfDictionary
            {
                { PdfName.Type, PdfName.Of("OCG") },
                { PdfName.Of("Name"), new PdfString(name) }
            });
            _groups.Add(name, group);
            _order.Add(name);
        }
        return group;
    }

    private ContentLayerSpec? Spec(string name)
    {
        // With duplicate names, the first declaration wins.
        foreach (ContentLayerSpec spec in _declared)
            if (string.Equals(spec.Name, name, StringComparison.Ordinal)) return spec;
        return null;
    }
}
