using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Garrarix.Pdf.Templates;

/// <summary>The generic tree a front end emits a template into, in place of the library's
/// XML parse stage: the root through the builder calls in document order, then a load.</summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public sealed class TemplateTree
{
    private XElement? _root;
    private long _characters;
    private bool _consumed;
    /// <summary>
    /// Elements opened but not yet closed. The top one receives attributes, text and the next End.
    /// </summary>
    private readonly Stack<XElement> _open = new();

    public TemplateTree(string name, int sourceLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceLength);
        Name = name;
        SourceLength = sourceLength;
    }

    /// <summary>The name in diagnostics and source positions.</summary>
    public string Name { get; }

    /// <summary>The source length for the character limit; the counted builder content
    /// is used if larger.</summary>
    public int SourceLength { get; }

    /// <summary>Binder accounting: deepest nesting reached.</summary>
    internal int Depth { get; private set; }

    /// <summary>The built root; null while the tree is empty or an element is still open.</summary>
    internal XElement? Root => _open.Count == 0 ? _root : null;

    /// <summary>Opens an element; nested until <see cref="End"/>.</summary>
    public void Element(string name, string ns, int prefix, int line, int column)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(ns);
        var element = new XElement(name, ns, new SourcePos(line, column, Name)) { Prefix = prefix };
        // Only the local name counts toward the character total, not the namespace.
        _characters += name.Length;
        if (_open.Count == 0)
        {
            // A second top-level element after the root has closed is refused, since the tree
            // holds a single root.
            if (_root is not null) throw new InvalidOperationException("The tree has a root element already.");
            _root = element;
        }
        else
        {
            _open.Peek().Children.Add(element);
        }
        _open.Push(element);
        // Depth is the open stack's size, so the root alone gives 1.
        Depth = Math.Max(Depth, _open.Count);
    }

    /// <summary>Adds an attribute to the current element; the coordinates are from the
    /// host's source, 0 where not known: the value (for an inline code), the whole raw
    /// text (for removal), and whether its decoded value is the raw source exactly
    /// (a plain-text binding, which may then be edited).</summary>
    public void Attribute(string name, string ns, string value, int prefix, int line, int column,
        int valueLine, int valueColumn, bool verbatim, int removeLine, int removeColumn, int removeLength)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(ns);
        ArgumentNullException.ThrowIfNull(value);
        XElement element = Open();
        // Attribute names and values count toward the character total, as element names and text
        // do.
        _characters += name.Length + value.Length;
        // A value or removal line of 0 means unknown and leaves that position null.
        element.Attributes.Add(new XAttr(name, ns, value, new SourcePos(line, column, Name))
        {
            Prefix = prefix,
            ValueStart = valueLine > 0 ? new SourcePos(valueLine, valueColumn, Name) : null,
            Verbatim = verbatim,
            RemoveStart = removeLine > 0 ? new SourcePos(removeLine, removeColumn, Name) : null,
            RemoveLength = removeLength
        });
    }

    /// <summary>Adds text to the current element.</summary>
    public void Text(string text, int line, int column)
    {
        ArgumentNullException.ThrowIfNull(text);
        XElement element = Open();
        _characters += text.Length;
        element.Children.Add(new XText(text, new SourcePos(line, column, Name)));
    }

    /// <summary>Closes the current element with its end position.</summary>
    public void End(int line, int column)
    {
        // Open is called for its check, so closing with nothing open throws instead of popping an
        // empty stack.
        Open();
        _open.Pop().EndPos = new SourcePos(line, column, Name);
    }

    /// <summary>Closes the current element that has no end tag.</summary>
    public void EndEmpty()
    {
        Open();
        // No end position is recorded for an element without an end tag.
        _open.Pop();
    }

    /// <summary>The root after the limit checks, or null with diagnostics.</summary>
    internal XElement? Check(TemplateLimits limits, List<TemplateDiagnostic> diagnostics)
    {
        XElement? root = Root;
        if (root is null)
        {
            diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Error, "AXT0001",
                "The template is not well-formed XML: the tree has no complete root element.", 0, 0, Name));
            return null;
        }
        // The larger of the declared length and the counted content is checked, so an understated
        // SourceLength still counts the content. With 100 declared and 140 counted, 140 is
        // compared with the limit.
        long source = Math.Max(SourceLength, _characters);
        if (source > limits.MaxTemplateCharacters)
        {
            diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Error, "AXT0002",
                $"The template has {source} characters, more than the limit of {limits.MaxTemplateCharacters} (TemplateLimits.MaxTemplateCharacters).",
                0, 0, Name));
            return null;
        }
        // The recorded depth decides whether the tree is walked at all. The walk only finds the
        // first offending element, whose position goes into the message.
        if (Depth > limits.MaxDepth)
        {
            XElement? deep = TooDeep(root, 0, limits.MaxDepth);
            if (deep is not null)
            {
                diagnostics.Add(new TemplateDiagnostic(TemplateSeverity.Error, "AXT0003",
                    $"Elements are nested more than {limits.MaxDepth} levels deep (TemplateLimits.MaxDepth).",
                    deep.Pos.Line, deep.Pos.Column, Name));
                return null;
            }
        }
        return root;
    }

    /// <summary>The root for a load; the elements are rewritten, so a loaded tree is spent.</summary>
    internal XElement? Consume(TemplateLimits limits, List<TemplateDiagnostic> diagnostics)
    {
        if (_consumed)
        {
            throw new InvalidOperationException(
                "The tree was loaded before; loading it rewrites its elements, so build a new tree for every load.");
        }
        XElement? root = Check(limits, diagnostics);
        // Only a tree that passed the checks is marked spent. One refused with diagnostics can be
        // loaded again.
        _consumed = root is not null;
        return root;
    }

    /// <summary>The first element, depth first, that is nested deeper than the limit.</summary>
    private static XElement? TooDeep(XElement element, int ancestors, int max)
    {
        // The root starts with 0 ancestors, so with a limit of 2 the first grandchild, at depth 3,
        // is the one returned.
        if (ancestors >= max)
        {
            return element;
        }
        foreach (XNodeBase child in element.Children)
        {
            if (child is XElement next && TooDeep(next, ancestors + 1, max) is { } deep)
            {
                return deep;
            }
        }
        return null;
    }

    private XElement Open()
        => _open.Count > 0 ? _open.Peek() : throw new InvalidOperationException("No element is open.");
}
