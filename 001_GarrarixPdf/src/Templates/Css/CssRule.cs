namespace Garrarix.Pdf.Templates.Css;

/// <summary>
///   A parsed <i>rule</i> (css-syntax-3): an <see cref="CssAtRule"/>
///   or a <see cref="CssQualifiedRule"/>.
/// </summary>
internal abstract record CssRule ( SourcePos Pos );
