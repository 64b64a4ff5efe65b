namespace Garrarix.Pdf.Layout.Engine;

/// <summary>An element that takes on the text style of the place it is laid out in.</summary>
internal interface IStyledElement : IElement
{
    /// <summary>The element as drawn in <paramref name="style"/>.</summary>
    IElement Styled(TextStyle style);
}
