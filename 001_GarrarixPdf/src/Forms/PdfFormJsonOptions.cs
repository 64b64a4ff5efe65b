namespace Garrarix.Pdf.Forms;

/// <summary>Options for exporting form data as JSON.</summary>
public sealed class PdfFormJsonOptions
{
    /// <summary>Options with the defaults.</summary>
    public static PdfFormJsonOptions Default { get; } = new();

    /// <summary>
    /// Whether the hierarchy of the field names is kept as nested objects rather than
    /// as dotted keys: <c>"person.name"</c> becomes <c>{"person":{"name":…}}</c>.
    /// </summary>
    /// <remarks>
    /// A value whose name is the prefix of another's is written under this object's
    /// empty-string key. JSON offers no other way to hold both.</remarks>
    public bool Nested { get; init; }

    /// <summary>Whether to indent the output, for reading it rather than transferring it.</summary>
    public bool Indented { get; init; }

    /// <summary>Whether to write the fields that hold nothing.</summary>
    public bool IncludeEmpty { get; init; }
}
