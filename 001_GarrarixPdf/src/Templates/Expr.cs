namespace Garrarix.Pdf.Templates;

/// <summary>
/// A parsed template expression: a literal, a data path, an operator, a conditional or a pipe of filters. It is
/// evaluated against a <see cref="Scope"/> and knows the source position it was written at.
/// </summary>
internal abstract class Expr(SourcePos pos)
{
    /// <summary>Where the expression starts in the template source.</summary>
    public SourcePos Pos { get; } = pos;

    /// <summary>The value of the expression in <paramref name="scope"/>.</summary>
    public abstract object? Eval(Scope scope);

    /// <summary>True when the expression reads the name <paramref name="root"/>.</summary>
    public virtual bool Uses(string root) => false;

    /// <summary>The error for a problem of the expression at <paramref name="pos"/>.</summary>
    public static TemplateException Fail(SourcePos pos, string code, string message) =>
        new([new TemplateDiagnostic(TemplateSeverity.Error, code, message, pos.Line, pos.Column, pos.Template)]);
}
