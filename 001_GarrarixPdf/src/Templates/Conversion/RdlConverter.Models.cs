namespace Garrarix.Pdf.Templates.Conversion;

using System.Text.Json;

internal sealed record RdlDataSet(
    string Key, string Name, IReadOnlyList<RdlField> Fields)
{
    /// <summary>
    /// Field names match ignoring case, and the first match wins when two differ only in case.
    /// Returns null when no field has the name.
    /// </summary>
    public RdlField? Field(string name)
        => Fields.FirstOrDefault(f =>
            string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
}

internal sealed record RdlField(string Name, string Type)
{
    /// <summary>
    /// Type must be the exact CLR type name, matched case-sensitively. Types not listed here, such
    /// as unsigned ones other than Byte, never count as numbers.
    /// </summary>
    public bool IsNumber => Type is "System.Decimal" or "System.Double"
        or "System.Single" or "System.Int16" or "System.Int32"
        or "System.Int64" or "System.Byte";

    /// <summary>
    /// Every type listed here is also in IsNumber, so a whole number is always a number.
    /// </summary>
    public bool IsWholeNumber => Type is "System.Int16" or "System.Int32"
        or "System.Int64" or "System.Byte";

    public bool IsDate => Type is "System.DateTime" or "System.DateTimeOffset";

    public bool IsBoolean => Type == "System.Boolean";
}

/// <summary>A report parameter (ReportParameter).</summary>
internal sealed record RdlParameter(string Name, string Type, string Default);

/// <summary>
/// A collection over a DataSet with its group levels and nested collections.
/// </summary>
internal sealed class RdlCollection(string key, RdlDataSet dataSet)
{
    public string Key { get; } = key;
    public RdlDataSet DataSet { get; } = dataSet;
    public List<RdlGroupLevel> Levels { get; } = [];
    /// <summary>Nested collections by name, in ordinal order.</summary>
    public SortedDictionary<string, JsonElement> Nested { get; } = new(StringComparer.Ordinal);
}

internal sealed class RdlGroupLevel(string name)
{
    public string Name { get; } = name;
    /// <summary>Group key path fields; empty for the detail level.</summary>
    public SortedSet<string> KeyFields { get; } = new(StringComparer.Ordinal);
    public SortedSet<string> SumFields { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<string, JsonElement> Nested { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// One active iteration: its collection, group level, parent scope and
/// running values.
/// </summary>
internal sealed record RdlScope(string Variable, RdlCollection Collection, RdlGroupLevel Group,
    bool Details, RdlScope? Parent = null, Dictionary<string, string>? Running = null)
{
    public string? ItemsPath { get; init; }

    public RdlMatrixScope? Matrix { get; init; }
}

/// <summary>
/// Cross-report resolution state shared down a nesting chain: the converted
/// fragment table, the subreport recursion path (cycle detection), and the
/// subreports already converted.
/// </summary>
internal sealed class RdlShared
{
    public SortedDictionary<string, string> Fragments { get; } =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Subreport files are keyed ignoring case, so names that differ only in case are converted
    /// once.
    /// </summary>
    public Dictionary<string, RdlSubreport> Converted { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the same case-insensitive matching as Converted, so a cycle is still caught when a file
    /// name differs only in case.
    /// </summary>
    public HashSet<string> Chain { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int Level { get; set; }
}

/// <summary>A resolved &lt;Subreport&gt; node.</summary>
internal sealed record RdlSubreport(
    string Component, string File, string Fragment,
    IReadOnlyList<(string Name, string Expression)> Parameters, JsonElement? Data);
