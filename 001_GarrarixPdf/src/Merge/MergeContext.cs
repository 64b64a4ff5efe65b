using System.Globalization;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Templates;

namespace Garrarix.Pdf.Merge;

/// <summary>
/// What every record of a run is rendered with: the culture, the report, the limits a template's PDF is
/// opened under, and what the records share (fonts, fetched pictures, the warnings already given).
/// </summary>
internal sealed class MergeContext
{
    public MergeContext(CultureInfo culture, MergeReport report, PdfLimits? limits)
    {
        Culture = culture;
        Report = report;
        OpenOptions = limits is null ? null : new PdfOpenOptions { Limits = limits };
    }

    /// <summary>The culture the values are formatted in.</summary>
    public CultureInfo Culture { get; }

    /// <summary>The run's report.</summary>
    public MergeReport Report { get; }

    /// <summary>How a template's PDF is opened for each record; <see langword="null"/> for the defaults.</summary>
    public PdfOpenOptions? OpenOptions { get; }

    /// <summary>Whether the records go into one combined document.</summary>
    public bool Combined { get; init; }

    /// <summary>The font subsets every record of the run shares; <see langword="null"/> when each document
    /// keeps its own.</summary>
    public SharedFonts? Fonts { get; set; }

    /// <summary>The keys of the warnings given once a run.</summary>
    public HashSet<string> Warned { get; } = new(StringComparer.Ordinal);

    /// <summary>The pictures fetched for the next record, taken by the render that follows.</summary>
    public IReadOnlyDictionary<string, FetchedResource>? Prefetched { get; set; }

    /// <summary>The pictures fetched so far, reused by later records.</summary>
    public Dictionary<string, FetchedResource> Fetched { get; } = new(StringComparer.Ordinal);
}
