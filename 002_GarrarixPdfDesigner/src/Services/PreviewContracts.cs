/*
 * Defines the data passed into and returned from a document preview: a request carrying source
 * bytes plus optional data, companions, resources and font setup, and a result carrying rendered
 * pages, plain-text diagnostics, structured problems and a source map.
 */
using System.Text;
using System.Text.Json;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Designer.Services;

public sealed record PreviewRequest(
    byte[] Source,
    string Name)
{
    public JsonElement? Data { get; init; }

    public IReadOnlyDictionary<string, string> Companions { get; init; } = new Dictionary<string, string>();

    public IReadOnlySet<string> StandIns { get; init; } = new HashSet<string>();

    public IReadOnlyDictionary<string, byte[]> Resources { get; init; } = new Dictionary<string, byte[]>();

    public bool ShowDesignMarks { get; init; }

    public Action<IFontSet>? Fonts { get; init; }
}

public sealed record PreviewDiagnostic(
    PreviewSeverity Severity,
    string Code,
    string Message,
    int Line,
    int Column)
{
    public IReadOnlyList<SourcePosition> Related { get; init; } = [];

    public double RelatedOffset { get; init; }

    /// <summary>
    /// Any Line of zero or below counts as having no location, so Location is empty and ToString
    /// adds no prefix.
    /// </summary>
    public bool HasLocation => Line > 0;

    /// <summary>
    /// Invariant culture keeps the numbers in this text the same whatever the current culture is.
    /// </summary>
    public string Location => HasLocation
        ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Line {Line}, column {Column}")
        : string.Empty;

    public override string ToString()
    {
        StringBuilder builder = new();

        if (HasLocation)
        {
            builder.Append(Location).Append(": ");
        }

        if (Code.Length > 0)
        {
            builder.Append(Code).Append(' ');
        }

        return builder.Append(Message).ToString();
    }
}

public readonly record struct PageBox(int PageNumber, double X, double Y, double Width, double Height);

public readonly record struct SourcePosition(int Line, int Column);

public sealed record PreviewResult(
    IReadOnlyList<PageScene> Pages,
    IReadOnlyList<string> Diagnostics)
{
    public IReadOnlyList<PreviewDiagnostic> Problems { get; init; } = [];

    public IPreviewSourceMap SourceMap { get; init; } = null!;
}
