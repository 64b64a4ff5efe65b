namespace Garrarix.Pdf.Layout;

/// <summary>Something the layout noticed about an element and reports without stopping</summary>
public sealed record LayoutDiagnostic(LayoutDiagnosticKind Kind, ElementRef Element, string Message);
