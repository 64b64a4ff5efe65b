using System;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One row of the field list: a name the template can write, and a detail describing it.
/// <see cref="IsItemField"/> marks a field that belongs to the items.
/// </summary>
public sealed record FieldChoice(string Path, string Detail, bool IsItemField = false)
{
    /// <summary>The placeholder text written for <see cref="Path"/>.</summary>
    public string Placeholder => "{" + Path + "}";

    /// <summary>
    /// Whether this row should be on offer while <paramref name="filter"/> is typed after the brace.
    /// An empty filter keeps every row; otherwise the path must contain the filter, ignoring case.
    /// </summary>
    public bool Matches(string filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // Contains rather than a prefix match, so "tot" matches "order.total". The ordinal
        // comparison ignores culture rules, so results do not vary with the user's language
        // settings.
        return filter.Length == 0 || Path.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }
}
