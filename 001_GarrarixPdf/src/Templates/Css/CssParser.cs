namespace Garrarix.Pdf.Templates.Css;

/// <summary>
///   The App's own CSS parser
///   (<see href="https://www.w3.org/TR/css-syntax-3/#parsing">css-syntax-3</see>):
///   qualified rules, at-rules and declarations from the token stream produced by
///   <see cref="CssTokenizer"/>.
/// </summary>
/// <remarks>
///   <b>Warn rather than reject.</b> Every construct the App does not support is a
///   warning naming its position and a hole in the result, never an exception.
///   Blocks and functions nested deeper than the given maximum depth are skipped
///   with a warning.
/// </remarks>
internal sealed class CssParser
{
  private readonly List<CssToken> tokens;
  private readonly List<TemplateDiagnostic>? diagnostics;
  private readonly int maxDepth;
  private int index;

  /// <summary>
  /// Initialises a new parser over the tokens and shared diagnostics.
  /// </summary>
  /// <param name="tokens">The token stream produced by the tokenizer.</param>
  /// <param name="diagnostics">The shared diagnostics list.</param>
  /// <param name="maxDepth">The maximum nesting depth tolerated.</param>
  private CssParser ( List<CssToken> tokens , List<TemplateDiagnostic>? diagnostics , int maxDepth )
  {
    this.tokens = tokens;
    this.diagnostics = diagnostics;
    this.maxDepth = maxDepth;
  }

  /// <summary>Tokenizes and parses a style sheet's text into its rules.</summary>
  public static List<CssRule> ParseStyleSheet ( string text , SourcePos start , List<TemplateDiagnostic>? diagnostics = null ,
    int maxDepth = 64 )
  {
    CssParser parser = new ( CssTokenizer.Tokenize ( text , start , diagnostics ) , diagnostics , maxDepth );

    return parser.ConsumeRules ( topLevel: true );
  }

  /// <summary>
  ///   Tokenizes and parses a declaration list (css-syntax-3), such as a style
  ///   attribute's value.
  /// </summary>
  public static List<CssDeclaration> ParseDeclarations ( string text , SourcePos start , List<TemplateDiagnostic>? diagnostics = null ,
    int maxDepth = 64 )
  {
    CssParser parser = new ( CssTokenizer.Tokenize ( text , start , diagnostics ) , diagnostics , maxDepth );
    List<CssComponent> content = new ();

    // Braces at this level become whole block components, which DeclarationsOf then reports as
    // non-declarations.
    while ( parser.Current.Kind != CssTokenKind.EndOfInput )
      content.Add ( parser.ConsumeComponent ( depth: 0 ) );

    return DeclarationsOf ( content , diagnostics );
  }

  /// <summary>
  ///   Re-consumes a block's already parsed content as a rule list; not at the top
  ///   level, so CDO and CDC tokens are not dropped.
  /// </summary>
  public static List<CssRule> RulesOf ( IReadOnlyList<CssComponent> block , List<TemplateDiagnostic>? diagnostics = null , int maxDepth = 64 )
  {
    List<CssToken> tokens = new ();
    Flatten ( block , tokens );

    SourcePos eof = tokens.Count > 0 ? tokens[tokens.Count - 1].Pos : default;
    // ConsumeRules stops only at an end-of-input token. An empty block has no last token to take a
    // position from, so it uses the default position.
    tokens.Add ( new CssToken ( CssTokenKind.EndOfInput , string.Empty , eof ) );

    return new CssParser ( tokens , diagnostics , maxDepth ).ConsumeRules ( topLevel: false );
  }

