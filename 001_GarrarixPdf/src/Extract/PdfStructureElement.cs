using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract;

/// <summary>A node of the logical structure tree, which also anchors marked content to its role and language.</summary>
public sealed class PdfStructureElement
{
    private readonly StructureTree _tree;
    private readonly PdfDictionary _dictionary;
    /// <summary>
    /// Null means not read yet. The tree itself is stored to mean the root is the parent, so the
    /// root case is not read again.
    /// </summary>
    private object? _parent;
    /// <summary>
    /// -1 means not computed yet. Concurrent computations produce the same value, so the race is
    /// harmless.
    /// </summary>
    private int _headingLevel = -1;

    internal PdfStructureElement(StructureTree tree, PdfDictionary dictionary)
    {
        _tree = tree;
        _dictionary = dictionary;
        // A missing or non-name S gives an empty type.
        OriginalType = PdfValue(dictionary.Get(PdfName.Of("S"))) ?? string.Empty;
        Type = tree.StandardType(OriginalType);
        Title = Text(dictionary.Get(PdfName.Of("T")));
        Language = Text(dictionary.Get(PdfName.Of("Lang")));
        AlternateText = Text(dictionary.Get(PdfName.Of("Alt")));
        ActualText = Text(dictionary.Get(PdfName.Of("ActualText")));
        Id = Text(dictionary.Get(PdfName.Of("ID")));
    }

    /// <summary>
    /// The role, resolved through the RoleMap so a custom structure type reads as the standard one beneath it.
    /// </summary>
    public string Type { get; }

    /// <summary>The structure type exactly as the file names it, before RoleMap resolution.</summary>
    public string OriginalType { get; }

    /// <summary>The element's title.</summary>
    public string? Title { get; }

    /// <summary>The language declared for this element.</summary>
    public string? Language { get; }

    /// <summary>Alternate text: how a tagged element should be spoken or described.</summary>
    public string? AlternateText { get; }

    /// <summary>The element's replacement text.</summary>
    public string? ActualText { get; }

    /// <summary>The element's identifier within the document.</summary>
    public string? Id { get; }

    /// <summary>The containing element, or <see langword="null"/> when the parent is the structure tree root.</summary>
    public PdfStructureElement? Parent
    {
        get
        {
            object? cached = System.Threading.Volatile.Read(ref _parent);
            if (cached is null)
            {
                // Two threads may both read the parent. Both store an equivalent result, so the
                // last write is harmless.
                object resolved = (object?)ReadParent() ?? _tree;
                System.Threading.Volatile.Write(ref _parent, resolved);
                cached = resolved;
            }
            // The tree sentinel yields null here.
            return cached as PdfStructureElement;
        }
    }

    private PdfStructureElement? ReadParent()
    {
        try
        {
            // The tree root carries no S entry, and a dictionary that names itself as its
            // parent is treated as having the root as parent too.
            return _dictionary.Get(PdfName.Of("P")) is PdfDictionary parent &&
                parent.ContainsKey(PdfName.Of("S")) && !ReferenceEquals(parent, _dictionary)
                ? _tree.Element(parent)
                : null;
        }
        catch (System.Exception exception) when (ContentStreams.PdfValue.IsRecoverable(exception))
        {
            return null;
        }
    }

    /// <summary>Heading level: 1 to 6 for H1..H6, the number of enclosing sections (1 to 6) for a bare H, otherwise 0.</summary>
    public int HeadingLevel
    {
        get
        {
            if (_headingLevel < 0)
            {
                _headingLevel = Type switch
                {
                    "H1" => 1,
                    "H2" => 2,
                    "H3" => 3,
                    "H4" => 4,
                    "H5" => 5,
                    "H6" => 6,
                    "H" => System.Math.Clamp(Ancestors().Count(a => a.Type == "Sect"), 1, 6),
                    _ => 0,
                };
            }
            return _headingLevel;
        }
    }

    /// <summary>Whether this element marks a heading of any level.</summary>
    public bool IsHeading => HeadingLevel > 0;

    /// <summary>Whether this element is a cell of a table, whether header or data.</summary>
    public bool IsTableCell => Type is "TD" or "TH";

    /// <summary>The nearest enclosing element or this one whose role is one of the supplied types, or <see langword="null"/>.</summary>
    public PdfStructureElement? Closest(params System.ReadOnlySpan<string> types)
    {
        PdfStructureElement? element = this;
        // The 256-step cap ends the walk on a P chain that loops back through other elements.
        // ReadParent catches only a self-reference.
        for (int depth = 0; element is not null && depth < 256; element = element.Parent, depth++)
        {
            foreach (string type in types)
            {
                if (element.Type == type)
                    return element;
            }
        }
        return null;
    }

    /// <summary>The enclosing elements from this one's parent up to the root.</summary>
    public System.Collections.Generic.IEnumerable<PdfStructureElement> Ancestors()
    {
        PdfStructureElement? element = Parent;
        // Same 256-step cap as Closest, so a looping parent chain yields at most 256 elements.
        for (int depth = 0; element is not null && depth < 256; depth++)
        {
            yield return element;
            element = element.Parent;
        }
    }

    /// <summary>The structure type, qualified with the title when there is one.</summary>
    public override string ToString() => Title is null ? Type : Type + " \"" + Title + "\"";

    private static string? PdfValue(PdfObject? value) => (value as PdfName)?.ToString();

    private static string? Text(PdfObject? value) => (value as PdfString)?.ToText();
}
