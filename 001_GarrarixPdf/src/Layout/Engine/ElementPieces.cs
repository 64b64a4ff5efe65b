namespace Garrarix.Pdf.Layout.Engine;

/// <summary>An element split where a region ends: the piece that fits, and the rest, if any, for the next region.</summary>
internal sealed record ElementPieces(IElement First, IElement? Rest);
