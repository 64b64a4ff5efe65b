// Stand-in: one job the IPP stand-in printer accepted (see IppPrinter.cs).
namespace Garrarix.Pdf.Stubs;

/// <summary>A job the stand-in printer took: its number, name, format, request attributes and document.</summary>
public sealed record IppJob(int Id, string? Name, string Format, IReadOnlyDictionary<string, string> Attributes, byte[] Document);
