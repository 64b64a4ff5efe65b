namespace Garrarix.Pdf.Templates.Css;

/// <summary>
/// A built component value (CSS Syntax 3 section 5.3): a token, or a function,
/// bracket or brace that owns its content.
/// </summary>
internal sealed class CssComponent
{
    /// <summary>
    /// Built only through Of, Function and Block; a plain token always gets an empty child list,
    /// never null.
    /// </summary>
    private CssComponent(CssComponentKind kind, CssToken token, IReadOnlyList<CssComponent> children)
    {
        Kind = kind;
        Token = token;
        Children = children;
    }

    public CssComponentKind Kind { get; }

    /// <summary>The token: the token itself, or the opening token of a
    /// function or block, whose <see cref="CssToken.Value"/> is the name.</summary>
    public CssToken Token { get; }

    public IReadOnlyList<CssComponent> Children { get; }

    public SourcePos Pos => Token.Pos;

    /// <summary>The lower-cased function name, or <see langword="null"/> for other components.</summary>
    public string? FunctionName => Kind == CssComponentKind.Function ? Token.Value.ToLowerInvariant() : null;

    /// <summary>True for a whitespace token, which list splitting ignores.</summary>
    public bool IsWhitespace => Kind == CssComponentKind.Token && Token.Kind == CssTokenKind.Whitespace;

    public static CssComponent Of(CssToken token) => new(CssComponentKind.Token, token, []);
    public static CssComponent Function(CssToken token, IReadOnlyList<CssComponent> arguments) => new(CssComponentKind.Function, token, arguments);
    public static CssComponent Block(CssToken open, IReadOnlyList<CssComponent> content) => new(CssComponentKind.Block, open, content);

    /// <summary>True when this component is a token of the given kind.</summary>
    public bool Is(CssTokenKind kind) => Kind == CssComponentKind.Token && Token.Kind == kind;

    /// <summary>True when this component is the given delim character.</summary>
    public bool IsDelim(char c) => Kind == CssComponentKind.Token && Token.Kind == CssTokenKind.Delim && Token.Value[0] == c;

    /// <summary>True when this component is an identifier with this name,
    /// compared without regard to case.</summary>
    public bool IsIdent(string name) => Kind == CssComponentKind.Token && Token.Kind == CssTokenKind.Ident && Token.Value.Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Serialises this component to CSS text; used when reporting an
    /// unread value.</summary>
    public void WriteTo(System.Text.StringBuilder builder)
    {
        switch (Kind)
        {
            case CssComponentKind.Function:
                // The function token's value holds only the name, so the opening parenthesis is
                // written here and the closing one after the arguments.
                builder.Append(Token.Value).Append('(');
                Write(builder, Children);
                builder.Append(')');
                break;
            case CssComponentKind.Block:
                builder.Append(Token.ToCss());
                Write(builder, Children);
                // The closer matches the opening token; a block opened by neither bracket nor
                // brace is closed as a parenthesis.
                builder.Append(Token.Kind == CssTokenKind.LeftBracket ? ']' : Token.Kind == CssTokenKind.LeftBrace ? '}' : ')');
                break;
            default:
                builder.Append(Token.ToCss());
                break;
        }
    }

    /// <summary>
    /// Goes through ToCss, so a single component prints trimmed as well.
    /// </summary>
    public override string ToString() => ToCss([this]);

    /// <summary>Serialises a sequence of components to CSS text.</summary>
    public static string ToCss(System.Collections.Generic.IEnumerable<CssComponent> components)
    {
        var builder = new System.Text.StringBuilder();
        Write(builder, components);
        // Trim drops whitespace tokens at either end, so a reported value reads without stray
        // spaces.
        return builder.ToString().Trim();
    }

    private static void Write(System.Text.StringBuilder builder, System.Collections.Generic.IEnumerable<CssComponent> components)
    {
        foreach (var component in components) component.WriteTo(builder);
    }
}
