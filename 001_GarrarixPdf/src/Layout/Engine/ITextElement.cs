namespace Garrarix.Pdf.Layout.Engine;

/// <summary>An element that sets text of its own, so that a tagged document marks it as a paragraph rather than a figure.</summary>
internal interface ITextElement : IElement
{
}