  /// <summary>
  ///   Re-consumes a component sequence as declarations. At-rules and other
  ///   constructs that are not declarations each warn where they sit.
  /// </summary>
  public static List<CssDeclaration> DeclarationsOf ( IReadOnlyList<CssComponent> content , List<TemplateDiagnostic>? diagnostics = null )
  {
    List<CssDeclaration> declarations = new ();
    int index = 0;

    while ( index < content.Count ) {
      CssComponent component = content[index];

      if ( component.IsWhitespace || component.Is ( CssTokenKind.Semicolon ) ) {
        index += 1; // an empty declaration; ignore whitespace
        continue;
      }

      // one declaration is the content up to the next semicolon
      int start = index;

      while ( index < content.Count && !content[index].Is ( CssTokenKind.Semicolon ) ) index += 1;

      // The slice excludes the semicolon. The next pass skips it as an empty declaration. A
      // semicolon nested in a block or function is a child, not an element here, so it never
      // splits a declaration.
      List<CssComponent> part = content.Skip ( start ).Take ( index - start ).ToList ();

      // Everything up to the next semicolon is dropped with the at-rule. A following {…} block is
      // a single component, so it is dropped too.
      if ( component.Is ( CssTokenKind.AtKeyword ) ) {
        Report ( diagnostics , component.Pos , "AXT0240" ,
          $"The at-rule @{component.Token.Value} is not allowed among declarations; it is ignored." );
      }
      else if ( component.Is ( CssTokenKind.Ident ) && Declaration ( part , diagnostics ) is { } declaration ) {
        declarations.Add ( declaration );
      }
      else if ( !component.Is ( CssTokenKind.Ident ) ) {
        Report ( diagnostics , component.Pos , "AXT0240" ,
          $"'{CssComponent.ToCss ( part )}' is not a declaration; write property: value." );
      }
    }

    return declarations;
  }

  /// <summary>One declaration's parts: a name, a colon and a value.</summary>
  private static CssDeclaration? Declaration ( List<CssComponent> part , List<TemplateDiagnostic>? diagnostics )
  {
    // The caller guarantees part[0] is an ident.
    string name = part[0].Token.Value;
    int index = 1;

    while ( index < part.Count && part[index].IsWhitespace ) index += 1;

    // For example, "color red" has no colon, so it is reported and yields no declaration. "color:"
    // still yields a declaration with an empty value.
    if ( index >= part.Count || !part[index].Is ( CssTokenKind.Colon ) ) {
      Report ( diagnostics , part[0].Pos , "AXT0240" ,
        $"The declaration '{CssComponent.ToCss ( part )}' has no colon after the property name." );
      return null;
    }

    List<CssComponent> value = part.Skip ( index + 1 ).ToList ();
    TrimWhitespace ( value );

    // a trailing !important flag belongs to the declaration, not its value
    bool important = false;
    int last = value.Count - 1;

    // For example, "red ! important" gives the value [red] with Important true. "red important"
    // without the '!' keeps both as value.
    if ( last >= 0 && value[last].IsIdent ( "important" ) ) {
      int delim = last - 1;
      while ( delim >= 0 && value[delim].IsWhitespace ) delim -= 1;

      if ( delim >= 0 && value[delim].IsDelim ( '!' ) ) {
        important = true;
        // Removes the '!' and everything after it.
        value.RemoveRange ( delim , value.Count - delim );
        TrimWhitespace ( value );
      }
    }

    // Custom property names keep their case. Other names are lower-cased, so "Color" becomes
    // "color" while "--Main" stays as written.
    return new CssDeclaration (
      name.StartsWith ( "--" , StringComparison.Ordinal ) ? name : name.ToLowerInvariant () ,
      value , important , part[0].Pos );
  }

  private static void TrimWhitespace ( List<CssComponent> value )
  {
    while ( value.Count > 0 && value[value.Count - 1].IsWhitespace ) value.RemoveAt ( value.Count - 1 );
    while ( value.Count > 0 && value[0].IsWhitespace ) value.RemoveAt ( 0 );
  }

  // ------------------------------------------------------------------------
  // The driver: a recursive-descent transcription of § 5.4.8/§ 5.4.9.
  // ------------------------------------------------------------------------

  /// <summary>The current token. The tokenizer always ends with one.</summary>
  private CssToken Current => tokens[index];

  /// <summary>
  ///   Takes the current token and advances, unless it is the last — the algorithm's
  ///   "consume the current input token", which never consumes past the end.
  /// </summary>
  private CssToken Take () => tokens[index < tokens.Count - 1 ? index++ : index];

  /// <summary>Consumes a rule list; CDO and CDC are dropped at the top level only.</summary>
  /// <remarks>
  ///   A qualified rule whose prelude meets the end of input is dropped.
  /// </remarks>
  private List<CssRule> ConsumeRules ( bool topLevel )
  {
    List<CssRule> rules = new ();

    while ( true ) {
      CssToken token = Current;

      switch ( token.Kind ) {
        case CssTokenKind.EndOfInput:
          return rules;

        case CssTokenKind.Whitespace:
          Take ();
          continue;

        // Inside a block, CDO and CDC fall through to the default case and begin a qualified rule.
        case CssTokenKind.Cdo when topLevel:
        case CssTokenKind.Cdc when topLevel:
          Take (); // dropped; a top-level construct only
          continue;

        case CssTokenKind.AtKeyword:
          rules.Add ( ConsumeAtRule () );
          continue;

        default:

          // anything else, a stray '}' included, starts a qualified rule
          CssQualifiedRule? rule = ConsumeQualifiedRule ();

          if ( rule is not null )
            rules.Add ( rule );

          continue;
      }
    }
  }

