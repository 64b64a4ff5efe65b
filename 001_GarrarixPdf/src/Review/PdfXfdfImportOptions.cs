namespace Garrarix.Pdf.Review;

/// <summary>The options for importing XFDF comments.</summary>
public sealed record PdfXfdfImportOptions
{
  /// <summary>Gets the default import options.</summary>
  public static PdfXfdfImportOptions Default { get; } = new PdfXfdfImportOptions();

  /// <summary>Gets a value indicating whether imported appearance streams are kept.</summary>
  public bool UseImportedAppearances { get; init; }
}
