/*
 * Defines the compiled template tree. CNode carries a source position and the include chain that
 * reached it. CText holds a run of text, and CElement holds an ordinal attribute map of CAttr
 * values plus payloads attached during compilation. CompiledTemplate holds the root, styles and
 * document-wide settings. On the first call, Producers walks from Root with CollectProducers to
 * map each non-structural element to the structural elements and includes that produced it; later
 * calls reuse that map.
 */
using Garrarix.Pdf.Charts;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates.Css;

namespace Garrarix.Pdf.Templates;

/// A node in the compiled template tree.
internal abstract class CNode(SourcePos pos)
{
    public SourcePos Pos { get; } = pos;

    /// The positions of the includes this node was reached through;
    /// <c>null</c> for a node written directly in the file itself.
    public List<SourcePos>? IncludedAt { get; set; }
}

/// A run of text.
internal sealed class CText(TextTemplate text, bool whitespace, SourcePos pos) : CNode(pos)
{
    public TextTemplate Text { get; } = text;
    public bool IsWhitespace { get; } = whitespace;
}

/// An attribute: its raw text, its parsed value, or its bound pieces and
/// expression.
internal sealed class CAttr(TemplateAttributeDefinition definition, string raw, SourcePos pos)
{
    public TemplateAttributeDefinition Definition { get; } = definition;
    public string Raw { get; } = raw;
    public SourcePos Pos { get; } = pos;
    public object? Parsed { get; init; }
    public TextTemplate? Bound { get; init; }
    public Expr? Expr { get; init; }
}

/// An element of the compiled template tree.
internal sealed class CElement(TemplateElementDefinition definition, SourcePos pos) : CNode(pos)
{
    public TemplateElementDefinition Definition { get; } = definition;
    public ElementKind Kind => Definition.Kind;
    /// <summary>
    /// Ordinal keys make attribute names case-sensitive.
    /// </summary>
    public Dictionary<string, CAttr> Attributes { get; } = new(StringComparer.Ordinal);
    public List<CNode> Children { get; } = [];
    public string? I18nKey { get; set; }
    public bool BlockContent { get; set; }
    public string? LoopVariable { get; set; }
    public Imaging.ImageFrame? Image { get; set; }
    public ReadOnlyMemory<byte>? FileData { get; set; }
    public string? FileMediaType { get; set; }
    public CElement? PrinterPage { get; set; }
    public TextTemplate? Field { get; set; }
    public PdfImageXObject? XObject { get; set; }
    public Svg.SvgDocument? Svg { get; set; }
    public ChartTheme? ChartTheme { get; set; }
    public IReadOnlyList<Css.CssCompiledDeclaration>? InlineStyle { get; set; }
    public bool CallerScope { get; set; }
    public bool IsFill { get; set; }

    /// <summary>
    /// An absent attribute gives null instead of throwing.
    /// </summary>
    public CAttr? this[string name] => Attributes.GetValueOrDefault(name);
}

/// A template, compiled once.
internal sealed class CompiledTemplate
{
    /// <summary>
    /// Built on first use and keyed by element identity.
    /// </summary>
    private Dictionary<CElement, (SourcePos Pos, string Name)[]>? _producers;

    public CompiledTemplate(CElement root, Action<IStyles> styles, string alias, IReadOnlySet<string> classes, CompiledCss? css = null)
    {
        Css = css;
        Classes = classes;
        Root = root;
        Styles = styles;
        Alias = alias;
        Components = [];
        ChartThemes = new Dictionary<string, ChartTheme>(1);
    }

    public CompiledCss? Css { get; }
    public IReadOnlySet<string> Classes { get; }
    public CElement Root { get; }
    public Action<IStyles> Styles { get; }
    public string Alias { get; }

