namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// One token of the style-sheet language.
/// </summary>
internal readonly record struct CssToken(
    CssTokenKind Kind,
    string Value,
    SourcePos Pos)
{
    /// <summary>
    /// The numeric value of a <see cref="CssTokenKind.Number"/>,
    /// <see cref="CssTokenKind.Percentage"/> or
    /// <see cref="CssTokenKind.Dimension"/> token.
    /// </summary>
    public double Number { get; init; }

    /// <summary>
    /// The unit of a <see cref="CssTokenKind.Dimension"/> token.
    /// </summary>
    public string Unit { get; init; } = string.Empty;

    /// <summary>
    /// Whether a <see cref="CssTokenKind.Hash"/> token could be an identifier
    /// (for example <c>#fff</c>, but not <c>#123abc</c> or <c>#2fb0</c>), so
    /// that a colour parser can tell a selector hash from a colour hash.
    /// </summary>
    public bool IsIdHash { get; init; }

    /// <summary>
    /// This token written back out as valid CSS text, so that the tokens can
    /// be reserialised.
    /// </summary>
    public string ToCss() => Kind switch
    {
        CssTokenKind.Ident => Value,
        CssTokenKind.Function => Value + "(",
        CssTokenKind.AtKeyword => "@" + Value,
        CssTokenKind.Hash => "#" + Value,
        CssTokenKind.String => "\"" + Value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal) + "\"",
        CssTokenKind.Url => "url(" + Value + ")",
        CssTokenKind.Number => Value,
        CssTokenKind.Percentage => Value + "%",
        CssTokenKind.Dimension => Value + Unit,
        CssTokenKind.Whitespace => " ",
        CssTokenKind.Cdo => "<!--",
        CssTokenKind.Cdc => "-->",
        CssTokenKind.Colon => ":",
        CssTokenKind.Semicolon => ";",
        CssTokenKind.Comma => ",",
        CssTokenKind.LeftBracket => "[",
        CssTokenKind.RightBracket => "]",
        CssTokenKind.LeftParen => "(",
        CssTokenKind.RightParen => ")",
        CssTokenKind.LeftBrace => "{",
        CssTokenKind.RightBrace => "}",
        CssTokenKind.EndOfInput => string.Empty,
        _ => Value,
    };
}
