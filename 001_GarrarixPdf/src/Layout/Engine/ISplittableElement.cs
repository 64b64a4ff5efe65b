namespace Garrarix.Pdf.Layout.Engine;

/// <summary>An element taller than a region that splits into a piece that fits and the rest.</summary>
internal interface ISplittableElement : IElement
{
    /// <summary>The piece that fits <paramref name="available"/> and the rest, or null where it can't split.</summary>
    ElementPieces? Split(Size available);
}
