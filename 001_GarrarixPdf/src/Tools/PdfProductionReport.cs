namespace Garrarix.Pdf.Tools;

/// <summary>An ICC color profile: component count, color space, description and size in bytes.</summary>
public sealed record PdfIccProfileInfo(int Components, string ColorSpace, string Description, long Bytes);

/// <summary>An output intent of the document.</summary>
public sealed record PdfOutputIntentInfo(string Subtype, string Identifier, string Info, string Profile);
