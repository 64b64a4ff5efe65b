using System.Linq;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Designer.Services;

/// <summary>Where a licence came from.</summary>
public enum DesignerLicenseSource
{
    /// <summary>No licence.</summary>
    None,

    /// <summary>Loaded from a licence file, or remembered from the last one loaded.</summary>
    File,
}

/// <summary>
/// A licence as the status card shows it, in plain words.
/// </summary>
public sealed record DesignerLicenseStatus(DesignerLicenseSource Source, bool IsValid, string? Licensee, string? Problem)
{
    /// <summary>The starting state, before anything has been read.</summary>
    public static DesignerLicenseStatus None { get; } = new(DesignerLicenseSource.None, false, null, null);

    /// <summary>
    /// Whether the licence counts as usable. This is true for a valid licence. In the browser build,
    /// it is also true for any licence that has a source.
    /// </summary>
    public bool IsUsable => IsValid || (InBrowser && Source != DesignerLicenseSource.None);

    /// <summary>Whether this build runs in a browser.</summary>
    public bool InBrowser { get; init; }

    /// <summary>
    /// The features this licence enables. The list is filled only when the licence registered and
    /// names any.
    /// </summary>
    public IReadOnlyList<LicensedFeature> Features { get; init; } = Array.Empty<LicensedFeature>();

    /// <summary>
    /// Whether a licence that registered enables <paramref name="feature"/>.
    /// </summary>
    public bool Enables(LicensedFeature feature) => IsValid && !InBrowser && Features.Contains(feature);

    /// <summary>
    /// One sentence about a feature: what licence it needs, or that it only runs in the desktop app.
    /// Empty when a registered licence enables it.
    /// </summary>
    public string ReasonWithout(LicensedFeature feature)
    {
        // Enables is false whenever InBrowser is set. In the browser every feature gets the
        // browser sentence, even under a valid licence.
        if (Enables(feature))
        {
            // An empty string, not null, means the feature is enabled, so callers test for empty.
            return string.Empty;
        }

        // On the desktop this one sentence covers three cases: no licence, an invalid one, and a
        // valid one that lacks the feature.
        return InBrowser
            ? $"Features that need a licence, such as {FeatureName(feature)}, do not run in the browser. Use the desktop app."
            : $"Needs a licence with {FeatureName(feature)}.";
    }

    /// <summary>A feature's name in words.</summary>
    public static string FeatureName(LicensedFeature feature) => feature switch
    {
        LicensedFeature.PdfA => "PDF/A validation",
        LicensedFeature.SignatureWorkflows => "signature workflows",
        LicensedFeature.Redaction => "redaction",
        LicensedFeature.EInvoicing => "e-invoicing",
        LicensedFeature.SigningAdapters => "signing adapters",
        _ => feature.ToString(),
    };

    /// <summary>The small label at the top of the menu: what state the licence is in.</summary>
    public string Badge => Source == DesignerLicenseSource.None
        ? "No licence"
        : InBrowser ? "Desktop licence" : IsValid ? "Licensed" : "Licence not valid";

    /// <summary>One sentence: what the state means for using the app.</summary>
    public string Summary => InBrowser
        ? "You can export PDF files. Licensed features are available in the desktop app." : Source == DesignerLicenseSource.None
            ? "You can export PDF files. Load a licence file to use licensed features."
            : !IsValid ? "The licence is not valid: " + (Problem ?? "the library rejects it.")
            : Licensee is null
                ? "Licensed. You can export PDF files."
                : $"Licensed to {Sentence(Licensee)} You can export PDF files.";

    /// <inheritdoc />
    public bool Equals(DesignerLicenseStatus? other)
        => other is not null
            && Source == other.Source
            && IsValid == other.IsValid
            && Licensee == other.Licensee
            && Problem == other.Problem
            && InBrowser == other.InBrowser
            && Features.SequenceEqual(other.Features);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Source, IsValid, Licensee, Problem, InBrowser, Features.Count);

    /// <summary>
    /// A full stop is added unless the text already ends with one, so Summary never shows two. A
    /// licensee "X" gives "Licensed to X. You can export PDF files." and "X." gives the same.
    /// </summary>
    private static string Sentence(string text) => text.EndsWith('.') ? text : text + ".";
}