  /// <summary>At a <c>@</c> keyword (§ 5.4.4).</summary>
  private CssAtRule ConsumeAtRule ()
  {
    CssToken name = Take ();
    List<CssComponent> prelude = new ();

    while ( true ) {
      CssToken token = Current;

      switch ( token.Kind ) {
        case CssTokenKind.Semicolon:

          Take (); // consume the semicolon
          return new CssAtRule ( name.Value.ToLowerInvariant () , Trimmed ( prelude ) , null , name.Pos );

        case CssTokenKind.EndOfInput:
          Report ( diagnostics , name.Pos , "AXT0240" ,
            $"@{name.Value} is not closed with ; or a block before the end of the style sheet." );
          // An at-rule that reaches the end of input is still kept, unlike a qualified rule, which
          // is dropped.
          return new CssAtRule ( name.Value.ToLowerInvariant () , Trimmed ( prelude ) , null , name.Pos );

        case CssTokenKind.LeftBrace:
          // The block content stays as raw components. Callers can re-read it with RulesOf or
          // DeclarationsOf.
          CssComponent block = ConsumeBlock ( depth: 0 );
          return new CssAtRule ( name.Value.ToLowerInvariant () , Trimmed ( prelude ) , block.Children , name.Pos );

        default:
          prelude.Add ( ConsumeComponent ( depth: 0 ) );
          continue;
      }
    }
  }

  /// <summary>
  ///   At a qualified rule (§ 5.4.3): everything up to the first <c>{</c> is the
  ///   prelude, the block's contents are read as a declaration list.
  /// </summary>
  private CssQualifiedRule? ConsumeQualifiedRule ()
  {
    // the rule starts at its first prelude token
    SourcePos start = Current.Pos;
    List<CssComponent> prelude = new ();

    while ( true ) {
      CssToken token = Current;

      switch ( token.Kind ) {
        case CssTokenKind.LeftBrace:
          CssComponent block = ConsumeBlock ( depth: 0 );
          return new CssQualifiedRule ( Trimmed ( prelude ) , DeclarationsOf ( block.Children , diagnostics ) , start );

        case CssTokenKind.EndOfInput:
          Report ( diagnostics , start , "AXT0240" ,
            $"The rule '{CssComponent.ToCss ( prelude )}' has no {{ … }} block; it is ignored." );
          // Nothing is consumed here, so ConsumeRules sees the end of input next and returns.
          return null;

        default:
          prelude.Add ( ConsumeComponent ( depth: 0 ) );
          continue;
      }
    }
  }

  /// <summary>Consumes one component value (§ 5.4.7).</summary>
  private CssComponent ConsumeComponent ( int depth )
  {
    CssToken token = Current;

    switch ( token.Kind ) {
      case CssTokenKind.LeftBracket:
      case CssTokenKind.LeftParen:
      case CssTokenKind.LeftBrace:
        return ConsumeBlock ( depth );

      case CssTokenKind.Function:
        return ConsumeFunction ( depth );

      default:
        return CssComponent.Of ( Take () ); // "anything else"
    }
  }

  // ------------------------------------------------------------------------
  // Blocks and functions, bounded by the maximum nesting depth.
  // ------------------------------------------------------------------------

  /// <summary>At <c>[</c>, <c>(</c> or <c>{</c>; consumes up to and including the matching closer.</summary>
  private CssComponent ConsumeBlock ( int depth )
  {
    CssToken open = Take ();
    CssTokenKind closing = open.Kind switch
    {
      CssTokenKind.LeftBracket => CssTokenKind.RightBracket ,
      CssTokenKind.LeftBrace => CssTokenKind.RightBrace ,
      _ => CssTokenKind.RightParen ,
    };

    return CssComponent.Block ( open , ConsumeUntil ( closing , open , depth ) );
  }

