namespace Garrarix.Pdf.Parsing;

/// <summary>The kinds of token <see cref="PdfLexer"/> reads.</summary>
public enum PdfTokenKind
{
    /// <summary>No more input.</summary>
    EndOfInput,
    /// <summary>An integer such as <c>42</c>.</summary>
    Integer,
    /// <summary>A real number such as <c>3.5</c>.</summary>
    Real,
    /// <summary>A name such as <c>/Type</c>.</summary>
    Name,
    /// <summary>A literal string <c>(...)</c>.</summary>
    LiteralString,
    /// <summary>A hexadecimal string <c>&lt;...&gt;</c>.</summary>
    HexString,
    /// <summary><c>[</c></summary>
    ArrayStart,
    /// <summary><c>]</c></summary>
    ArrayEnd,
    /// <summary><c>&lt;&lt;</c></summary>
    DictionaryStart,
    /// <summary><c>&gt;&gt;</c></summary>
    DictionaryEnd,
    /// <summary><c>{</c>, which opens a PostScript calculator procedure.</summary>
    ProcedureStart,
    /// <summary><c>}</c></summary>
    ProcedureEnd,
    /// <summary>A keyword or operator such as <c>obj</c> or <c>Tj</c>.</summary>
    Keyword,
    /// <summary>A stray byte that starts no token, such as a lone <c>)</c>.</summary>
    Invalid,
}
