/*
 * Describes one attribute a template element accepts and turns its markup text into a typed value.
 * Parse uses the custom Parser when one is set, else a default chosen by Kind that delegates to
 * AxtValues or to the Check helpers; kinds without a case return the text unchanged. The Check
 * helpers reject bad input with FormatException.
 */
namespace Garrarix.Pdf.Templates;

public sealed record TemplateAttributeDefinition(string Name, TemplateAttributeKind Kind, string Description)
{
    /// <summary>True when the attribute must be declared on the element.</summary>
    public bool Required { get; init; }

    internal bool Implicit { get; init; }

    /// <summary>The allowed values for a <see cref="TemplateAttributeKind.Choice"/> attribute; empty for the others.</summary>
    public IReadOnlyList<string> Values { get; init; } = [];

    /// <summary>The value applied when the attribute is omitted; null leaves it absent.</summary>
    public string? Default { get; init; }

    /// <summary>
    /// True for every kind except Text; a Text attribute qualifies only when it has a custom Parser
    /// or sets Invariant.
    /// </summary>
    internal bool FormatsInvariant =>
        Kind != TemplateAttributeKind.Text
        || Parser is not null || Invariant;

    /// <summary>True when the attribute may be bound to model data rather than a constant.</summary>
    public bool Bindable { get; init; } = true;

    internal bool Multiple { get; init; }

    internal string? Pattern { get; init; }

    internal bool Verbatim { get; init; }

    internal Func<string, object>? Parser { get; init; }

    internal Func<string, TemplateOptions, object>? OptionsParser { get; init; }

    internal bool Invariant { get; init; }

    internal bool Fields { get; init; }

    internal object Parse(string value) => (Parser ?? DefaultParser(Kind, Values))(value);

    /// <summary>
    /// The Choice lambda captures the allowed values, so unlike the other cases it cannot be
    /// static.
    /// </summary>
    private static Func<string, object> DefaultParser(TemplateAttributeKind kind, IReadOnlyList<string> values) => kind switch
    {
        TemplateAttributeKind.Length => static v => AxtValues.Length(v),
        TemplateAttributeKind.Number => static v => AxtValues.Number(v),
        TemplateAttributeKind.WholeNumber => static v => AxtValues.Integer(v),
        TemplateAttributeKind.Boolean => static v => AxtValues.Boolean(v),
        TemplateAttributeKind.Color => static v => AxtValues.Color(v),
        TemplateAttributeKind.PageSize => static v => AxtValues.PageSize(v),
        TemplateAttributeKind.Margin => static v => AxtValues.Margin(v),
        TemplateAttributeKind.Name => static v => CheckName(v),
        TemplateAttributeKind.Classes => static v => CheckClasses(v),
        TemplateAttributeKind.Tracks => static v => CheckTracks(v),
        TemplateAttributeKind.Binding => static v => string.IsNullOrWhiteSpace(v) ? null! : (object)v,
        TemplateAttributeKind.Choice => v =>
        {
            // The trimmed text is matched case-sensitively, so " left " is accepted as "left" but
            // "Left" fails.
            if (!values.Contains(v.Trim())) throw new FormatException($"'{v}' is not allowed here; use one of {string.Join(", ", values)}.");
            return v.Trim();
        },
        _ => static v => v,
    };

    internal static string CheckName(string value)
    {
        string trimmed = value.Trim();
        // Empty or whitespace-only input fails; "a/b.c" passes and "a b" fails on the space.
        if (trimmed.Length == 0 || trimmed.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or '.' or '/')))
            throw new FormatException("'" + value + "' is not a name; use letters, digits, '-', '_', '.' and '/'.");
        return trimmed;
    }

    internal static string CheckTracks(string value)
    {
        try
        {
            // The parsed tracks are discarded; the call only validates, and the untrimmed input is
            // returned.
            Layout.Engine.Tracks.Parse(value, "tracks");
            return value;
        }
        catch (ArgumentException error)
        {
            // Rethrown as FormatException so callers handle one exception type, keeping the
            // original as the inner exception.
            throw new FormatException(error.Message, error);
        }
    }

    internal static string CheckClasses(string value)
    {
        // Splits on spaces only, so a tab stays inside a name and fails; empty input passes and
        // yields an empty string.
        foreach (string name in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (name.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')))
                throw new FormatException("'" + name + "' is not a style class name; use letters, digits, '-' and '_'.");
        // Only the outer spaces are trimmed; the spacing between names is kept as written.
        return value.Trim();
    }
}