  /// <summary>At a function <c>name(</c>; the name's case is preserved.</summary>
  private CssComponent ConsumeFunction ( int depth )
  {
    CssToken name = Take (); // keeps its case

    return CssComponent.Function ( name , ConsumeUntil ( CssTokenKind.RightParen , name , depth ) );
  }

  /// <summary>
  ///   Consumes a block's or function's content up to its closer, recursing for
  ///   each nested construct one level deeper. At the maximum depth it skips
  ///   those constructs as balanced rather than recursing, so nesting never grows
  ///   the call stack beyond the bound.
  /// </summary>
  private List<CssComponent> ConsumeUntil ( CssTokenKind close , CssToken open , int depth )
  {
    List<CssComponent> children = new ();
    // Past the bound, the construct and its closer are still consumed and returned, but with no
    // children. The nested content is skipped without recursion.
    bool fold = depth >= maxDepth;

    if ( fold )
      Report ( diagnostics , open.Pos , "AXT0240" ,
        $"Blocks and functions are nested more than {maxDepth} levels deep; the content is ignored." );

    while ( true ) {
      CssToken token = Current;

      if ( token.Kind == close ) {
        Take ();
        return children;
      }

      if ( token.Kind == CssTokenKind.EndOfInput ) {
        Report ( diagnostics , open.Pos , "AXT0240" ,
          $"'{open.ToCss ()}' is not closed before the end of the style sheet." );
        // No token is consumed here, so every enclosing block or function also reaches the end of
        // input and reports its own opener. The children gathered so far are kept.
        return children;
      }

      if ( fold ) SkipNested ();
      else children.Add ( ConsumeComponent ( depth + 1 ) );
    }
  }

  /// <summary>
  ///   Skips a balanced nested construct — its brackets and everything within
  ///   them — starting at the current token; never recurses, stops at the end of input.
  /// </summary>
  private void SkipNested ()
  {
    // The do-while always takes at least one token. A lone non-bracket token leaves the balance at
    // 0 and ends the skip. Closers are counted without matching kinds, so "(]" counts as balanced.
    int balance = 0;

    do {
      CssToken token = Take ();

      switch ( token.Kind ) {
        // A function token opens a level because its closer is ')'.
        case CssTokenKind.Function:
        case CssTokenKind.LeftBracket:
        case CssTokenKind.LeftParen:
        case CssTokenKind.LeftBrace:
          balance += 1;
          break;

        case CssTokenKind.RightBracket:
        case CssTokenKind.RightParen:
        case CssTokenKind.RightBrace:
          balance -= 1;
          break;

        // Take never advances past the end-of-input token, so without this return the loop would
        // spin forever on an unclosed construct.
        case CssTokenKind.EndOfInput:
          return;

        default:
          break;
      }
    } while ( balance > 0 );
  }

  /// <summary>Drops leading and trailing whitespace (prelude value).</summary>
  private static List<CssComponent> Trimmed ( List<CssComponent> components )
  {
    // Trims in place and returns the same list.
    TrimWhitespace ( components );

    return components;
  }

  /// <summary>
  ///   Flattens a component tree back to tokens with its closers (<see cref="RulesOf"/>).
  /// </summary>
  private static void Flatten ( IEnumerable<CssComponent> components , List<CssToken> tokens )
  {
    foreach ( CssComponent component in components ) {
      tokens.Add ( component.Token );

      // Preserved tokens have no children and no closer.
      if ( component.Kind is not CssComponentKind.PreservedToken ) {
        Flatten ( component.Children , tokens );

        CssTokenKind closing = component.Token.Kind switch
        {
          CssTokenKind.LeftBracket => CssTokenKind.RightBracket ,
          CssTokenKind.LeftBrace => CssTokenKind.RightBrace ,
          _ => CssTokenKind.RightParen,
        };

        // The synthetic closer has an empty value and the opener's position. Function components
        // get ')' from the default arm. A closer is added even when the source block was never
        // closed.
        tokens.Add ( new CssToken ( closing , string.Empty , component.Token.Pos ) );
      }
    }
  }

  /// <summary>Reports a parse construct the App does not support; never rewrites, never throws.</summary>
  private static void Report ( List<TemplateDiagnostic>? diagnostics , SourcePos pos ,
    string code , string message ) =>
    diagnostics?.Add ( new TemplateDiagnostic (
      TemplateSeverity.Warning , code , message , pos.Line , pos.Column , pos.Template ) );
}