    public (SourcePos Pos, string Name)[] Producers(CElement element)
    {
        // Two threads can both find no map and build one. Each builds the same content from the
        // same Root, and a map is written only after it is fully filled.
        var chain = Volatile.Read(in _producers);
        if (chain is null)
        {
            chain = new(ReferenceEqualityComparer.Instance);
            CollectProducers(Root, [], chain);
            Volatile.Write(ref _producers, chain);
        }
        // An element reached through no structural element or include has no entry and gets an
        // empty array.
        return chain.GetValueOrDefault(element) is { } result ? result : [];
    }

    public IReadOnlyList<TemplateElementDefinition> Components { get; init; }
    public bool HasBoundPictures { get; init; }
    public ChartTheme? ChartTheme { get; init; }
    public IReadOnlyDictionary<string, ChartTheme> ChartThemes { get; init; }
    public PdfAConformance? Conformance { get; init; }
    public PdfUaConformance? Accessibility { get; init; }
    public PdfXConformance? Print { get; init; }
    public PdfVtConformance? VariableData { get; init; }
    /// <summary>
    /// E-invoice and variable-data settings do not count as targets.
    /// </summary>
    public bool HasTargets => Conformance is not null || Accessibility is not null || Print is not null;
    public EInvoiceProfile? EInvoice { get; init; }
    public EInvoiceProfileDefinition? EInvoiceDefinition { get; init; }
    public EInvoiceDataProfile EInvoiceFromData { get; init; }
    /// <summary>
    /// Either a fixed profile or a non-zero data profile counts.
    /// </summary>
    public bool HasEInvoice => EInvoice.HasValue || EInvoiceFromData != 0;

    /// Records, for every non-structural element under <paramref name="node"/>,
    /// the structural elements and includes it was reached through, innermost first.
    internal static void CollectProducers(CNode node, List<(SourcePos, string)> chain, Dictionary<CElement, (SourcePos, string)[]> into)
    {
        // Text nodes are skipped; only elements are recorded.
        if (node is not CElement element) return;
        var outer = chain;
        if (node.IncludedAt is { Count: > 0 } at)
        {
            // The chain is copied before includes are added because siblings share the caller's
            // list.
            outer = [.. chain];
            // Includes are added last to first, so after the final reversal IncludedAt[0] comes
            // out innermost.
            for (int i = at.Count - 1; i >= 0; i--) outer.Add((at[i], "include"));
        }
        switch (element.Kind)
        {
            case ElementKind.For or ElementKind.If or ElementKind.Else or ElementKind.ElseIf
            or ElementKind.Switch or ElementKind.Case or ElementKind.Default
            or ElementKind.GenderSwitch or ElementKind.When or ElementKind.Otherwise
            or ElementKind.Slot or ElementKind.Component:
                var structuralChain = new List<(SourcePos, string)>(1 + outer.Count);
                // The list is sized first and then filled through a span: a copy of outer with
                // this element appended. With outer [(p1,"for")] and an if at p2, this gives
                // [(p1,"for"),(p2,"if")].
                System.Runtime.InteropServices.CollectionsMarshal.SetCount(structuralChain, 1 + outer.Count);
                var structuralSpan = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(structuralChain);
                int structuralAt = 0;
                System.Runtime.InteropServices.CollectionsMarshal.AsSpan(outer).CopyTo(structuralSpan.Slice(structuralAt, outer.Count));
                structuralAt += outer.Count;
                structuralSpan[structuralAt] = (element.Pos, element.Definition.Name);
                var structural = structuralChain;
                // Structural elements are never recorded themselves; they only extend the chain
                // for their children.
                foreach (var child in element.Children) CollectProducers(child, structural, into);
                break;
            default:
                if (outer.Count > 0)
                {
                    // The chain is kept outermost first and stored reversed, so the example above
                    // is stored as [(p2,"if"),(p1,"for")].
                    var walked = outer.ToArray();
                    Array.Reverse(walked);
                    into[element] = walked;
                }
                // Children start from an empty chain, so each record covers only what lies between
                // an element and its nearest non-structural ancestor.
                foreach (var child in element.Children) CollectProducers(child, [], into);
                break;
        }
    }
}
