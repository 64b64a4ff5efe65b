namespace Garrarix.Pdf.Templates.Css;

/// <summary>The kind of a component value (CSS Syntax 3 section 5.3).</summary>
internal enum CssComponentKind
{
    /// <summary>A single token.</summary>
    Token,
    /// <summary>The name CSS Syntax gives a single token: a preserved token.</summary>
    PreservedToken = Token,
    /// <summary>A function with its arguments.</summary>
    Function,
    /// <summary>A bracket, brace or parenthesis block with its content.</summary>
    Block,
}
