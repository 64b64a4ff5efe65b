namespace Garrarix.Pdf.Templates;

/// <summary>A literal written in an expression: a text, a number, <c>true</c>, <c>false</c> or <c>null</c>.</summary>
internal sealed class LiteralExpr(SourcePos pos, object? value) : Expr(pos)
{
    /// <summary>The literal's value.</summary>
    public object? Value { get; } = value;

    public override object? Eval(Scope scope) => Value;
}
