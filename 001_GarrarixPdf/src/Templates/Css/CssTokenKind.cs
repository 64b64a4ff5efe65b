namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// The kind of one token of the style-sheet language.
/// </summary>
internal enum CssTokenKind
{
    /// <summary>An identifier, in its resolved (unescaped) form.</summary>
    Ident,

    /// <summary>A function name and its opening parenthesis (<c>rgb(</c>).</summary>
    Function,

    /// <summary>An at-keyword (<c>@media</c>), its name resolved.</summary>
    AtKeyword,

    /// <summary>A hash token (<c>#fff</c>).</summary>
    Hash,

    /// <summary>A string, its value resolved.</summary>
    String,

    /// <summary>A string that ran to a line break.</summary>
    BadString,

    /// <summary>An unquoted <c>url(...)</c>, its value resolved.</summary>
    Url,

    /// <summary>A <c>url(...)</c> the parser could not read whole.</summary>
    BadUrl,

    /// <summary>A number literal.</summary>
    Number,

    /// <summary>A dimension (number with a unit).</summary>
    Dimension,

    /// <summary>A percentage (number with <c>%</c>).</summary>
    Percentage,

    /// <summary>A run of white space (a single space after normalisation).</summary>
    Whitespace,

    /// <summary>A <c>&lt;!--</c>.</summary>
    Cdo,

    /// <summary>A <c>--&gt;</c>.</summary>
    Cdc,

    /// <summary><c>:</c></summary>
    Colon,

    /// <summary><c>;</c></summary>
    Semicolon,

    /// <summary><c>,</c></summary>
    Comma,

    /// <summary><c>[</c></summary>
    LeftBracket,

    /// <summary><c>]</c></summary>
    RightBracket,

    /// <summary><c>(</c></summary>
    LeftParen,

    /// <summary><c>)</c></summary>
    RightParen,

    /// <summary><c>{</c></summary>
    LeftBrace,

    /// <summary><c>}</c></summary>
    RightBrace,

    /// <summary>Any other single character: a combinator (<c>&gt;</c>), <c>*</c>, <c>!</c>, …</summary>
    Delim,

    /// <summary>The end of the input.</summary>
    EndOfInput,
}
