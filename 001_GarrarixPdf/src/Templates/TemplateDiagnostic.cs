namespace Garrarix.Pdf.Templates;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// One problem or observation about a template, positioned in the markup.
/// </summary>
public sealed record TemplateDiagnostic : IEquatable<TemplateDiagnostic>
{
    /// <summary>One problem or observation about a template, positioned in the markup.</summary>
    public TemplateDiagnostic(TemplateSeverity Severity, string Code, string Message, int Line, int Column, string? Template = null)
    {
        this.Severity = Severity;
        this.Code = Code;
        this.Message = Message;
        this.Line = Line;
        this.Column = Column;
        this.Template = Template;
        // Fixes starts empty rather than null; Equals and GetHashCode leave it out, so two
        // findings that differ only in their fixes compare equal.
        Fixes = [];
    }

    /// <summary>How demanding the finding is.</summary>
    public TemplateSeverity Severity { get; init; }

    /// <summary>The stable identifier of the finding.</summary>
    public string Code { get; init; }

    /// <summary>What is wrong and how to change the template.</summary>
    public string Message { get; init; }

    /// <summary>The one-based line of the finding, or zero for a template as a whole.</summary>
    public int Line { get; init; }

    /// <summary>The one-based column of the finding, or zero for a template as a whole.</summary>
    public int Column { get; init; }

    /// <summary>The name of the offending template, if known.</summary>
    public string? Template { get; init; }

    /// <summary>The proposals that resolve the finding.</summary>
    public IReadOnlyList<TemplateFix> Fixes { get; init; }

    /// <inheritdoc/>
    public bool Equals(TemplateDiagnostic? other) =>
        other is not null && Severity == other.Severity && Code == other.Code && Message == other.Message
        && Line == other.Line && Column == other.Column && Template == other.Template;

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Severity, Code, Message, Line, Column, Template);

    /// <inheritdoc/>
    public override string ToString()
    {
        // A positioned finding reads like "invoice(3,7)", and a zero line drops the position.
        // Invariant formatting keeps that text the same under every culture.
        string location = Line > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{Template ?? "template"}({Line},{Column})")
            : Template ?? "template";
        // Every severity other than Error prints as "warning".
        string kind = Severity == TemplateSeverity.Error ? "error" : "warning";
        return $"{location}: {kind} {Code}: {Message}";
    }

    /// <summary>Splits the finding into its positional parts.</summary>
    public void Deconstruct(out TemplateSeverity Severity, out string Code, out string Message, out int Line, out int Column, out string? Template)
    {
        Severity = this.Severity;
        Code = this.Code;
        Message = this.Message;
        Line = this.Line;
        Column = this.Column;
        Template = this.Template;
    }
}

/// <summary>
/// Raised when a template cannot be rendered. Carries every diagnostic of the failure, so a tool shows them all rather
/// than the first one alone; the message summarises the errors among them.
/// </summary>
public sealed class TemplateException : Exception
{
    /// <summary>Raised when a template cannot be rendered, carrying every diagnostic of the failure.</summary>
    public TemplateException(IReadOnlyList<TemplateDiagnostic> diagnostics)
        : this(diagnostics, null)
    {
    }

    /// <summary>Raised when a template cannot be rendered, carrying every diagnostic of the failure.</summary>
    public TemplateException(IReadOnlyList<TemplateDiagnostic> diagnostics, Exception? inner)
        : base(Describe(diagnostics), inner)
    {
        Diagnostics = diagnostics;
    }

    /// <summary>Raised when a template cannot be rendered, carrying every diagnostic of the failure.</summary>
    public TemplateException(string message)
        : this([new TemplateDiagnostic(TemplateSeverity.Error, "AXT0000", message, 0, 0)]) { }

    /// <summary>Raised when a template cannot be rendered, carrying every diagnostic of the failure.</summary>
    public TemplateException(string message, Exception inner)
        : this([new TemplateDiagnostic(TemplateSeverity.Error, "AXT0000", message, 0, 0)], inner) { }

    /// <summary>Raised when a template cannot be rendered.</summary>
    public TemplateException()
        : this("The template could not be rendered.")
    {
    }

    /// <summary>Every diagnostic of the failure.</summary>
    public IReadOnlyList<TemplateDiagnostic> Diagnostics { get; }

    /// <summary>The line of the first error, or zero when there is none.</summary>
    public int Line => FirstError?.Line ?? 0;

    /// <summary>The column of the first error, or zero when there is none.</summary>
    public int Column => FirstError?.Column ?? 0;

    /// <summary>
    /// With no error this falls back to the first diagnostic of any severity, so Line and Column
    /// may come from a warning. An empty list gives zero.
    /// </summary>
    private TemplateDiagnostic? FirstError =>
        Diagnostics.FirstOrDefault(d => d.Severity == TemplateSeverity.Error) ?? Diagnostics.FirstOrDefault();

    /// <summary>
    /// This runs inside the base constructor call, so a null list fails here before Diagnostics is
    /// assigned.
    /// </summary>
    private static string Describe(IReadOnlyList<TemplateDiagnostic> diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        var errors = diagnostics.Where(d => d.Severity == TemplateSeverity.Error).ToList();
        // Warnings never appear in the message, and a list holding only warnings gets the generic
        // text.
        if (errors.Count == 0) return "The template could not be rendered.";
        // A single error is shown alone. Several errors get a count header and then one error per
        // line.
        return errors.Count == 1
            ? errors[0].ToString()
            : $"The template has {errors.Count} errors:{Environment.NewLine}{string.Join(Environment.NewLine, errors)}";
    }
}
