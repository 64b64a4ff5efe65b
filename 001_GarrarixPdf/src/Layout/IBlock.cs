namespace Garrarix.Pdf.Layout;

/// <summary>A reusable unit of content that writes itself into the content it is added to.</summary>
public interface IBlock
{
    /// <summary>Writes the block's content into <paramref name="content"/>.</summary>
    void Build(IContent content);
}
