using Garrarix.Pdf.Objects;
namespace Garrarix.Pdf.Review;

/// <summary>The <c>/State</c>, <c>/StateModel</c> and the change metadata of an annotation.</summary>
public sealed record PdfReviewStateChange(
  PdfReviewState State, string Author, DateTimeOffset? Modified )
{
}

/// <summary>The result of importing XFDF comments.</summary>
/// <remarks>
/// <para><paramref name="Skipped" /> carries the entries that were not imported; <see cref="Warnings" />
/// carries non-fatal per-comment problems.</para>
/// </remarks>
public sealed record PdfXfdfImportResult(
  int Added, int Replaced, IReadOnlyList<string> Skipped )
{
  /// <summary>Gets non-fatal per-comment problems.</summary>
  public IReadOnlyList<string> Warnings { get; init; } =
    Array.Empty<string>();
}
