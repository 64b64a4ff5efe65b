namespace Garrarix.Pdf.Review;

/// <summary>The options for exporting XFDF.</summary>
public sealed record PdfXfdfExportOptions
{
  /// <summary>Gets the default export options.</summary>
  public static PdfXfdfExportOptions Default { get; } = new PdfXfdfExportOptions();

  /// <summary>Gets the file href recorded in the export's <c>&lt;f /&gt;</c>.</summary>
  public string Href { get; init; }

  /// <summary>Gets a value indicating whether the appearance streams are emitted; by default not.</summary>
  /// <remarks>
  /// <para>XFDF's canonical <c>&lt;annots&gt;</c> carries only the geometry and the popup pairing, as in the
  /// specification's examples.</para>
  /// </remarks>
  public bool IncludeAppearances { get; init; }
}
