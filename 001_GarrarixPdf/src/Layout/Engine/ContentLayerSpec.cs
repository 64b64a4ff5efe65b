namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A layer as the document declares it: its name, whether it starts visible, and the
/// layer it is listed under, if any.</summary>
internal sealed record ContentLayerSpec(string Name, bool Visible, string? Parent);
