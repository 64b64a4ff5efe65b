namespace Garrarix.Pdf.Templates.Css;

/// <summary>
///   A declaration (css-syntax-3), its <c>!important</c> flag pulled out of the value.
/// </summary>
internal sealed record CssDeclaration (
  string Name ,
  IReadOnlyList<CssComponent> Value ,
  bool Important ,
  SourcePos Pos )
{
  /// <summary>Whether this declaration carries a Custom Property name (<c>--*</c>).</summary>
  public bool IsCustomProperty => Name.StartsWith ( "--" , StringComparison.Ordinal );
}

/// <summary>
///   A qualified rule (css-syntax-3): a prelude and a declaration list.
/// </summary>
internal sealed record CssQualifiedRule (
  IReadOnlyList<CssComponent> Prelude ,
  IReadOnlyList<CssDeclaration> Declarations ,
  SourcePos Pos ) : CssRule ( Pos );

/// <summary>
///   An at-rule (css-syntax-3): its lower-cased name, its prelude and its block's
///   content, or <c>null</c> when it ended with a semicolon.
/// </summary>
internal sealed record CssAtRule (
  string Name ,
  IReadOnlyList<CssComponent> Prelude ,
  IReadOnlyList<CssComponent>? Block ,
  SourcePos Pos ) : CssRule ( Pos );
