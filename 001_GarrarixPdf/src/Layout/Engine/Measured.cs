namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The outcome of laying content out in a region.
/// </summary>
/// <param name="Items">Everything drawn in the normal flow, in order.</param>
/// <param name="Height">How much vertical room the content used.</param>
/// <param name="UsedWidth">How much horizontal room the content used.</param>
/// <param name="Overflowed"><c>true</c> when the region ran out of room before everything would fit.</param>
/// <param name="Absolute">Absolutely positioned content.</param>
/// <param name="Overlays">Fixed content, drawn above everything else.</param>
internal sealed record Measured(List<Drawn> Items, double Height, double UsedWidth, bool Overflowed, List<Drawn> Absolute, List<Drawn> Overlays);
