namespace Garrarix.Pdf.Templates;

// A selector: the global base, or a named class. The base has specificity 0, a class 10.
internal sealed record StyleSelector(SelectorKind Kind, string? Name)
{
  public static StyleSelector Base { get; } = new(SelectorKind.Base, null);

  /// <summary>
  /// A class rule outweighs the base, 10 against 0.
  /// </summary>
  public int Specificity => Kind == SelectorKind.Base ? 0 : 10;

  /// <summary>
  /// Renders "base" for the base, or the class name prefixed with a dot.
  /// </summary>
  public override string ToString() => Kind == SelectorKind.Base ? "base" : "." + Name;
}

// One property and its value, kept verbatim, with its position in the source.
internal sealed record StyleDeclaration(string Property, string Value, SourcePos Pos);

// One selector's declarations, with the rule's order in the document.
internal sealed record StyleRule(
  StyleSelector Selector, IReadOnlyList<StyleDeclaration> Declarations, int Order);
