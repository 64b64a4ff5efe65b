using System.Collections.Generic;

namespace Garrarix.Pdf.Templates.Conversion;

/// <summary>
/// Syntax tree of an RDL report expression such as
/// <c>=Fields!X.Value + " on " + Globals!PageNumber</c>: literals, field,
/// parameter and global references, identifiers, function calls and
/// binary and unary operators.
/// </summary>
internal abstract record RdlExpr
{
    /// <summary>
    /// Value may be null.
    /// </summary>
    internal sealed record Literal(object? Value) : RdlExpr;
    internal sealed record Field(string Name) : RdlExpr;
    internal sealed record Parameter(string Name) : RdlExpr;
    internal sealed record Global(string Name) : RdlExpr;
    internal sealed record Ident(string Path) : RdlExpr;
    /// <summary>
    /// Record equality compares Arguments by list reference, so calls built from separate but
    /// identical argument lists are not equal.
    /// </summary>
    internal sealed record Call(string Function, IReadOnlyList<RdlExpr> Arguments) : RdlExpr;
    internal sealed record Binary(string Operator, RdlExpr Left, RdlExpr Right) : RdlExpr;
    internal sealed record Unary(string Operator, RdlExpr Operand) : RdlExpr;
}
