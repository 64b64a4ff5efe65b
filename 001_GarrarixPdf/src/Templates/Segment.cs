namespace Garrarix.Pdf.Templates;

/// <param name="Root">The identifier `{{#if name}}` tests: the first dot-separated component of the
/// current text for an expression node, the variable name for an each-section's collection, and null
/// for block sections.</param>
internal readonly record struct Segment(SegmentKind Kind, string Text, Expr? Expr = null, Expr? Format = null,
    string? Suffix = null, Expr? Fallback = null, string? Root = null, SourcePos? Pos = null)
{
    /// <summary>True when a fallback expression is set and the binding's root name is bound in the scope.</summary>
    public bool IsBindingIn(Scope scope) => Fallback is not null && scope.TryGet(Root ?? Text[..Text.IndexOf('.', StringComparison.Ordinal)], out _);

    /// <summary>Display text for a bound direct binding: the fallback expression through <see cref="Suffix"/>.</summary>
    public string BindingText(Scope scope)
    {
        // This assumes Fallback is set, as IsBindingIn checks. Suffix applies only to IFormattable
        // values: under en-US, "N2" turns 1234.5 into "1,234.50".
        var value = (Fallback as Expr)!.Eval(scope);
        return Suffix is not null && value is IFormattable formattable
            ? formattable.ToString(Suffix, scope.State.Culture)
            : TemplateValues.Text(value, scope.State.Culture);
    }
}
