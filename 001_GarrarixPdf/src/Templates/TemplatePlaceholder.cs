namespace Garrarix.Pdf.Templates;

/// <summary>
/// Marks a document content node as one whose value arrives from the template data at render
/// time.
/// </summary>
internal sealed class TemplatePlaceholder
{
    public TemplatePlaceholder(string path) => Path = path;

    /// <summary>The data path the value is read from.</summary>
    public string Path { get; }

    /// <summary>
    /// Renders as "{path}"; for example, path "number" gives "{number}".
    /// </summary>
    public override string ToString() => "{" + Path + "}";
}
