/*
 * Pairs a feature name with a PDF version in an immutable record compared by value.
 */
namespace Garrarix.Pdf.Document;

internal sealed record PdfFeatureVersion(string Feature, PdfVersion Version);
